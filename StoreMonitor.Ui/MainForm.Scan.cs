using System.Net;
using System.Net.Http;
using StoreMonitor.Core;

namespace StoreMonitor.Ui;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Due time of the next interval scan; null while no schedule runs.
    /// </summary>
    private DateTime? _nextScheduledRunAt;

    /// <summary>
    /// Shows one finished scan: its live hosts in the results grid and the status tiles. The
    /// returned snapshot carries the detail rows, so saving it keeps them with the history.
    /// </summary>
    private StoreSummarySnapshot RenderReport(ScanReport report)
    {
        _lastReport = report;
        var snapshot = BuildStoreSummarySnapshot(report);
        var rows = _storeSummaryDetailRowsCache[GetStoreSummarySnapshotCacheKey(snapshot.Timestamp)];

        _resultsGrid.SuspendLayout();
        _resultsGrid.Rows.Clear();
        foreach (var row in rows)
        {
            _resultsGrid.Rows.Add(row.StoreName, row.RangeText, row.IpAddress, row.HostName, row.VendorHint, row.ProbeMethod, row.LatencyText, row.SeenAtText);
        }
        _resultsGrid.ResumeLayout();

        var liveCount = report.Subnets.Sum(subnet => subnet.LiveHosts.Count);
        var scannedCount = report.Subnets.Sum(subnet => subnet.ScannedHostCount);
        _summaryValueLabel.Text = $"{liveCount:N0} / {scannedCount:N0}";
        _lastScanValueLabel.Text = report.ExecutedAt.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss");
        foreach (var subnet in report.Subnets.Where(subnet => subnet.SkippedReason is not null))
        {
            AppendLog($"건너뜀: {subnet.Target.DisplayName} - {subnet.SkippedReason}");
        }
        AppendLog($"응답 호스트 {liveCount:N0}개 / 검사 {scannedCount:N0}개");

        return new StoreSummarySnapshot(snapshot.Timestamp, snapshot.Results, rows);
    }

    private void UpdateStatusLabel(string status)
    {
        _statusValueLabel.Text = status;
    }

    private void RefreshActionStates()
    {
        var schedulerRunning = _scheduledSettings is not null;
        _scanButton.Enabled = !_isScanning;
        _cancelScanButton.Enabled = _isScanning;
        _startSchedulerButton.Enabled = !schedulerRunning;
        _stopSchedulerButton.Enabled = schedulerRunning;
    }

    private async Task StartSchedulerAsync(bool showStartedMessage)
    {
        ScanSettings settings;
        try
        {
            settings = BuildSettingsFromInputs();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "입력 확인", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        if (settings.ScanIntervalMinutes <= 0)
        {
            MessageBox.Show(this, "자동 스캔 주기를 1분 이상으로 설정해 주세요.", "스케줄 시작", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (TryGetRuntimeStoreLimitViolation(settings, out var limit, out var requested))
        {
            HandleStoreLimitExceeded(new StoreLimitExceededException(limit, requested, "스케줄 시작"));
            return;
        }

        // The interval is saved, so the schedule starts again with the next launch.
        await PersistCurrentSettingsSilentlyAsync("스케줄 설정");
        StartScheduler(settings, triggerImmediateScan: true);
        if (showStartedMessage)
        {
            MessageBox.Show(this, $"{settings.ScanIntervalMinutes}분 간격 자동 스캔을 시작했습니다.{Environment.NewLine}다음 예약: {_nextRunValueLabel.Text}", "스케줄 시작", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    private void StartScheduler(ScanSettings settings, bool triggerImmediateScan)
    {
        _scheduledSettings = settings;
        _nextScheduledRunAt = IntervalScheduleHelper.GetNextOccurrence(settings.ScanIntervalMinutes, DateTime.Now);
        _nextRunValueLabel.Text = _nextScheduledRunAt.Value.ToString("yyyy-MM-dd HH:mm:ss");
        _scheduleTimer.Start();
        if (!_isScanning)
        {
            UpdateStatusLabel(BuildIdleStatusText());
        }
        RefreshActionStates();
        AppendLog($"자동 스캔 예약 시작: {settings.ScanIntervalMinutes}분 간격, 다음 예약 {_nextRunValueLabel.Text}");
        if (triggerImmediateScan)
        {
            _ = StartScanAsync(settings, "자동 스캔", sendTelegramOnSuccess: true);
        }
    }

    private void StopScheduler(bool showStoppedMessage)
    {
        var wasRunning = _scheduledSettings is not null;
        _scheduleTimer.Stop();
        _scheduledSettings = null;
        _nextScheduledRunAt = null;
        _nextRunValueLabel.Text = "-";
        if (!_isScanning)
        {
            UpdateStatusLabel(BuildIdleStatusText());
        }
        RefreshActionStates();
        if (wasRunning)
        {
            AppendLog("자동 스캔 예약 중지");
        }
        if (showStoppedMessage)
        {
            MessageBox.Show(this, "자동 스캔 예약을 중지했습니다.", "스케줄 중지", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    /// <summary>
    /// Runs every second; when the due time has passed, the next one is counted on from the old
    /// due time (so the runs stay on their grid) before the scan starts.
    /// </summary>
    private async Task OnScheduleTimerTickAsync()
    {
        var settings = _scheduledSettings;
        var now = DateTime.Now;
        if (settings is null || _nextScheduledRunAt is null || now < _nextScheduledRunAt.Value)
        {
            return;
        }

        _nextScheduledRunAt = IntervalScheduleHelper.GetNextOccurrence(settings.ScanIntervalMinutes, now, _nextScheduledRunAt);
        _nextRunValueLabel.Text = _nextScheduledRunAt.Value.ToString("yyyy-MM-dd HH:mm:ss");
        await StartScanAsync(settings, "자동 스캔", sendTelegramOnSuccess: true);
    }

    /// <summary>
    /// Stores count once per name (ignoring case); unnamed rows count once per range, as the grid
    /// count does. No licence limit (admin, none or zero) never violates.
    /// </summary>
    private bool TryGetRuntimeStoreLimitViolation(ScanSettings settings, out int limit, out int requested)
    {
        limit = GetLicensedStoreLimit() ?? 0;
        requested = settings.StoreTargets
            .Select(entry => string.IsNullOrWhiteSpace(entry.StoreName) ? entry.StartIp.Trim() + "|" + entry.EndIp.Trim() : entry.StoreName.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
        return limit > 0 && requested > limit;
    }

    private void HandleStoreLimitExceeded(StoreLimitExceededException ex, bool suppressPopup = false, bool forceStopSchedulerWhenRunning = false)
    {
        if (forceStopSchedulerWhenRunning && _scheduledSettings is not null)
        {
            StopScheduler(showStoppedMessage: false);
        }

        UpdateStatusLabel("매장 수 초과");
        AppendLog(ApiConnectivityError.ToSingleLine(ex.Message));
        if (!suppressPopup)
        {
            MessageBox.Show(this, ex.Message, "허용 매장 수 초과", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Server errors, timeouts and rate limits become HttpRequestException (transient, retried on
    /// the next run); other refusals keep the server's message as a plain failure.
    /// </summary>
    private Exception CreateScanApiException(HttpStatusCode status, string body)
    {
        var message = ExtractJsonMessage(body);
        if (string.IsNullOrWhiteSpace(message))
        {
            message = $"스캔 요청이 실패했습니다. ({(int)status})";
        }

        var code = (int)status;
        return code >= 500 || code is 408 or 429
            ? new HttpRequestException(message)
            : new InvalidOperationException(message);
    }
}
