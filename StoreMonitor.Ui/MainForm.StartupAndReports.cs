/*
 * Handles the form's startup and reporting work. It writes or removes the per-user registry value
 * that launches the executable with the current profile argument. It builds a modal dialog for
 * choosing which Telegram reports are sent, and sends report pages on demand. InitializeAsync runs
 * once per form: it loads settings, then starts timers, the update check, the probe-port policy
 * sync, history loading and the scheduler. InitializePortProbeOnlyAsync only shows the port probe
 * dialog and then closes. The probe-port policy is fetched from or saved to a server and applied
 * through ApplyProbePortPolicy, which updates the port list, version token and sync timer shared
 * with the rest of the form.
 */
using Microsoft.Data.Sqlite;
using System.Drawing.Imaging;
using System.Globalization;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using StoreMonitor.Core;
using WinFormsDockStyle = System.Windows.Forms.DockStyle;
using WinFormsFormStartPosition = System.Windows.Forms.FormStartPosition;
using WinFormsAnchorStyles = System.Windows.Forms.AnchorStyles;
using MessageBox = System.Windows.Forms.MessageBox;
using MessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using MessageBoxDefaultButton = System.Windows.Forms.MessageBoxDefaultButton;
using MessageBoxIcon = System.Windows.Forms.MessageBoxIcon;
using DialogResult = System.Windows.Forms.DialogResult;
using FormBorderStyle = System.Windows.Forms.FormBorderStyle;
using Task = System.Threading.Tasks.Task;

