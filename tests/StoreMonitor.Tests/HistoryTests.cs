using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using StoreMonitor.Core;
using StoreMonitor.Ui;

using static StoreMonitor.Tests.TestForms;

namespace StoreMonitor.Tests;

/// <summary>
/// Scan history in scan-history.db (through MainForm's own scan path on loopback and through
/// StoreHistoryStore as MainForm calls it) and the StoreAnalytics rules, with numbers worked by hand.
/// </summary>
public sealed class HistoryTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "sm-history-" + Guid.NewGuid().ToString("N"));

    public HistoryTests() => Directory.CreateDirectory(_folder);

    public void Dispose()
    {
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }

    private string DbPath => StoreHistoryStore.GetDefaultPath(_folder);

    [Fact]
    public void TwoScansComeBackByPageAndDateWithDetailsAndDeleteRemovesOne() => TestUiThread.Run(async () =>
    {
        var listener = new TcpListener(IPAddress.Parse("127.0.0.2"), 0);
        listener.Start();
        try
        {
            using var form = CreateForm();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var settings = new ScanSettings { StoreTargets = [new StoreTargetEntry("A점", "127.0.0.2", "127.0.0.2", ProbePorts: [port], HourlyRate: 1000m)], PingTimeoutMs = 300 };
            await (Task)Call(form, "StartScanAsync", settings, "수동 스캔", false)!;
            await Task.Delay(20);
            await (Task)Call(form, "StartScanAsync", settings, "수동 스캔", false)!;

            var grid = Get<DataGridView>(form, "_storeSummaryGrid");
            Assert.Equal(2, grid.Rows.Count);
            Assert.Equal("A점", grid.Columns[2].HeaderText);

            var today = DateOnly.FromDateTime(DateTime.Today);
            Assert.Equal([today], await StoreHistoryStore.LoadAvailableDatesAsync(DbPath, 0));
            var first = await StoreHistoryStore.LoadSummaryPageAsync(DbPath, 0, today, 0, 1);
            var second = await StoreHistoryStore.LoadSummaryPageAsync(DbPath, 0, today, 1, 1);
            Assert.Equal(2, first.TotalCount);
            Assert.True(Assert.Single(first.Snapshots).Timestamp > Assert.Single(second.Snapshots).Timestamp);
            Assert.Equal(1L, first.Snapshots[0].Results["A점"].TotalCount);
            Assert.Empty((await StoreHistoryStore.LoadSummaryPageAsync(DbPath, 0, today.AddDays(-1), 0, 20)).Snapshots);
            var row = Assert.Single(await StoreHistoryStore.LoadDetailRowsAsync(DbPath, second.Snapshots[0].Timestamp));
            Assert.Equal(("A점", "127.0.0.2", 1000m), (row.StoreName, row.IpAddress, row.HourlyRate));

            await (Task)Call(form, "DeleteStoreHistorySnapshotAsync", second.Snapshots[0].Timestamp)!;
            // The picker still holds the range of an earlier day, wholly before today's history.
            var picker = Get<DateTimePicker>(form, "_storeSummaryDatePicker");
            picker.MinDate = DateTime.Today.AddDays(-3);
            picker.MaxDate = DateTime.Today.AddDays(-2);
            await (Task)Call(form, "RefreshStoreSummaryDataAsync", true, false, false)!;

            Assert.Equal((DateTime.Today, DateTime.Today), (picker.MinDate, picker.MaxDate));
            Assert.False(Get<bool>(form, "_suppressStoreSummaryDateFilterActivation"));
            Assert.Equal(1, grid.Rows.Count);
            var left = await StoreHistoryStore.LoadSummaryPageAsync(DbPath, 0, null, 0, 20);
            Assert.Equal(first.Snapshots[0].Timestamp, Assert.Single(left.Snapshots).Timestamp);
            Assert.Empty(await StoreHistoryStore.LoadDetailRowsAsync(DbPath, second.Snapshots[0].Timestamp));
        }
        finally
        {
            listener.Stop();
        }
    });

    [Fact]
    public void SavedRetentionPrunesOlderSnapshotsAtOnceAndZeroKeepsAll() => TestUiThread.Run(async () =>
    {
        using var form = CreateForm();
        Assert.Null(form.TryCommitTargetEditor(null, new StoreTargetEntry("A점", "127.0.0.1", "127.0.0.9")));
        var old = Snapshot(DateTime.Now.AddDays(-10), ("A점", 1, 10, 0m));
        var recent = Snapshot(DateTime.Now.AddDays(-1), ("A점", 2, 10, 0m));
        await StoreHistoryStore.UpsertSnapshotAsync(DbPath, old, 0);
        await StoreHistoryStore.UpsertSnapshotAsync(DbPath, recent, 0);
        var retention = Get<NumericUpDown>(form, "_historyRetentionNumeric");
        retention.Value = 0;
        await form.SaveSettingsAsync(showMessage: false);
        Assert.Equal(2, (await StoreHistoryStore.LoadSummaryPageAsync(DbPath, 0, null, 0, 20)).TotalCount);

        retention.Value = 7;
        await form.SaveSettingsAsync(showMessage: false);

        var page = await StoreHistoryStore.LoadSummaryPageAsync(DbPath, 0, null, 0, 20);
        Assert.Equal(recent.Timestamp, Assert.Single(page.Snapshots).Timestamp);
        Assert.Equal(1, Get<DataGridView>(form, "_storeSummaryGrid").Rows.Count);
    });

    [Fact]
    public void HistoryMenuOpensTheDailyProjectionOfStoredScans() => TestUiThread.Run(async () =>
    {
        using var form = CreateForm();
        Assert.Null(form.TryCommitTargetEditor(null, new StoreTargetEntry("A점", "127.0.0.1", "127.0.0.10", HourlyRate: 1200m)));
        await StoreHistoryStore.UpsertSnapshotAsync(DbPath, Snapshot(DateTime.Today.AddMinutes(1), ("A점", 2, 10, 1200m)), 0);
        await StoreHistoryStore.UpsertSnapshotAsync(DbPath, Snapshot(DateTime.Today.AddMinutes(31), ("A점", 4, 10, 1200m)), 0);
        await (Task)Call(form, "RefreshStoreSummaryDataAsync", true, false, false)!;
        var menu = Get<ContextMenuStrip>(form, "_storeSummaryContextMenu");
        var entry = ((ToolStripMenuItem)menu.Items[3]).DropDownItems.Cast<ToolStripItem>().Single(item => item.Text == "매장별 하루 예상치");
        string[]? row = null;
        var cardLineShows = false;
        // The dialog is modal: a timer on the same UI thread reads it and closes it.
        using var driver = new System.Windows.Forms.Timer { Interval = 100 };
        driver.Tick += (_, _) =>
        {
            var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(candidate => candidate.Text.StartsWith("매장별 하루 예상치"));
            if (dialog is null) return;
            driver.Stop();
            var grid = Descendants(dialog).OfType<DataGridView>().Single();
            row = grid.Rows[0].Cells.Cast<DataGridViewCell>().Select(cell => cell.Value?.ToString() ?? "").ToArray();
            var cardLine = Descendants(dialog).OfType<Label>().Single(label => label.Text == "PC 86,400원 · 먹거리 0원 · 평균 30.0%");
            cardLineShows = cardLine.Parent!.ClientRectangle.Contains(cardLine.Bounds);
            dialog.Close();
        };
        driver.Start();

        entry.PerformClick();
        for (var i = 0; i < 300 && row is null; i++) await Task.Delay(50);

        // Two samples 30 minutes apart average 3 of 10 active: 3 x 1200 x 24 = 86,400 a day.
        Assert.NotNull(row);
        Assert.Equal(("A점", "3.0", "86,400원", "2"), (row![0], row[3], row[10], row[11]));
        Assert.True(cardLineShows, "the store card's last line lies outside the card");
    });

    [Fact]
    public async Task NewDatabaseTakesInTheOlderJsonHistory()
    {
        File.WriteAllText(Path.Combine(_folder, "scan-history.json"),
            """{"Snapshots":[{"Timestamp":"2024-01-05T10:00:00","Results":{"A점":{"ActiveCount":3,"TotalCount":10,"HourlyRate":900}},"DetailRows":[]}]}""");

        var snapshots = await StoreHistoryStore.LoadAnalyticsSnapshotsAsync(DbPath, 0, new DateOnly(2024, 1, 5), UtilizationGrouping.Daily);

        Assert.Equal((3, 900m), (Assert.Single(snapshots).Results["A점"].ActiveCount, snapshots[0].Results["A점"].HourlyRate));
    }

    [Fact]
    public void AnalyticsBuildsUtilizationAndRevenueBuckets()
    {
        var snapshots = HandWorkedSnapshots();
        string[] stores = ["A", "B"];
        var rates = new Dictionary<string, decimal> { ["A"] = 1200m };
        var snacks = new Dictionary<string, decimal> { ["A"] = 20m };

        // A: 2/10, 4/10, 6/10 on Jan 5 (10:00, 10:30, 11:00), 1/10 on Jan 6. B (no configured
        // rate, 500 stored with the scan): 3/20 at 10:00.
        var hourly = StoreAnalytics.BuildUtilization(snapshots.Take(3).ToArray(), stores, UtilizationGrouping.Hourly);
        Assert.Equal(["10:00", "11:00"], hourly.Select(bucket => bucket.Label));
        Assert.Equal((30m, 15m, 60m), (hourly[0].Values["A"], hourly[0].Values["B"], hourly[1].Values["A"]));
        Assert.False(hourly[1].Values.ContainsKey("B"));
        var daily = StoreAnalytics.BuildUtilization(snapshots, stores, UtilizationGrouping.Weekly);
        Assert.Equal(["2024-01-05", "2024-01-06"], daily.Select(bucket => bucket.Label));
        Assert.Equal((40m, 10m), (daily[0].Values["A"], daily[1].Values["A"]));

        // PC = active x rate x 30 / 60; total = PC x 100 / (100 - 20); snack = total - PC.
        var revenue = StoreAnalytics.BuildRevenueByGrouping(snapshots.Take(3).ToArray(), stores, rates, snacks, 30, UtilizationGrouping.Hourly);
        Assert.Equal((3600m, 4500m, 900m), (revenue.PcRevenueBuckets[0].Values["A"], revenue.TotalRevenueBuckets[0].Values["A"], revenue.SnackRevenueBuckets[0].Values["A"]));
        Assert.Equal((750m, 750m, 0m), (revenue.PcRevenueBuckets[0].Values["B"], revenue.TotalRevenueBuckets[0].Values["B"], revenue.SnackRevenueBuckets[0].Values["B"]));
        var dailyRevenue = StoreAnalytics.BuildRevenueByGrouping(snapshots, stores, rates, snacks, 30, UtilizationGrouping.Daily);
        Assert.Equal((9000m, 750m), (dailyRevenue.TotalRevenueBuckets[0].Values["A"], dailyRevenue.TotalRevenueBuckets[1].Values["A"]));
        Assert.Equal(4m, StoreAnalytics.BuildAverageActiveCounts(snapshots, stores, UtilizationGrouping.Monthly)[0].Values["A"]);
    }

    [Fact]
    public void DailyProjectionEstimatesTheIntervalWhenNoneIsSetAndHoldsTheAverageForADay()
    {
        var rates = new Dictionary<string, decimal> { ["A"] = 1200m };
        var snacks = new Dictionary<string, decimal> { ["A"] = 20m };

        var analysis = StoreAnalytics.BuildStoreDailyProjection(HandWorkedSnapshots(), ["A", "B", "C"], rates, snacks, 0, focusDate: new DateOnly(2024, 1, 5));

        // Scans 30 minutes apart give a 30-minute interval. A: accrued PC (2+4+6) x 600 = 7200,
        // total 9000; a day at 4 active: 4 x 1200 x 24 = 115200 PC, 144000 total.
        Assert.Equal(30, analysis.AssumedIntervalMinutes);
        Assert.Equal(["A", "B"], analysis.Stores.Select(store => store.StoreName));
        var a = analysis.Stores[0];
        Assert.Equal((4m, 40m, 3, 7200m, 9000m, 1800m), (a.AverageActiveCount, a.AverageUtilizationPercent, a.SampleCount, a.AccruedPcRevenue, a.AccruedTotalRevenue, a.AccruedSnackRevenue));
        Assert.Equal((115200m, 144000m, 28800m), (a.EstimatedDailyPcRevenue, a.EstimatedDailyTotalRevenue, a.EstimatedDailySnackRevenue));
        Assert.Equal(new DateTime(2024, 1, 5, 11, 0, 0), a.LastSample);
        Assert.Equal((500m, 36000m), (analysis.Stores[1].HourlyRate, analysis.Stores[1].EstimatedDailyTotalRevenue));
    }

    private static StoreSummarySnapshot[] HandWorkedSnapshots() =>
    [
        Snapshot(new DateTime(2024, 1, 5, 10, 0, 0), ("A", 2, 10, 1200m), ("B", 3, 20, 500m)),
        Snapshot(new DateTime(2024, 1, 5, 10, 30, 0), ("A", 4, 10, 1200m)),
        Snapshot(new DateTime(2024, 1, 5, 11, 0, 0), ("A", 6, 10, 1200m)),
        Snapshot(new DateTime(2024, 1, 6, 9, 0, 0), ("A", 1, 10, 1200m))
    ];

    private static StoreSummarySnapshot Snapshot(DateTime timestamp, params (string Name, int Active, long Total, decimal Rate)[] stores) =>
        new(timestamp, stores.ToDictionary(store => store.Name, store => new StoreSummaryCount(store.Active, store.Total, store.Rate), StringComparer.OrdinalIgnoreCase), []);

    private MainForm CreateForm() => CreateMainForm(_folder);
}
