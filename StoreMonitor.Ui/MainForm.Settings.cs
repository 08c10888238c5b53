using Microsoft.Data.Sqlite;
using StoreMonitor.Core;

namespace StoreMonitor.Ui;

public sealed partial class MainForm : Form
{
    private const string WindowsStartupRegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// The Run value name of builds whose process was still called StoreMonitor.Ui.
    /// </summary>
    private const string LegacyWindowsStartupValueName = "StoreMonitor.Ui";

    /// <summary>
    /// Loads settings into the controls. _isApplyingSettings is raised meanwhile, so handlers that
    /// save on change don't write the half-applied state back.
    /// </summary>
    internal void ApplySettingsToInputs(ScanSettings settings)
    {
        _isApplyingSettings = true;
        try
        {
            _timeoutNumeric.Value = ToSafeNumericValue(_timeoutNumeric, settings.PingTimeoutMs);
            _parallelNumeric.Value = ToSafeNumericValue(_parallelNumeric, settings.MaxDegreeOfParallelism);
            _maxHostsNumeric.Value = ToSafeNumericValue(_maxHostsNumeric, settings.MaxHostsPerSubnet);
            _scheduleIntervalNumeric.Value = ToSafeNumericValue(_scheduleIntervalNumeric, settings.ScanIntervalMinutes);
            _historyRetentionNumeric.Value = ToSafeNumericValue(_historyRetentionNumeric, settings.HistoryRetentionDays);
            _runImmediatelyCheckBox.Checked = settings.RunImmediatelyOnStart;
            _sendHourlyDailyScanGraphCheckBox.Checked = settings.SendHourlyDailyScanGraphToTelegram;
            _sendWeeklyStoreReportToTelegram = settings.SendWeeklyStoreReportToTelegram;
            _sendThirtyDayRevenueReportToTelegram = settings.SendThirtyDayRevenueReportToTelegram;
            _weeklyStoreReportFrequency = settings.WeeklyStoreReportFrequency;
            _weeklyStoreReportDailyTime = settings.WeeklyStoreReportDailyTime;
            _thirtyDayRevenueReportFrequency = settings.ThirtyDayRevenueReportFrequency;
            _thirtyDayRevenueReportDailyTime = settings.ThirtyDayRevenueReportDailyTime;
            _telegramBotTokenTextBox.Text = settings.TelegramBotToken;
            _telegramChatIdTextBox.Text = settings.TelegramChatId;
            // Saved priority ports hold until the server's probe-port policy replaces them.
            if (settings.PriorityProbePorts.Count > 0)
            {
                _priorityProbePorts = settings.PriorityProbePorts.ToList();
                _priorityProbePortDescriptions = settings.PriorityProbePortDescriptions.ToDictionary(entry => entry.Key, entry => entry.Value);
            }

            _targetGrid.Rows.Clear();
            foreach (var entry in settings.StoreTargets)
            {
                WriteTargetRow(_targetGrid.Rows[_targetGrid.Rows.Add()], entry);
            }

            TrimExtraBlankTargetRowsToLicensedLimit();
            // The theme read at start-up is already on; this switches only when the settings bring
            // another one (an import).
            if (!string.Equals(NormalizeUiThemeKey(settings.UiTheme), CurrentUiThemePalette.Key, StringComparison.OrdinalIgnoreCase))
            {
                ApplyUiTheme(settings.UiTheme);
                _isUpdatingUiThemeSelection = true;
                _uiThemeComboBox.SelectedItem = CurrentUiThemePalette;
                _isUpdatingUiThemeSelection = false;
            }

            ApplyMainActionButtonStyles();
        }
        finally
        {
            _isApplyingSettings = false;
        }

        RefreshDerivedTargetColumns();
        UpdateTelegramReportSelectionButtonText();
    }

