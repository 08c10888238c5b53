using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using StoreMonitor.Core;
using StoreMonitor.Ui;

using static StoreMonitor.Tests.TestForms;

namespace StoreMonitor.Tests;

/// <summary>
/// Scans, cancel, scheduler and the store limit through the real MainForm, created behind the
/// licence gate with a context that has no API key (so the local scanner runs). Loopback only.
/// </summary>
public sealed class ScanTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "sm-scan-" + Guid.NewGuid().ToString("N"));
    private readonly TcpListener _listener = new(IPAddress.Parse("127.0.0.2"), 0);
    private readonly int _port;

    public ScanTests()
    {
        Directory.CreateDirectory(_folder);
        _listener.Start();
        // The port is known only once the listener is bound.
        _port = ((IPEndPoint)_listener.LocalEndpoint).Port;
    }

    public void Dispose()
    {
        _listener.Stop();
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }

    [Fact]
    public Task ManualScanShowsListeningHostInResultsAndSummary() => RunOnUi(async () =>
    {
        using var form = CreateForm();
        var settings = Settings(new StoreTargetEntry("A점", "127.0.0.2", "127.0.0.3", ProbePorts: [_port], HourlyRate: 1000m));

        await StartScan(form, settings, "수동 스캔");

        var ips = Get<DataGridView>(form, "_resultsGrid").Rows.Cast<DataGridViewRow>()
            .Where(row => !row.IsNewRow).Select(row => row.Cells["ip"].Value?.ToString()).ToList();
        Assert.Contains("127.0.0.2", ips);
        // The live results card is part of the window's layout.
        Assert.Same(form, Get<DataGridView>(form, "_resultsGrid").FindForm());
        // The range .2 to .3 holds two hosts, so the total after the slash is 2.
        Assert.EndsWith("/ 2", Get<Label>(form, "_summaryValueLabel").Text);
        Assert.NotEqual("-", Get<Label>(form, "_lastScanValueLabel").Text);
        Assert.Equal("대기 중", Get<Label>(form, "_statusValueLabel").Text);
        var snapshot = Assert.Single(Get<List<StoreSummarySnapshot>>(form, "_storeSummarySnapshots"));
        Assert.True(snapshot.Results.Values.Sum(count => count.ActiveCount) >= 1);
    });

    [Fact]
    public Task CancelStopsRunningScan() => RunOnUi(async () =>
    {
        using var form = CreateForm();
        // One host at a time over a whole /24, so the scan is still running when cancel is clicked.
        var settings = new ScanSettings { StoreTargets = [new StoreTargetEntry("B점", "127.0.0.1", "127.0.0.254", ProbePorts: [_port])], PingTimeoutMs = 300, MaxDegreeOfParallelism = 1 };

        // Not awaited, because the buttons are checked and cancel is clicked while the scan runs.
        var scan = StartScan(form, settings, "수동 스캔");
        Assert.True(Get<Button>(form, "_cancelScanButton").Enabled);
        Assert.False(Get<Button>(form, "_scanButton").Enabled);
        // OnClick raises Click directly, as a user click would, without the form being shown.
        typeof(Button).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(Get<Button>(form, "_cancelScanButton"), [EventArgs.Empty]);
        await scan;

        // A cancelled scan leaves no report behind.
        Assert.Null(Get<ScanReport?>(form, "_lastReport"));
        Assert.Contains("수동 스캔 취소", Get<TextBox>(form, "_logTextBox").Text);
        Assert.True(Get<Button>(form, "_scanButton").Enabled);
        Assert.False(Get<Button>(form, "_cancelScanButton").Enabled);
    });

    [Fact]
    public Task SchedulerShowsNextRunAndScansOnItsTick() => RunOnUi(async () =>
    {
        using var form = CreateForm();
        var settings = Settings(new StoreTargetEntry("C점", "127.0.0.2", "127.0.0.2", ProbePorts: [_port]), intervalMinutes: 30);

        Call(form, "StartScheduler", settings, false);
        var shown = DateTime.Parse(Get<Label>(form, "_nextRunValueLabel").Text);
        Assert.InRange(shown, DateTime.Now.AddMinutes(29), DateTime.Now.AddMinutes(30));
        Assert.Equal("예약 대기 중", Get<Label>(form, "_statusValueLabel").Text);
        Assert.False(Get<Button>(form, "_startSchedulerButton").Enabled);

        // The due time is moved into the past, as if 30 minutes had gone by; the timer's next tick
        // then scans and counts the next run on from the old due time.
        var due = DateTime.Now.AddSeconds(-1);
        typeof(MainForm).GetField("_nextScheduledRunAt", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(form, (DateTime?)due);
        // Waiting on both the report and the cleared flag means the asserts below run only after
        // the scan has fully ended.
        await WaitFor(() => Get<ScanReport?>(form, "_lastReport") is not null && !Get<bool>(form, "_isScanning"));

        Assert.Contains("127.0.0.2", Get<ScanReport?>(form, "_lastReport")!.Subnets[0].LiveHosts.Select(host => host.Address.ToString()));
        Assert.Equal(due.AddMinutes(30).ToString("yyyy-MM-dd HH:mm:ss"), Get<Label>(form, "_nextRunValueLabel").Text);
        Call(form, "StopScheduler", false);
        Assert.Equal("-", Get<Label>(form, "_nextRunValueLabel").Text);
        Assert.Equal("대기 중", Get<Label>(form, "_statusValueLabel").Text);
    });

    [Fact]
    public Task ScanOverLicensedStoreLimitIsRefusedWithItsMessage() => RunOnUi(async () =>
    {
        // A limit of one store against two configured targets.
        using var form = CreateForm(maxStoreCount: 1);
        var settings = Settings(
            new StoreTargetEntry("D점", "127.0.0.2", "127.0.0.2", ProbePorts: [_port]),
            new StoreTargetEntry("E점", "127.0.0.3", "127.0.0.3", ProbePorts: [_port]));

        // An unattended reason keeps the refusal out of a modal box; it goes to the log and status.
        await StartScan(form, settings, "자동 스캔");

        Assert.Null(Get<ScanReport?>(form, "_lastReport"));
        Assert.Equal("매장 수 초과", Get<Label>(form, "_statusValueLabel").Text);
        Assert.Contains("최대 1개 매장까지 허용되지만 설정된 매장은 2개", Get<TextBox>(form, "_logTextBox").Text);
    });

    private MainForm CreateForm(int? maxStoreCount = null) =>
        CreateMainForm(_folder, new Program.RuntimeApiContext { ApiBaseUrl = "http://127.0.0.1:9/", IsAdminMode = false, MaxStoreCount = maxStoreCount });

    private static ScanSettings Settings(StoreTargetEntry first, StoreTargetEntry? second = null, int intervalMinutes = 0) =>
        new() { StoreTargets = second is null ? new[] { first } : new[] { first, second }, PingTimeoutMs = 300, ScanIntervalMinutes = intervalMinutes };

    private static async Task RunOnUi(Func<Task> body)
    {
        var done = new TaskCompletionSource<bool>();
        // The body runs on the shared UI thread's context, so its awaits resume there and the
        // form's timer and continuations can run between them.
        TestUiThread.Context.Value.Post(async _ =>
        {
            try
            {
                await body();
                done.SetResult(true);
            }
            catch (Exception exception)
            {
                done.SetException(exception);
            }
        }, null);
        // The 90-second cap turns a hung body into a failure instead of a stalled run.
        Assert.Same(done.Task, await Task.WhenAny(done.Task, Task.Delay(TimeSpan.FromSeconds(90))));
        // Rethrows the body's own exception.
        await done.Task;
    }

    private static async Task WaitFor(Func<bool> condition)
    {
        var deadline = DateTime.Now.AddSeconds(30);
        // Polls every 50 ms for up to 30 s. Each await yields the UI thread so the scheduler's
        // tick can fire.
        while (!condition())
        {
            if (DateTime.Now > deadline) throw new TimeoutException("The condition was not met within 30 seconds.");
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Calls the private method by name; the caller awaits the Task it returns.
    /// </summary>
    private static Task StartScan(MainForm form, ScanSettings settings, string reason) =>
        (Task)Call(form, "StartScanAsync", settings, reason, false)!;
}