namespace StoreMonitor.Ui;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Enabling creates the subkey if it is absent and writes the command under a fixed value name.
    /// It also deletes the legacy-named value, so only the new entry remains. Disabling opens the
    /// key for writing and removes both names. DeleteValue with false does not throw when a value
    /// is missing, so repeated calls in either direction succeed.
    /// </summary>
    private static void SetWindowsStartupRegistration(bool enabled)
    {
        const string runValueName = "StoreMonitor";
        if (enabled)
        {
            using var createdKey = Registry.CurrentUser.CreateSubKey(WindowsStartupRegistryPath);
            createdKey.SetValue(
                runValueName,
                GetWindowsStartupCommand(),
                RegistryValueKind.String);
            createdKey.DeleteValue(LegacyWindowsStartupValueName, false);
            return;
        }

        // OpenSubKey returns null when the key does not exist, hence the null-conditional calls;
        // disabling never creates the key.
        using var currentUserKey = Registry.CurrentUser.OpenSubKey(WindowsStartupRegistryPath, true);
        currentUserKey?.DeleteValue(runValueName, false);
        currentUserKey?.DeleteValue(LegacyWindowsStartupValueName, false);
    }

    private static string GetWindowsStartupCommand()
    {
        // The executable path is quoted so a path containing spaces stays one argument. The
        // profile argument is concatenated directly after the closing quote, and no separator is
        // added here.
        return "\"" + Application.ExecutablePath + "\"" + Program.GetCurrentProfileArgument();
    }

    /// <summary>
    /// Controls are seeded from the current fields, and nothing is written back unless the dialog
    /// closes with OK. The three send buttons act immediately whether or not OK is pressed later,
    /// and they send even when their report is unchecked.
    /// </summary>
    private async Task ShowTelegramReportSelectionDialogAsync()
    {
        using var dialog = new Form
        {
            Text = "텔레그램 보고서 선택",
            StartPosition = WinFormsFormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            ClientSize = new System.Drawing.Size(610, 300),
            BackColor = CurrentUiThemePalette.WindowBackground,
            ForeColor = CurrentUiThemePalette.InfoValueColor
        };

        var intro = new Label
        {
            Text = "받고 싶은 보고서를 선택하세요. 이후 추가되는 보고서도 이 목록에서 관리합니다.",
            AutoSize = false,
            Dock = WinFormsDockStyle.Top,
            Height = 44,
            Padding = new Padding(16, 12, 16, 6),
            ForeColor = CurrentUiThemePalette.DescriptionColor
        };

        var panel = new Panel
        {
            Location = new System.Drawing.Point(14, 48),
            Size = new System.Drawing.Size(582, 174),
            BackColor = CurrentUiThemePalette.CardBackground,
            BorderStyle = BorderStyle.FixedSingle
        };

        // The hourly choice lives in a checkbox on the main form rather than in a plain field, so
        // it is read from and later written back to that control.
        var hourlyCheck = new CheckBox
        {
            Text = "최근 24시간 스캔결과",
            Checked = _sendHourlyDailyScanGraphCheckBox.Checked,
            AutoSize = true,
            Location = new System.Drawing.Point(14, 18),
            ForeColor = CurrentUiThemePalette.InfoValueColor
        };
        var hourlyInfo = new Label
        {
            Text = "매시간 · 매시 5분",
            AutoSize = true,
            Location = new System.Drawing.Point(292, 19),
            ForeColor = CurrentUiThemePalette.DescriptionColor
        };
        var recentSendButton = new Button
        {
            Text = "지금 전송",
            Size = new System.Drawing.Size(92, 28),
            Location = new System.Drawing.Point(474, 10)
        };
        var weeklyCheck = new CheckBox
        {
            Text = "최근 7일 운영·예상 매출",
            Checked = _sendWeeklyStoreReportToTelegram,
            AutoSize = true,
            Location = new System.Drawing.Point(14, 61),
            ForeColor = CurrentUiThemePalette.InfoValueColor
        };
        var weeklyFrequency = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Location = new System.Drawing.Point(268, 54),
            Size = new System.Drawing.Size(104, 26)
        };
        weeklyFrequency.Items.AddRange(new object[] { "매시간", "매일 1회" });
        // Only the stored value "hourly" selects index 0; any other value, including empty or
        // unknown strings, selects the daily option. On apply, index 0 maps back to "hourly" and
        // anything else to "daily".
        weeklyFrequency.SelectedIndex = _weeklyStoreReportFrequency == "hourly" ? 0 : 1;
        // The 00:00 mask expects four digits. The stored time text is loaded as is and normalized
        // again when the dialog is accepted.
        var weeklyTime = new MaskedTextBox("00:00") { Location = new System.Drawing.Point(382, 54), Size = new System.Drawing.Size(62, 26), Text = _weeklyStoreReportDailyTime };
        var weeklySend = new Button { Text = "지금 전송", Size = new System.Drawing.Size(92, 28), Location = new System.Drawing.Point(474, 52) };
        var monthlyCheck = new CheckBox
        {
            Text = "최근 30일 매장별 예상 매출",
            Checked = _sendThirtyDayRevenueReportToTelegram,
            AutoSize = true,
            Location = new System.Drawing.Point(14, 103),
            ForeColor = CurrentUiThemePalette.InfoValueColor
        };
        var monthlyFrequency = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Location = new System.Drawing.Point(268, 96),
            Size = new System.Drawing.Size(104, 26)
        };
        monthlyFrequency.Items.AddRange(new object[] { "매시간", "매일 1회" });
        monthlyFrequency.SelectedIndex = _thirtyDayRevenueReportFrequency == "hourly" ? 0 : 1;
        var monthlyTime = new MaskedTextBox("00:00") { Location = new System.Drawing.Point(382, 96), Size = new System.Drawing.Size(62, 26), Text = _thirtyDayRevenueReportDailyTime };
        var monthlySend = new Button { Text = "지금 전송", Size = new System.Drawing.Size(92, 28), Location = new System.Drawing.Point(474, 94) };
        var scheduleInfo = new Label
        {
            Text = "매일 1회 선택 시 오른쪽 시각에 전송",
            AutoSize = true,
            Location = new System.Drawing.Point(14, 143),
            ForeColor = CurrentUiThemePalette.DescriptionColor
        };

        // A daily time box is editable only when its report is checked and set to daily (index 1).
        // It is called once after wiring so the initial state matches the seeded values.
        void updateTimes()
        {
            weeklyTime.Enabled = weeklyCheck.Checked && weeklyFrequency.SelectedIndex == 1;
            monthlyTime.Enabled = monthlyCheck.Checked && monthlyFrequency.SelectedIndex == 1;
        }

        weeklyCheck.CheckedChanged += (_, _) => updateTimes();
        monthlyCheck.CheckedChanged += (_, _) => updateTimes();
        weeklyFrequency.SelectedIndexChanged += (_, _) => updateTimes();
        monthlyFrequency.SelectedIndexChanged += (_, _) => updateTimes();
        updateTimes();
        // Each send button disables itself while awaiting, so repeated clicks cannot start
        // overlapping sends of the same report. Failures are logged and shown, and finally
        // re-enables the button after both success and exception.
        recentSendButton.Click += async (_, _) =>
        {
            recentSendButton.Enabled = false;
            try { MessageBox.Show(dialog, await SendTelegramReportNowAsync("recent"), "텔레그램 수동 전송", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            catch (Exception exception) { AppendLog("최근 24시간 수동 보고서 전송 실패: " + exception.Message); MessageBox.Show(dialog, exception.Message, "전송 실패", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            finally { recentSendButton.Enabled = true; }
        };
        weeklySend.Click += async (_, _) =>
        {
            weeklySend.Enabled = false;
            try { MessageBox.Show(dialog, await SendTelegramReportNowAsync("weekly"), "텔레그램 수동 전송", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            catch (Exception exception) { AppendLog("주간 수동 보고서 전송 실패: " + exception.Message); MessageBox.Show(dialog, exception.Message, "전송 실패", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            finally { weeklySend.Enabled = true; }
        };
        monthlySend.Click += async (_, _) =>
        {
            monthlySend.Enabled = false;
            try { MessageBox.Show(dialog, await SendTelegramReportNowAsync("monthly"), "텔레그램 수동 전송", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            catch (Exception exception) { AppendLog("월간 수동 보고서 전송 실패: " + exception.Message); MessageBox.Show(dialog, exception.Message, "전송 실패", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            finally { monthlySend.Enabled = true; }
        };

        panel.Controls.Add(hourlyCheck);
        panel.Controls.Add(hourlyInfo);
        panel.Controls.Add(recentSendButton);
        panel.Controls.Add(weeklyCheck);
        panel.Controls.Add(weeklyFrequency);
        panel.Controls.Add(weeklyTime);
        panel.Controls.Add(weeklySend);
        panel.Controls.Add(monthlyCheck);
        panel.Controls.Add(monthlyFrequency);
        panel.Controls.Add(monthlyTime);
        panel.Controls.Add(monthlySend);
        panel.Controls.Add(scheduleInfo);

        // Setting DialogResult on these buttons closes the modal dialog with that result;
        // CancelButton and AcceptButton bind Esc and Enter to them.
        var cancelButton = new Button { Text = "취소", DialogResult = DialogResult.Cancel, Size = new System.Drawing.Size(80, 32), Location = new System.Drawing.Point(430, 246) };
        var okButton = new Button { Text = "적용", DialogResult = DialogResult.OK, Size = new System.Drawing.Size(80, 32), Location = new System.Drawing.Point(516, 246) };
        dialog.Controls.Add(intro);
        dialog.Controls.Add(panel);
        dialog.Controls.Add(cancelButton);
        dialog.Controls.Add(okButton);
        dialog.CancelButton = cancelButton;
        dialog.AcceptButton = okButton;

        // Cancel or closing the window returns here, so the three toggles, frequencies and times
        // stay unchanged.
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // The flag stays set for all the writes, including the checkbox change that raises its
        // CheckedChanged event. Finally clears it even if an assignment throws.
        _isApplyingSettings = true;
        try
        {
            _sendHourlyDailyScanGraphCheckBox.Checked = hourlyCheck.Checked;
            _sendWeeklyStoreReportToTelegram = weeklyCheck.Checked;
            _sendThirtyDayRevenueReportToTelegram = monthlyCheck.Checked;
            _weeklyStoreReportFrequency = weeklyFrequency.SelectedIndex == 0 ? "hourly" : "daily";
            // An unparseable time text falls back to 09:05 through NormalizeReportTime.
            _weeklyStoreReportDailyTime = NormalizeReportTime(weeklyTime.Text);
            _thirtyDayRevenueReportFrequency = monthlyFrequency.SelectedIndex == 0 ? "hourly" : "daily";
            _thirtyDayRevenueReportDailyTime = NormalizeReportTime(monthlyTime.Text);
        }
        finally
        {
            _isApplyingSettings = false;
        }
        // The button label is refreshed before the save is awaited, so it shows the new selection
        // count while the settings are persisted.
        UpdateTelegramReportSelectionButtonText();
        await PersistCurrentSettingsSilentlyAsync("텔레그램 보고서 선택 설정");
    }

    /// <summary>
    /// Returns a user-facing summary or throws. "recent" sends the 24-hour scan graph pages,
    /// "weekly" the seven-day group report, and any other kind the thirty-day revenue report. Pages
    /// are sent one at a time. A "no_recipients" status is tolerated and not counted. Any other
    /// non-ok status throws after earlier pages have already been sent.
    /// </summary>
    private async Task<string> SendTelegramReportNowAsync(string reportKind)
    {
        // A null context also fails this check, because null compared with true is not equal.
        if (_runtimeApiContext?.UsesProductOpsLicense != true)
        {
            throw new InvalidOperationException("통합 라이선스로 연결된 사용자만 수동 전송할 수 있습니다.");
        }
        var sentPages = 0;
        var lastStatus = "ok";
        if (reportKind == "recent")
        {
            var now = DateTime.Now;
            // The cutoff truncates to the start of the current hour and keeps the Kind; at 14:37
            // it becomes 14:00, which is also appended to each caption.
            var cutoff = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, now.Kind);
            foreach (var recentPage in await CreateTelegramRecent24HourScanGraphPagesAsync(cutoff))
            {
                lastStatus = await Program.SendCurrentProductOpsTelegramGraphAsync(recentPage.Caption + $" ({cutoff:HH:mm} 기준)", recentPage.Image, imagePath: null, allowBuiltInFallback: true, messageContextKey: "graph-image");
                if (lastStatus == "ok") sentPages++;
                else if (lastStatus != "no_recipients") throw new InvalidOperationException("최근 24시간 보고서 전송 결과: " + lastStatus);
            }
        }
        else
        {
            // The window ends yesterday, so today is excluded. Weekly spans end-6 through end (7
            // days); otherwise it spans end-29 through end (30 days). With today the 10th, weekly
            // covers the 3rd through the 9th.
            var end = DateOnly.FromDateTime(DateTime.Today.AddDays(-1));
            var start = reportKind == "weekly" ? end.AddDays(-6) : end.AddDays(-29);
            var snapshots = new List<StoreSummarySnapshot>();
            // Snapshots are loaded one day at a time with hourly grouping and concatenated; days
            // without history add nothing.
            for (var date = start; date <= end; date = date.AddDays(1))
            {
                snapshots.AddRange(await StoreHistoryStore.LoadAnalyticsSnapshotsAsync(_historyPath, GetHistoryRetentionDays(), date, UtilizationGrouping.Hourly));
            }

            var entries = BuildSettingsFromInputs().StoreTargets.ToArray();
            // An empty history window and an empty store list raise the same error, before any
            // page is sent.
            if (snapshots.Count == 0 || entries.Length == 0)
            {
                throw new InvalidOperationException("전송할 기간의 저장된 스캔 이력이 없습니다.");
            }
            // Display names are deduplicated case-insensitively, keeping first-seen order. That
            // list drives key normalization and every analytics call below.
            var orderedStoreNames = entries.Select(x => x.DisplayName).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            snapshots = NormalizeSnapshotStoreKeys(snapshots, orderedStoreNames).ToList();
            // Revenue is bucketed daily from the configured rates, snack percents and the interval
            // read from the schedule numeric input. The PC revenue buckets and the store entries
            // are then combined by BuildTelegramTotalRevenueBuckets.
            var revenueReport = StoreAnalytics.BuildRevenueByGrouping(snapshots, orderedStoreNames, GetConfiguredStoreRates(), GetConfiguredStoreSnackPercents(), decimal.ToInt32(_scheduleIntervalNumeric.Value), UtilizationGrouping.Daily);
            var totalRevenue = BuildTelegramTotalRevenueBuckets(revenueReport.PcRevenueBuckets, entries);
            // Active counts and utilization are computed only for the weekly report. The monthly
            // renderer takes revenue alone, and the null fallbacks to empty arrays apply only on
            // the weekly branch.
            IReadOnlyList<StoreMetricBucket>? active = reportKind == "weekly" ? StoreAnalytics.BuildAverageActiveCounts(snapshots, orderedStoreNames, UtilizationGrouping.Daily) : null;
            IReadOnlyList<StoreMetricBucket>? utilization = reportKind == "weekly" ? StoreAnalytics.BuildUtilization(snapshots, orderedStoreNames, UtilizationGrouping.Daily) : null;

            // Stores are grouped by trimmed group name, compared case-insensitively in the current
            // culture, with blank names sharing one unclassified group. Each group gets its own
            // pages, but all groups reuse the window-wide analytics computed above.
            foreach (var groupEntries in entries.GroupBy(x => string.IsNullOrWhiteSpace(x.GroupName) ? "미분류" : x.GroupName.Trim(), StringComparer.CurrentCultureIgnoreCase))
            {
                var groupStoreNames = groupEntries.Select(x => x.DisplayName).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                var pages = reportKind == "weekly"
                    ? TelegramGraphPreviewRenderer.RenderSevenDayGroupReport(groupEntries.Key, end, active ?? Array.Empty<StoreMetricBucket>(), utilization ?? Array.Empty<StoreMetricBucket>(), totalRevenue, groupStoreNames)
                    : TelegramGraphPreviewRenderer.RenderThirtyDayGroupRevenueReport(groupEntries.Key, end, totalRevenue, groupStoreNames);
                foreach (var page in pages)
                {
                    lastStatus = await Program.SendCurrentProductOpsTelegramGraphAsync(page.Caption, page.Image, imagePath: null, allowBuiltInFallback: true, messageContextKey: reportKind == "weekly" ? "weekly-report" : "monthly-revenue");
                    if (lastStatus == "ok") sentPages++;
                    else if (lastStatus != "no_recipients") throw new InvalidOperationException("보고서 전송 결과: " + lastStatus);
                }
            }
        }
        AppendLog($"텔레그램 수동 보고서 {sentPages}장을 사용자에게 전송했습니다.");
        // The no-recipient message is returned only when the last status was no_recipients and no
        // page was sent. If some pages were sent and a later one had no recipients, the count
        // message is returned. If no pages were produced at all, the status stays ok and the count
        // reads zero.
        return lastStatus == "no_recipients" && sentPages == 0 ? "연결된 텔레그램 수신자가 없습니다." : $"사용자 텔레그램으로 보고서 {sentPages}장을 전송했습니다.";
    }

    private void UpdateTelegramReportSelectionButtonText()
    {
        // Counts the enabled reports out of three; zero shows the prompt label instead of a count.
        var count = (_sendHourlyDailyScanGraphCheckBox.Checked ? 1 : 0)
            + (_sendWeeklyStoreReportToTelegram ? 1 : 0)
            + (_sendThirtyDayRevenueReportToTelegram ? 1 : 0);
        _telegramReportSelectionButton.Text = count == 0 ? "텔레그램 보고서 선택..." : $"텔레그램 보고서  {count}개 선택";
    }

    /// <summary>
    /// TimeOnly.TryParse uses the current culture, and a successful parse is reformatted as
    /// invariant 24-hour HH:mm. For example, 9:05 becomes 09:05 and 21:30 stays 21:30; a failed
    /// parse yields 09:05.
    /// </summary>
    private static string NormalizeReportTime(string value) => TimeOnly.TryParse(value, out var time) ? time.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) : "09:05";

    /// <summary>
    /// Runs the probe-only path once. The form is hidden from the taskbar and made fully
    /// transparent, and the policy is fetched with errors shown. After the probe dialog returns,
    /// _allowExit is set before Close.
    /// </summary>
    private async Task InitializePortProbeOnlyAsync()
    {
        if (_initialized)
        {
            return;
        }

        // The flag is set before the first await, so a second call made during initialization
        // returns early.
        _initialized = true;
        Text = "StoreMonitor 포트 검출 [ADMIN]";
        ShowInTaskbar = false;
        Opacity = 0;

        await RefreshProbePortPolicyAsync(force: true, showError: true);
        await ShowPortProbeDialogAsync();
        _allowExit = true;
        Close();
    }

    private async Task InitializeAsync()
    {
        if (_initialized)
        {
            return;
        }

        _initialized = true;
        // Yielding first lets the caller continue; the rest of initialization resumes on a later
        // turn of the UI message loop.
        await Task.Yield();
        if (_isAdminMode)
        {
            AppendLog("관리자 모드가 활성화되었습니다. (-admin)");
        }

        AppendLog("설정을 불러오는 중입니다.");

        try
        {
            // Order matters here. Settings fill the inputs before the graph state loads, its timer
            // starts and the file is sanitized. Later steps read those inputs back through
            // BuildSettingsFromInputs.
            var persistedSettings = await ScanSettings.LoadAsync(_settingsPath);
            ApplySettingsToInputs(persistedSettings);
            await LoadHourlyTelegramGraphStateAsync();
            _hourlyTelegramGraphTimer.Start();
            await SanitizePersistedSettingsFileAsync(persistedSettings);
            AppendLog($"설정 파일 경로: {_settingsPath}");

            // When the startup update coordinator returns true, initialization stops here, and no
            // scheduler, history load or policy sync is started.
            if (await StoreMonitorUpdateCoordinator.TryRunStartupUpdateAsync(this, AppendLog, ExitApplication))
            {
                return;
            }

            // This update check is silent and does not prompt to install; the periodic update
            // timer starts after it completes.
            await CheckStoreMonitorUpdateAsync(showLatestMessage: false, showErrorMessage: false, promptToInstall: false);
            _updateCheckTimer.Start();

            await RefreshProbePortPolicyAsync(force: true, showError: false);

            var settings = BuildSettingsFromInputs();
            await LoadStoreHistoryAsync(settings.HistoryRetentionDays);
            // Exceeding the runtime store limit forces any running scheduler to stop and skips
            // both scheduling and the startup scan.
            if (TryGetRuntimeStoreLimitViolation(settings, out var limitedStoreCount, out var allowedStoreCount))
            {
                HandleStoreLimitExceeded(new StoreLimitExceededException(limitedStoreCount, allowedStoreCount, "자동 스캔 시작"), forceStopSchedulerWhenRunning: true);
            }
            else
            {
                // An interval of zero or less leaves the scheduler off.
                if (settings.ScanIntervalMinutes > 0)
                {
                    StartScheduler(settings, triggerImmediateScan: false);
                }

                if (settings.RunImmediatelyOnStart)
                {
                    // The startup scan is posted through BeginInvoke and its task is discarded
                    // rather than awaited, so initialization finishes first. StartStartupScanAsync
                    // then waits 150 ms before scanning.
                    BeginInvoke(new System.Action(() => _ = StartStartupScanAsync(settings)));
                }
            }

            // The limit is checked again so that, when it is exceeded, the status label is left as
            // the limit handling set it.
            if (!TryGetRuntimeStoreLimitViolation(settings, out _, out _))
            {
                UpdateStatusLabel(_scheduledSettings == null ? "대기 중" : "예약 대기 중");
            }
            UpdateNotificationSummary();
            ShowLicenseNoticeIfNeeded();
        }
        catch (Exception ex)
        {
            // A failure anywhere above, including settings load, update check or history load,
            // ends initialization with an error status, a log line and a dialog. Steps after the
            // failing one do not run.
            UpdateStatusLabel("오류");
            AppendLog($"초기화 실패: {ex.Message}");
            MessageBox.Show(this, ex.Message, "초기화 오류", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private async Task StartStartupScanAsync(ScanSettings settings)
    {
        await Task.Delay(150);
        await StartScanAsync(settings, "시작 스캔", sendTelegramOnSuccess: true);
    }

    /// <summary>
    /// Settings are built from the current inputs, so invalid input, or any exception
    /// StartScanAsync lets escape, shows a warning dialog. Manual scans never send Telegram
    /// messages on success.
    /// </summary>
    private async Task StartManualScanAsync()
    {
        try
        {
            var settings = BuildSettingsFromInputs();
            await StartScanAsync(settings, "수동 스캔", sendTelegramOnSuccess: false);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "입력 확인", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Both admin mode and a runtime context are required. After the modal console closes, the
    /// policy is fetched again quietly so the form picks up any change made in the console.
    /// </summary>
    private async Task ShowAdminConsoleAsync()
    {
        if (!_isAdminMode || _runtimeApiContext == null)
        {
            MessageBox.Show(this, "관리자 모드에서만 열 수 있습니다.", "관리자모드", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var dialog = new AdminConsoleDialog(_runtimeApiContext);
        dialog.ShowDialog(this);
        await RefreshProbePortPolicyAsync(force: true, showError: false);
    }
    /// <summary>
    /// Returns true only when a policy was fetched, parsed and applied. The in-progress flag makes
    /// concurrent calls return false immediately, and finally clears it.
    /// </summary>
    private async Task<bool> RefreshProbePortPolicyAsync(bool force, bool showError)
    {
        if (_runtimeApiContext == null || _probePortSyncInProgress) return false;
        _probePortSyncInProgress = true;
        try
        {
            // Product-ops licenses use a fresh client with the public base URL and a 15-second
            // timeout; otherwise the context builds the client. Trailing slashes are trimmed and
            // exactly one is added, so the relative path is appended to the base rather than
            // replacing its last segment.
            using var client = _runtimeApiContext.UsesProductOpsLicense
                ? new HttpClient { BaseAddress = new Uri(Program.StoreMonitorApiBaseUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(15) }
                : _runtimeApiContext.CreateHttpClient();
            // The endpoint depends on license and mode: the public path for product ops, the admin
            // path in admin mode, and the plain path otherwise.
            var requestUri = _runtimeApiContext.UsesProductOpsLicense ? "api/public/probe-port-policy" : _isAdminMode ? "api/admin/probe-port-policy" : "api/probe-port-policy";
            using var response = await client.GetAsync(requestUri);
            var responseText = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                var message = ExtractJsonMessage(responseText);
                // A message extracted from the JSON body is preferred; otherwise the numeric
                // status code, such as 503, is reported.
                var detail = string.IsNullOrWhiteSpace(message) ? $"포트 정책을 가져오지 못했습니다. ({(int)response.StatusCode})" : message;
                AppendLog("DB 포트 정책 동기화 실패: " + detail);
                if (showError) MessageBox.Show(this, detail, "포트 정책", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            var payload = JsonSerializer.Deserialize<ProbePortPolicyDto>(responseText, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // A JSON null body deserializes to null and counts as failure, with no log entry.
            if (payload == null) return false;
            ApplyProbePortPolicy(payload, force);
            // Only product-ops clients report back the applied version token and port count.
            if (_runtimeApiContext.UsesProductOpsLicense) await Program.ReportProbePortPolicyAppliedAsync(_probePortPolicyVersionToken, _priorityProbePorts.Count);
            SetToolTip(_policySyncButton, $"마지막 동기화: {DateTime.Now:yyyy-MM-dd HH:mm:ss} / 정책 버전: {_probePortPolicyVersionToken}");
            return true;
        }
        catch (Exception ex)
        {
            AppendLog("DB 포트 정책 동기화 예외: " + ex.Message);
            if (showError) MessageBox.Show(this, ex.Message, "포트 정책", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        finally { _probePortSyncInProgress = false; }
    }

    /// <summary>
    /// Normalizes the ports and falls back to the scanner defaults when none remain. The new-policy
    /// test compares the token ordinally and the port list in order against the previous state
    /// before it is overwritten. A reordered list therefore counts as new, and force always logs.
    /// </summary>
    private void ApplyProbePortPolicy(ProbePortPolicyDto payload, bool force)
    {
        var ports = ScanSettings.NormalizePriorityProbePorts(payload.Ports);
        if (ports.Count == 0) ports = LocalNetworkScanner.GetDefaultProbePorts();
        var isNewPolicy = force || !string.Equals(_probePortPolicyVersionToken, payload.VersionToken, StringComparison.Ordinal) || !_priorityProbePorts.SequenceEqual(ports);
        _priorityProbePorts = ports.ToList();
        // Port descriptions are reset to an empty map on every apply.
        _priorityProbePortDescriptions = new Dictionary<int, string>();
        _probePortPolicyVersionToken = payload.VersionToken ?? string.Empty;
        // The refresh interval is clamped to 30–3600 seconds, so 10 becomes 30 and 7200 becomes
        // 3600, then converted to milliseconds. A stopped timer is started, and a running one
        // keeps running with the new interval.
        _probePortRefreshIntervalSeconds = Math.Clamp(payload.RefreshIntervalSeconds, 30, 3600);
        _probePortSyncTimer.Interval = _probePortRefreshIntervalSeconds * 1000;
        if (!_probePortSyncTimer.Enabled) _probePortSyncTimer.Start();
        if (isNewPolicy) AppendLog("DB 포트 정책 적용: " + string.Join(", ", _priorityProbePorts));
    }

    /// <summary>
    /// Admin-only save. Ports are normalized, and an empty result is rejected before any request is
    /// made. The current refresh interval and a note built from sourceLabel are sent with the
    /// ports. On success the server's response is applied with force, so it is always logged.
    /// </summary>
    private async Task SaveProbePortPolicyAsync(IReadOnlyList<int> ports, string sourceLabel)
    {
        if (!_isAdminMode || _runtimeApiContext == null)
        {
            throw new InvalidOperationException("관리자 모드에서만 포트 정책을 저장할 수 있습니다.");
        }

        var normalized = ScanSettings.NormalizePriorityProbePorts(ports);
        if (normalized.Count == 0) throw new InvalidOperationException("저장할 포트가 없습니다.");
        using var client = _runtimeApiContext.CreateHttpClient();
        using var content = new StringContent(JsonSerializer.Serialize(new AdminSaveProbePortPolicyRequestDto(normalized, _probePortRefreshIntervalSeconds, sourceLabel + "에서 저장")), Encoding.UTF8, "application/json");
        using var response = await client.PutAsync("api/admin/probe-port-policy", content);
        var responseText = await response.Content.ReadAsStringAsync();
        // A non-success status throws with the server's message when there is one, otherwise with
        // the numeric status code.
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException(string.IsNullOrWhiteSpace(ExtractJsonMessage(responseText)) ? $"포트 정책 저장에 실패했습니다. ({(int)response.StatusCode})" : ExtractJsonMessage(responseText));
        var payload = JsonSerializer.Deserialize<ProbePortPolicyDto>(responseText, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        if (payload != null) ApplyProbePortPolicy(payload, force: true);
    }
}
