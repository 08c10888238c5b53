namespace StoreMonitor.Ui;

/// <summary>
/// Raised when the configured stores outnumber the licence's MaxStoreCount; the message names the
/// refused action and both counts.
/// </summary>
internal sealed class StoreLimitExceededException : Exception
{
    public StoreLimitExceededException(int limit, int requested, string actionLabel)
        : base($"{actionLabel}을(를) 진행할 수 없습니다. 현재 라이선스는 최대 {limit}개 매장까지 허용되지만 설정된 매장은 {requested}개입니다.{Environment.NewLine}매장 수를 줄이거나 홈페이지에서 라이선스의 허용 매장 수를 늘려 주세요.")
    {
    }
}
