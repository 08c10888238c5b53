/*
 * Loads, normalizes, validates and saves scanner settings as JSON. LoadAsync and FromJson
 * deserialize into a ScanSettingsFile model. CreateFromFileModel turns that model into a
 * ScanSettings, filling defaults and trimming, deduplicating and ordering the lists, and Validate
 * then throws on out-of-range values. Because the settable properties are init-only, WithOverrides
 * builds a changed copy that goes through the same normalizers and Validate. SaveAsync and ToJson
 * run the reverse path through ToFileModel, which turns default values into null so the save
 * options leave them out and a reload fills the same defaults back in.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace StoreMonitor.Core;

public sealed class ScanSettings
{
    public const string DefaultFileName = "scanner-settings.json";

    /// <summary>
    /// Reading is lenient: property names match regardless of case, comments in the file are
    /// skipped and trailing commas are accepted. A hand-edited file therefore parses even when it
    /// does not match the exact output of SaveOptions.
    /// </summary>
    private static readonly JsonSerializerOptions LoadOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };

    /// <summary>
    /// WhenWritingNull works with ToFileModel, which maps default values to null. The saved file
    /// then holds only settings that differ from the defaults.
    /// </summary>
    private static readonly JsonSerializerOptions SaveOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public IReadOnlyList<StoreTargetEntry> StoreTargets { get; init; } = Array.Empty<StoreTargetEntry>();
    public IReadOnlyList<string> Subnets { get; init; } = Array.Empty<string>();
    public IReadOnlyList<TimeOnly> DailyScanTimes { get; init; } = Array.Empty<TimeOnly>();
    /// <summary>
    /// These three defaults match the fallbacks in CreateFromFileModel, so a settings object built
    /// in code agrees with one loaded from a file that omits these keys.
    /// </summary>
    public int PingTimeoutMs { get; init; } = 800;
    public int MaxDegreeOfParallelism { get; init; } = 64;
    public int MaxHostsPerSubnet { get; init; } = 4096;
    public bool RunImmediatelyOnStart { get; init; }
    /// <summary>
    /// Zero is the default here and for HistoryRetentionDays. ToFileModel writes zero as null, so a
    /// saved zero is omitted from the file and comes back as zero on load.
    /// </summary>
    public int ScanIntervalMinutes { get; init; }
    public int HistoryRetentionDays { get; init; }
    public bool SendHourlyDailyScanGraphToTelegram { get; init; }
    public bool SendThirtyDayRevenueReportToTelegram { get; init; }
    public bool SendWeeklyStoreReportToTelegram { get; init; }
    public string WeeklyStoreReportFrequency { get; init; } = "daily";
    public string WeeklyStoreReportDailyTime { get; init; } = "09:05";
    public string ThirtyDayRevenueReportFrequency { get; init; } = "daily";
    public string ThirtyDayRevenueReportDailyTime { get; init; } = "09:05";

    public IReadOnlyList<int> PriorityProbePorts { get; init; } = Array.Empty<int>();
    public IReadOnlyDictionary<int, string> PriorityProbePortDescriptions { get; init; } =
        new Dictionary<int, string>();
    public string TelegramBotToken { get; init; } = string.Empty;
    public string TelegramChatId { get; init; } = string.Empty;
    public string UiTheme { get; init; } = string.Empty;

    /// <summary>
    /// Both values must be non-blank before Telegram counts as configured. A token without a chat
    /// id gives false.
    /// </summary>
    public bool IsTelegramConfigured =>
        !string.IsNullOrWhiteSpace(TelegramBotToken) &&
        !string.IsNullOrWhiteSpace(TelegramChatId);

    public static string GetDefaultPath(string baseDirectory)
    {
        return Path.Combine(baseDirectory, DefaultFileName);
    }

    /// <summary>
    /// Accepts commas, semicolons and spaces as separators and throws FormatException on the first
    /// token that is not an integer from 1 to 65535. Example: "443; 80,80 8080" splits into 443,
    /// 80, 80 and 8080, and NormalizeProbePorts turns that into [80, 443, 8080].
    /// </summary>
    public static IReadOnlyList<int> ParseProbePorts(string rawPorts)
    {
        if (string.IsNullOrWhiteSpace(rawPorts))
        {
            return Array.Empty<int>();
        }

        return NormalizeProbePorts(
            rawPorts
                .Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries).Select(token => token.Trim()).Where(token => token.Length > 0)
                .Select(token =>
                {
                    if (!int.TryParse(token, out var port) || port is < 1 or > 65535)
                    {
                        throw new FormatException($"유효하지 않은 TCP ?ъ옉 ?ы듃: {token}");
                    }

                    return port;
                }));
    }

    /// <summary>
    /// Out-of-range ports are silently dropped here, unlike in ParseProbePorts. The result is
    /// distinct and sorted ascending, and a null input gives an empty array.
    /// </summary>
    public static IReadOnlyList<int> NormalizeProbePorts(IEnumerable<int>? rawPorts)
    {
        return rawPorts?
            .Where(port => port is >= 1 and <= 65535)
            .Distinct()
            .OrderBy(port => port)
            .ToArray() ?? Array.Empty<int>();
    }

    /// <summary>
    /// Works like NormalizeProbePorts but keeps the caller's order, because the order of priority
    /// ports is meaningful. Example: [8080, 80, 8080, 0] becomes [8080, 80]: the duplicate and the
    /// out-of-range 0 are removed and the first occurrence keeps its place.
    /// </summary>
    public static IReadOnlyList<int> NormalizePriorityProbePorts(IEnumerable<int>? rawPorts)
    {
        return rawPorts?
            .Where(port => port is >= 1 and <= 65535)
            .Distinct()
            .ToArray() ?? Array.Empty<int>();
    }

    /// <summary>
    /// A missing file is not an error. It yields the defaults, which are still validated, so
    /// LoadAsync always returns validated settings or throws.
    /// </summary>
    public static async Task<ScanSettings> LoadAsync(string path, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(path))
        {
            var defaults = CreateFromFileModel(null);
            Validate(defaults, path);
            return defaults;
        }

        var json = await File.ReadAllTextAsync(path, cancellationToken);
        return FromJson(json, source: path);
    }

    /// <summary>
    /// ToJson validates before anything is written, so invalid settings throw without touching the
    /// file.
    /// </summary>
    public async Task SaveAsync(string path, CancellationToken cancellationToken = default)
    {
        var directory = Path.GetDirectoryName(path);
        // A bare file name such as "settings.json" has an empty directory part, so no directory is
        // created and the file goes to the current directory.
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        await File.WriteAllTextAsync(path, ToJson(), cancellationToken);
    }

    /// <summary>
    /// The source string appears only in Validate's exception messages, so errors name the file or
    /// input that failed.
    /// </summary>
    public static ScanSettings FromJson(string json, string source = "JSON")
    {
        // Blank input skips deserialization. Blank input, and the JSON literal null, both leave
        // fileModel null, and CreateFromFileModel then returns the defaults.
        var fileModel = string.IsNullOrWhiteSpace(json)
            ? null
            : JsonSerializer.Deserialize<ScanSettingsFile>(json, LoadOptions);
        var settings = CreateFromFileModel(fileModel);
        Validate(settings, source);
        return settings;
    }

    public string ToJson()
    {
        Validate(this, "현재 설정");
        return JsonSerializer.Serialize(ToFileModel(), SaveOptions);
    }

    /// <summary>
    /// Every parameter left null keeps the current value. Supplied values go through the same
    /// normalizers as loaded ones, so callers may pass raw lists. The result is validated before it
    /// is returned, so an invalid override throws and this instance is not changed.
    /// </summary>
    public ScanSettings WithOverrides(
        IReadOnlyList<StoreTargetEntry>? storeTargets = null,
        IReadOnlyList<string>? subnets = null,
        IReadOnlyList<TimeOnly>? dailyScanTimes = null,
        int? pingTimeoutMs = null,
        int? maxDegreeOfParallelism = null,
        int? maxHostsPerSubnet = null,
        bool? runImmediatelyOnStart = null,
        int? scanIntervalMinutes = null,
        int? historyRetentionDays = null,
        bool? sendHourlyDailyScanGraphToTelegram = null,
        bool? sendThirtyDayRevenueReportToTelegram = null,
        bool? sendWeeklyStoreReportToTelegram = null,
        string? weeklyStoreReportFrequency = null,
        string? weeklyStoreReportDailyTime = null,
        string? thirtyDayRevenueReportFrequency = null,
        string? thirtyDayRevenueReportDailyTime = null,
        IReadOnlyList<int>? priorityProbePorts = null,
        IReadOnlyDictionary<int, string>? priorityProbePortDescriptions = null,
        string? telegramBotToken = null,
        string? telegramChatId = null,
        string? uiTheme = null)
    {
        var updated = new ScanSettings
        {
            StoreTargets = storeTargets is null ? StoreTargets : NormalizeStoreTargets(storeTargets),
            Subnets = subnets is null ? Subnets : NormalizeSubnets(subnets),
            PingTimeoutMs = pingTimeoutMs ?? PingTimeoutMs,
            MaxDegreeOfParallelism = maxDegreeOfParallelism ?? MaxDegreeOfParallelism,
            MaxHostsPerSubnet = maxHostsPerSubnet ?? MaxHostsPerSubnet,
            RunImmediatelyOnStart = runImmediatelyOnStart ?? RunImmediatelyOnStart,
            ScanIntervalMinutes = Math.Max(0, scanIntervalMinutes ?? ScanIntervalMinutes),
            HistoryRetentionDays = Math.Max(0, historyRetentionDays ?? HistoryRetentionDays),
            SendHourlyDailyScanGraphToTelegram = sendHourlyDailyScanGraphToTelegram ?? SendHourlyDailyScanGraphToTelegram,
            SendThirtyDayRevenueReportToTelegram = sendThirtyDayRevenueReportToTelegram ?? SendThirtyDayRevenueReportToTelegram,
            SendWeeklyStoreReportToTelegram = sendWeeklyStoreReportToTelegram ?? SendWeeklyStoreReportToTelegram,
            WeeklyStoreReportFrequency = weeklyStoreReportFrequency ?? WeeklyStoreReportFrequency,
            WeeklyStoreReportDailyTime = weeklyStoreReportDailyTime ?? WeeklyStoreReportDailyTime,
            ThirtyDayRevenueReportFrequency = thirtyDayRevenueReportFrequency ?? ThirtyDayRevenueReportFrequency,
            ThirtyDayRevenueReportDailyTime = thirtyDayRevenueReportDailyTime ?? ThirtyDayRevenueReportDailyTime,
            DailyScanTimes = dailyScanTimes is null ? DailyScanTimes : NormalizeTimes(dailyScanTimes),
            PriorityProbePorts = priorityProbePorts is null ? PriorityProbePorts : NormalizePriorityProbePorts(priorityProbePorts),
            PriorityProbePortDescriptions = priorityProbePortDescriptions is null
                ? PriorityProbePortDescriptions
                : ProbePortCatalog.NormalizeOverrides(priorityProbePortDescriptions),
            TelegramBotToken = telegramBotToken is null ? TelegramBotToken : telegramBotToken.Trim(),
            TelegramChatId = telegramChatId is null ? TelegramChatId : telegramChatId.Trim(),
            UiTheme = uiTheme is null ? UiTheme : uiTheme.Trim()
        };

        Validate(updated, "?꾩옱 ?ㅼ젙");
        return updated;
    }

    /// <summary>
    /// Builds raw targets from the file model, then passes them to the list overload for trimming,
    /// id assignment and deduplication. An item with a start or end IP is used as a range.
    /// Otherwise an item with a subnet is expanded through NetworkTarget.FromCidr. An item with
    /// neither is dropped.
    /// </summary>
    private static IReadOnlyList<StoreTargetEntry> NormalizeStoreTargets(ScanSettingsFile? fileModel)
    {
        var fileTargets = new List<StoreTargetEntry>();

        if (fileModel?.StoreTargets is not null)
        {
            foreach (var item in fileModel.StoreTargets)
            {
                if (item is null)
                {
                    continue;
                }

                var managementProgram = ManagementProgramCatalog.NormalizeManagementProgram(item.ManagementProgram);
                var probePorts = NormalizeProbePorts(item.ProbePorts);
                // A range takes precedence: when StartIp or EndIp is present, any Subnet on the
                // same item is ignored.
                if (!string.IsNullOrWhiteSpace(item.StartIp) || !string.IsNullOrWhiteSpace(item.EndIp))
                {
                    fileTargets.Add(new StoreTargetEntry(
                        item.StoreName?.Trim() ?? string.Empty,
                        item.StartIp?.Trim() ?? string.Empty,
                        item.EndIp?.Trim() ?? string.Empty,
                        managementProgram,
                        probePorts,
                        item.HourlyRate ?? 0,
                        item.SnackRevenuePercent ?? 0,
                        item.StoreColor?.Trim() ?? string.Empty,
                        item.AdditionalStartIp?.Trim() ?? string.Empty,
                        item.AdditionalEndIp?.Trim() ?? string.Empty,
                        item.StoreId?.Trim() ?? string.Empty,
                        item.GroupName?.Trim() ?? "미분류"));
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(item.Subnet))
                {
                    // The results of the CIDR parse supply the start and end addresses, which are
                    // stored as strings so the target has the same shape as one written as an
                    // explicit range.
                    var parsed = NetworkTarget.FromCidr(
                        item.Subnet,
                        "사용자 지정",
                        item.StoreName?.Trim() ?? string.Empty,
                        managementProgram,
                        probePorts,
                        0m);

                    fileTargets.Add(new StoreTargetEntry(
                        parsed.StoreName,
                        parsed.StartAddress.ToString(),
                        parsed.EndAddress.ToString(),
                        managementProgram,
                        probePorts,
                        item.HourlyRate ?? 0,
                        item.SnackRevenuePercent ?? 0,
                        item.StoreColor?.Trim() ?? string.Empty,
                        string.Empty,
                        string.Empty,
                        StoreId: "",
                        GroupName: "미분류"));
                }
            }
        }

        // The top-level Subnets list is a fallback. It becomes store targets only when no item in
        // StoreTargets produced a target.
        if (fileTargets.Count == 0 && fileModel?.Subnets is not null)
        {
            foreach (var subnet in fileModel.Subnets)
            {
                if (string.IsNullOrWhiteSpace(subnet))
                {
                    continue;
                }

                var parsed = NetworkTarget.FromCidr(subnet.Trim(), "사용자 지정", "", ManagementProgramCatalog.None, null, 0m);
                fileTargets.Add(new StoreTargetEntry(
                    parsed.StoreName,
                    parsed.StartAddress.ToString(),
                    parsed.EndAddress.ToString(),
                    ManagementProgramCatalog.None,
                    null,
                    0,
                    0,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    StoreId: "",
                    GroupName: "미분류"));
            }
        }

        return NormalizeStoreTargets(fileTargets);
    }

    /// <summary>
    /// Trims every field, normalizes the program, ports, rate and snack percent, fills the default
    /// group name, and derives a StoreId when it is blank. Entries with no name and no IPs are
    /// skipped, and repeats are dropped.
    /// </summary>
    private static IReadOnlyList<StoreTargetEntry> NormalizeStoreTargets(
        IEnumerable<StoreTargetEntry>? rawTargets)
    {
        if (rawTargets is null)
        {
            return Array.Empty<StoreTargetEntry>();
        }

        var targets = new List<StoreTargetEntry>();
        var dedupe = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var target in rawTargets)
        {
            var storeName = target.StoreName.Trim();
            var startIp = target.StartIp.Trim();
            var endIp = target.EndIp.Trim();
            var managementProgram = ManagementProgramCatalog.NormalizeManagementProgram(target.ManagementProgram);
            var probePorts = NormalizeProbePorts(target.ProbePorts);
            // A negative hourly rate is clamped to 0.
            var hourlyRate = Math.Max(0m, target.HourlyRate);
            var snackRevenuePercent = NormalizeSnackRevenuePercent(target.SnackRevenuePercent);
            var storeColor = target.StoreColor.Trim();
            var additionalStartIp = target.AdditionalStartIp.Trim();
            var additionalEndIp = target.AdditionalEndIp.Trim();
            var groupName = string.IsNullOrWhiteSpace(target.GroupName) ? "미분류" : target.GroupName.Trim();
            // StoreId가 비어 있으면 매장명+IP로 파생해 안정적으로 고정
            var storeId = string.IsNullOrWhiteSpace(target.StoreId)
                ? CreateStableStoreId(storeName, startIp, endIp, additionalStartIp, additionalEndIp)
                : target.StoreId.Trim();

            // An entry is kept if any one of name, start IP or end IP is present. Validate later
            // rejects an entry that has a name but lacks an IP.
            if (string.IsNullOrWhiteSpace(storeName) &&
                string.IsNullOrWhiteSpace(startIp) &&
                string.IsNullOrWhiteSpace(endIp))
            {
                continue;
            }

            // The key leaves out StoreId and GroupName, and the set compares case-insensitively.
            // Two entries that differ only in id, group or letter case count as duplicates, and
            // the first one wins.
            var dedupeKey = $"{storeName}|{startIp}|{endIp}|{additionalStartIp}|{additionalEndIp}|{managementProgram}|{string.Join(',', probePorts)}|{hourlyRate}|{snackRevenuePercent}|{storeColor}";
            if (!dedupe.Add(dedupeKey))
            {
                continue;
            }

            targets.Add(new StoreTargetEntry(
                storeName,
                startIp,
                endIp,
                managementProgram,
                probePorts,
                hourlyRate,
                snackRevenuePercent,
                storeColor,
                additionalStartIp,
                additionalEndIp,
                storeId,
                groupName));
        }

        return targets;
    }

    /// <summary>
    /// Hashes the upper-cased name and the IPs as given with SHA-256 and keeps the first 24 hex
    /// characters, which is 12 bytes. The id stays the same across loads as long as the name, apart
    /// from case, and the IPs are unchanged. Changing an IP changes the id.
    /// </summary>
    private static string CreateStableStoreId(string name, string start, string end,
        string additionalStart, string additionalEnd)
    {
        var material = $"{name.Trim().ToUpperInvariant()}|{start}|{end}|{additionalStart}|{additionalEnd}";
        var hash = System.Security.Cryptography.SHA256.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(material));
        return "STORE-" + Convert.ToHexString(hash)[..24];
    }

    /// <summary>
    /// Blank entries are removed, and duplicates that differ only in case collapse to the first
    /// spelling. The order is kept.
    /// </summary>
    private static IReadOnlyList<string> NormalizeSubnets(IEnumerable<string>? rawSubnets)
    {
        return rawSubnets?
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray() ?? Array.Empty<string>();
    }

    /// <summary>
    /// Each entry may hold several times separated by commas or semicolons, so ["08:00, 12:00",
    /// "18:00"] yields three times. A token that TimeOnly cannot parse throws FormatException
    /// naming that token.
    /// </summary>
    private static IReadOnlyList<TimeOnly> ParseTimes(IEnumerable<string>? rawTimes)
    {
        if (rawTimes is null)
        {
            return Array.Empty<TimeOnly>();
        }

        var result = new List<TimeOnly>();
        foreach (var timeText in rawTimes)
        {
            if (string.IsNullOrWhiteSpace(timeText))
            {
                continue;
            }

            foreach (var token in timeText.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries).Select(part => part.Trim()).Where(part => part.Length > 0))
            {
                if (!TimeOnly.TryParse(token, out var parsed))
                {
                    throw new FormatException($"?쒓컙 ?뺤떇???щ컮瑜댁? ?딆뒿?덈떎: {token}");
                }

                result.Add(parsed);
            }
        }

        return result;
    }

    /// <summary>
    /// Sorting ascending lets the schedule be read in order through the day. Example: [18:00,
    /// 08:00, 18:00] becomes [08:00, 18:00].
    /// </summary>
    private static IReadOnlyList<TimeOnly> NormalizeTimes(IEnumerable<TimeOnly> rawTimes)
    {
        return rawTimes
            .Distinct()
            .OrderBy(time => time)
            .ToArray();
    }

    /// <summary>
    /// Clamps the percentage into the range Validate accepts, 0 up to but not including 100. Values
    /// of 100 or more become 99.99, and values in between are rounded to two places away from zero,
    /// so 12.345 becomes 12.35.
    /// </summary>
    private static decimal NormalizeSnackRevenuePercent(decimal snackRevenuePercent)
    {
        if (snackRevenuePercent <= 0)
        {
            return 0;
        }

        if (snackRevenuePercent >= 100)
        {
            return 99.99m;
        }

        return decimal.Round(snackRevenuePercent, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// A null model gives the same values as the property initializers. Negative interval and
    /// retention values from the file are clamped to 0 instead of failing validation.
    /// </summary>
    private static ScanSettings CreateFromFileModel(ScanSettingsFile? fileModel)
    {
        var storeTargets = NormalizeStoreTargets(fileModel);
        var subnets = NormalizeSubnets(fileModel?.Subnets);
        var dailyScanTimes = NormalizeTimes(ParseTimes(fileModel?.DailyScanTimes));
        var priorityProbePorts = NormalizePriorityProbePorts(fileModel?.PriorityProbePorts);
        var priorityProbePortDescriptions =
            ProbePortCatalog.NormalizeOverrides(fileModel?.PriorityProbePortDescriptions);

        return new ScanSettings
        {
            StoreTargets = storeTargets,
            Subnets = subnets,
            PingTimeoutMs = fileModel?.PingTimeoutMs ?? 800,
            MaxDegreeOfParallelism = fileModel?.MaxDegreeOfParallelism ?? 64,
            MaxHostsPerSubnet = fileModel?.MaxHostsPerSubnet ?? 4096,
            RunImmediatelyOnStart = fileModel?.RunImmediatelyOnStart ?? false,
            ScanIntervalMinutes = Math.Max(0, fileModel?.ScanIntervalMinutes ?? 0),
            HistoryRetentionDays = Math.Max(0, fileModel?.HistoryRetentionDays ?? 0),
            SendHourlyDailyScanGraphToTelegram = fileModel?.SendHourlyDailyScanGraphToTelegram ?? false,
            SendThirtyDayRevenueReportToTelegram = fileModel?.SendThirtyDayRevenueReportToTelegram ?? false,
            SendWeeklyStoreReportToTelegram = fileModel?.SendWeeklyStoreReportToTelegram ?? false,
            WeeklyStoreReportFrequency = fileModel?.WeeklyStoreReportFrequency ?? "daily",
            WeeklyStoreReportDailyTime = fileModel?.WeeklyStoreReportDailyTime ?? "09:05",
            ThirtyDayRevenueReportFrequency = fileModel?.ThirtyDayRevenueReportFrequency ?? "daily",
            ThirtyDayRevenueReportDailyTime = fileModel?.ThirtyDayRevenueReportDailyTime ?? "09:05",
            DailyScanTimes = dailyScanTimes,
            PriorityProbePorts = priorityProbePorts,
            PriorityProbePortDescriptions = priorityProbePortDescriptions,
            TelegramBotToken = fileModel?.TelegramBotToken?.Trim() ?? string.Empty,
            TelegramChatId = fileModel?.TelegramChatId?.Trim() ?? string.Empty,
            UiTheme = fileModel?.UiTheme?.Trim() ?? string.Empty
        };
    }

    /// <summary>
    /// Produces the inverse of CreateFromFileModel. Values equal to their defaults (program None,
    /// no ports, zero rate or percent, blank strings, false flags, zero interval or retention)
    /// become null, so SaveOptions omits them.
    /// </summary>
    private ScanSettingsFile ToFileModel()
    {
        return new ScanSettingsFile
        {
            StoreTargets = StoreTargets.Select(target =>
                new StoreTargetEntryFile
                {
                    StoreName = target.StoreName,
                    StartIp = target.StartIp,
                    EndIp = target.EndIp,
                    ManagementProgram = target.ManagementProgramText == ManagementProgramCatalog.None ? null : target.ManagementProgramText,
                    ProbePorts = target.ProbePorts is null || target.ProbePorts.Count == 0 ? null : NormalizeProbePorts(target.ProbePorts).ToList(),
                    HourlyRate = target.HourlyRate > 0 ? target.HourlyRate : null,
                    SnackRevenuePercent = target.SnackRevenuePercent > 0 ? target.SnackRevenuePercent : null,
                    StoreColor = string.IsNullOrWhiteSpace(target.StoreColor) ? null : target.StoreColor.Trim(),
                    AdditionalStartIp = string.IsNullOrWhiteSpace(target.AdditionalStartIp) ? null : target.AdditionalStartIp.Trim(),
                    AdditionalEndIp = string.IsNullOrWhiteSpace(target.AdditionalEndIp) ? null : target.AdditionalEndIp.Trim(),
                    StoreId = target.StoreId,
                    GroupName = target.GroupName
                }).ToList(),
            Subnets = new List<string>(),
            DailyScanTimes = DailyScanTimes.Count > 0
                ? DailyScanTimes.Select(time => time.ToString("HH:mm")).ToList()
                : null,
            PingTimeoutMs = PingTimeoutMs,
            MaxDegreeOfParallelism = MaxDegreeOfParallelism,
            MaxHostsPerSubnet = MaxHostsPerSubnet,
            RunImmediatelyOnStart = RunImmediatelyOnStart,
            ScanIntervalMinutes = ScanIntervalMinutes <= 0 ? null : ScanIntervalMinutes,
            HistoryRetentionDays = HistoryRetentionDays <= 0 ? null : HistoryRetentionDays,
            SendHourlyDailyScanGraphToTelegram = SendHourlyDailyScanGraphToTelegram ? true : null,
            SendThirtyDayRevenueReportToTelegram = SendThirtyDayRevenueReportToTelegram ? true : null,
            SendWeeklyStoreReportToTelegram = SendWeeklyStoreReportToTelegram ? true : null,
            WeeklyStoreReportFrequency = WeeklyStoreReportFrequency,
            WeeklyStoreReportDailyTime = WeeklyStoreReportDailyTime,
            ThirtyDayRevenueReportFrequency = ThirtyDayRevenueReportFrequency,
            ThirtyDayRevenueReportDailyTime = ThirtyDayRevenueReportDailyTime,
            PriorityProbePorts = PriorityProbePorts.Count > 0
                ? NormalizePriorityProbePorts(PriorityProbePorts).ToList()
                : null,
            PriorityProbePortDescriptions = PriorityProbePortDescriptions.Count > 0
                ? ProbePortCatalog.NormalizeOverrides(PriorityProbePortDescriptions)
                    .ToDictionary(entry => entry.Key, entry => entry.Value)
                : null,
            TelegramBotToken = string.IsNullOrWhiteSpace(TelegramBotToken) ? null : TelegramBotToken.Trim(),
            TelegramChatId = string.IsNullOrWhiteSpace(TelegramChatId) ? null : TelegramChatId.Trim(),
            UiTheme = string.IsNullOrWhiteSpace(UiTheme) ? null : UiTheme.Trim()
        };
    }

    /// <summary>
    /// Throws InvalidOperationException that names the source when a count or timeout is out of
    /// range or when a store target lacks a start or end IP.
    /// </summary>
    private static void Validate(ScanSettings settings, string source)
    {
        if (settings.PingTimeoutMs <= 0)
        {
            throw new InvalidOperationException($"PingTimeoutMs 媛믪? 1 ?댁긽?댁뼱???⑸땲?? ?먮낯: {source}");
        }

        if (settings.MaxDegreeOfParallelism <= 0)
        {
            throw new InvalidOperationException($"MaxDegreeOfParallelism 媛믪? 1 ?댁긽?댁뼱???⑸땲?? ?먮낯: {source}");
        }

        if (settings.MaxHostsPerSubnet <= 0)
        {
            throw new InvalidOperationException($"MaxHostsPerSubnet 媛믪? 1 ?댁긽?댁뼱???⑸땲?? ?먮낯: {source}");
        }

        if (settings.ScanIntervalMinutes < 0)
        {
            throw new InvalidOperationException($"ScanIntervalMinutes 媛믪? 0 ?댁긽?댁뼱???⑸땲?? ?먮낯: {source}");
        }

        if (settings.HistoryRetentionDays < 0)
        {
            throw new InvalidOperationException($"HistoryRetentionDays 媛믪? 0 ?댁긽?댁뼱???⑸땲?? ?먮낯: {source}");
        }

        NormalizePriorityProbePorts(settings.PriorityProbePorts);

        ProbePortCatalog.NormalizeOverrides(settings.PriorityProbePortDescriptions);

        // The subnet and range parses below are run only for any exception they raise. Their
        // results are discarded.
        foreach (var subnet in settings.Subnets)
        {
            _ = NetworkTarget.FromCidr(subnet, "사용자 지정", "", ManagementProgramCatalog.None, null, 0m);
        }

        foreach (var target in settings.StoreTargets)
        {
            if (string.IsNullOrWhiteSpace(target.StartIp) || string.IsNullOrWhiteSpace(target.EndIp))
            {
                throw new InvalidOperationException($"?쒖옉 IP ?먮뒗 留덉?留?IP媛\u0080 鍮꾩뼱 ?덈뒗 留ㅼ옣 ?\u0080?곸씠 ?덉뒿?덈떎. ?먮낯: {source}");
            }

            _ = ManagementProgramCatalog.NormalizeManagementProgram(target.ManagementProgram);
            _ = NormalizeProbePorts(target.ProbePorts);

            _ = NetworkTarget.FromRange(
                target.StartIp,
                target.EndIp,
                "사용자 지정",
                target.StoreName,
                managementProgram: target.ManagementProgramText,
                probePorts: target.EffectiveProbePorts,
                hourlyRate: target.HourlyRate);

            // The additional range is checked only when the target reports one, so a target with
            // just the primary range passes.
            if (target.HasAdditionalRange)
            {
                _ = NetworkTarget.FromRange(
                    target.AdditionalStartIp,
                    target.AdditionalEndIp,
                    "사용자 지정",
                    target.StoreName,
                    managementProgram: target.ManagementProgramText,
                    probePorts: target.EffectiveProbePorts,
                    hourlyRate: target.HourlyRate);
            }

            // Loaded and overridden targets have already been clamped by
            // NormalizeSnackRevenuePercent. This check still applies to any settings object that
            // reaches Validate by another path.
            if (target.SnackRevenuePercent < 0 || target.SnackRevenuePercent >= 100)
            {
                throw new InvalidOperationException($"과자매출 비율은 0% 이상 100% 미만이어야 합니다. 원본: {source}");
            }
        }
    }
}
