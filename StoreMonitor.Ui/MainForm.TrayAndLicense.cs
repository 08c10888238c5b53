/*
 * Manages the main window's tray behaviour, StoreMonitor update checks, window and tray titles,
 * and the license summary panel. Minimizing a visible window hides it and shows the tray icon, and
 * RestoreFromTray reverses this; ExitApplication raises _allowExit and hides the icon before
 * calling Close. Update checks share _updateCheckInProgress and _pendingStoreMonitorUpdate with
 * UpdateStoreMonitorUpdateUi, which redraws the update button and tray menu item from those two
 * fields. The license panel reads _runtimeApiContext and the target grid, and leaves its latest
 * notice in _lastLicenseNoticeMessage for ShowLicenseNoticeIfNeeded. The licensed store limit also
 * caps how many grid rows can be inserted or kept.
 */
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using StoreMonitor.Core;

namespace StoreMonitor.Ui;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Reads only the uiTheme string from the settings JSON, without the full settings loader. A
    /// missing file, malformed JSON, a non-object root, or a missing or non-string property all
    /// yield null, because every exception is swallowed.
    /// </summary>
    private static string LoadInitialUiThemeKey(string settingsPath)
    {
        try
        {
            if (!File.Exists(settingsPath))
            {
                return null;
            }

            // GetString returns a new string, so the value stays usable after the using block
            // disposes the document.
            using var document = JsonDocument.Parse(File.ReadAllText(settingsPath));
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("uiTheme", out var themeElement)
                && themeElement.ValueKind == JsonValueKind.String)
            {
                return themeElement.GetString();
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Uses the icon embedded in the running executable for the form. If extraction throws or
    /// returns null, the form keeps its current icon.
    /// </summary>
    private void ApplyWindowIcon()
    {
        try
        {
            var executableIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            if (executableIcon is not null)
            {
                Icon = executableIcon;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Picks the tray icon in a fixed order: the form's icon if set, then a fresh extraction from
    /// the executable, then the generic system application icon, so the result is never null.
    /// </summary>
    private Icon GetNotifyIcon()
    {
        if (Icon is not null)
        {
            return Icon;
        }

        try
        {
            var executableIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            if (executableIcon is not null)
            {
                return executableIcon;
            }
        }
        catch
        {
        }

        return SystemIcons.Application;
    }

    private ContextMenuStrip CreateTrayContextMenu()
    {
        // The menu colours come from the theme palette at creation time and are not updated here
        // afterwards.
        var menu = new ContextMenuStrip
        {
            ShowImageMargin = false,
            BackColor = CurrentUiThemePalette.ReadOnlyTextBackground,
            ForeColor = CurrentUiThemePalette.ReadOnlyTextForeground
        };
        menu.Items.Add("창 열기", null, (_, _) => RestoreFromTray());
        // Kept in a field so UpdateStoreMonitorUpdateUi can later change its text and enabled
        // state.
        _trayUpdateMenuItem = new ToolStripMenuItem("업데이트 확인");
        // Passes true for all three flags, so a check started from the tray always reports its
        // outcome in a dialog and offers to install.
        _trayUpdateMenuItem.Click += async (_, _) => await CheckStoreMonitorUpdateAsync(showLatestMessage: true, showErrorMessage: true, promptToInstall: true);
        menu.Items.Add(_trayUpdateMenuItem);
        if (Program.AdminFeaturesEnabled)
        {
            // The label and enabled state come from _isAdminMode when the menu is built; in admin
            // mode the item is shown but disabled.
            var adminModeTrayItem = new ToolStripMenuItem(_isAdminMode
                ? "관리자 모드 실행 중"
                : "관리자 모드 실행 (-admin)")
            {
                Enabled = !_isAdminMode
            };
            adminModeTrayItem.Click += (_, _) => LaunchAdminModeProcess();
            menu.Items.Add(adminModeTrayItem);
        }
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("종료", null, (_, _) => ExitApplication());
        return menu;
    }

    /// <summary>
    /// Starts a second instance of the same executable instead of changing this one. Any current
    /// profile argument is trimmed and placed before the flag, so a profile argument P gives "P
    /// --admin". On failure the error is logged and shown in a dialog, and this instance stays as
    /// it was.
    /// </summary>
    private void LaunchAdminModeProcess()
    {
        try
        {
            var profileArgument = Program.GetCurrentProfileArgument();
            var startInfo = new ProcessStartInfo
            {
                FileName = Application.ExecutablePath,
                WorkingDirectory = AppContext.BaseDirectory,
                UseShellExecute = true,
                Arguments = string.IsNullOrWhiteSpace(profileArgument)
                    ? "--admin"
                    : profileArgument.Trim() + " --admin"
            };

            Process.Start(startInfo);
            AppendLog("관리자 모드 새 창을 실행했습니다. (-admin)");
        }
        catch (Exception ex)
        {
            AppendLog("관리자 모드 실행 실패: " + ex.Message);
            MessageBox.Show(
                this,
                "관리자 모드 실행에 실패했습니다.\r\n" + ex.Message,
                "관리자 모드 실행",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// The tray icon is hidden before Close. This method is also passed to PromptAndRunUpdateAsync
    /// as its exit callback.
    /// </summary>
    private void ExitApplication()
    {
        _allowExit = true;
        _trayIcon.Visible = false;
        Close();
    }

    private void HandleWindowResize()
    {
        // Only a minimize of a visible window moves it to the tray, so a state change while the
        // window is already hidden does not repeat the hide path.
        if (WindowState == FormWindowState.Minimized && Visible)
        {
            MinimizeToTray();
        }
    }

    private void MinimizeToTray()
    {
        // The window is removed from the taskbar so it appears only in the tray. RestoreFromTray
        // undoes this. It is set before Hide: changing it rebuilds the window, which would show a
        // hidden one again.
        ShowInTaskbar = false;
        Hide();
        RefreshTrayIconText();
        _trayIcon.Visible = true;

        // The balloon tip is shown at most once for the form's lifetime.
        if (_trayBalloonShown)
        {
            return;
        }

        try
        {
            _trayIcon.BalloonTipTitle = GetTrayTitleText();
            _trayIcon.BalloonTipText = "최소화되어 트레이에 보관 중입니다. 아이콘을 더블클릭하면 다시 열립니다.";
            _trayIcon.ShowBalloonTip(2000);
        }
        catch
        {
        }

        // The flag is set even when ShowBalloonTip throws, so a failing tip is not retried on
        // every minimize.
        _trayBalloonShown = true;
    }

    /// <summary>
    /// Reverses MinimizeToTray. The taskbar entry comes back before Show, the state returns to
    /// Normal and the window is brought to the front, and the tray icon is then hidden.
    /// </summary>
    private void RestoreFromTray()
    {
        ShowInTaskbar = true;
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
        _trayIcon.Visible = false;
    }

    /// <summary>
    /// A call made while a check is running returns at once. The flag is set before the first await
    /// and cleared in finally, and the UI is refreshed at both ends, so the button and tray item
    /// show the checking state and stay disabled meanwhile. The three flags decide whether
    /// "latest", error and install outcomes appear as dialogs; exceptions are always logged.
    /// </summary>
    private async Task CheckStoreMonitorUpdateAsync(bool showLatestMessage, bool showErrorMessage, bool promptToInstall)
    {
        if (_updateCheckInProgress)
        {
            return;
        }

        _updateCheckInProgress = true;
        UpdateStoreMonitorUpdateUi();

        try
        {
            var snapshot = await StoreMonitorUpdateCoordinator.GetUpdateSnapshotAsync();
            // Holds the snapshot only when it has an update; otherwise the field is cleared so the
            // button falls back to its normal look.
            _pendingStoreMonitorUpdate = snapshot.HasUpdate ? snapshot : null;
            UpdateStoreMonitorUpdateUi();

            // When checking is not possible, nothing further happens. A dialog appears only if
            // errors were requested and the message is not blank.
            if (!snapshot.CanCheck)
            {
                if (showErrorMessage && !string.IsNullOrWhiteSpace(snapshot.ErrorMessage))
                {
                    MessageBox.Show(
                        this,
                        snapshot.ErrorMessage!,
                        "업데이트 확인",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }

                return;
            }

            if (!snapshot.HasUpdate)
            {
                // Clearing the announced id means a later check that finds an update again will
                // show the balloon again.
                _announcedUpdateReleaseId = string.Empty;

                if (showLatestMessage)
                {
                    MessageBox.Show(
                        this,
                        $"현재 최신 버전입니다.{Environment.NewLine}{Environment.NewLine}현재 버전: {snapshot.CurrentDisplay}",
                        "업데이트 확인",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }

                return;
            }

            AppendLog("새 StoreMonitor 버전을 확인했습니다. (" + snapshot.TargetDisplay + ")");
            // The balloon appears only while the app sits in the tray, and once per release id.
            // The id is recorded even when the window is open, so a release found first while the
            // window is visible never gets a balloon later. Example: release A is found with the
            // window open, so there is no balloon and the id becomes A; a later tray check that
            // finds A again also shows none.
            if (_trayIcon.Visible && !string.Equals(_announcedUpdateReleaseId, snapshot.TargetReleaseId, StringComparison.Ordinal))
            {
                try
                {
                    _trayIcon.BalloonTipTitle = "새 업데이트 있음";
                    _trayIcon.BalloonTipText = snapshot.TargetDisplay + " 버전을 설치할 수 있습니다.";
                    _trayIcon.ShowBalloonTip(2500);
                }
                catch
                {
                }
            }
            _announcedUpdateReleaseId = snapshot.TargetReleaseId;

            if (promptToInstall)
            {
                // The callbacks let the coordinator write to this form's log and close the
                // application through ExitApplication.
                await StoreMonitorUpdateCoordinator.PromptAndRunUpdateAsync(
                    this,
                    AppendLog,
                    ExitApplication,
                    snapshot,
                    false,
                    showErrorMessage);
            }
        }
        catch (Exception ex)
        {
            AppendLog("업데이트 확인 실패: " + ex.Message);
            if (showErrorMessage)
            {
                MessageBox.Show(
                    this,
                    ex.Message,
                    "업데이트 확인",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }
        finally
        {
            _updateCheckInProgress = false;
            UpdateStoreMonitorUpdateUi();
        }
    }

    /// <summary>
    /// Derives the label from two states, and a running check takes precedence over a pending
    /// update. Both null checks allow a call before the button or the tray menu exist.
    /// </summary>
    private void UpdateStoreMonitorUpdateUi()
    {
        var updateText = "업데이트 확인";
        var updateTipText = "StoreMonitor 새 버전을 확인합니다.";
        var hasPendingUpdate = _pendingStoreMonitorUpdate is { HasUpdate: true };

        if (_updateCheckInProgress)
        {
            updateText = "확인 중...";
            updateTipText = "업데이트 서버를 확인하는 중입니다.";
        }
        else if (hasPendingUpdate)
        {
            updateText = "새 버전 업데이트";
            updateTipText = "새 버전 " + _pendingStoreMonitorUpdate!.TargetDisplay + " 을(를) 설치합니다.";
        }

        if (_updateButton is not null)
        {
            _updateButton.Text = updateText;
            _updateButton.Enabled = !_updateCheckInProgress;
            SetToolTip(_updateButton, updateTipText);
            if (_updateButton is StateAwareButton updateStateButton)
            {
                // A pending update switches the button to the bright highlight scheme; otherwise
                // it uses the default scheme. Invalidate is needed because only colours change,
                // and that alone does not trigger a repaint.
                if (hasPendingUpdate)
                {
                    updateStateButton.ActiveBackColor = Color.FromArgb(64, 244, 255);
                    updateStateButton.ActiveForeColor = Color.FromArgb(6, 16, 30);
                    updateStateButton.ActiveBorderColor = Color.FromArgb(64, 244, 255);
                }
                else
                {
                    updateStateButton.ActiveBackColor = Color.FromArgb(16, 29, 50);
                    updateStateButton.ActiveForeColor = Color.FromArgb(117, 228, 255);
                    updateStateButton.ActiveBorderColor = Color.FromArgb(52, 117, 150);
                }
                _updateButton.Invalidate();
            }
        }

        if (_trayUpdateMenuItem is not null)
        {
            _trayUpdateMenuItem.Text = updateText;
            _trayUpdateMenuItem.Enabled = !_updateCheckInProgress;
        }
    }

    private string GetBaseWindowTitle()
    {
        return _isAdminMode
            ? "StoreMonitor [ADMIN]"
            : "StoreMonitor";
    }

    /// <summary>
    /// Example: admin mode, store text "AB|CD" and version 1.2.3 give "StoreMonitor [ADMIN] - AB|CD
    /// |    v1.2.3".
    /// </summary>
    private string BuildWindowTitle(string storeTitleText = "")
    {
        var baseTitle = GetBaseWindowTitle();
        var title = string.IsNullOrWhiteSpace(storeTitleText)
            ? baseTitle
            : baseTitle + " - " + storeTitleText;

        return title + "    |    v" + GetProductVersionDisplay();
    }

    /// <summary>
    /// Drops build metadata after '+', so "1.4.0+abc123" becomes "1.4.0". An empty or blank version
    /// shows "-".
    /// </summary>
    private static string GetProductVersionDisplay()
    {
        var normalized = (Application.ProductVersion ?? string.Empty).Trim();
        var plusIndex = normalized.IndexOf('+');
        if (plusIndex >= 0)
        {
            normalized = normalized.Substring(0, plusIndex);
        }

        if (!string.IsNullOrWhiteSpace(normalized))
        {
            return normalized;
        }

        return "-";
    }

    /// <summary>
    /// Same shape as the window title but without the version, and shortened to fit the tray
    /// tooltip.
    /// </summary>
    private string GetTrayTitleText()
    {
        var storeTitleText = BuildCompressedStoreTitleText();
        var baseTitle = GetBaseWindowTitle();
        var title = string.IsNullOrWhiteSpace(storeTitleText)
            ? baseTitle
            : baseTitle + " - " + storeTitleText;

        return TrimNotifyIconText(title);
    }

    /// <summary>
    /// Caps the text at 63 characters. Longer text keeps its first 60 and adds "...", so a
    /// 70-character title becomes exactly 63.
    /// </summary>
    private static string TrimNotifyIconText(string text)
    {
        var normalized = (text ?? string.Empty).Trim();
        if (normalized.Length <= 63)
        {
            return normalized;
        }

        return normalized.Substring(0, 60) + "...";
    }

    /// <summary>
    /// Removes every whitespace character, then keeps at most two characters. "Main Street" gives
    /// "Ma", a single character is kept as is, and blank input gives an empty string that the
    /// caller drops.
    /// </summary>
    private static string CompressStoreNameForTitle(string? storeName)
    {
        var normalized = new string((storeName ?? string.Empty)
            .Where(ch => !char.IsWhiteSpace(ch))
            .ToArray());

        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        return normalized.Length >= 2
            ? normalized.Substring(0, 2)
            : normalized;
    }

    /// <summary>
    /// Example: configured names "Alpha", "  " and "B" give "Al|B".
    /// </summary>
    private string BuildCompressedStoreTitleText()
    {
        var tokens = GetConfiguredStoreNameTokens()
            .Select(CompressStoreNameForTitle)
            .Where(token => !string.IsNullOrWhiteSpace(token));

        return string.Join("|", tokens);
    }

    private void UpdateTitleDisplays()
    {
        Text = BuildWindowTitle(BuildCompressedStoreTitleText());
        RefreshTrayIconText();
    }

    /// <summary>
    /// When the icon is showing, it is hidden while its text changes and then shown again. When it
    /// is hidden, it only receives the new text.
    /// </summary>
    private void RefreshTrayIconText()
    {
        var trayTitle = GetTrayTitleText();
        var wasVisible = _trayIcon.Visible;
        if (wasVisible)
        {
            _trayIcon.Visible = false;
        }
        _trayIcon.Text = trayTitle;
        if (wasVisible)
        {
            _trayIcon.Visible = true;
        }
    }

    /// <summary>
    /// Fills the panel in one of three modes: no runtime context (local run), admin context, or
    /// licensed context. Only the local and licensed branches set _lastLicenseNoticeMessage and the
    /// status label's visibility and height; the admin branch only clears the status text.
    /// </summary>
    private void UpdateNotificationSummary()
    {
        var runtimeContext = _runtimeApiContext;
        if (runtimeContext is null)
        {
            _notificationActionButton.Text = "텔레그램 설정";
            _notificationConnectionValueLabel.Text = "로컬 실행 모드";
            _notificationKeyClipboardValue = null;
            _notificationKeyValueLabel.Text = "연결된 라이선스 없음";
            _notificationPeriodValueLabel.Text = "제한 정보 없음";

            // In local mode the store-limit label instead reports whether both the Telegram bot
            // token and the chat id are filled in.
            var telegramReady = !string.IsNullOrWhiteSpace(_telegramBotTokenTextBox.Text)
                && !string.IsNullOrWhiteSpace(_telegramChatIdTextBox.Text);
            _notificationStoreLimitValueLabel.Text = telegramReady
                ? "텔레그램 알림 설정됨"
                : "로컬 제한 없음";
            _notificationStatusLabel.Text = string.Empty;
            _notificationStatusLabel.Visible = false;
            // Collapsing the label to zero height removes its space from the layout, and clearing
            // the last notice leaves ShowLicenseNoticeIfNeeded nothing to show.
            _notificationStatusLabel.Height = 0;
            _lastLicenseNoticeMessage = null;
            return;
        }

        _notificationActionButton.Text = runtimeContext.UsesProductOpsLicense ? "텔레그램 연결" : "상태 새로고침";
        var configuredStoreCount = GetConfiguredStoreCountFromGrid();
        var targetRowSlotCount = GetTargetRowSlotCount();
        if (runtimeContext.IsAdminMode)
        {
            _notificationConnectionValueLabel.Text = "관리자 연결";
            _notificationKeyValueLabel.Text = !string.IsNullOrWhiteSpace(runtimeContext.LoginId)
                ? runtimeContext.DisplayName + " (" + runtimeContext.LoginId + ")"
                : runtimeContext.DisplayName ?? "관리자";
            _notificationPeriodValueLabel.Text = runtimeContext.ApiBaseUrl;
            _notificationStoreLimitValueLabel.Text = $"현재 설정 {configuredStoreCount}개";
            _notificationStatusLabel.Text = string.Empty;
            return;
        }

        _notificationConnectionValueLabel.Text = runtimeContext.UsesProductOpsLicense
            ? "통합 라이선스 연결"
            : string.IsNullOrWhiteSpace(runtimeContext.KeyName)
                ? "정상 연결"
                : "정상 / " + runtimeContext.KeyName;
        // Holds the full trimmed key, while the label shows only the compressed form. The hand
        // cursor is set only for licenses that are not ProductOps licenses.
        _notificationKeyClipboardValue = string.IsNullOrWhiteSpace(runtimeContext.ApiKey)
            ? null
            : runtimeContext.ApiKey.Trim();
        _notificationKeyValueLabel.Cursor = runtimeContext.UsesProductOpsLicense
            ? Cursors.Default
            : Cursors.Hand;
        _notificationKeyValueLabel.Text = runtimeContext.UsesProductOpsLicense
            ? "lic_ 통합 라이선스"
            : string.IsNullOrWhiteSpace(_notificationKeyClipboardValue)
                ? "표시할 키 없음"
                : CompressApiKeyForDisplay(_notificationKeyClipboardValue);
        _notificationPeriodValueLabel.Text = BuildLicensePeriodSummary(runtimeContext.ValidFromDate, runtimeContext.ValidToDate);
        _notificationStoreLimitValueLabel.Text = BuildStoreLimitSummary(runtimeContext.MaxStoreCount, configuredStoreCount, targetRowSlotCount);
        var noticeMessage = BuildLicenseStatusNotice(runtimeContext.ValidFromDate, runtimeContext.ValidToDate, runtimeContext.MaxStoreCount, configuredStoreCount);
        _notificationStatusLabel.Text = noticeMessage;
        _notificationStatusLabel.Visible = !string.IsNullOrWhiteSpace(noticeMessage);
        // The label is 18 pixels tall when there is a notice and collapses to 0 otherwise.
        _notificationStatusLabel.Height = _notificationStatusLabel.Visible ? 18 : 0;
        _lastLicenseNoticeMessage = noticeMessage;
    }

    /// <summary>
    /// Checks in priority order: license not yet started, expired, three days or fewer left, seven
    /// days or fewer left, store count over the limit; otherwise it returns empty. Remaining days
    /// count today inclusively, so an end day two days after today gives 3 and the urgent message.
    /// The store check runs only when no date message applies, and a limit of zero or less means no
    /// limit.
    /// </summary>
    private static string BuildLicenseStatusNotice(DateOnly? validFromDate, DateOnly? validToDate, int? maxStoreCount, int configuredStoreCount)
    {
        var today = GetKoreaToday();

        if (validFromDate.HasValue && today < validFromDate.Value)
        {
            var daysUntilStart = validFromDate.Value.DayNumber - today.DayNumber;
            return $"라이선스가 아직 시작 전입니다. 시작까지 {daysUntilStart}일 남았습니다.";
        }

        if (validToDate.HasValue)
        {
            if (today > validToDate.Value)
            {
                return "이용 기간이 만료되었습니다. 관리자에게 기간 연장을 요청해 주세요.";
            }

            var daysRemaining = validToDate.Value.DayNumber - today.DayNumber + 1;
            if (daysRemaining <= 3)
            {
                return $"이용 기간이 {daysRemaining}일 남았습니다. 곧 만료되니 기간 연장을 확인해 주세요.";
            }
            if (daysRemaining <= 7)
            {
                return $"이용 기간이 {daysRemaining}일 남았습니다.";
            }
        }

        if (maxStoreCount.HasValue && maxStoreCount.Value > 0 && configuredStoreCount > maxStoreCount.Value)
        {
            return $"허용 매장 수를 초과했습니다. 현재 {configuredStoreCount}개 / 허용 {maxStoreCount.Value}개입니다.";
        }

        return string.Empty;
    }

    /// <summary>
    /// Shows the notice at most once per session and never in admin mode. It relies on
    /// UpdateNotificationSummary having set _lastLicenseNoticeMessage first.
    /// </summary>
    private void ShowLicenseNoticeIfNeeded()
    {
        if (_licenseNoticeShownForCurrentSession || _isAdminMode)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(_lastLicenseNoticeMessage))
        {
            return;
        }

        // The flag is set before the dialog is queued, so a repeated call cannot queue a second
        // one.
        _licenseNoticeShownForCurrentSession = true;
        // BeginInvoke defers the dialog until current message processing ends. The IsDisposed
        // check covers a form closed in between, and the message is read when the dialog is shown,
        // so a later update is what the user sees.
        BeginInvoke(new Action(() =>
        {
            if (IsDisposed)
            {
                return;
            }

            MessageBox.Show(
                this,
                _lastLicenseNoticeMessage,
                "이용 안내",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }));
    }

    /// <summary>
    /// Counts distinct stores, not rows. The key is the store name, compared case-insensitively;
    /// for an unnamed row it is the start IP joined to the normalized end IP. Rows "Shop", "shop"
    /// and two unnamed rows with the same range count as 2.
    /// </summary>
    private int GetConfiguredStoreCountFromGrid()
    {
        var stores = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (DataGridViewRow row in _targetGrid.Rows)
        {
            if (row.IsNewRow || IsTargetRowEffectivelyEmpty(row))
            {
                continue;
            }

            var store = row.Cells["store"].Value?.ToString()?.Trim() ?? string.Empty;
            var startIp = row.Cells["startIp"].Value?.ToString()?.Trim() ?? string.Empty;
            var endIp = row.Cells["endIp"].Value?.ToString()?.Trim() ?? string.Empty;
            var normalizedEnd = NormalizeEndIpInput(startIp, endIp, false);
            var key = string.IsNullOrWhiteSpace(store) ? startIp + "|" + normalizedEnd : store;
            if (!string.IsNullOrWhiteSpace(key))
            {
                stores.Add(key);
            }
        }

        return stores.Count;
    }

    /// <summary>
    /// Counts every row except the grid's new-row placeholder, blank rows included. The insertion
    /// limit is measured against this count.
    /// </summary>
    private int GetTargetRowSlotCount()
    {
        var count = 0;
        foreach (DataGridViewRow row in _targetGrid.Rows)
        {
            if (!row.IsNewRow)
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Null means unlimited: no context, admin mode, or a missing or non-positive maximum.
    /// </summary>
    private int? GetLicensedStoreLimit()
    {
        var runtimeContext = _runtimeApiContext;
        if (runtimeContext is null || runtimeContext.IsAdminMode || runtimeContext.MaxStoreCount is null || runtimeContext.MaxStoreCount.Value <= 0)
        {
            return null;
        }

        return runtimeContext.MaxStoreCount.Value;
    }

    private static bool IsTargetRowEffectivelyEmpty(DataGridViewRow row)
    {
        var store = row.Cells["store"].Value?.ToString()?.Trim() ?? string.Empty;
        var startIp = row.Cells["startIp"].Value?.ToString()?.Trim() ?? string.Empty;
        var endIp = row.Cells["endIp"].Value?.ToString()?.Trim() ?? string.Empty;
        return string.IsNullOrWhiteSpace(store)
            && string.IsNullOrWhiteSpace(startIp)
            && string.IsNullOrWhiteSpace(endIp);
    }

    /// <summary>
    /// Compares row slots, blanks included, with the limit rather than distinct stores. With a
    /// limit of 3 and 3 existing rows it returns false. The dialog appears only when asked for.
    /// </summary>
    private bool CanInsertTargetRow(bool showMessage)
    {
        var licensedStoreLimit = GetLicensedStoreLimit();
        if (licensedStoreLimit is null || licensedStoreLimit.Value <= 0)
        {
            return true;
        }

        if (GetTargetRowSlotCount() < licensedStoreLimit.Value)
        {
            return true;
        }

        if (showMessage)
        {
            MessageBox.Show(
                this,
                $"현재 라이선스는 최대 {licensedStoreLimit.Value}개 매장까지만 설정할 수 있습니다.{Environment.NewLine}{Environment.NewLine}추가 매장이 필요하면 홈페이지에서 라이선스의 허용 매장 수를 늘려 주세요.",
                "매장 설정",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        return false;
    }

    /// <summary>
    /// Removes blank rows from the bottom up until the slot count fits the limit. Filled rows are
    /// never removed, so the grid can stay above the limit. Walking backwards keeps the remaining
    /// indices valid after RemoveAt, and the count is recomputed on every step.
    /// </summary>
    private void TrimExtraBlankTargetRowsToLicensedLimit()
    {
        var licensedStoreLimit = GetLicensedStoreLimit();
        if (licensedStoreLimit is null || licensedStoreLimit.Value <= 0)
        {
            return;
        }

        for (var index = _targetGrid.Rows.Count - 1; index >= 0 && GetTargetRowSlotCount() > licensedStoreLimit.Value; index--)
        {
            var row = _targetGrid.Rows[index];
            if (row.IsNewRow || !IsTargetRowEffectivelyEmpty(row))
            {
                continue;
            }

            _targetGrid.Rows.RemoveAt(index);
        }
    }

    /// <summary>
    /// Dates use MM-dd with the invariant culture. A missing start shows "-" and a missing end
    /// shows a no-limit label; the day arithmetic matches BuildLicenseStatusNotice, with today
    /// counted as a remaining day.
    /// </summary>
    private static string BuildLicensePeriodSummary(DateOnly? validFromDate, DateOnly? validToDate)
    {
        if (validFromDate is null && validToDate is null)
        {
            return "제한 없음";
        }

        var start = validFromDate?.ToString("MM-dd", CultureInfo.InvariantCulture) ?? "-";
        var end = validToDate?.ToString("MM-dd", CultureInfo.InvariantCulture) ?? "제한없음";
        var today = GetKoreaToday();

        if (validFromDate.HasValue && today < validFromDate.Value)
        {
            var days = validFromDate.Value.DayNumber - today.DayNumber;
            return $"{start}~{end} / 시작 {days}일 전";
        }

        if (validToDate.HasValue)
        {
            if (today > validToDate.Value)
            {
                return $"{start}~{end} / 기간 만료";
            }

            var remainingDays = validToDate.Value.DayNumber - today.DayNumber + 1;
            return $"{start}~{end} / {remainingDays}일 남음";
        }

        return $"{start}~{end} / 사용 중";
    }

    /// <summary>
    /// Remaining equals the maximum minus the configured count. A negative value is shown as an
    /// overage, so a maximum of 5 with 7 configured reports 2 over.
    /// </summary>
    private static string BuildStoreLimitSummary(int? maxStoreCount, int configuredStoreCount, int targetRowSlotCount)
    {
        if (maxStoreCount is null || maxStoreCount.Value <= 0)
        {
            return $"사용 {configuredStoreCount} / 제한 없음";
        }

        var remain = maxStoreCount.Value - configuredStoreCount;
        if (remain < 0)
        {
            return $"허용 {maxStoreCount.Value} / 사용 {configuredStoreCount} / {Math.Abs(remain)} 초과";
        }

        return $"허용 {maxStoreCount.Value} / 사용 {configuredStoreCount} / 남은 {remain}";
    }

    /// <summary>
    /// Keys of up to 24 characters are shown whole. Longer keys keep their first 7 and last 8
    /// characters around "...", giving 18 characters.
    /// </summary>
    private static string CompressApiKeyForDisplay(string apiKey)
    {
        var normalized = apiKey?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return "표시할 키 없음";
        }

        if (normalized.Length <= 24)
        {
            return normalized;
        }

        var head = normalized.Substring(0, 7);
        var tail = normalized.Substring(normalized.Length - 8);
        return head + "..." + tail;
    }

    /// <summary>
    /// Drops blank parts, trims the rest and removes case-insensitive duplicates, keeping the
    /// first. ("A", " a ", null, "B") gives "A / B".
    /// </summary>
    private static string BuildJoinedSummary(params string?[] parts)
    {
        return string.Join(" / ", parts
            .Where(part => !string.IsNullOrWhiteSpace(part))
            .Select(part => part!.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Keys of up to 10 characters are returned whole. Longer keys keep their first 6 and last 4
    /// characters around "...".
    /// </summary>
    private static string MaskApiKey(string apiKey)
    {
        var normalized = apiKey?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return "표시할 키 없음";
        }

        if (normalized.Length <= 10)
        {
            return normalized;
        }

        var head = normalized.Substring(0, 6);
        var tail = normalized.Substring(normalized.Length - 4);
        return head + "..." + tail;
    }

    /// <summary>
    /// Converts the local clock to the "Korea Standard Time" zone. If that zone id cannot be found
    /// or the conversion throws, it falls back to the local date.
    /// </summary>
    private static DateOnly GetKoreaToday()
    {
        try
        {
            var koreaZone = TimeZoneInfo.FindSystemTimeZoneById("Korea Standard Time");
            return DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(DateTime.Now, koreaZone));
        }
        catch
        {
            return DateOnly.FromDateTime(DateTime.Now);
        }
    }

    /// <summary>
    /// Prefers settings built from the current inputs. If building them throws, it falls back to
    /// the saved file, or to defaults when no file exists, so the Telegram fields are saved even
    /// while other inputs are invalid. Only the bot token and chat id are overridden.
    /// </summary>
    private async Task PersistNotificationSettingsAsync(string changeLabel)
    {
        ScanSettings currentSettings;
        try
        {
            currentSettings = BuildSettingsFromInputs();
        }
        catch
        {
            currentSettings = File.Exists(_settingsPath)
                ? await ScanSettings.LoadAsync(_settingsPath)
                : new ScanSettings();
        }

        var settings = currentSettings.WithOverrides(
            telegramBotToken: _telegramBotTokenTextBox.Text.Trim(),
            telegramChatId: _telegramChatIdTextBox.Text.Trim());

        await settings.SaveAsync(_settingsPath);
        // The scheduled settings are replaced only when a schedule already exists and the new
        // interval is positive.
        if (_scheduledSettings is not null)
        {
            if (settings.ScanIntervalMinutes > 0)
            {
                _scheduledSettings = settings;
            }
        }

        UpdateNotificationSummary();
        AppendLog(changeLabel);
    }
}
