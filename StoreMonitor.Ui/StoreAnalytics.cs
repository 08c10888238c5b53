using System.Collections.Generic;
using System.Globalization;

namespace StoreMonitor.Ui;

internal enum UtilizationGrouping
{
    Hourly,
    Daily,
    Weekly,
    Monthly
}

internal enum AnalyticsChartMode
{
    Columns,
    Lines,
    Line,
    Stacked,
    Hourly,
    Daily,
    Historical,
    DateTime
}

/// <summary>
/// One chart slot: its label and one value per store name (stores without samples are absent).
/// </summary>
internal sealed record StoreMetricBucket(string Label, IReadOnlyDictionary<string, decimal> Values);

internal sealed record RevenueMetricBundle(
    IReadOnlyList<StoreMetricBucket> TotalRevenueBuckets,
    IReadOnlyList<StoreMetricBucket> PcRevenueBuckets,
    IReadOnlyList<StoreMetricBucket> SnackRevenueBuckets);

internal sealed record AnalyticsTooltipValue(decimal PcRevenue, decimal SnackRevenue, decimal TotalRevenue, decimal UtilizationPercent);

internal sealed record StoreDailyProjectionAnalysis(DateOnly Date, IReadOnlyList<StoreDailyProjection> Stores, int AssumedIntervalMinutes);

internal sealed record StoreDailyProjection(
    string StoreName,
    decimal HourlyRate,
    decimal SnackRevenuePercent,
    decimal AverageActiveCount,
    decimal AverageUtilizationPercent,
    decimal AccruedPcRevenue,
    decimal AccruedSnackRevenue,
    decimal AccruedTotalRevenue,
    decimal EstimatedDailyPcRevenue,
    decimal EstimatedDailySnackRevenue,
    decimal EstimatedDailyTotalRevenue,
    int SampleCount,
    DateTime? LastSample);

/// <summary>
/// Rules: utilization is active / total hosts x 100 per scan, averaged per bucket; each scan counts
/// active hosts x hourly rate x interval / 60 as PC revenue, summed per bucket; the snack share is
/// a percent of the total, so total = PC x 100 / (100 - snack %). Hourly buckets are the hours of
/// the day ("HH:00"); every other grouping buckets by date ("yyyy-MM-dd"). A configured rate of 0
/// falls back to the rate stored with the scan; an interval of 0 is estimated from the median gap
/// between scans (60 minutes with fewer than two scans).
/// </summary>
internal static class StoreAnalytics
{
    public static IReadOnlyList<StoreMetricBucket> BuildUtilization(IReadOnlyList<StoreSummarySnapshot> snapshots, IEnumerable<string> storeNames, UtilizationGrouping grouping)
    {
        return BuildBuckets(snapshots, storeNames, grouping, (_, count) => count.TotalCount > 0 ? count.ActiveCount * 100m / count.TotalCount : null, average: true);
    }

    public static IReadOnlyList<StoreMetricBucket> BuildAverageActiveCounts(IReadOnlyList<StoreSummarySnapshot> snapshots, IEnumerable<string> storeNames, UtilizationGrouping grouping)
    {
        return BuildBuckets(snapshots, storeNames, grouping, (_, count) => count.ActiveCount, average: true);
    }

    public static RevenueMetricBundle BuildRevenueByGrouping(
        IReadOnlyList<StoreSummarySnapshot> snapshots,
        IEnumerable<string> storeNames,
        IReadOnlyDictionary<string, decimal> storeRates,
        IReadOnlyDictionary<string, decimal> storeSnackPercents,
        int intervalMinutes,
        UtilizationGrouping grouping)
    {
        var names = storeNames.ToArray();
        var interval = ResolveIntervalMinutes(snapshots, intervalMinutes);
        decimal Pc(string name, StoreSummaryCount count) => GetPcRevenue(count, GetRate(storeRates, name, count), interval);
        return new RevenueMetricBundle(
            BuildBuckets(snapshots, names, grouping, (name, count) => GetTotalRevenue(Pc(name, count), GetSnackPercent(storeSnackPercents, name)), average: false),
            BuildBuckets(snapshots, names, grouping, (name, count) => Pc(name, count), average: false),
            BuildBuckets(snapshots, names, grouping, (name, count) => GetTotalRevenue(Pc(name, count), GetSnackPercent(storeSnackPercents, name)) - Pc(name, count), average: false));
    }

