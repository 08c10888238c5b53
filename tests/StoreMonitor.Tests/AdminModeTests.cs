using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using StoreMonitor.Core;
using StoreMonitor.Ui;

using static StoreMonitor.Tests.TestForms;

namespace StoreMonitor.Tests;

/// <summary>
/// Admin mode: the port range scanner, the port probe dialog's priority ports, the probe-port policy
/// sync and the update check, through the real MainForm behind the licence gate. Loopback only.
/// </summary>
public sealed class AdminModeTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "sm-admin-" + Guid.NewGuid().ToString("N"));

    public AdminModeTests() => Directory.CreateDirectory(_folder);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(StoreMonitorUpdateCoordinator.UpdateUrlEnvironmentVariable, null);
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }

    [Fact]
    public async Task PortRangeScannerFindsListeningPortAndNotClosedOne()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var openPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        var reported = new List<PortRangeHostResult>();
        try
        {
            var results = await new PortRangeScanner().ScanAsync(IPAddress.Loopback, IPAddress.Loopback, openPort, openPort, 1000, 4, new SyncProgress(reported.Add));
            var host = Assert.Single(results);
            Assert.Equal([openPort], host.OpenPorts);
            Assert.Single(reported);

            var none = await new PortRangeScanner().ScanAsync(IPAddress.Loopback, IPAddress.Loopback, closedPort, closedPort, 1000, 4);
            Assert.Empty(none);
        }
        finally
        {
            listener.Stop();
        }
    }

    [Fact]
    public async Task PortRangeScannerStopsOnCancel()
    {
        using var cancellation = new CancellationTokenSource(TimeSpan.FromMilliseconds(200));
        var started = DateTime.UtcNow;
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            new PortRangeScanner().ScanAsync(IPAddress.Parse("127.0.0.1"), IPAddress.Parse("127.0.0.254"), 1, 65535, 1000, 8, cancellationToken: cancellation.Token));
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task PortRangeScannerRefusesReversedRange()
    {
        await Assert.ThrowsAsync<ArgumentException>(() => new PortRangeScanner().ScanAsync(IPAddress.Parse("127.0.0.9"), IPAddress.Parse("127.0.0.1"), 1, 10, 100, 1));
        await Assert.ThrowsAsync<ArgumentException>(() => new PortRangeScanner().ScanAsync(IPAddress.Loopback, IPAddress.Loopback, 90, 80, 100, 1));
    }

    [Fact]
    public async Task PriorityPortsAddedMovedAndRemovedInProbeDialogAreSavedIntoSettings()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        string? saveStatus = null;
        string? probeStatus = null;
        try
        {
            RunOnUiThread(async () =>
            {
                using var form = CreateForm(apiBaseUrl: "http://127.0.0.1:9/");
                // The dialog is modal: a timer on the same UI thread drives it step by step.
                using var driver = new System.Windows.Forms.Timer { Interval = 100 };
                var step = 0;
                driver.Tick += (_, _) =>
                {
                    var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(candidate => candidate.Text == "포트 검사");
                    if (dialog is null) return;
                    var numerics = dialog.Controls.OfType<NumericUpDown>().ToArray();
                    var grid = dialog.Controls.OfType<DataGridView>().Single();
                    var labels = dialog.Controls.OfType<Label>().ToArray();
                    Button ButtonOf(string text) => dialog.Controls.OfType<Button>().Single(button => button.Text == text);
                    switch (step)
                    {
                        case 0:
                            numerics[0].Value = port;
                            numerics[1].Value = port;
                            ButtonOf("검사 시작").PerformClick();
                            step++;
                            break;
                        case 1 when grid.Rows.Count > 0 && dialog.Controls.OfType<Button>().Any(button => button.Text == "검사 시작"):
                            probeStatus = labels.Single(label => label.Text.StartsWith("검사 ")).Text;
                            grid.ClearSelection();
                            grid.Rows[0].Selected = true;
                            ButtonOf("선택 포트 추가").PerformClick();
                            ButtonOf("▲ 위로").PerformClick();
                            dialog.Controls.OfType<ListBox>().Single().SelectedIndex = 0;
                            ButtonOf("삭제").PerformClick();
                            ButtonOf("포트 정책 저장").PerformClick();
                            step++;
                            break;
                        case 2 when labels.Any(label => label.Text.StartsWith("서버 정책 저장")):
                            saveStatus = labels.First(label => label.Text.StartsWith("서버 정책 저장")).Text;
                            driver.Stop();
                            ButtonOf("닫기").PerformClick();
                            break;
                    }
                };
                driver.Start();
                await (Task)Call(form, "ShowPortProbeDialogAsync")!;
            });
        }
        finally
        {
            listener.Stop();
        }

        Assert.StartsWith("검사 완료: 열린 포트가 있는 호스트 1개", probeStatus);
        // The server save goes nowhere (nothing listens on port 9); the local settings keep the list.
        Assert.StartsWith("서버 정책 저장 실패", saveStatus);
        var saved = await ScanSettings.LoadAsync(ScanSettings.GetDefaultPath(_folder));
        var defaults = LocalNetworkScanner.GetDefaultProbePorts();
        Assert.Equal(defaults.Skip(1).Take(defaults.Count - 2).Concat([port, defaults[defaults.Count - 1]]), saved.PriorityProbePorts);
    }

    [Fact]
    public void RefusedProbePortPolicySyncReachesTheLogAndStartsNoTimer()
    {
        using var server = new LoopbackHttpServer(403, """{"status":"refused","message":"라이선스 서버 대체물: 거부"}""");
        RunOnUiThread(async () =>
        {
            using var form = CreateForm(apiBaseUrl: server.Url);

            var applied = await (Task<bool>)Call(form, "RefreshProbePortPolicyAsync", true, false)!;

            Assert.False(applied);
            Assert.Contains("DB 포트 정책 동기화 실패: 라이선스 서버 대체물: 거부", Get<TextBox>(form, "_logTextBox").Text);
            Assert.False(Get<System.Windows.Forms.Timer>(form, "_probePortSyncTimer").Enabled);
        });
    }

    [Fact]
    public void UpdateCheckReportsLatestForSameVersionAndUpdateForNewerOne()
    {
        var current = typeof(MainForm).Assembly.GetName().Version!;
        var newer = new Version(current.Major, current.Minor, Math.Max(current.Build, 0) + 1);
        using var same = new LoopbackHttpServer(200, $$"""{"version":"{{current}}","releaseId":"same"}""");
        using var next = new LoopbackHttpServer(200, $$"""{"version":"{{newer}}","releaseId":"r-next","downloadUrl":"setup.exe"}""");
        RunOnUiThread(async () =>
        {
            using var form = CreateForm(apiBaseUrl: "http://127.0.0.1:9/");

            Environment.SetEnvironmentVariable(StoreMonitorUpdateCoordinator.UpdateUrlEnvironmentVariable, same.Url + "storemonitor/release.json");
            await CheckUpdate(form);
            Assert.Null(Get<object?>(form, "_pendingStoreMonitorUpdate"));
            Assert.Equal("업데이트 확인", Get<Button>(form, "_updateButton").Text);

            Environment.SetEnvironmentVariable(StoreMonitorUpdateCoordinator.UpdateUrlEnvironmentVariable, next.Url + "storemonitor/release.json");
            await CheckUpdate(form);
            Assert.NotNull(Get<object?>(form, "_pendingStoreMonitorUpdate"));
            Assert.Equal("새 버전 업데이트", Get<Button>(form, "_updateButton").Text);
            Assert.Contains($"새 StoreMonitor 버전을 확인했습니다. ({newer})", Get<TextBox>(form, "_logTextBox").Text);
        });
    }

    [Fact]
    public async Task UpdateCheckWithoutServerCannotCheckAndSaysWhy()
    {
        Environment.SetEnvironmentVariable(StoreMonitorUpdateCoordinator.UpdateUrlEnvironmentVariable, "http://127.0.0.1:9/storemonitor/release.json");

        var snapshot = await StoreMonitorUpdateCoordinator.GetUpdateSnapshotAsync();

        Assert.False(snapshot.CanCheck);
        Assert.False(snapshot.HasUpdate);
        Assert.StartsWith("업데이트 서버에 연결하지 못했습니다.", snapshot.ErrorMessage);
    }

    private static void RunOnUiThread(Func<Task> body) => TestUiThread.Run(body);

    private static Task CheckUpdate(MainForm form) => (Task)Call(form, "CheckStoreMonitorUpdateAsync", false, false, false)!;

    private MainForm CreateForm(string apiBaseUrl) =>
        CreateMainForm(_folder, new Program.RuntimeApiContext { ApiBaseUrl = apiBaseUrl, IsAdminMode = true });

    /// <summary>The test's own loopback HTTP server: answers every request with one status and JSON body.</summary>
    private sealed class LoopbackHttpServer : IDisposable
    {
        private readonly HttpListener _listener = new();

        public LoopbackHttpServer(int status, string json)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    try
                    {
                        var context = await _listener.GetContextAsync();
                        var body = Encoding.UTF8.GetBytes(json);
                        context.Response.StatusCode = status;
                        context.Response.ContentType = "application/json; charset=utf-8";
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                    catch (Exception) when (!_listener.IsListening)
                    {
                        return;
                    }
                }
            });
        }

        public string Url { get; }

        public void Dispose() => _listener.Close();
    }

    private sealed class SyncProgress(Action<PortRangeHostResult> report) : IProgress<PortRangeHostResult>
    {
        public void Report(PortRangeHostResult value) => report(value);
    }
}