    /// <summary>
    /// Settings as the controls hold them. WithOverrides runs ScanSettings' checks, so a bad row
    /// throws here with ScanSettings' or NetworkTarget's message.
    /// </summary>
    internal ScanSettings BuildSettingsFromInputs()
    {
        var storeTargets = _targetGrid.Rows.Cast<DataGridViewRow>()
            .Where(row => !row.IsNewRow && !IsTargetRowEffectivelyEmpty(row))
            .Select(ReadTargetRow)
            .ToList();

        return new ScanSettings().WithOverrides(
            storeTargets: storeTargets,
            pingTimeoutMs: decimal.ToInt32(_timeoutNumeric.Value),
            maxDegreeOfParallelism: decimal.ToInt32(_parallelNumeric.Value),
            maxHostsPerSubnet: decimal.ToInt32(_maxHostsNumeric.Value),
            runImmediatelyOnStart: _runImmediatelyCheckBox.Checked,
            scanIntervalMinutes: decimal.ToInt32(_scheduleIntervalNumeric.Value),
            historyRetentionDays: decimal.ToInt32(_historyRetentionNumeric.Value),
            sendHourlyDailyScanGraphToTelegram: _sendHourlyDailyScanGraphCheckBox.Checked,
            sendThirtyDayRevenueReportToTelegram: _sendThirtyDayRevenueReportToTelegram,
            sendWeeklyStoreReportToTelegram: _sendWeeklyStoreReportToTelegram,
            weeklyStoreReportFrequency: _weeklyStoreReportFrequency,
            weeklyStoreReportDailyTime: _weeklyStoreReportDailyTime,
            thirtyDayRevenueReportFrequency: _thirtyDayRevenueReportFrequency,
            thirtyDayRevenueReportDailyTime: _thirtyDayRevenueReportDailyTime,
            priorityProbePorts: _priorityProbePorts,
            priorityProbePortDescriptions: _priorityProbePortDescriptions,
            telegramBotToken: _telegramBotTokenTextBox.Text,
            telegramChatId: _telegramChatIdTextBox.Text,
            uiTheme: CurrentUiThemePalette.Key);
    }