    /// <summary>
    /// Takes the scans of focusDate (the newest scan's date when null). Accrued amounts sum the
    /// scans; the day's estimate holds the average active count for 24 hours.
    /// </summary>
    public static StoreDailyProjectionAnalysis BuildStoreDailyProjection(
        IReadOnlyList<StoreSummarySnapshot> snapshots,
        IEnumerable<string> storeNames,
        IReadOnlyDictionary<string, decimal> storeRates,
        IReadOnlyDictionary<string, decimal> storeSnackPercents,
        int intervalMinutes,
        DateOnly? focusDate = null)
    {
        var date = focusDate ?? DateOnly.FromDateTime(snapshots.Count == 0 ? DateTime.Today : snapshots.Max(snapshot => snapshot.Timestamp));
        var daySnapshots = snapshots
            .Where(snapshot => DateOnly.FromDateTime(snapshot.Timestamp) == date)
            .OrderBy(snapshot => snapshot.Timestamp)
            .ToArray();
        var interval = ResolveIntervalMinutes(daySnapshots, intervalMinutes);
        var stores = new List<StoreDailyProjection>();
        foreach (var name in storeNames.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var samples = daySnapshots
                .Where(snapshot => snapshot.Results.TryGetValue(name, out var found) && found is not null)
                .Select(snapshot => (snapshot.Timestamp, Count: snapshot.Results[name]))
                .ToArray();
            if (samples.Length == 0)
                continue;

            var rate = GetRate(storeRates, name, samples[^1].Count);
            var snackPercent = GetSnackPercent(storeSnackPercents, name);
            var accruedPc = samples.Sum(sample => GetPcRevenue(sample.Count, GetRate(storeRates, name, sample.Count), interval));
            var accruedTotal = GetTotalRevenue(accruedPc, snackPercent);
            var averageActive = samples.Average(sample => (decimal)sample.Count.ActiveCount);
            var utilization = samples.Where(sample => sample.Count.TotalCount > 0).Select(sample => sample.Count.ActiveCount * 100m / sample.Count.TotalCount).ToArray();
            var dailyPc = averageActive * rate * 24m;
            var dailyTotal = GetTotalRevenue(dailyPc, snackPercent);
            stores.Add(new StoreDailyProjection(
                name,
                rate,
                snackPercent,
                averageActive,
                utilization.Length > 0 ? utilization.Average() : 0m,
                accruedPc,
                accruedTotal - accruedPc,
                accruedTotal,
                dailyPc,
                dailyTotal - dailyPc,
                dailyTotal,
                samples.Length,
                samples[^1].Timestamp));
        }

        return new StoreDailyProjectionAnalysis(date, stores, interval);
    }

    private static IReadOnlyList<StoreMetricBucket> BuildBuckets(
        IEnumerable<StoreSummarySnapshot> snapshots,
        IEnumerable<string> storeNames,
        UtilizationGrouping grouping,
        Func<string, StoreSummaryCount, decimal?> measure,
        bool average)
    {
        var names = storeNames.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var buckets = new List<StoreMetricBucket>();
        var groups = snapshots.GroupBy(snapshot => grouping == UtilizationGrouping.Hourly
            ? DateTime.MinValue.AddHours(snapshot.Timestamp.Hour)
            : snapshot.Timestamp.Date);
        foreach (var group in groups.OrderBy(group => group.Key))
        {
            var values = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in names)
            {
                var samples = group
                    .Select(snapshot => snapshot.Results.TryGetValue(name, out var count) && count is not null ? measure(name, count) : null)
                    .Where(value => value.HasValue)
                    .Select(value => value!.Value)
                    .ToArray();
                if (samples.Length > 0)
                    values[name] = average ? samples.Average() : samples.Sum();
            }

            if (values.Count > 0)
            {
                var label = grouping == UtilizationGrouping.Hourly
                    ? group.Key.ToString("HH:00", CultureInfo.InvariantCulture)
                    : group.Key.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                buckets.Add(new StoreMetricBucket(label, values));
            }
        }

        return buckets;
    }

    private static decimal GetPcRevenue(StoreSummaryCount count, decimal rate, int intervalMinutes) =>
        count.ActiveCount * rate * intervalMinutes / 60m;

    private static decimal GetTotalRevenue(decimal pcRevenue, decimal snackPercent) =>
        snackPercent > 0m && snackPercent < 100m ? pcRevenue * 100m / (100m - snackPercent) : pcRevenue;

    private static decimal GetRate(IReadOnlyDictionary<string, decimal> storeRates, string name, StoreSummaryCount count) =>
        storeRates.TryGetValue(name, out var rate) && rate > 0m ? rate : count.HourlyRate;

    private static decimal GetSnackPercent(IReadOnlyDictionary<string, decimal> storeSnackPercents, string name) =>
        storeSnackPercents.TryGetValue(name, out var percent) ? percent : 0m;

    private static int ResolveIntervalMinutes(IEnumerable<StoreSummarySnapshot> snapshots, int intervalMinutes)
    {
        if (intervalMinutes > 0)
            return intervalMinutes;

        var times = snapshots.Select(snapshot => snapshot.Timestamp).Distinct().OrderBy(time => time).ToArray();
        var gaps = times.Skip(1).Select((time, index) => (time - times[index]).TotalMinutes).OrderBy(gap => gap).ToArray();
        return gaps.Length == 0 ? 60 : (int)Math.Max(1d, Math.Min(1440d, Math.Round(gaps[gaps.Length / 2])));
    }
}
