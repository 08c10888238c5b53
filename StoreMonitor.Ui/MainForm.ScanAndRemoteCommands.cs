/*
 * Runs store scans from the form and answers remote scan and graph commands. StartScanAsync guards
 * against overlapping work, uses ExecuteScanAsync to pick a server scan over HTTP or the local
 * scanner, saves the rendered history snapshot, and may then trigger the hourly graph tick.
 * ExecuteProductOpsRemoteCommandAsync can be called from any thread: it queues the work onto the
 * form with BeginInvoke, may run a scan first, and completes a task with text or a base64 PNG. The
 * graph helpers load stored history snapshots, turn them into per-store buckets, and paint an
 * off-screen chart control into a bitmap. _isScanning, _scanCancellationSource and _lastReport are
 * shared by these paths.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using StoreMonitor.Core;
using StoreMonitor.Core.ProductOps;

namespace StoreMonitor.Ui;

public sealed partial class MainForm : Form
{
    private async Task StartScanAsync(ScanSettings settings, string reason, bool sendTelegramOnSuccess = false)
    {
        // Both guards log and return without throwing, so an awaiting caller gets no signal that
        // nothing ran. This is why the remote path compares _lastReport afterwards.
        if (_isImportingWorkspace)
        {
            AppendLog("설정·DB 가져오기 중이어서 스캔 요청을 건너뜁니다.");
            return;
        }

        if (_isScanning)
        {
            AppendLog("이미 스캔 중이어서 새 요청은 건너뜁니다.");
            return;
        }

        try
        {
            // The store limit is checked before _isScanning is set, so a rejected request leaves
            // the scanning flag and the action states untouched.
            EnsureRuntimeStoreLimit(settings, reason);
        }
        catch (StoreLimitExceededException ex)
        {
            HandleStoreLimitExceeded(ex, ShouldSuppressScanFailurePopup(reason));
            return;
        }

        // Automatic, startup and remote scans log their failures instead of opening a message box,
        // because nobody may be at the screen.
        var suppressFailurePopup = ShouldSuppressScanFailurePopup(reason);
        var historySnapshotSaved = false;
        // The flag and the cancellation source are set before the first await, so a second call
        // that arrives during the awaits below sees the flag and is skipped.
        _isScanning = true;
        _scanCancellationSource = new CancellationTokenSource();
        UpdateStatusLabel(reason);
        RefreshActionStates();
        AppendLog(reason + " 시작");

        try
        {
            var report = await ExecuteScanAsync(settings, _scanCancellationSource.Token);
            var snapshot = RenderReport(report);
            await SaveLatestStoreHistorySnapshotAsync(snapshot);
            await RefreshStoreSummaryDataAsync(reloadAvailableDates: true);
            // This is set only after the history save and the summary refresh both succeed. If the
            // Telegram send below then throws, the scan is logged as failed, but the finally block
            // still runs the graph tick.
            historySnapshotSaved = true;
            if (sendTelegramOnSuccess)
            {
                await TrySendTelegramSummaryAsync(BuildNotificationSettings(settings), report);
            }
            UpdateStatusLabel(_scheduledSettings is null ? "대기 중" : "예약 대기 중");
            AppendLog(reason + " 완료");
        }
        catch (StoreLimitExceededException ex)
        {
            HandleStoreLimitExceeded(ex, ShouldSuppressScanFailurePopup(reason));
        }
        catch (OperationCanceledException) when (_scanCancellationSource?.IsCancellationRequested != true)
        {
            var message = ApiConnectivityError.BuildScanTimeoutMessage();
            UpdateStatusLabel(BuildIdleStatusText());
            AppendLog(reason + " 실패: " + ApiConnectivityError.ToSingleLine(message));
            if (suppressFailurePopup)
                AppendLog("다음 예약 시각에 다시 시도합니다.");
            else
                MessageBox.Show(this, message, "스캔 시간 초과", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (OperationCanceledException)
        {
            UpdateStatusLabel(BuildIdleStatusText());
            AppendLog(reason + " 취소");
        }
        catch (Exception ex)
        {
            // Transient connectivity errors return the status to idle instead of the error text,
            // and they use a warning icon rather than an error icon.
            var isTransientConnectivity = ApiConnectivityError.IsTransient(ex);
            var message = ApiConnectivityError.BuildScanFailureMessage(ex);
            UpdateStatusLabel(suppressFailurePopup || isTransientConnectivity ? BuildIdleStatusText() : "오류");
            AppendLog(reason + " 실패: " + ApiConnectivityError.ToSingleLine(message));
            if (suppressFailurePopup)
                AppendLog("다음 예약 시각에 다시 시도합니다.");
            else
                MessageBox.Show(this, message, isTransientConnectivity ? "스캔 연결 오류" : "스캔 오류", MessageBoxButtons.OK, isTransientConnectivity ? MessageBoxIcon.Warning : MessageBoxIcon.Error);
        }
        finally
        {
            // Whether the scan succeeded, failed or was cancelled, the source is disposed and
            // cleared, and actions are re-enabled. Any later cancel request finds no source.
            _scanCancellationSource?.Dispose();
            _scanCancellationSource = null;
            _isScanning = false;
            RefreshActionStates();
            // This await sits inside finally, so an exception from the tick escapes StartScanAsync
            // itself.
            if (historySnapshotSaved)
                await OnHourlyTelegramGraphTimerTickAsync();
        }
    }

    /// <summary>
    /// Matches the idle text chosen on success: a scheduled configuration means the form is waiting
    /// for the schedule.
    /// </summary>
    private string BuildIdleStatusText()
    {
        return _scheduledSettings is null ? "대기 중" : "예약 대기 중";
    }

    /// <summary>
    /// The two fixed reasons must match exactly. Any reason with the remote prefix also counts,
    /// which covers the reason passed by the remote command path.
    /// </summary>
    private static bool ShouldSuppressScanFailurePopup(string reason)
    {
        return string.Equals(reason, "자동 스캔", StringComparison.Ordinal)
               || string.Equals(reason, "시작 스캔", StringComparison.Ordinal)
               || reason.StartsWith("텔레그램 원격", StringComparison.Ordinal);
    }

    /// <summary>
    /// The server is used only when a runtime API context exists, is not in admin mode, and has an
    /// API key, a session header name and a session token. Otherwise the local _scanner runs.
    /// </summary>
    private async Task<ScanReport> ExecuteScanAsync(ScanSettings settings, CancellationToken cancellationToken)
    {
        var context = _runtimeApiContext;
        if (context is not null
            && !context.IsAdminMode
            && context.ApiKey is not null
            && context.SessionHeaderName is not null
            && context.SessionToken is not null)
        {
            return await RunLicensedScanAsync(settings, cancellationToken);
        }

        return await _scanner.ScanAsync(settings, cancellationToken);
    }

    private async Task<ScanReport> RunLicensedScanAsync(ScanSettings settings, CancellationToken cancellationToken)
    {
        // The field is read again here rather than passed in. If it has become null, the scan
        // falls back to the local scanner.
        if (_runtimeApiContext is null)
            return await _scanner.ScanAsync(settings, cancellationToken);

        using var client = _runtimeApiContext.CreateHttpClient(TimeSpan.FromMinutes(10));
        // The same ApiJsonOptions are used to send the settings and to read back the report, so
        // both sides use one naming scheme.
        var json = JsonSerializer.Serialize(settings, ApiJsonOptions);
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        using var response = await client.PostAsync("api/scans/run", content, cancellationToken);
        // The whole body is read before the status is checked, so an error body can be handed to
        // CreateScanApiException.
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw CreateScanApiException(response.StatusCode, body);

        // A literal JSON null deserializes to null and is turned into an
        // InvalidOperationException.
        return JsonSerializer.Deserialize<ScanReport>(body, ApiJsonOptions)
               ?? throw new InvalidOperationException("스캔 응답을 읽지 못했습니다.");
    }

    /// <summary>
    /// Turns the out values from the violation check into a StoreLimitExceededException that
    /// carries the action label. It returns quietly when there is no violation.
    /// </summary>
    private void EnsureRuntimeStoreLimit(ScanSettings settings, string actionLabel)
    {
        if (!TryGetRuntimeStoreLimitViolation(settings, out var limit, out var requested))
            return;

        throw new StoreLimitExceededException(limit, requested, actionLabel);
    }

    internal Task<ProductOpsRemoteCommandResult> ExecuteProductOpsRemoteCommandAsync(ProductOpsRemoteCommand command)
    {
        // RunContinuationsAsynchronously stops SetResult from running the awaiting caller's
        // continuation inline inside this UI-thread callback.
        var completion = new TaskCompletionSource<ProductOpsRemoteCommandResult>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        // Once the form is closing, BeginInvoke can no longer be used, so the task is failed at
        // once.
        if (IsDisposed || Disposing)
        {
            completion.SetResult(new ProductOpsRemoteCommandResult(
                "failed",
                "StoreMonitor 창이 종료 중이어서 요청을 처리하지 못했습니다.",
                null));
            return completion.Task;
        }

        // The async lambda runs as async void. Each path below calls SetResult exactly once and
        // then returns, and the outer catch covers every other exception, so the returned task
        // always completes.
        BeginInvoke(new Action(async () =>
        {
            try
            {
                if (command.CommandType is not ("scan" or "graph_today" or "graph_date" or "graph_metric"))
                {
                    completion.SetResult(new ProductOpsRemoteCommandResult(
                        "failed",
                        $"지원하지 않는 원격 명령입니다: {command.CommandType}",
                        null));
                    return;
                }

                // Only graph_date reads the argument, which must be exactly eight digits in
                // yyyyMMdd form. An unparseable argument, and every other command, fall back to
                // today's local date.
                var graphDate = command.CommandType == "graph_date"
                    && DateOnly.TryParseExact(command.Argument, "yyyyMMdd", CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out var parsedDate)
                        ? parsedDate
                        : DateOnly.FromDateTime(DateTime.Today);

                // scan always scans. graph_today, or graph_date for today, scan only when there is
                // no last report or it was not run today in local time. graph_date for an earlier
                // day and graph_metric never scan.
                var shouldScan = command.CommandType == "scan"
                    || ((command.CommandType == "graph_today"
                        || (command.CommandType == "graph_date" && graphDate == DateOnly.FromDateTime(DateTime.Today)))
                        && (_lastReport?.ExecutedAt.LocalDateTime.Date != DateTime.Today));
                // StartScanAsync reports failures by logging, not by throwing, so success is
                // judged by whether ExecutedAt changes from this captured value.
                var previousScanTime = _lastReport?.ExecutedAt;
                if (shouldScan)
                {
                    if (_isScanning)
                    {
                        completion.SetResult(new ProductOpsRemoteCommandResult(
                            "failed",
                            "StoreMonitor가 이미 스캔 중입니다. 잠시 후 다시 요청해 주세요.",
                            null));
                        return;
                    }

                    // The settings are reloaded from the settings file, not taken from the form's
                    // inputs. If the file is missing, default settings are used.
                    var remoteSettings = File.Exists(_settingsPath)
                        ? await ScanSettings.LoadAsync(_settingsPath)
                        : new ScanSettings();
                    await StartScanAsync(remoteSettings, "텔레그램 원격 스캔");
                    // An unchanged timestamp means the scan was skipped, failed or cancelled.
                    if (_lastReport is null || _lastReport.ExecutedAt == previousScanTime)
                    {
                        completion.SetResult(new ProductOpsRemoteCommandResult(
                            "failed",
                            "원격 스캔이 완료되지 않아 결과를 전송하지 못했습니다.",
                            null));
                        return;
                    }
                }

                if (command.CommandType == "scan")
                {
                    var report = _lastReport;
                    if (report is null)
                    {
                        completion.SetResult(new ProductOpsRemoteCommandResult(
                            "failed",
                            "전송할 스캔 결과가 없습니다.",
                            null));
                        return;
                    }

                    // A scan result carries only the summary text and no image.
                    completion.SetResult(new ProductOpsRemoteCommandResult("completed", TelegramNotifier.BuildScanSummaryMessage(report), null));
                    return;
                }

                byte[] graphPng;
                string graphCaption;
                if (command.CommandType == "graph_metric")
                {
                    // A malformed argument throws here, and the catch below returns its message as
                    // a failure.
                    var (metric, grouping, focusDate) = ParseTelegramGraphRequest(command.Argument);
                    graphPng = await CreateTelegramAnalyticsGraphAsync(metric, grouping, focusDate);
                    graphCaption = $"{focusDate:yyyy년 MM월 dd일} {GetTelegramMetricName(metric)} {GetTelegramGroupingName(grouping)} 그래프";
                }
                else
                {
                    // graph_today and graph_date share the hourly graph, which differs only in the
                    // date used.
                    graphPng = await CreateTelegramHourlyScanGraphAsync(graphDate);
                    graphCaption = $"{graphDate:yyyy년 MM월 dd일} 시간대별 스캔 추이";
                }

                completion.SetResult(new ProductOpsRemoteCommandResult(
                    "completed",
                    graphCaption,
                    Convert.ToBase64String(graphPng)));
            }
            catch (Exception ex)
            {
                completion.SetResult(new ProductOpsRemoteCommandResult(
                    "failed",
                    "StoreMonitor 원격 요청 처리 실패\n" + ex.Message,
                    null));
            }
        }));

        return completion.Task;
    }

    /// <summary>
    /// Expects "metric|grouping|yyyyMMdd". Parts are trimmed and empty parts dropped, so "revenue |
    /// daily || 20240105" still yields three parts. Grouping is parsed case-insensitively, and
    /// Enum.TryParse also accepts numeric text.
    /// </summary>
    private static (string Metric, UtilizationGrouping Grouping, DateOnly FocusDate) ParseTelegramGraphRequest(string? argument)
    {
        var parts = (argument ?? string.Empty).Split('|').Select(part => part.Trim()).Where(part => part.Length > 0).ToArray();
        if (parts.Length != 3 ||
            parts[0] is not ("revenue" or "utilization" or "scan") ||
            !Enum.TryParse<UtilizationGrouping>(parts[1], true, out var grouping) ||
            !DateOnly.TryParseExact(parts[2], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var focusDate))
        {
            throw new InvalidOperationException("그래프 요청 형식이 올바르지 않습니다.");
        }

        return (parts[0], grouping, focusDate);
    }

    /// <summary>
    /// Only three metrics pass ParseTelegramGraphRequest. The fallback label covers any other
    /// caller.
    /// </summary>
    private static string GetTelegramMetricName(string metric) => metric switch
    {
        "revenue" => "예상매출",
        "utilization" => "가동률",
        "scan" => "스캔결과",
        _ => "통계"
    };

    private static string GetTelegramGroupingName(UtilizationGrouping grouping) => grouping switch
    {
        UtilizationGrouping.Hourly => "시간별",
        UtilizationGrouping.Daily => "일별",
        UtilizationGrouping.Weekly => "주별",
        UtilizationGrouping.Monthly => "월별",
        _ => string.Empty
    };

    /// <summary>
    /// Loads snapshots for the focus date and grouping within the retention window, builds buckets
    /// for the chosen metric, and renders them to PNG. Any metric other than revenue and
    /// utilization is drawn as average active counts.
    /// </summary>
    private async Task<byte[]> CreateTelegramAnalyticsGraphAsync(string metric, UtilizationGrouping grouping, DateOnly focusDate)
    {
        var snapshots = await StoreHistoryStore.LoadAnalyticsSnapshotsAsync(_historyPath, GetHistoryRetentionDays(), focusDate, grouping);
        // Display names are deduplicated ignoring case, so each name yields one series.
        var storeNames = GetConfiguredStores()
            .Select(store => store.DisplayName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (snapshots.Count == 0 || storeNames.Length == 0)
            throw new InvalidOperationException("선택한 조건에 저장된 그래프 데이터가 없습니다.");

        string yAxisTitle;
        string valueLabel;
        bool isPercentage;
        string? valueSuffix;
        IReadOnlyList<StoreMetricBucket> buckets;

        if (metric == "revenue")
        {
            buckets = StoreAnalytics.BuildRevenueByGrouping(
                snapshots,
                storeNames,
                GetConfiguredStoreRates(),
                GetConfiguredStoreSnackPercents(),
                (int)_scheduleIntervalNumeric.Value,
                grouping).TotalRevenueBuckets;
            yAxisTitle = "예상 금액 (원)";
            isPercentage = false;
            valueLabel = "예상 금액";
            valueSuffix = "원";
        }
        else if (metric == "utilization")
        {
            buckets = StoreAnalytics.BuildUtilization(snapshots, storeNames, grouping);
            yAxisTitle = "가동률 (%)";
            isPercentage = true;
            valueLabel = "가동률";
            valueSuffix = "%";
        }
        else
        {
            buckets = StoreAnalytics.BuildAverageActiveCounts(snapshots, storeNames, grouping);
            yAxisTitle = "응답 호스트 수";
            isPercentage = false;
            valueLabel = "응답 호스트";
            valueSuffix = null;
        }

        if (buckets.Count == 0)
            throw new InvalidOperationException("선택한 조건에 계산 가능한 그래프 데이터가 없습니다.");

        var chartMode = grouping == UtilizationGrouping.Hourly
            ? AnalyticsChartMode.Hourly
            : AnalyticsChartMode.Daily;
        // Each bucket gets at least 72 px, or 18 px per store plus 24. For 30 buckets and 5 stores
        // that is 180 + 30 × 114 = 3600. For 10 buckets and 3 stores it is 180 + 10 × 78 = 960,
        // which is raised to 1280.
        var width = Math.Clamp(180 + buckets.Count * Math.Max(72, storeNames.Length * 18 + 24), 1280, 4096);
        using var chartControl = CreateAnalyticsChartControl(
            buckets,
            storeNames,
            chartMode,
            isPercentage,
            yAxisTitle,
            GetConfiguredStoreColorMap(),
            null,
            valueLabel,
            valueSuffix);
        // The chart is 680 px tall and is drawn at y = 80 in a 760 px bitmap, which leaves exactly
        // 80 px at the top for the title and date.
        chartControl.Size = new Size(width, 680);
        // The control is never placed on a visible form, so its handle and layout are forced here
        // before it is painted.
        chartControl.CreateControl();
        chartControl.PerformLayout();

        using var bitmap = new Bitmap(width, 760, PixelFormat.Format24bppRgb);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.Clear(CurrentUiThemePalette.WindowBackground);
            using var titleFont = new Font("Segoe UI", 20f, FontStyle.Bold, GraphicsUnit.Point);
            using var textBrush = new SolidBrush(CurrentUiThemePalette.GridForeground);
            graphics.DrawString($"StoreMonitor {GetTelegramMetricName(metric)} {GetTelegramGroupingName(grouping)} 그래프", titleFont, textBrush, 32, 20);
            // The date line uses the form's own Font under the larger title.
            graphics.DrawString($"기준일 {focusDate:yyyy-MM-dd}", Font, textBrush, 34, 55);
        }
        DrawControlTreeToBitmap(chartControl, bitmap, new Point(0, 80));

        using var output = new MemoryStream();
        bitmap.Save(output, ImageFormat.Png);
        return output.ToArray();
    }

    /// <summary>
    /// Mono's DrawToBitmap paints only the control itself, so each child is drawn at its own place
    /// after its parent.
    /// </summary>
    private static void DrawControlTreeToBitmap(Control control, Bitmap bitmap, Point origin)
    {
        // Children are drawn after their parent so they land on top. Siblings are drawn in the
        // order of the Controls collection.
        control.DrawToBitmap(bitmap, new Rectangle(origin, control.Size));
        foreach (Control child in control.Controls)
        {
            DrawControlTreeToBitmap(child, bitmap, new Point(origin.X + child.Left, origin.Y + child.Top));
        }
    }

    private async Task<IReadOnlyList<TelegramGraphPage>> CreateTelegramRecent24HourScanGraphPagesAsync(DateTime cutoff)
    {
        // Whole calendar days from the start day to the cutoff day are loaded. A cutoff at 09:00
        // loads yesterday and today, and the snapshots are handed to the renderer without
        // filtering to the 24-hour window.
        var start = cutoff.AddHours(-24);
        var snapshots = new List<StoreSummarySnapshot>();
        for (var date = DateOnly.FromDateTime(start); date <= DateOnly.FromDateTime(cutoff); date = date.AddDays(1))
        {
            snapshots.AddRange(await StoreHistoryStore.LoadAnalyticsSnapshotsAsync(_historyPath, GetHistoryRetentionDays(), date, UtilizationGrouping.Hourly));
        }

        // Store names come from the form's current input fields, not from GetConfiguredStores as
        // in the analytics graph.
        var configuredStores = BuildSettingsFromInputs().StoreTargets.ToArray();
        var storeNames = configuredStores
            .Select(store => store.DisplayName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (storeNames.Length == 0)
        {
            // With no configured stores, every store key found in the history is used, sorted
            // ignoring case.
            storeNames = snapshots
                .SelectMany(snapshot => snapshot.Results.Keys)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        if (snapshots.Count == 0 || storeNames.Length == 0)
            throw new InvalidOperationException("최근 24시간에 저장된 시간대별 스캔 이력이 없습니다.");

        // Configured names are mapped onto history keys before rendering, so a configured name
        // matches entries stored under a longer key.
        snapshots = NormalizeSnapshotStoreKeys(snapshots, storeNames).ToList();

        if (configuredStores.Length == 0)
            return TelegramGraphPreviewRenderer.RenderRecent24Hours(cutoff, snapshots, storeNames);

        var pages = new List<TelegramGraphPage>();
        // Stores are grouped by trimmed group name, ignoring case under the current culture, and
        // blank names are grouped as unclassified. Groups come out in order of first appearance.
        // Each group is rendered from the full snapshot list, and its pages get the sanitized
        // group name and a 1-based page index in the file name, plus the group in brackets in the
        // caption.
        foreach (var group in configuredStores.GroupBy(x => string.IsNullOrWhiteSpace(x.GroupName) ? "미분류" : x.GroupName.Trim(), StringComparer.CurrentCultureIgnoreCase))
        {
            var groupStoreNames = group
                .Select(x => x.DisplayName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            var groupPages = TelegramGraphPreviewRenderer.RenderRecent24Hours(cutoff, snapshots, groupStoreNames);
            pages.AddRange(groupPages.Select((page, index) => page with
            {
                FileName = $"{SanitizeFileName(group.Key)}-{index + 1}-{page.FileName}",
                Caption = $"[{group.Key}] {page.Caption}"
            }));
        }

        return pages;
    }

    private static IReadOnlyList<StoreSummarySnapshot> NormalizeSnapshotStoreKeys(
        IReadOnlyList<StoreSummarySnapshot> snapshots,
        IReadOnlyList<string> configuredStoreNames)
    {
        // Each snapshot's results are copied into a case-insensitive dictionary. For each
        // configured name with no entry, the first history key with the same base name lends its
        // value. For example, configured "Alpha" takes the count stored under "Alpha/2F". The
        // original keys stay in the result.
        return snapshots.Select(snapshot =>
        {
            var results = new Dictionary<string, StoreSummaryCount>(snapshot.Results, StringComparer.OrdinalIgnoreCase);
            foreach (var configuredName in configuredStoreNames)
            {
                if (results.ContainsKey(configuredName))
                    continue;

                var configuredBaseName = GetStoreHistoryBaseName(configuredName);
                var matched = snapshot.Results.FirstOrDefault(entry =>
                    string.Equals(GetStoreHistoryBaseName(entry.Key), configuredBaseName, StringComparison.CurrentCultureIgnoreCase));
                // When nothing matches, FirstOrDefault returns a default pair with a null key,
                // which this check rejects.
                if (!string.IsNullOrWhiteSpace(matched.Key))
                    results[configuredName] = matched.Value;
            }

            return new StoreSummarySnapshot(
                snapshot.Timestamp,
                results,
                snapshot.DetailRows);
        }).ToArray();
    }

    /// <summary>
    /// Returns the trimmed text before the first '/'. "Alpha / 2F" gives "Alpha". A leading slash
    /// or no slash gives the whole trimmed text.
    /// </summary>
    private static string GetStoreHistoryBaseName(string value)
    {
        var text = value.Trim();
        var slashIndex = text.IndexOf('/', StringComparison.Ordinal);
        return slashIndex > 0 ? text[..slashIndex].Trim() : text;
    }

    private static string SanitizeFileName(string value)
    {
        // Each invalid character becomes '_'. A name made only of invalid characters turns into
        // underscores, not the fallback label.
        foreach (var invalid in Path.GetInvalidFileNameChars())
            value = value.Replace(invalid, '_');

        return string.IsNullOrWhiteSpace(value) ? "미분류" : value;
    }
}
