using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using StoreMonitor.Core;
using StoreMonitor.Core.ProductOps;
using StoreMonitor.Ui;

using static StoreMonitor.Tests.TestForms;

namespace StoreMonitor.Tests;

/// <summary>
/// Telegram through the real MainForm (behind the licence gate, with a context that has no API
/// key) and the page renderer over stored history. Sends go to the test's own loopback listener.
/// </summary>
public sealed class TelegramTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "sm-telegram-" + Guid.NewGuid().ToString("N"));
    private readonly TcpListener _host = new(IPAddress.Parse("127.0.0.2"), 0);
    private readonly int _port;

    public TelegramTests()
    {
        Directory.CreateDirectory(_folder);
        _host.Start();
        _port = ((IPEndPoint)_host.LocalEndpoint).Port;
    }

    public void Dispose()
    {
        _host.Stop();
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }

    [Fact]
    public void ScanWithSendAfterScanDeliversSummaryTextToBot() => TestUiThread.Run(() =>
    {
        var botPort = FreePort();
        using var bot = new HttpListener();
        bot.Prefixes.Add($"http://127.0.0.1:{botPort}/");
        bot.Start();
        // The API base is static, so it is restored in finally and later tests see the previous
        // value.
        var previousBase = TelegramNotifier.ApiBaseUrl;
        TelegramNotifier.ApiBaseUrl = $"http://127.0.0.1:{botPort}";
        try
        {
            using var form = CreateForm();
            Get<TextBox>(form, "_telegramBotTokenTextBox").Text = "123:abc";
            Get<TextBox>(form, "_telegramChatIdTextBox").Text = "42";
            // Started before the scan so the request is accepted while the scan runs.
            var received = ReceiveOneAsync(bot);
            var settings = new ScanSettings { StoreTargets = [new StoreTargetEntry("A점", "127.0.0.2", "127.0.0.2", ProbePorts: [_port])], PingTimeoutMs = 300 };

            Pump((Task)Call(form, "StartScanAsync", settings, "자동 스캔", true)!);

            // Waited with Pump so the form's posted continuations keep running.
            var (path, fields) = Pump(received);
            // The bot token is part of the path, not the body.
            Assert.Equal("/bot123:abc/sendMessage", path);
            Assert.Equal("42", fields["chat_id"]);
            Assert.Equal(TelegramNotifier.BuildScanSummaryMessage(Get<ScanReport>(form, "_lastReport")), fields["text"]);
            // There is one host in the range and it answers, giving 1 / 1.
            Assert.Contains("- A점: 1 / 1", fields["text"]);
            Assert.Contains("텔레그램으로 스캔 결과를 전송했습니다.", Get<TextBox>(form, "_logTextBox").Text);
        }
        finally
        {
            TelegramNotifier.ApiBaseUrl = previousBase;
        }
        return Task.CompletedTask;
    });

    [Fact]
    public void BotRefusalIsLoggedAndTheScanStillCompletes() => TestUiThread.Run(() =>
    {
        var botPort = FreePort();
        using var bot = new HttpListener();
        bot.Prefixes.Add($"http://127.0.0.1:{botPort}/");
        bot.Start();
        var previousBase = TelegramNotifier.ApiBaseUrl;
        TelegramNotifier.ApiBaseUrl = $"http://127.0.0.1:{botPort}";
        try
        {
            using var form = CreateForm();
            Get<TextBox>(form, "_telegramBotTokenTextBox").Text = "123:abc";
            Get<TextBox>(form, "_telegramChatIdTextBox").Text = "999";
            // The bot answers once with a Telegram-style 400, and its description must reach the
            // log.
            _ = ReceiveOneAsync(bot, """{"ok":false,"error_code":400,"description":"Bad Request: chat not found"}""", 400);
            var settings = new ScanSettings { StoreTargets = [new StoreTargetEntry("A점", "127.0.0.2", "127.0.0.2", ProbePorts: [_port])], PingTimeoutMs = 300 };

            Pump((Task)Call(form, "StartScanAsync", settings, "자동 스캔", true)!);

            var log = Get<TextBox>(form, "_logTextBox").Text;
            Assert.Contains("텔레그램 전송 실패", log);
            Assert.Contains("chat not found", log);
            Assert.Contains("자동 스캔 완료", log);
            // A failed send does not cost the scan its report.
            Assert.NotNull(Get<ScanReport?>(form, "_lastReport"));
        }
        finally
        {
            TelegramNotifier.ApiBaseUrl = previousBase;
        }
        return Task.CompletedTask;
    });

    [Fact]
    public async Task WeeklyAndThirtyDayReportsRenderPngPagesFromStoredHistory()
    {
        var historyPath = StoreHistoryStore.GetDefaultPath(_folder);
        // Ending on yesterday keeps the whole period in the past. With days back 0, 3 and 20, a
        // 7-day window holds two snapshots and a 30-day one holds all three.
        var end = DateOnly.FromDateTime(DateTime.Today.AddDays(-1));
        var entries = new[]
        {
            new StoreTargetEntry("A점", "127.0.0.1", "127.0.0.9", HourlyRate: 1000m, SnackRevenuePercent: 20m, GroupName: "강남"),
            new StoreTargetEntry("B점", "127.0.1.1", "127.0.1.9", HourlyRate: 1200m, GroupName: "강남")
        };
        foreach (var daysBack in new[] { 0, 3, 20 })
        {
            var at = end.AddDays(-daysBack).ToDateTime(new TimeOnly(14, 0));
            var results = new Dictionary<string, StoreSummaryCount>(StringComparer.OrdinalIgnoreCase)
            {
                [entries[0].DisplayName] = new StoreSummaryCount(6, 9, 1000m),
                [entries[1].DisplayName] = new StoreSummaryCount(3, 9, 1200m)
            };
            await StoreHistoryStore.UpsertSnapshotAsync(historyPath, new StoreSummarySnapshot(at, results, []), 0);
        }

        // As the send-now path does: each day of the period loaded with hourly grouping, then daily buckets.
        async Task<List<StoreSummarySnapshot>> Load(int days)
        {
            var snapshots = new List<StoreSummarySnapshot>();
            // Runs from end - (days - 1) to end inclusive, so 7 days gives exactly seven dates.
            for (var date = end.AddDays(-(days - 1)); date <= end; date = date.AddDays(1))
                snapshots.AddRange(await StoreHistoryStore.LoadAnalyticsSnapshotsAsync(historyPath, 0, date, UtilizationGrouping.Hourly));
            return snapshots;
        }

        var names = entries.Select(entry => entry.DisplayName).ToArray();
        var rates = entries.ToDictionary(entry => entry.DisplayName, entry => entry.HourlyRate);
        var snacks = entries.ToDictionary(entry => entry.DisplayName, entry => entry.SnackRevenuePercent);
        var week = await Load(7);
        Assert.Equal(2, week.Count);
        var weekRevenue = StoreAnalytics.BuildRevenueByGrouping(week, names, rates, snacks, 60, UtilizationGrouping.Daily);
        var weekTotal = BuildTotalRevenue(weekRevenue.PcRevenueBuckets, entries);
        // Total = PC x 100 / (100 - snack %): 6 PCs x 1,000원 for one hour at 20 % gives 7,500원.
        Assert.Equal(7500m, weekTotal[0].Values[names[0]]);
        // B점 has no snack percent, so its total equals PC revenue: 3 x 1,200원 = 3,600원.
        Assert.Equal(3600m, weekTotal[0].Values[names[1]]);
        // The window's total buckets must match those StoreAnalytics already computes, value for
        // value.
        Assert.Equal(weekRevenue.TotalRevenueBuckets.SelectMany(bucket => bucket.Values.Values), weekTotal.SelectMany(bucket => bucket.Values.Values));

        var weekly = TelegramGraphPreviewRenderer.RenderSevenDayGroupReport("강남", end,
            StoreAnalytics.BuildAverageActiveCounts(week, names, UtilizationGrouping.Daily),
            StoreAnalytics.BuildUtilization(week, names, UtilizationGrouping.Daily), weekTotal, names);
        Assert.Equal(3, weekly.Count);
        Assert.All(weekly, page => Assert.StartsWith("[강남] 최근 7일 운영·예상 매출", page.Caption));
        Assert.Equal(TelegramGraphPageKind.ComparisonTable, weekly[2].Kind);
        // The revenue page draws A점's bars in the first series colour.
        Assert.True(CountPixels(weekly[0].Image, Color.FromArgb(37, 99, 235)) > 100);

        var month = await Load(30);
        Assert.Equal(3, month.Count);
        var monthTotal = BuildTotalRevenue(StoreAnalytics.BuildRevenueByGrouping(month, names, rates, snacks, 60, UtilizationGrouping.Daily).PcRevenueBuckets, entries);
        var monthly = TelegramGraphPreviewRenderer.RenderThirtyDayGroupRevenueReport("강남", end, monthTotal, names);
        Assert.Equal(["monthly-revenue-1.png", "monthly-summary-1.png"], monthly.Select(page => page.FileName));
        Assert.All(monthly, page => Assert.Equal(new Size(1280, 720), PngSize(page.Image)));
        Assert.True(CountPixels(monthly[0].Image, Color.FromArgb(220, 38, 38)) > 20);
    }

    [Fact]
    public void RemoteGraphMetricWithBadArgumentFailsAndScanCompletesWithSummary() => TestUiThread.Run(() =>
    {
        // A remote scan reads the saved settings file, not the window's inputs.
        var settings = new ScanSettings { StoreTargets = [new StoreTargetEntry("A점", "127.0.0.2", "127.0.0.2", ProbePorts: [_port])], PingTimeoutMs = 300 };
        settings.SaveAsync(ScanSettings.GetDefaultPath(_folder)).GetAwaiter().GetResult();
        using var form = CreateForm();
        // Reading Handle creates the window handle, which BeginInvoke onto the form needs.
        _ = form.Handle;

        // A bad argument fails the command with a message and no image, and the next command still
        // runs.
        var failed = Pump(form.ExecuteProductOpsRemoteCommandAsync(new ProductOpsRemoteCommand("c1", "graph_metric", "revenue|yearly|20240105")));
        Assert.Equal("failed", failed.Status);
        Assert.Contains("그래프 요청 형식이 올바르지 않습니다.", failed.Message);
        Assert.Null(failed.ImageBase64);

        var scanned = Pump(form.ExecuteProductOpsRemoteCommandAsync(new ProductOpsRemoteCommand("c2", "scan", null)));
        Assert.Equal("completed", scanned.Status);
        // The remote reply carries the same summary text as the Telegram message.
        Assert.Equal(TelegramNotifier.BuildScanSummaryMessage(Get<ScanReport>(form, "_lastReport")), scanned.Message);
        Assert.Contains("- A점: 1 / 1", scanned.Message);

        // Today's graph now comes from the stored scan without another scan.
        var graph = Pump(form.ExecuteProductOpsRemoteCommandAsync(new ProductOpsRemoteCommand("c3", "graph_today", null)));
        Assert.Equal("completed", graph.Status);
        Assert.Equal(new Size(1280, 720), PngSize(Convert.FromBase64String(graph.ImageBase64!)));
        return Task.CompletedTask;
    });

    /// <summary>
    /// Waits on the form's own thread, running its messages, so continuations posted to the
    /// window (BeginInvoke, a WinForms synchronization context) go on.
    /// </summary>
    private static T Pump<T>(Task<T> task)
    {
        Pump((Task)task);
        return task.GetAwaiter().GetResult();
    }

    private static void Pump(Task task)
    {
        // Waits up to 60 s, running the window's messages between short sleeps. Blocking without
        // DoEvents would stall continuations posted to the form.
        var deadline = DateTime.Now.AddSeconds(60);
        while (!task.IsCompleted && DateTime.Now < deadline)
        {
            Application.DoEvents();
            Thread.Sleep(5);
        }

        if (!task.IsCompleted) throw new TimeoutException("The task did not finish within 60 seconds.");
        // Rethrows the task's own exception if it faulted.
        task.GetAwaiter().GetResult();
    }

    private static async Task<(string Path, Dictionary<string, string> Form)> ReceiveOneAsync(HttpListener listener, string reply = """{"ok":true,"result":{"message_id":1}}""", int status = 200)
    {
        var context = await listener.GetContextAsync();
        string body;
        using (var reader = new StreamReader(context.Request.InputStream))
            body = await reader.ReadToEndAsync();
        // In a form-encoded body '+' means space, so it is replaced before unescaping. Splitting
        // into at most two parts keeps any '=' inside a value.
        var form = body.Split('&').Select(pair => pair.Split(['='], 2))
            .ToDictionary(pair => Uri.UnescapeDataString(pair[0].Replace('+', ' ')), pair => Uri.UnescapeDataString(pair[1].Replace('+', ' ')));
        var bytes = System.Text.Encoding.UTF8.GetBytes(reply);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
        context.Response.Close();
        return (context.Request.Url!.AbsolutePath, form);
    }

    /// <summary>
    /// Reaches the window's private total-revenue builder by name, so a rename fails only at run
    /// time.
    /// </summary>
    private static IReadOnlyList<StoreMetricBucket> BuildTotalRevenue(IReadOnlyList<StoreMetricBucket> pcBuckets, IReadOnlyList<StoreTargetEntry> entries) =>
        (IReadOnlyList<StoreMetricBucket>)typeof(MainForm).GetMethod("BuildTelegramTotalRevenueBuckets", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [pcBuckets, entries])!;

    private static Size PngSize(byte[] png)
    {
        // Checks the four-byte PNG signature before decoding.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4));
        using var image = Image.FromStream(new MemoryStream(png));
        return image.Size;
    }

    private static int CountPixels(byte[] png, Color color)
    {
        using var bitmap = new Bitmap(new MemoryStream(png));
        var count = 0;
        // Samples every second pixel each way, about a quarter of the image, so the thresholds in
        // the asserts count samples, not pixels.
        for (var y = 0; y < bitmap.Height; y += 2)
            for (var x = 0; x < bitmap.Width; x += 2)
                if (bitmap.GetPixel(x, y).ToArgb() == color.ToArgb()) count++;
        return count;
    }

    private static int FreePort()
    {
        // Port 0 yields a free port, which is released at once so HttpListener can take it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private MainForm CreateForm() => CreateMainForm(_folder);
}
