/*
 * Immutable record for one monitored store, holding its primary and optional second IP range,
 * management program, probe ports and billing settings, plus derived values for display, probing
 * and scanning.
 */
namespace StoreMonitor.Core;

public sealed record StoreTargetEntry(
    string StoreName,
    string StartIp,
    string EndIp,
    string ManagementProgram = ManagementProgramCatalog.None,
    IReadOnlyList<int>? ProbePorts = null,
    decimal HourlyRate = 0m,
    decimal SnackRevenuePercent = 0m,
    string StoreColor = "",
    string AdditionalStartIp = "",
    string AdditionalEndIp = "",
    string StoreId = "",
    string GroupName = "미분류")
{
    public string DisplayName =>
        string.IsNullOrWhiteSpace(StoreName)
            ? $"{StartIp} - {EndIp}"
            : $"{StoreName} / {StartIp} - {EndIp}";

    public string ManagementProgramText =>
        ManagementProgramCatalog.NormalizeManagementProgram(ManagementProgram);

    /// <summary>
    /// A non-empty explicit port list wins and is normalized; a null or empty list uses the
    /// program's defaults.
    /// </summary>
    public IReadOnlyList<int> EffectiveProbePorts =>
        ProbePorts is { Count: > 0 } probePorts
            ? ScanSettings.NormalizeProbePorts(probePorts)
            : ManagementProgramCatalog.GetProbePorts(ManagementProgramText);

    /// <summary>
    /// Both ends must be non-blank; one filled end alone counts as no extra range.
    /// </summary>
    public bool HasAdditionalRange =>
        !string.IsNullOrWhiteSpace(AdditionalStartIp)
        && !string.IsNullOrWhiteSpace(AdditionalEndIp);

    /// <summary>
    /// Yields the primary range first, then the additional range only when it is complete.
    /// </summary>
    public IEnumerable<(string StartIp, string EndIp)> EnumerateRanges()
    {
        yield return (StartIp, EndIp);

        if (HasAdditionalRange)
        {
            yield return (AdditionalStartIp, AdditionalEndIp);
        }
    }
}
