/*
 * Holds scan settings as a flat shape of nullable properties, so every value can be absent (null)
 * instead of silently taking a type default. Store targets nest as a list of a second entry type
 * whose fields are also all optional. Public getters, setters and the implicit parameterless
 * constructor let a serializer or caller fill either type property by property.
 */
namespace StoreMonitor.Core;

internal sealed class ScanSettingsFile
{
    public List<StoreTargetEntryFile>? StoreTargets { get; set; }
    public List<string>? Subnets { get; set; }
    public List<string>? DailyScanTimes { get; set; }
    public int? PingTimeoutMs { get; set; }
    public int? MaxDegreeOfParallelism { get; set; }
    public int? MaxHostsPerSubnet { get; set; }
    public bool? RunImmediatelyOnStart { get; set; }
    public int? ScanIntervalMinutes { get; set; }
    public int? HistoryRetentionDays { get; set; }
    public bool? SendHourlyDailyScanGraphToTelegram { get; set; }
    public bool? SendThirtyDayRevenueReportToTelegram { get; set; }
    public bool? SendWeeklyStoreReportToTelegram { get; set; }
    public string? WeeklyStoreReportFrequency { get; set; }
    public string? WeeklyStoreReportDailyTime { get; set; }
    public string? ThirtyDayRevenueReportFrequency { get; set; }
    public string? ThirtyDayRevenueReportDailyTime { get; set; }
    public List<int>? PriorityProbePorts { get; set; }
    /// <summary>
    /// Keys are port numbers. They line up with the values in the priority port list, though
    /// nothing here enforces that each listed port has an entry.
    /// </summary>
    public Dictionary<int, string>? PriorityProbePortDescriptions { get; set; }
    public string? TelegramBotToken { get; set; }
    public string? TelegramChatId { get; set; }
    public string? UiTheme { get; set; }
}

/// <summary>
/// One store target per instance. Every field may be null, so code reading it has to cope with a
/// missing name, range or rate.
/// </summary>
internal sealed class StoreTargetEntryFile
{
    public string? StoreName { get; set; }
    public string? StartIp { get; set; }
    public string? EndIp { get; set; }
    public string? Subnet { get; set; }
    public string? ManagementProgram { get; set; }
    public List<int>? ProbePorts { get; set; }
    public decimal? HourlyRate { get; set; }
    public decimal? SnackRevenuePercent { get; set; }
    public string? StoreColor { get; set; }
    /// <summary>
    /// A second start/end pair alongside the main one. Both may be null independently of the main
    /// range.
    /// </summary>
    public string? AdditionalStartIp { get; set; }
    public string? AdditionalEndIp { get; set; }
    public string? StoreId { get; set; }
    public string? GroupName { get; set; }
}
