/*
 * Calls the API server for Telegram update sync, per-API-key scan settings and the probe-port
 * policy, and rebuilds the API key, license, Telegram recipient and access-log grids from the
 * dialog's in-memory lists. Each server call runs inside ExecuteBusyAsync, which uses the shared
 * _isBusy flag to drop overlapping operations, shows a status message and wait cursor, and
 * restores both in a finally block. Responses are read as text, checked by EnsureSuccess, which
 * throws with the server's "message" field on failure, and then parsed leniently by
 * DeserializeOrDefault. The license rows are built by grouping _apiKeys by LicenseId, and the
 * chosen _selectedLicenseId then narrows which keys GetFilteredApiKeys gives the API key grid.
 */
using System.Net;
using System.Text.Json;
using StoreMonitor.Core;

namespace StoreMonitor.Ui;

sealed partial class AdminConsoleDialog : Form
{
    /// <summary>
    /// When the bot is not configured, only an information box is shown and no request is sent; the
    /// dashboard reload at the end is skipped too, because of the early return.
    /// </summary>
    private async Task SyncTelegramUpdatesAsync(bool showMessage)
    {
        if (!_telegramBotConfigured)
        {
            MessageBox.Show(
                this,
                "텔레그램 봇이 아직 API 서버에 설정되지 않았습니다.\r\n\r\nAPI 서버 appsettings.json 또는 환경변수 TelegramBot__BotToken 에 봇 토큰을 먼저 넣어 주세요.",
                "텔레그램",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        await ExecuteBusyAsync(async () =>
        {
            using var client = _runtimeApiContext.CreateHttpClient();
            // The POST has no body; only the route tells the server what to do.
            using var response = await client.PostAsync("api/admin/telegram/sync-updates", null);
            var responseBody = await response.Content.ReadAsStringAsync();
            EnsureSuccess(response, responseBody);
            // A null payload (empty or unparseable body) still counts as success here, because
            // EnsureSuccess has already passed, so the summary falls back to a generic completion
            // text.
            var payload = DeserializeOrDefault<TelegramSyncUpdatesDto>(responseBody);
            if (showMessage)
            {
                var summary = payload is null
                    ? "텔레그램 동기화를 완료했습니다."
                    : $"텔레그램 동기화 완료{Environment.NewLine}{Environment.NewLine}처리: {payload.ProcessedCount} / 연결: {payload.BoundCount} / 무시: {payload.IgnoredCount}";
                MessageBox.Show(this, summary, "텔레그램", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }, "텔레그램 업데이트를 동기화하는 중입니다.");

        // The dashboard is reloaded quietly after the busy block, since ExecuteBusyAsync would skip
        // a nested busy call.
        await LoadTelegramDashboardAsync(showMessage: false);
    }

    /// <summary>
    /// A 404 from the server means the selected key has no saved settings, and the editor is filled
    /// with defaults instead of reporting an error.
    /// </summary>
    private async Task LoadSelectedScanSettingsAsync(bool showMessage)
    {
        var selectedItem = GetSelectedApiKeyRow();
        if (selectedItem is null)
        {
            MessageBox.Show(this, "먼저 API Key를 선택해 주세요.", "스캔 설정", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        await ExecuteBusyAsync(async () =>
        {
            using var client = _runtimeApiContext.CreateHttpClient();
            using var response = await client.GetAsync($"api/admin/api-keys/{selectedItem.ApiKeyId}/scan-settings");
            var responseBody = await response.Content.ReadAsStringAsync();
            // NotFound is checked before EnsureSuccess, which would otherwise turn the 404 into an
            // exception.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                _settingsNameTextBox.Text = "Default";
                _settingsNotesTextBox.Text = string.Empty;
                _scanSettingsJsonTextBox.Text = new ScanSettings().ToJson();
                _scanSettingsStatusLabel.Text = $"선택 API Key: {selectedItem.KeyName} / 저장된 설정이 없습니다.";
                return;
            }

            EnsureSuccess(response, responseBody);
            // Unlike the Telegram sync, a missing payload throws here, because the text boxes
            // cannot be filled without it.
            var payload = DeserializeOrDefault<AdminScanSettingsDto>(responseBody) ?? throw new InvalidOperationException("스캔 설정 응답을 읽지 못했습니다.");
            _settingsNameTextBox.Text = payload.SettingsName;
            _settingsNotesTextBox.Text = payload.Notes;
            // Indented output with the TimeOnly converter keeps the JSON editor readable and in
            // the same time format that ScanSettings parses.
            _scanSettingsJsonTextBox.Text = JsonSerializer.Serialize(payload.Settings, new JsonSerializerOptions { WriteIndented = true, Converters = { new TimeOnlyJsonConverter() } });
            _scanSettingsStatusLabel.Text = $"선택 API Key: {selectedItem.KeyName} / 마지막 저장: {payload.UpdatedAt:yyyy-MM-dd HH:mm:ss}";
            if (showMessage)
            {
                MessageBox.Show(this, "스캔 설정을 불러왔습니다.", "스캔 설정", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }, "스캔 설정을 불러오는 중입니다.");
    }

    private async Task SaveSelectedScanSettingsAsync()
    {
        var selectedItem = GetSelectedApiKeyRow();
        if (selectedItem is null)
        {
            MessageBox.Show(this, "먼저 API Key를 선택해 주세요.", "스캔 설정", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The editor text is parsed before the busy block begins, so if ScanSettings.FromJson
        // throws, it does so before any status label changes and before any request is sent.
        var normalizedSettings = ScanSettings.FromJson(_scanSettingsJsonTextBox.Text, "관리자 콘솔 JSON");
        await ExecuteBusyAsync(async () =>
        {
            using var client = _runtimeApiContext.CreateHttpClient();
            // The settings travel as a JSON string produced by ToJson inside the request DTO, not
            // as a nested object.
            using var content = CreateJsonContent(new AdminSaveScanSettingsRequestDto(
                _settingsNameTextBox.Text.Trim(),
                normalizedSettings.ToJson(),
                _settingsNotesTextBox.Text.Trim()));
            using var response = await client.PutAsync($"api/admin/api-keys/{selectedItem.ApiKeyId}/scan-settings", content);
            var responseBody = await response.Content.ReadAsStringAsync();
            EnsureSuccess(response, responseBody);
            // The editor is replaced with the normalized JSON only after the server accepts the
            // save, so a failed save leaves the admin's own text in place.
            _scanSettingsJsonTextBox.Text = normalizedSettings.ToJson();
            // The timestamp is the client's local clock at the moment of success, not a value
            // returned by the server.
            _scanSettingsStatusLabel.Text = $"선택 API Key: {selectedItem.KeyName} / 저장 완료: {DateTime.Now:yyyy-MM-dd HH:mm:ss}";
        }, "스캔 설정을 저장하는 중입니다.");
    }

    private async Task ImportLocalSettingsAsync()
    {
        // Only the editor is overwritten; nothing reaches the server until the admin saves.
        _scanSettingsJsonTextBox.Text = (await ScanSettings.LoadAsync(ScanSettings.GetDefaultPath(Program.GetCurrentStorageDirectory()))).ToJson();
        _scanSettingsStatusLabel.Text = "로컬 scanner-settings.json 파일을 불러왔습니다.";
    }

    private void FormatScanSettingsJson()
    {
        // Parsing and serializing again rewrites the text in the same normalized form that a save
        // would send.
        _scanSettingsJsonTextBox.Text = ScanSettings.FromJson(_scanSettingsJsonTextBox.Text, "관리자 콘솔 JSON").ToJson();
        _scanSettingsStatusLabel.Text = "JSON 형식을 정리했습니다.";
    }

    private async Task SaveProbePortPolicyAsync()
    {
        var ports = ScanSettings.ParseProbePorts(_probePortsTextBox.Text);
        // An empty parse result stops the save, so a policy with no ports is never sent.
        if (ports.Count == 0)
        {
            MessageBox.Show(this, "저장할 포트를 1개 이상 입력해 주세요.", "포트 정책", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        await ExecuteBusyAsync(async () =>
        {
            using var client = _runtimeApiContext.CreateHttpClient();
            using var content = CreateJsonContent(new AdminSaveProbePortPolicyRequestDto(
                ports,
                decimal.ToInt32(_probePortRefreshNumeric.Value),
                _probePortNotesTextBox.Text.Trim()));
            using var response = await client.PutAsync("api/admin/probe-port-policy", content);
            var responseBody = await response.Content.ReadAsStringAsync();
            EnsureSuccess(response, responseBody);
        }, "포트 정책을 저장하는 중입니다.");

        // The policy is reloaded so the form shows what the server stored; if the save throws, the
        // exception leaves this method before the reload.
        await LoadProbePortPolicyAsync(showMessage: false);
    }

    /// <summary>
    /// A call made while another is running returns at once without running its action, so a second
    /// click is silently dropped rather than queued. Exceptions from the action reach the caller
    /// after the finally block has cleared the busy state. The three status labels are not reset
    /// afterwards, so they keep the message until other code changes them.
    /// </summary>
    private async Task ExecuteBusyAsync(Func<Task> action, string statusMessage)
    {
        if (_isBusy)
        {
            return;
        }

        // The flag is set before the first await, so a UI event that fires during the awaited
        // action sees the dialog as busy.
        _isBusy = true;
        UseWaitCursor = true;
        _passwordStatusLabel.Text = statusMessage;
        _probePortStatusLabel.Text = statusMessage;
        _telegramStatusLabel.Text = statusMessage;
        // UpdateSelectionState runs once with _isBusy set and again after it is cleared, so the
        // controls follow the busy state on both edges.
        UpdateSelectionState();

        try
        {
            await action();
        }
        finally
        {
            _isBusy = false;
            UseWaitCursor = false;
            UpdateSelectionState();
        }
    }

    private void RefreshApiKeyGrid()
    {
        // Selection must be captured before the rows are cleared, because clearing the grid
        // discards it.
        var previouslySelectedIds = GetSelectedApiKeyRows().Select(item => item.ApiKeyId).ToList();
        // The key being edited takes precedence; otherwise a single previous selection is kept,
        // and a multiple selection yields null here.
        var selectedApiKeyId = _editingApiKeyId ?? (previouslySelectedIds.Count == 1 ? previouslySelectedIds[0] : null);

        _apiKeysGrid.Rows.Clear();
        foreach (var item in GetFilteredApiKeys())
        {
            var rowIndex = _apiKeysGrid.Rows.Add(
                FormatApiKeyDisplayName(item),
                item.KeyPrefix,
                item.RoleName,
                item.IsActive ? "활성" : "비활성",
                FormatCompactDate(item.ValidFromDate),
                FormatCompactDate(item.ValidToDate),
                item.MaxStoreCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                $"{item.ActiveSessionCount}/{item.AllowedConcurrentKeys}",
                FormatCompactDateTime(item.LastUsedAt));

            var row = _apiKeysGrid.Rows[rowIndex];
            row.Tag = item;
            // For a license with three issued keys, the second key's tooltip reads 2/3; a license
            // with one key gets no counter.
            var (currentKeyNumber, issuedKeyCount) = GetApiKeyPositionInLicense(item);
            row.Cells["keyName"].ToolTipText = issuedKeyCount > 1
                ? $"{item.KeyName} 고객 라이선스의 실행 키 {currentKeyNumber}/{issuedKeyCount}"
                : $"{item.KeyName} 고객 라이선스의 실행 키";
            row.Cells["validFromDate"].ToolTipText = FormatDate(item.ValidFromDate);
            row.Cells["validToDate"].ToolTipText = FormatDate(item.ValidToDate);
            row.Cells["seatUsage"].ToolTipText = $"현재 사용 {item.ActiveSessionCount} / 허용 {item.AllowedConcurrentKeys}";
            row.Cells["keyPrefix"].ToolTipText = $"실행 키 Prefix: {item.KeyPrefix}";
            row.Cells["lastUsedAt"].ToolTipText = FormatDateTime(item.LastUsedAt);
        }

        // A multiple selection is restored before the editing id is considered, so with keys 5 and
        // 9 selected both rows are reselected even while another key is being edited.
        if (previouslySelectedIds.Count > 1)
        {
            foreach (DataGridViewRow row in _apiKeysGrid.Rows)
            {
                // Ids whose rows were filtered out are skipped, so the restored selection can
                // shrink.
                if (row.Tag is not AdminApiKeyRow item || !previouslySelectedIds.Contains(item.ApiKeyId))
                {
                    continue;
                }

                row.Selected = true;
                if (_apiKeysGrid.CurrentCell is null)
                {
                    // The current cell goes to the first matching row only, so reselecting more
                    // rows does not move focus.
                    _apiKeysGrid.CurrentCell = row.Cells[0];
                }
            }

            HandleApiKeySelectionChanged();

            return;
        }

        if (selectedApiKeyId is not null)
        {
            SelectApiKeyRowById(selectedApiKeyId.Value);
            return;
        }

        // The flag is one-shot: it is cleared here, so only the next refresh with nothing to
        // restore is affected.
        if (_keepApiKeyGridUnselected)
        {
            _keepApiKeyGridUnselected = false;
            _apiKeysGrid.ClearSelection();
            _apiKeysGrid.CurrentCell = null;
            HandleApiKeySelectionChanged();
            return;
        }

        // With nothing to restore, the grid is left unselected and the selection handler still
        // runs, so dependent panels reset.
        _apiKeysGrid.ClearSelection();
        _apiKeysGrid.CurrentCell = null;
        HandleApiKeySelectionChanged();
    }

    private void RefreshLicenseGrid()
    {
        var previousLicenseId = _selectedLicenseId;

        _licenses.Clear();
        _licenses.AddRange(_apiKeys
            .GroupBy(item => item.LicenseId)
            .Select(group =>
            {
                // Name and allowed seat count come from the most recently updated key in each
                // group, while session counts are summed over all keys. For example, sessions 1, 0
                // and 2 with an allowed count of 5 show as 3/5.
                var latest = group.OrderByDescending(item => item.UpdatedAt).First();
                return new AdminLicenseRow(
                    group.Key,
                    latest.KeyName,
                    latest.AllowedConcurrentKeys,
                    group.Count(),
                    group.Sum(item => item.ActiveSessionCount),
                    group.Max(item => item.LastUsedAt),
                    group.Max(item => item.UpdatedAt));
            })
            .OrderBy(item => item.KeyName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.LicenseId)
            .ToList());

        _licensesGrid.Rows.Clear();
        // The search text and each license name are both passed through ExtractDigits, and a row
        // is kept when the name's result contains the keyword's result ordinally; a blank keyword
        // result disables filtering.
        var keywordDigits = ExtractDigits(_keySearchTextBox.Text);
        var filteredLicenses = string.IsNullOrWhiteSpace(keywordDigits)
            ? _licenses
            : _licenses.Where(item => ExtractDigits(item.KeyName).Contains(keywordDigits, StringComparison.Ordinal));

        foreach (var item in filteredLicenses)
        {
            var rowIndex = _licensesGrid.Rows.Add(
                item.KeyName,
                $"{item.ActiveSessionCount}/{item.AllowedConcurrentKeys}",
                item.IssuedKeyCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                FormatCompactDateTime(item.LastUsedAt));

            var row = _licensesGrid.Rows[rowIndex];
            row.Tag = item;
            row.Cells["keyName"].ToolTipText = $"{item.KeyName} 고객 라이선스";
            row.Cells["seatUsage"].ToolTipText = $"현재 사용 {item.ActiveSessionCount} / 허용 {item.AllowedConcurrentKeys}";
            row.Cells["issuedKeyCount"].ToolTipText = $"발급된 실행 키 수: {item.IssuedKeyCount}";
            row.Cells["lastUsedAt"].ToolTipText = FormatDateTime(item.LastUsedAt);
        }

        // If the previous license is no longer listed, SelectLicenseRowById clears
        // _selectedLicenseId and this method returns, so the first-row default does not apply in
        // that case.
        if (previousLicenseId is not null)
        {
            SelectLicenseRowById(previousLicenseId.Value);
            return;
        }

        // Without a previous choice, the first license is selected, and that choice then narrows
        // the API key grid.
        if (_licensesGrid.Rows.Count > 0)
        {
            _licensesGrid.ClearSelection();
            _licensesGrid.Rows[0].Selected = true;
            _licensesGrid.CurrentCell = _licensesGrid.Rows[0].Cells[0];
            _selectedLicenseId = (_licensesGrid.Rows[0].Tag as AdminLicenseRow)?.LicenseId;
        }
        else
        {
            _licensesGrid.ClearSelection();
            _licensesGrid.CurrentCell = null;
            _selectedLicenseId = null;
        }
    }

    private void RefreshTelegramRecipientGrid()
    {
        _telegramRecipientsGrid.Rows.Clear();

        IEnumerable<AdminTelegramRecipientRow> recipients = _telegramRecipients;
        // Recipients are limited to the key being edited, or else the selected key; with neither,
        // all recipients are shown.
        var selectedApiKeyId = _editingApiKeyId ?? GetSelectedApiKeyRow()?.ApiKeyId;
        if (selectedApiKeyId is not null)
        {
            recipients = recipients.Where(item => item.ApiKeyId == selectedApiKeyId.Value);
        }

        foreach (var item in recipients)
        {
            _telegramRecipientsGrid.Rows.Add(
                item.KeyName,
                item.KeyPrefix,
                item.ChatId,
                string.IsNullOrWhiteSpace(item.TelegramUsername) ? "-" : "@" + item.TelegramUsername,
                item.DisplayName,
                item.IsActive ? "활성" : "비활성",
                FormatDateTime(item.BoundAt),
                FormatDateTime(item.LastMessageAt),
                string.IsNullOrWhiteSpace(item.LastMessageStatus) ? "-" : item.LastMessageStatus,
                string.IsNullOrWhiteSpace(item.LastMessageError) ? "-" : item.LastMessageError);
        }
    }

    /// <summary>
    /// The license filter is applied first and the digit search second. ToList evaluates both right
    /// away, so later changes to _selectedLicenseId do not alter the returned list.
    /// </summary>
    private IReadOnlyList<AdminApiKeyRow> GetFilteredApiKeys()
    {
        var keywordDigits = ExtractDigits(_keySearchTextBox.Text);
        IEnumerable<AdminApiKeyRow> source = _apiKeys;

        if (_selectedLicenseId is not null)
        {
            source = source.Where(item => item.LicenseId == _selectedLicenseId.Value);
        }

        if (!string.IsNullOrWhiteSpace(keywordDigits))
        {
            source = source.Where(item => ExtractDigits(item.KeyName).Contains(keywordDigits, StringComparison.Ordinal));
        }

        return source.ToList();
    }

    /// <summary>
    /// When no visible row carries the id, for example because the search filtered it out,
    /// _selectedLicenseId is cleared, so the key grid is no longer narrowed by license.
    /// </summary>
    private void SelectLicenseRowById(long licenseId)
    {
        foreach (DataGridViewRow row in _licensesGrid.Rows)
        {
            if (row.Tag is not AdminLicenseRow item || item.LicenseId != licenseId)
            {
                continue;
            }

            _licensesGrid.ClearSelection();
            row.Selected = true;
            _licensesGrid.CurrentCell = row.Cells[0];
            _selectedLicenseId = licenseId;
            return;
        }

        _selectedLicenseId = null;
    }

    /// <summary>
    /// If the id has no row, the selection handler still runs, so dependent UI reflects whatever
    /// selection remains.
    /// </summary>
    private void SelectApiKeyRowById(long apiKeyId)
    {
        foreach (DataGridViewRow row in _apiKeysGrid.Rows)
        {
            if (row.Tag is not AdminApiKeyRow item || item.ApiKeyId != apiKeyId)
            {
                continue;
            }

            ActivateApiKeyGridRow(row.Index);
            return;
        }

        HandleApiKeySelectionChanged();
    }

    /// <summary>
    /// A null RequestedStoreCount is shown as "-", and the Success flag is shown as a success or
    /// blocked label.
    /// </summary>
    private void RefreshAccessLogGrid(IReadOnlyList<AdminAccessLogDto> accessLogs)
    {
        _accessLogsGrid.Rows.Clear();
        foreach (var item in accessLogs)
        {
            _accessLogsGrid.Rows.Add(
                FormatDateTime(item.CreatedAt),
                item.KeyName,
                item.KeyPrefix,
                item.EventType,
                item.Success ? "성공" : "차단",
                item.ClientName,
                item.MachineName,
                item.LocalIpAddress,
                item.RemoteIpAddress,
                item.RequestedStoreCount?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "-",
                item.Message);
        }
    }

    /// <summary>
    /// A 500 response with the body {"message":"x"} throws with "x"; with an empty body or no
    /// string message, the text carries the status code, for example 500.
    /// </summary>
    private static void EnsureSuccess(HttpResponseMessage response, string responseBody)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var message = ExtractJsonMessage(responseBody);
        throw new InvalidOperationException(string.IsNullOrWhiteSpace(message) ? $"요청이 실패했습니다. ({(int)response.StatusCode})" : message);
    }

    /// <summary>
    /// Property names match case-insensitively. Any deserialization exception is swallowed, so
    /// malformed JSON returns the same default as an empty body, and callers decide whether a null
    /// is acceptable.
    /// </summary>
    private static T? DeserializeOrDefault<T>(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return default;
        }

        try
        {
            return JsonSerializer.Deserialize<T>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                Converters = { new DateOnlyJsonConverter(), new TimeOnlyJsonConverter() }
            });
        }
        catch
        {
            return default;
        }
    }

    /// <summary>
    /// No naming policy is set, so properties are written with their declared DTO names; only the
    /// DateOnly converter is registered, not the TimeOnly one.
    /// </summary>
    private static StringContent CreateJsonContent<T>(T value)
        => new(JsonSerializer.Serialize(value, new JsonSerializerOptions { Converters = { new DateOnlyJsonConverter() } }), System.Text.Encoding.UTF8, "application/json");

    /// <summary>
    /// Only the first property named "message" (in any casing) with a string value counts. A
    /// non-object root, a non-string value or a parse failure all yield an empty string, so
    /// EnsureSuccess falls back to its generic text.
    /// </summary>
    internal static string ExtractJsonMessage(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return string.Empty;
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return string.Empty;
            }

            foreach (var property in document.RootElement.EnumerateObject())
            {
                if (string.Equals(property.Name, "message", StringComparison.OrdinalIgnoreCase)
                    && property.Value.ValueKind == JsonValueKind.String)
                {
                    return property.Value.GetString() ?? string.Empty;
                }
            }
        }
        catch
        {
        }

        return string.Empty;
    }

    private static string FormatDate(DateOnly? value)
        => value?.ToString("yyyy-MM-dd") ?? "-";

    /// <summary>
    /// The compact form drops the year and is shown in the grid cells; the full yyyy-MM-dd form
    /// from FormatDate is placed in the tooltips.
    /// </summary>
    private static string FormatCompactDate(DateOnly? value)
        => value?.ToString("MM-dd") ?? "-";
}
