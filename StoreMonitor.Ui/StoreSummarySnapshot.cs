using System.Collections.Generic;

namespace StoreMonitor.Ui;

/// <summary>
/// One scan: per-store counts keyed by display name and, when loaded, the live-host rows.
/// </summary>
internal sealed record StoreSummarySnapshot(
    DateTime Timestamp,
    Dictionary<string, StoreSummaryCount> Results,
    IReadOnlyList<StoreResultRow> DetailRows);

internal sealed record StoreSummaryCount(int ActiveCount, long TotalCount, decimal HourlyRate);

internal sealed record StoreResultRow(
    string StoreName,
    string RangeText,
    string IpAddress,
    string HostName,
    string VendorHint,
    string ProbeMethod,
    string LatencyText,
    string SeenAtText,
    decimal HourlyRate);

internal sealed record StoreSummaryPage(IReadOnlyList<StoreSummarySnapshot> Snapshots, int TotalCount);

internal enum StoreSummaryQuickMetricMode
{
    None,
    ScanResults,
    Utilization,
    Revenue
}