    /// <summary>
    /// Saves the inputs. A refusal is always shown (it names the bad input); showMessage adds the
    /// confirmation for the save button.
    /// </summary>
    internal async Task SaveSettingsAsync(bool showMessage)
    {
        try
        {
            await WriteSettingsFromInputsAsync();
            AppendLog("설정을 저장했습니다.");
            // The saved retention applies at once: older rows leave scan-history.db and the page.
            await ApplyHistoryRetentionAsync(GetHistoryRetentionDays());
            await RefreshStoreSummaryDataAsync(reloadAvailableDates: true);
            if (showMessage)
            {
                MessageBox.Show(this, $"설정을 저장했습니다.{Environment.NewLine}{_settingsPath}", "설정 저장", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        catch (Exception ex)
        {
            AppendLog("설정 저장 실패: " + ex.Message);
            MessageBox.Show(this, ex.Message, "설정 저장", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// For changes saved as they happen: the outcome goes only to the log.
    /// </summary>
    private async Task PersistCurrentSettingsSilentlyAsync(string changeLabel)
    {
        try
        {
            await WriteSettingsFromInputsAsync();
            AppendLog(changeLabel + " 저장 완료");
        }
        catch (Exception ex)
        {
            AppendLog(changeLabel + " 저장 실패: " + ex.Message);
        }
    }

    private async Task WriteSettingsFromInputsAsync()
    {
        var settings = BuildSettingsFromInputs();
        await settings.SaveAsync(_settingsPath);
        // As in PersistNotificationSettingsAsync: a running schedule takes the new settings unless
        // the interval was set to 0.
        if (_scheduledSettings is not null && settings.ScanIntervalMinutes > 0)
        {
            _scheduledSettings = settings;
        }

        UpdateTitleDisplays();
        UpdateNotificationSummary();
    }

    /// <summary>
    /// Rewrites the settings file in the current form (legacy subnets as store ranges, stable
    /// store ids, trimmed values) when what is stored differs from it.
    /// </summary>
    private async Task SanitizePersistedSettingsFileAsync(ScanSettings persistedSettings)
    {
        if (!File.Exists(_settingsPath))
        {
            return;
        }

        try
        {
            var stored = await File.ReadAllTextAsync(_settingsPath);
            var normalized = persistedSettings.ToJson();
            if (string.Equals(stored.Trim(), normalized.Trim(), StringComparison.Ordinal))
            {
                return;
            }

            await File.WriteAllTextAsync(_settingsPath, normalized);
            AppendLog("설정 파일을 현재 형식으로 정리했습니다.");
        }
        catch (Exception ex)
        {
            AppendLog("설정 파일 정리 실패: " + ex.Message);
        }
    }

    private static string ExtractJsonMessage(string? json) => AdminConsoleDialog.ExtractJsonMessage(json);

    private async Task ImportSettingsAndHistoryAsync()
    {
        if (_isImportingWorkspace)
        {
            return;
        }

        if (_isScanning)
        {
            MessageBox.Show(this, "스캔이 끝난 뒤에 다시 시도해 주세요.", "데이터 가져오기", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var folderDialog = new FolderBrowserDialog
        {
            Description = "기존 StoreMonitor 데이터 폴더(scanner-settings.json, scan-history.db가 있는 폴더)를 선택하세요.",
            ShowNewFolderButton = false
        };
        if (folderDialog.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(folderDialog.SelectedPath))
        {
            return;
        }

        if (MessageBox.Show(
                this,
                $"선택한 폴더의 설정과 스캔 이력으로 현재 데이터를 바꿉니다.{Environment.NewLine}현재 파일은 import-backup 폴더에 보관됩니다. 계속할까요?",
                "데이터 가져오기",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        try
        {
            var copiedCount = await ImportWorkspaceFromFolderAsync(folderDialog.SelectedPath);
            MessageBox.Show(this, $"설정과 스캔 이력 파일 {copiedCount}개를 가져왔습니다.", "데이터 가져오기", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            AppendLog("데이터 가져오기 실패: " + ex.Message);
            MessageBox.Show(this, ex.Message, "데이터 가져오기", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Copies scanner-settings.json and the scan-history files of Program.WorkspaceArtifactFileNames
    /// from sourceDirectory into the current profile folder (licence and session files stay as
    /// they are), keeps the replaced files in import-backup\yyyyMMdd-HHmmss, then reloads settings
    /// and history. Returns the number of files copied.
    /// </summary>
    internal async Task<int> ImportWorkspaceFromFolderAsync(string sourceDirectory)
    {
        // The profile folder (Program.GetCurrentStorageDirectory) this window's files live in.
        var targetDirectory = Path.GetDirectoryName(Path.GetFullPath(_settingsPath))!;
        if (string.Equals(
                Path.GetFullPath(sourceDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                Path.GetFullPath(targetDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("지금 사용 중인 데이터 폴더입니다. 가져올 다른 폴더를 선택해 주세요.");
        }

        var fileNames = Program.WorkspaceArtifactFileNames
            .Where(name => name == ScanSettings.DefaultFileName || name.StartsWith("scan-history", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (!fileNames.Any(name => File.Exists(Path.Combine(sourceDirectory, name))))
        {
            throw new InvalidOperationException("선택한 폴더에 가져올 설정(scanner-settings.json)이나 스캔 이력 파일이 없습니다.");
        }

        // A settings file that does not load stops the import before anything is replaced.
        var sourceSettingsPath = Path.Combine(sourceDirectory, ScanSettings.DefaultFileName);
        if (File.Exists(sourceSettingsPath))
        {
            _ = await ScanSettings.LoadAsync(sourceSettingsPath);
        }

        _isImportingWorkspace = true;
        RefreshActionStates();
        try
        {
            // Pooled connections would keep the old database open while it is replaced.
            SqliteConnection.ClearAllPools();
            // A folder with only the older JSON history replaces the database too: the current one is
            // set aside, so the reload below builds a new one from that JSON.
            var importsLegacyHistory = !File.Exists(Path.Combine(sourceDirectory, StoreHistoryStore.DefaultFileName))
                && File.Exists(Path.Combine(sourceDirectory, "scan-history.json"));
            var replacesDatabase = File.Exists(Path.Combine(sourceDirectory, StoreHistoryStore.DefaultFileName)) || importsLegacyHistory;
            var backupDirectory = Path.Combine(targetDirectory, "import-backup", DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            var copiedCount = 0;
            foreach (var name in fileNames)
            {
                var sourcePath = Path.Combine(sourceDirectory, name);
                var targetPath = Path.Combine(targetDirectory, name);
                var staleIfDatabaseReplaced = name.EndsWith("-wal", StringComparison.OrdinalIgnoreCase) || name.EndsWith("-shm", StringComparison.OrdinalIgnoreCase)
                    || (importsLegacyHistory && name == StoreHistoryStore.DefaultFileName);
                if (File.Exists(targetPath) && (File.Exists(sourcePath) || (staleIfDatabaseReplaced && replacesDatabase)))
                {
                    Directory.CreateDirectory(backupDirectory);
                    File.Copy(targetPath, Path.Combine(backupDirectory, name), true);
                }

                if (File.Exists(sourcePath))
                {
                    File.Copy(sourcePath, targetPath, true);
                    copiedCount++;
                }
                else if (staleIfDatabaseReplaced && replacesDatabase && File.Exists(targetPath))
                {
                    // The old journal belongs to the replaced database and must not be replayed
                    // into the imported one; with only JSON history coming in, the old database
                    // itself goes the same way (its copy is in the backup).
                    File.Delete(targetPath);
                }
            }

            var settings = await ScanSettings.LoadAsync(_settingsPath);
            ApplySettingsToInputs(settings);
            await SanitizePersistedSettingsFileAsync(settings);
            _storeSummaryDetailRowsCache.Clear();
            await LoadStoreHistoryAsync(settings.HistoryRetentionDays);
            if (_scheduledSettings is not null)
            {
                if (settings.ScanIntervalMinutes > 0)
                {
                    StartScheduler(settings, triggerImmediateScan: false);
                }
                else
                {
                    StopScheduler(showStoppedMessage: false);
                }
            }

            AppendLog($"데이터 가져오기 완료: {sourceDirectory} (파일 {copiedCount}개)");
            return copiedCount;
        }
        finally
        {
            _isImportingWorkspace = false;
            RefreshActionStates();
        }
    }
}
