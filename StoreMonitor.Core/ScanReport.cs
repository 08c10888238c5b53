namespace StoreMonitor.Core;

/// <summary>
/// One scan run: when it started and the result of every range it covered, in scan order.
/// </summary>
public sealed record ScanReport(
    DateTimeOffset ExecutedAt,
    IReadOnlyList<SubnetScanResult> Subnets);
