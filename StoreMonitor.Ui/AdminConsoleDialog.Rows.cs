
/*
 * Holds the row records the admin dialog uses for API keys, licenses and Telegram recipients, plus
 * static input and display helpers. Phone input is stripped to digits, given a 010 prefix when
 * only eight are entered, validated, then returned dashed, with a user-facing message on failure.
 * Date helpers show nullable timestamps in local time, or a dash for null.
 */
namespace StoreMonitor.Ui;

internal sealed partial class AdminConsoleDialog : Form
{
    private sealed record AdminApiKeyRow(
        long ApiKeyId,
        long LicenseId,
        string KeyName,
        string KeyPrefix,
        string RoleName,
        bool IsActive,
        DateOnly? ValidFromDate,
        DateOnly? ValidToDate,
        int MaxStoreCount,
        int AllowedConcurrentKeys,
        int IssuedKeyCount,
        int ActiveSessionCount,
        int SessionTimeoutSeconds,
        DateTimeOffset? LastUsedAt,
        DateTimeOffset CreatedAt,
        DateTimeOffset UpdatedAt);

    private sealed record AdminLicenseRow(
        long LicenseId,
        string KeyName,
        int AllowedConcurrentKeys,
        int IssuedKeyCount,
        int ActiveSessionCount,
        DateTimeOffset? LastUsedAt,
        DateTimeOffset UpdatedAt);

    private sealed partial record AdminTelegramRecipientRow(
        long RecipientId,
        long ApiKeyId,
        string KeyName,
        string KeyPrefix,
        string ChatId,
        string TelegramUsername,
        string DisplayName,
        bool IsActive,
        DateTimeOffset BoundAt,
        DateTimeOffset? LastMessageAt,
        string LastMessageStatus,
        string LastMessageError);

    private static bool TryNormalizePhoneNumber(string value, out string normalizedValue, out string validationMessage)
    {
        var digits = ExtractDigits(value);
        // Null, blank or digit-free input all end here, because ExtractDigits returns an empty
        // string for them.
        if (digits.Length == 0)
        {
            normalizedValue = string.Empty;
            validationMessage = "휴대폰 번호를 입력해 주세요.";
            return false;
        }

        // Eight digits are treated as the part after the prefix, so "12345678" becomes
        // "01012345678".
        if (digits.Length == 8)
        {
            digits = "010" + digits;
        }

        // Ten-digit numbers and eleven-digit numbers with another prefix, such as 011, are
        // rejected.
        if (digits.Length != 11 || !digits.StartsWith("010", StringComparison.Ordinal))
        {
            normalizedValue = string.Empty;
            validationMessage = "휴대폰 번호는 뒤 8자리만 입력하거나, 010으로 시작하는 전체 번호를 입력해 주세요.";
            return false;
        }

        // Splits as 3-4-4, so "01012345678" becomes "010-1234-5678".
        normalizedValue = $"{digits[..3]}-{digits[3..7]}-{digits[7..]}";
        validationMessage = string.Empty;
        return true;
    }

    private static string ExtractDigits(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var builder = new System.Text.StringBuilder(value.Length);
        foreach (var character in value)
        {
            // char.IsDigit also accepts non-ASCII Unicode decimal digits, so full-width digits are
            // kept.
            if (char.IsDigit(character))
            {
                builder.Append(character);
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Converts to the machine's local offset before formatting; a null value shows "-".
    /// </summary>
    private static string FormatDateTime(DateTimeOffset? value)
        => value?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "-";

    private static string FormatCompactDateTime(DateTimeOffset? value)
        => value?.ToLocalTime().ToString("MM-dd HH:mm") ?? "-";
}
