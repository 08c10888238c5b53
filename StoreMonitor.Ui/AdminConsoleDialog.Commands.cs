/*
 * Runs the admin console's server commands: loading the key dashboard, the probe port policy and
 * the Telegram binding state, changing the admin password, and issuing, editing, toggling and
 * deleting API keys. Each command builds an HTTP client from _runtimeApiContext and calls an
 * api/admin endpoint inside ExecuteBusyAsync with a progress message. It reads the body as text,
 * passes it to EnsureSuccess, deserializes it into a DTO and copies the result into row lists and
 * controls. The key-changing commands reload the dashboards afterwards so the grids show server
 * state. _editingApiKeyId, _selectedLicenseId, _issuedKeyCanCopy and _telegramBotConfigured carry
 * state between these commands.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json;

namespace StoreMonitor.Ui;

internal sealed partial class AdminConsoleDialog : Form
{
    /// <summary>
    /// Replaces the API key rows with the server's dashboard data and restores the previous
    /// selection. Other commands pass false for showMessage so a reload after their own work shows
    /// no extra confirmation box.
    /// </summary>
    private async Task LoadDashboardAsync(bool showMessage)
    {
        // Both selections are captured before the request because the grids are rebuilt from
        // scratch below. The key being edited takes priority over the highlighted grid row, so an
        // open edit stays selected.
        var previousSelectedLicenseId = _selectedLicenseId;
        var selectedApiKeyId = _editingApiKeyId ?? GetSelectedApiKeyRow()?.ApiKeyId;

        await ExecuteBusyAsync(async () =>
        {
            using var client = _runtimeApiContext.CreateHttpClient();
            using var response = await client.GetAsync("api/admin/dashboard");
            var responseText = await response.Content.ReadAsStringAsync();
            EnsureSuccess(response, responseText);

            var payload = DeserializeOrDefault<AdminDashboardDto>(responseText);
            // DeserializeOrDefault can return null, for example on an empty or malformed body, so
            // that case is turned into an exception here.
            if (payload is null)
            {
                throw new InvalidOperationException("관리자 대시보드 응답을 읽지 못했습니다.");
            }

            // Clear followed by AddRange makes the list mirror the server exactly, so keys removed
            // on the server disappear from the grid.
            _apiKeys.Clear();
            _apiKeys.AddRange(payload.ApiKeys.Select(item => new AdminApiKeyRow(
                item.ApiKeyId,
                item.LicenseId,
                item.KeyName,
                item.KeyPrefix,
                item.RoleName,
                item.IsActive,
                item.ValidFromDate,
                item.ValidToDate,
                item.MaxStoreCount,
                item.AllowedConcurrentKeys,
                item.IssuedKeyCount,
                item.ActiveSessionCount,
                item.SessionTimeoutSeconds,
                item.LastUsedAt,
                item.CreatedAt,
                item.UpdatedAt)));

            // Reassigns the license selection captured at entry before the license grid is
            // rebuilt, so the refresh starts from the choice made before the reload.
            _selectedLicenseId = previousSelectedLicenseId;
            RefreshLicenseGrid();
            RefreshApiKeyGrid();
            // A previously selected key wins over a license. The key grid is refreshed a second
            // time only in the license branch, after the license row is selected, so it reflects
            // that selection.
            if (selectedApiKeyId.HasValue)
            {
                SelectApiKeyRowById(selectedApiKeyId.Value);
            }
            else if (_selectedLicenseId.HasValue)
            {
                SelectLicenseRowById(_selectedLicenseId.Value);
                RefreshApiKeyGrid();
            }

            // Access logs go straight from the payload to the grid and are not kept in a field,
            // unlike the key rows.
            RefreshAccessLogGrid(payload.AccessLogs);
            // Only redraws the existing _telegramRecipients rows, which LoadTelegramDashboardAsync
            // fills; this method does not reload them.
            RefreshTelegramRecipientGrid();
            _sessionSummaryLabel.Text = $"API 서버: {_runtimeApiContext.ApiBaseUrl} / 관리자: {_runtimeApiContext.DisplayName} ({_runtimeApiContext.LoginId})";
            // Runs last so it sees the final license and key selections.
            UpdateSelectionState();

            if (showMessage)
            {
                MessageBox.Show(this, "목록을 새로고침했습니다.", "관리자 콘솔", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }, "목록을 불러오는 중입니다.");
    }

    /// <summary>
    /// Loads the global probe port policy into the editor controls.
    /// </summary>
    private async Task LoadProbePortPolicyAsync(bool showMessage)
    {
        await ExecuteBusyAsync(async () =>
        {
            using var client = _runtimeApiContext.CreateHttpClient();
            using var response = await client.GetAsync("api/admin/probe-port-policy");
            var responseText = await response.Content.ReadAsStringAsync();
            EnsureSuccess(response, responseText);
            var payload = DeserializeOrDefault<AdminProbePortPolicyDto>(responseText)
                ?? throw new InvalidOperationException("포트 정책 응답을 읽지 못했습니다.");

            // The port list becomes comma-separated text, for example [80, 443] becomes "80, 443".
            _probePortsTextBox.Text = string.Join(", ", payload.Ports);
            // The server value is clamped because NumericUpDown throws when Value is outside
            // Minimum..Maximum. With a range of 10–3600, a value of 5 becomes 10 and 9000 becomes
            // 3600.
            _probePortRefreshNumeric.Value = Math.Min(
                _probePortRefreshNumeric.Maximum,
                Math.Max(_probePortRefreshNumeric.Minimum, payload.RefreshIntervalSeconds));
            // Null notes become an empty string so the text box is cleared rather than keeping old
            // text.
            _probePortNotesTextBox.Text = payload.Notes ?? string.Empty;
            _probePortStatusLabel.Text = $"전역 포트 정책 버전: {payload.VersionToken} / 수정자: {payload.UpdatedBy} / 수정시각: {payload.UpdatedAt:yyyy-MM-dd HH:mm:ss}";

            if (showMessage)
            {
                MessageBox.Show(this, "포트 정책을 불러왔습니다.", "포트 정책", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }, "포트 정책을 불러오는 중입니다.");
    }

    /// <summary>
    /// Replaces the Telegram recipient rows and records whether the server has a bot configured.
    /// </summary>
    private async Task LoadTelegramDashboardAsync(bool showMessage)
    {
        await ExecuteBusyAsync(async () =>
        {
            using var client = _runtimeApiContext.CreateHttpClient();
            using var response = await client.GetAsync("api/admin/telegram/dashboard");
            var responseText = await response.Content.ReadAsStringAsync();
            EnsureSuccess(response, responseText);

            var payload = DeserializeOrDefault<AdminTelegramDashboardDto>(responseText)
                ?? throw new InvalidOperationException("텔레그램 대시보드 응답을 읽지 못했습니다.");

            _telegramRecipients.Clear();
            _telegramRecipients.AddRange(payload.Recipients.Select(item => new AdminTelegramRecipientRow(
                item.RecipientId,
                item.ApiKeyId,
                item.KeyName,
                item.KeyPrefix,
                item.ChatId,
                item.TelegramUsername,
                item.DisplayName,
                item.IsActive,
                item.BoundAt,
                item.LastMessageAt,
                item.LastMessageStatus,
                item.LastMessageError)));
            RefreshTelegramRecipientGrid();

            // The cached flag is what IssueTelegramBindingLinkAsync checks. Linking is refused
            // until this method has loaded a payload that reports a configured bot.
            _telegramBotConfigured = payload.BotConfigured;
            // Builds the status from three parts: the bot name or a not-configured note, the last
            // sync time converted to local time or a no-sync note, and an error suffix added only
            // when LastError has text.
            _telegramStatusLabel.Text =
                (payload.BotConfigured ? "봇 @" + payload.BotUsername : "봇 미설정") +
                " / " +
                (payload.LastSyncAt.HasValue ? $"마지막 동기화: {payload.LastSyncAt.Value.ToLocalTime():yyyy-MM-dd HH:mm:ss}" : "아직 동기화 이력이 없습니다.") +
                (string.IsNullOrWhiteSpace(payload.LastError) ? string.Empty : " / 최근 오류: " + payload.LastError);

            // Clears any earlier link when the bot is not configured, so no stale link is left to
            // copy.
            if (!payload.BotConfigured)
            {
                _telegramBindingLinkTextBox.Clear();
                _telegramLinkStatusLabel.Text = "API 서버의 TelegramBot:BotToken 값을 먼저 설정해 주세요.";
            }

            if (showMessage)
            {
                MessageBox.Show(this, "텔레그램 바인딩 상태를 불러왔습니다.", "텔레그램", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }, "텔레그램 바인딩 상태를 불러오는 중입니다.");
    }

    /// <summary>
    /// Validates the three password boxes locally before anything is sent to the server.
    /// </summary>
    private async Task ChangePasswordAsync()
    {
        var currentPassword = _currentPasswordTextBox.Text;
        var newPassword = _newPasswordTextBox.Text;
        var confirmPassword = _confirmPasswordTextBox.Text;

        // Only the current and new passwords are checked for blank input. A blank confirmation
        // fails the mismatch check below, because the new password is known to be non-blank by
        // then.
        if (string.IsNullOrWhiteSpace(currentPassword) || string.IsNullOrWhiteSpace(newPassword))
        {
            MessageBox.Show(this, "현재 비밀번호와 새 비밀번호를 입력해 주세요.", "비밀번호 변경", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Ordinal comparison matches characters exactly, with no case folding or culture rules.
        if (!string.Equals(newPassword, confirmPassword, StringComparison.Ordinal))
        {
            MessageBox.Show(this, "새 비밀번호 확인 값이 일치하지 않습니다.", "비밀번호 변경", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        await ExecuteBusyAsync(async () =>
        {
            using var client = _runtimeApiContext.CreateHttpClient();
            using var content = CreateJsonContent(new AdminChangePasswordRequestDto(currentPassword, newPassword));
            using var response = await client.PostAsync("api/admin/change-password", content);
            var responseText = await response.Content.ReadAsStringAsync();
            EnsureSuccess(response, responseText);

            // The boxes are cleared only after EnsureSuccess returns, so if it throws, the typed
            // values stay in place for a retry.
            _currentPasswordTextBox.Clear();
            _newPasswordTextBox.Clear();
            _confirmPasswordTextBox.Clear();
            _passwordStatusLabel.Text = "비밀번호를 변경했습니다.";
            MessageBox.Show(this, "비밀번호를 변경했습니다.", "비밀번호 변경", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }, "비밀번호를 변경하는 중입니다.");
    }

    private async Task IssueApiKeyAsync()
    {
        var selectedLicenseForIssue = GetSelectedLicenseRow();
        // A license has a free seat while IssuedKeyCount is below AllowedConcurrentKeys. With 3
        // allowed and 2 issued this is true; with 3 of 3, or with no license selected, it is
        // false.
        var canIssueAnotherKeyForSelectedLicense = selectedLicenseForIssue is not null
            && selectedLicenseForIssue.IssuedKeyCount < selectedLicenseForIssue.AllowedConcurrentKeys;

        // When a key is being edited or selected and no free seat is available, the first click
        // only switches to new-issue mode and returns. The user must press the button again to
        // issue.
        if ((_editingApiKeyId.HasValue || GetSelectedApiKeyRow() is not null) && !canIssueAnotherKeyForSelectedLicense)
        {
            SwitchToNewIssueMode(
                true,
                "새 API Key 발급 모드로 전환했습니다. 휴대폰 번호와 조건을 확인한 뒤 다시 발급하세요.");
            MessageBox.Show(
                this,
                "기존 키가 선택된 상태에서는 바로 새 발급을 진행하지 않습니다.\r\n\r\n실수로 같은 매장에 중복 발급되는 일을 막기 위해 먼저 새 발급 모드로 전환했습니다. 값 확인 후 한 번 더 눌러 주세요.",
                "API Key 발급",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        // The key name must parse as a phone number. The normalized form is written back so the
        // user sees exactly what will be sent.
        if (!TryNormalizePhoneNumber(_keyNameTextBox.Text, out var normalizedPhoneNumber, out var inputError))
        {
            MessageBox.Show(this, inputError, "API Key 발급", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        _keyNameTextBox.Text = normalizedPhoneNumber;

        // Only the date parts are compared, so times picked on the same day never fail this check.
        if (_validToPicker.Value.Date < _validFromPicker.Value.Date)
        {
            MessageBox.Show(this, "종료일은 시작일보다 빠를 수 없습니다.", "API Key 발급", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        await ExecuteBusyAsync(async () =>
        {
            using var client = _runtimeApiContext.CreateHttpClient();
            // decimal.ToInt32 truncates toward zero when converting the spinner values. The role
            // is null when nothing is selected in the combo box.
            using var content = CreateJsonContent(new AdminIssueApiKeyRequestDto(
                normalizedPhoneNumber,
                DateOnly.FromDateTime(_validFromPicker.Value.Date),
                DateOnly.FromDateTime(_validToPicker.Value.Date),
                decimal.ToInt32(_maxStoreCountNumeric.Value),
                decimal.ToInt32(_allowedConcurrentKeysNumeric.Value),
                decimal.ToInt32(_sessionTimeoutNumeric.Value),
                _roleComboBox.SelectedItem?.ToString()));
            using var response = await client.PostAsync("api/admin/api-keys", content);
            var responseText = await response.Content.ReadAsStringAsync();
            EnsureSuccess(response, responseText);

            var payload = DeserializeOrDefault<AdminIssuedApiKeyDto>(responseText)
                ?? throw new InvalidOperationException("발급 응답을 읽지 못했습니다.");

            // The plain-text key is only available in this response. _issuedKeyCanCopy marks the
            // box as holding a real key rather than a notice.
            _issuedKeyTextBox.Text = payload.PlainTextKey;
            _issuedKeyCanCopy = true;
            _editingApiKeyId = null;
            // When the license now has more than one key, the status shows the key count;
            // otherwise it shows the seat count.
            _keyEditorStatusLabel.Text = payload.IssuedKeyCount > 1
                ? $"새 실행 키 발급 완료: {payload.KeyName} / 같은 고객 라이선스 아래 {payload.IssuedKeyCount}개 키"
                : $"새 실행 키 발급 완료: {payload.KeyName} / 좌석 {payload.AllowedConcurrentKeys}개";
        }, "API Key를 발급하는 중입니다.");

        // Runs after ExecuteBusyAsync returns and reuses the status text set inside it. Both
        // dashboards are then reloaded because key counts and recipient key names may have
        // changed.
        SwitchToNewIssueMode(true, _keyEditorStatusLabel.Text + " / 아래 복사 영역에서 지금 바로 복사하세요.");
        await LoadDashboardAsync(false);
        await LoadTelegramDashboardAsync(false);
    }

    private async Task UpdateSelectedApiKeyAsync()
    {
        var selectedItem = GetSelectedApiKeyRow();
        // An update needs both a highlighted row and an active edit, but the URL uses the
        // highlighted row's id, not _editingApiKeyId.
        if (selectedItem is null || _editingApiKeyId is null)
        {
            MessageBox.Show(this, "수정할 API Key를 먼저 목록에서 선택해 주세요.", "API Key 수정", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (!TryNormalizePhoneNumber(_keyNameTextBox.Text, out var normalizedPhoneNumber, out var inputError))
        {
            MessageBox.Show(this, inputError, "API Key 수정", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        _keyNameTextBox.Text = normalizedPhoneNumber;

        if (_validToPicker.Value.Date < _validFromPicker.Value.Date)
        {
            MessageBox.Show(this, "종료일은 시작일보다 빠를 수 없습니다.", "API Key 수정", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        await ExecuteBusyAsync(async () =>
        {
            using var client = _runtimeApiContext.CreateHttpClient();
            using var content = CreateJsonContent(new AdminUpdateApiKeyRequestDto(
                normalizedPhoneNumber,
                DateOnly.FromDateTime(_validFromPicker.Value.Date),
                DateOnly.FromDateTime(_validToPicker.Value.Date),
                decimal.ToInt32(_maxStoreCountNumeric.Value),
                decimal.ToInt32(_allowedConcurrentKeysNumeric.Value),
                decimal.ToInt32(_sessionTimeoutNumeric.Value),
                _roleComboBox.SelectedItem?.ToString()));
            using var response = await client.PutAsync($"api/admin/api-keys/{selectedItem.ApiKeyId}", content);
            var responseText = await response.Content.ReadAsStringAsync();
            EnsureSuccess(response, responseText);
            // The payload may be null here without an error being raised. The prefix and status
            // text then fall back to the selected row's values.
            var payload = DeserializeOrDefault<AdminApiKeyDto>(responseText);
            // Copying is disabled because the box now holds an explanatory message instead of a
            // key.
            _issuedKeyCanCopy = false;
            _issuedKeyTextBox.Text = "기존 키는 해시만 저장되어 평문을 다시 보여줄 수 없습니다. Prefix: " + (payload?.KeyPrefix ?? selectedItem.KeyPrefix);
            // The DTO is converted into a row so the same BuildKeyEditorStatus formatting used
            // elsewhere can be applied.
            _keyEditorStatusLabel.Text = payload is null
                ? "선택 키 수정 완료: " + selectedItem.KeyName
                : BuildKeyEditorStatus(new AdminApiKeyRow(payload.ApiKeyId, payload.LicenseId, payload.KeyName, payload.KeyPrefix, payload.RoleName, payload.IsActive, payload.ValidFromDate, payload.ValidToDate, payload.MaxStoreCount, payload.AllowedConcurrentKeys, payload.IssuedKeyCount, payload.ActiveSessionCount, payload.SessionTimeoutSeconds, payload.LastUsedAt, payload.CreatedAt, payload.UpdatedAt), "선택 키 수정 완료");
        }, "선택 API Key를 수정하는 중입니다.");

        SwitchToNewIssueMode(false, _keyEditorStatusLabel.Text + " / 신규 발급 대기 상태로 전환했습니다.");
        await LoadDashboardAsync(false);
        await LoadTelegramDashboardAsync(false);
    }

    private void CopyIssuedKey()
    {
        // Blank text returns early because Clipboard.SetText throws on a null or empty string.
        if (string.IsNullOrWhiteSpace(_issuedKeyTextBox.Text))
        {
            return;
        }

        Clipboard.SetText(_issuedKeyTextBox.Text);
        MessageBox.Show(this, "발급 키를 클립보드에 복사했습니다.", "API Key 발급", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Sends one state request per selected row, one after another on a single client. If
    /// EnsureSuccess throws partway through, earlier rows keep their new state and later rows are
    /// not sent.
    /// </summary>
    private async Task UpdateSelectedKeyStateAsync(bool isActive)
    {
        var selectedItems = GetSelectedApiKeyRows();
        if (selectedItems.Count == 0)
        {
            return;
        }

        await ExecuteBusyAsync(async () =>
        {
            using var client = _runtimeApiContext.CreateHttpClient();
            foreach (var selectedItem in selectedItems)
            {
                using var content = CreateJsonContent(new AdminSetApiKeyStateRequestDto(isActive));
                using var response = await client.PutAsync($"api/admin/api-keys/{selectedItem.ApiKeyId}/state", content);
                var responseText = await response.Content.ReadAsStringAsync();
                EnsureSuccess(response, responseText);
            }
        }, "API Key 상태를 변경하는 중입니다.");

        // Only the key dashboard is reloaded here; the Telegram dashboard is left as it was.
        await LoadDashboardAsync(false);
    }

    private async Task DeleteSelectedApiKeyAsync()
    {
        var selectedItems = GetSelectedApiKeyRows();
        if (selectedItems.Count == 0)
        {
            return;
        }

        // One key is shown as name and prefix. Several keys are shown as a count line plus at most
        // five entries, and "..." is added when there are more. With 7 selected, the list shows
        // the count, 5 entries and "...".
        var summary = selectedItems.Count == 1
            ? selectedItems[0].KeyName + " / " + selectedItems[0].KeyPrefix
            : $"{selectedItems.Count}개 키 선택됨{Environment.NewLine}" + string.Join(
                Environment.NewLine,
                selectedItems.Take(5).Select(item => item.KeyName + " / " + item.KeyPrefix)) + (selectedItems.Count > 5 ? Environment.NewLine + "..." : string.Empty);

        // Button2, which is No, is the default, so pressing Enter does not delete anything.
        var result = MessageBox.Show(
            this,
            $"선택한 키를 삭제하시겠습니까?{Environment.NewLine}{Environment.NewLine}{summary}{Environment.NewLine}관련 접속 로그와 세션도 함께 정리됩니다.",
            "API Key 삭제",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2);

        if (result != DialogResult.Yes)
        {
            return;
        }

        await ExecuteBusyAsync(async () =>
        {
            using var client = _runtimeApiContext.CreateHttpClient();
            foreach (var selectedItem in selectedItems)
            {
                using var response = await client.DeleteAsync($"api/admin/api-keys/{selectedItem.ApiKeyId}");
                var responseText = await response.Content.ReadAsStringAsync();
                EnsureSuccess(response, responseText);
            }

            // The issued-key box is cleared because it may hold a key that was just deleted.
            _issuedKeyTextBox.Clear();
            _issuedKeyCanCopy = false;
            _keyEditorStatusLabel.Text = selectedItems.Count == 1 ? "선택 키를 삭제했습니다: " + selectedItems[0].KeyName : $"{selectedItems.Count}개 키를 삭제했습니다.";
        }, "선택 API Key를 삭제하는 중입니다.");

        ResetKeyEditor(false);
        await LoadDashboardAsync(false);
        await LoadTelegramDashboardAsync(false);
    }

    /// <summary>
    /// Requests a time-limited Telegram deep link for one selected key. A configured bot, as cached
    /// by LoadTelegramDashboardAsync, is required first.
    /// </summary>
    private async Task IssueTelegramBindingLinkAsync()
    {
        if (!_telegramBotConfigured)
        {
            MessageBox.Show(
                this,
                "텔레그램 봇이 아직 API 서버에 설정되지 않았습니다.\r\n\r\nAPI 서버 appsettings.json 또는 환경변수 TelegramBot__BotToken 에 봇 토큰을 먼저 넣어 주세요.",
                "텔레그램 연결",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        var selectedItem = GetSelectedApiKeyRow();
        if (selectedItem is null)
        {
            MessageBox.Show(this, "먼저 API Key를 선택해 주세요.", "텔레그램 연결", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        await ExecuteBusyAsync(async () =>
        {
            using var client = _runtimeApiContext.CreateHttpClient();
            // The request has no body; the key id in the path identifies the key.
            using var response = await client.PostAsync($"api/admin/api-keys/{selectedItem.ApiKeyId}/telegram-binding-link", content: null);
            var responseText = await response.Content.ReadAsStringAsync();
            EnsureSuccess(response, responseText);

            var payload = DeserializeOrDefault<AdminTelegramBindingLinkDto>(responseText)
                ?? throw new InvalidOperationException("텔레그램 연결 링크 응답을 읽지 못했습니다.");
            _telegramBindingLinkTextBox.Text = payload.DeepLinkUrl;
            // ExpiresAt is shown in local time, formatted the same way as the sync time in the
            // status label.
            _telegramLinkStatusLabel.Text = $"선택 키: {payload.KeyName} / 만료: {payload.ExpiresAt.ToLocalTime():yyyy-MM-dd HH:mm:ss}";
        }, "텔레그램 연결 링크를 발급하는 중입니다.");
    }

    private void CopyTelegramBindingLink()
    {
        // Blank text returns early for the same reason as CopyIssuedKey: Clipboard.SetText rejects
        // empty strings.
        if (string.IsNullOrWhiteSpace(_telegramBindingLinkTextBox.Text))
        {
            return;
        }

        Clipboard.SetText(_telegramBindingLinkTextBox.Text);
        MessageBox.Show(this, "텔레그램 연결 링크를 클립보드에 복사했습니다.", "텔레그램", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
}
