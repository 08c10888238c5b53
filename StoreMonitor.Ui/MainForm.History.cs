/*
 * Keeps the store summary history view in step with scan results and stored history. Scan reports
 * are folded into per-store snapshots, and their detail rows go into
 * `_storeSummaryDetailRowsCache`, keyed by the snapshot timestamp in round-trip format. The detail
 * dialog reads rows from that cache first, then from the snapshot, then from the history file.
 * Grid columns from index 2 onward are matched to stores by header text. The context menu enables
 * its items by fixed position. Available history dates set the date picker's range, and the
 * suppress flag is raised while that range is rewritten.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using StoreMonitor.Core;

namespace StoreMonitor.Ui;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Configured names are used in configured order, with blanks and case-insensitive duplicates
    /// dropped, so ["A", "a", " "] gives ["A"]. Only when nothing is left does the list fall back
    /// to every result key across all loaded snapshots, sorted case-insensitively.
    /// </summary>
    private IReadOnlyList<string> GetSummaryStoreNames()
    {
        var configuredNames = GetConfiguredStoreNames()
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (configuredNames.Count > 0)
        {
            return configuredNames;
        }

        return _storeSummarySnapshots
            .SelectMany(snapshot => snapshot.Results.Keys)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// A configured colour always wins. Any other store takes a palette entry by its position in
    /// storeNames, modulo the palette length. With a 3-colour palette, the store at index 4 gets
    /// entry 1, even when the stores before it are configured.
    /// </summary>
    private IReadOnlyDictionary<string, Color> GetSummaryStoreColorMap(IReadOnlyList<string> storeNames)
    {
        // The configured map is copied with a case-insensitive comparer, so lookups ignore case
        // whatever comparer the source map uses.
        var configured = new Dictionary<string, Color>(GetConfiguredStoreColorMap(), StringComparer.OrdinalIgnoreCase);
        var mapped = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase);

        for (var index = 0; index < storeNames.Count; index++)
        {
            var storeName = storeNames[index];
            if (configured.TryGetValue(storeName, out var configuredColor))
            {
                mapped[storeName] = configuredColor;
                continue;
            }

            mapped[storeName] = StoreColorOptions[index % StoreColorOptions.Length].Color;
        }

        return mapped;
    }

    /// <summary>
    /// The query is lazy and newest first. Each enumeration re-reads `_storeSummarySnapshots`, so
    /// callers see the current list.
    /// </summary>
    private IEnumerable<StoreSummarySnapshot> GetStoreSummarySnapshotsForView()
    {
        return _storeSummarySnapshots
            .OrderByDescending(snapshot => snapshot.Timestamp);
    }

    /// <summary>
    /// Null means the date filter is off. Otherwise only the date part of the picker value is used.
    /// </summary>
    private DateOnly? GetStoreSummaryFilterDate()
    {
        return _isStoreSummaryDateFilterEnabled
            ? DateOnly.FromDateTime(_storeSummaryDatePicker.Value.Date)
            : null;
    }

    /// <summary>
    /// The target is clamped to MinDate/MaxDate before it is assigned, because DateTimePicker
    /// throws when Value falls outside that range. Stepping -1 from MinDate leaves the picker on
    /// MinDate.
    /// </summary>
    private void MoveStoreSummaryDate(int dayOffset)
    {
        var targetDate = _storeSummaryDatePicker.Value.Date.AddDays(dayOffset);
        if (targetDate < _storeSummaryDatePicker.MinDate)
        {
            targetDate = _storeSummaryDatePicker.MinDate;
        }
        else if (targetDate > _storeSummaryDatePicker.MaxDate)
        {
            targetDate = _storeSummaryDatePicker.MaxDate;
        }

        _storeSummaryDatePicker.Value = targetDate;
    }

    private void GoToTodayStoreSummaryDate()
    {
        // Today is clamped the same way, since MinDate/MaxDate come from the stored history dates.
        var targetDate = DateTime.Today;
        if (targetDate < _storeSummaryDatePicker.MinDate)
        {
            targetDate = _storeSummaryDatePicker.MinDate;
        }
        else if (targetDate > _storeSummaryDatePicker.MaxDate)
        {
            targetDate = _storeSummaryDatePicker.MaxDate;
        }

        _isStoreSummaryDateFilterEnabled = true;
        // When the picker already shows the target date, assigning Value would not change it. The
        // page is therefore refreshed directly here, and the returned task is discarded.
        if (_storeSummaryDatePicker.Value.Date == targetDate.Date)
        {
            _ = RefreshStoreSummaryPageAsync();
            return;
        }

        _storeSummaryDatePicker.Value = targetDate;
    }

    /// <summary>
    /// Results are aggregated per store display name. Active is the sum of live hosts and total is
    /// the sum of host address counts. Two subnets of one store with 3 of 254 and 1 of 254 live
    /// give 4 of 508. The hourly rate is the first positive rate seen for that store.
    /// </summary>
    private StoreSummarySnapshot BuildStoreSummarySnapshot(ScanReport report)
    {
        var summary = new Dictionary<string, StoreSummaryCount>(StringComparer.OrdinalIgnoreCase);
        var detailRows = new List<StoreResultRow>();

        foreach (var subnet in report.Subnets)
        {
            var storeName = GetStoreDisplayName(subnet.Target);
            var current = summary.TryGetValue(storeName, out var found) ? found : new StoreSummaryCount(0, 0, subnet.Target.HourlyRate);
            // An existing positive rate is kept. Otherwise this subnet's rate replaces a zero or
            // negative one.
            summary[storeName] = new StoreSummaryCount(
                current.ActiveCount + subnet.LiveHosts.Count,
                current.TotalCount + subnet.Target.HostAddressCount,
                current.HourlyRate > 0m ? current.HourlyRate : subnet.Target.HourlyRate);

            foreach (var host in subnet.LiveHosts)
            {
                // One row is added per live host, with blank store, host and vendor shown as "-".
                // IsDetailRowForStore later treats that "-" as "no store name".
                detailRows.Add(new StoreResultRow(
                    string.IsNullOrWhiteSpace(subnet.Target.StoreName) ? "-" : subnet.Target.StoreName,
                    subnet.Target.RangeText,
                    host.Address.ToString(),
                    string.IsNullOrWhiteSpace(host.HostName) ? "-" : host.HostName,
                    string.IsNullOrWhiteSpace(host.VendorHint) ? "-" : host.VendorHint,
                    host.ProbeMethod,
                    host.RoundtripTimeMs.ToString(),
                    report.ExecutedAt.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss"),
                    subnet.Target.HourlyRate));
            }
        }

        // The snapshot carries an empty detail list, so its rows are held only in the cache. The
        // cache key uses the same timestamp, so GetSnapshotDetailRowsAsync finds them.
        var snapshot = new StoreSummarySnapshot(report.ExecutedAt.LocalDateTime, new Dictionary<string, StoreSummaryCount>(summary, StringComparer.OrdinalIgnoreCase), []);
        _storeSummaryDetailRowsCache[GetStoreSummarySnapshotCacheKey(snapshot.Timestamp)] = detailRows.ToArray();
        return snapshot;
    }

    /// <summary>
    /// This is an async void event handler, so exceptions are caught and logged here rather than
    /// left to escape onto the UI message loop. A negative RowIndex is the header row.
    /// </summary>
    private async void OnStoreSummaryGridCellDoubleClick(object? sender, DataGridViewCellEventArgs e)
    {
        if (e.RowIndex < 0)
        {
            return;
        }

        if (_storeSummaryGrid.Rows[e.RowIndex].Tag is StoreSummarySnapshot snapshot)
        {
            // A click in column 0 or 1 gives null, which shows every store's rows.
            var selectedStoreName = GetSummaryStoreNameForColumn(e.ColumnIndex);
            try
            {
                await ShowSnapshotDetailsAsync(snapshot, selectedStoreName);
            }
            catch (Exception ex)
            {
                AppendLog("이력 상세 로드 실패: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// With no store selected, the counts sum over all stores. If the store has a summary entry,
    /// that entry's counts are used. Otherwise active falls back to the number of matching detail
    /// rows and total to 0, so store "B" with no summary and 3 rows shows "활성 3 / 전체 0".
    /// </summary>
    private async Task ShowSnapshotDetailsAsync(StoreSummarySnapshot snapshot, string? selectedStoreName = null)
    {
        var detailRows = await GetSnapshotDetailRowsAsync(snapshot);
        var filteredRows = string.IsNullOrWhiteSpace(selectedStoreName)
            ? detailRows.ToList()
            : detailRows.Where(detailRow => IsDetailRowForStore(detailRow, selectedStoreName)).ToList();
        var activeCount = string.IsNullOrWhiteSpace(selectedStoreName)
            ? snapshot.Results.Values.Sum(item => item.ActiveCount)
            : snapshot.Results.TryGetValue(selectedStoreName, out var selectedSummary) && selectedSummary is not null
                ? selectedSummary.ActiveCount
                : filteredRows.Count;
        var totalCount = string.IsNullOrWhiteSpace(selectedStoreName)
            ? snapshot.Results.Values.Sum(item => item.TotalCount)
            : snapshot.Results.TryGetValue(selectedStoreName, out var selectedTotalSummary) && selectedTotalSummary is not null
                ? selectedTotalSummary.TotalCount
                : 0;

        // The form is disposed by `using` because a form shown with ShowDialog is not disposed
        // when it closes.
        using var detailForm = new Form
        {
            Text = $"실시간 결과 - {snapshot.Timestamp:yyyy-MM-dd HH:mm:ss}",
            StartPosition = FormStartPosition.CenterParent,
            Size = new Size(1100, 520),
            MinimumSize = new Size(900, 420),
            BackColor = BackColor,
            Font = Font
        };

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Padding = new Padding(12)
        };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        detailForm.Controls.Add(layout);

        var headerLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Margin = Padding.Empty
        };
        headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        headerLayout.Controls.Add(CreateSectionTitle($"실시간 결과 스냅샷  {snapshot.Timestamp:yyyy-MM-dd HH:mm:ss}"), 0, 0);
        headerLayout.Controls.Add(new Label
        {
            AutoSize = true,
            Anchor = AnchorStyles.Right,
            Text = $"활성 {activeCount:N0} / 전체 {totalCount:N0}",
            Margin = new Padding(12, 2, 0, 8),
            ForeColor = Color.FromArgb(168, 224, 255),
            Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleRight
        }, 1, 0);
        layout.Controls.Add(headerLayout, 0, 0);

        var grid = CreateReadOnlyGrid();
        grid.Columns.Add(CreateTextColumn("store", "매장명", 16));
        grid.Columns.Add(CreateTextColumn("range", "범위", 22));
        grid.Columns.Add(CreateTextColumn("ip", "IP", 14));
        grid.Columns.Add(CreateTextColumn("host", "호스트명", 16));
        grid.Columns.Add(CreateTextColumn("vendor", "벤더", 12));
        // The probe column exists only in admin mode. Every later access to grid.Columns["probe"]
        // is guarded by the same flag, or the lookup would return null.
        if (_isAdminMode)
        {
            grid.Columns.Add(CreateTextColumn("probe", "방식", 12));
        }

        grid.Columns.Add(CreateTextColumn("rate", "단가", 10));
        grid.Columns.Add(CreateTextColumn("latency", "응답", 10));
        grid.Columns.Add(CreateTextColumn("seen", "시각", 16));
        // Auto-size is turned off so the fixed widths below apply and a horizontal scrollbar can
        // appear.
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        grid.ScrollBars = ScrollBars.Both;
        grid.Columns["store"].Width = 110;
        grid.Columns["range"].Width = 230;
        grid.Columns["ip"].Width = 120;
        grid.Columns["host"].Width = 140;
        grid.Columns["vendor"].Width = 90;
        if (_isAdminMode)
        {
            grid.Columns["probe"].Width = 90;
        }
        grid.Columns["rate"].Width = 84;
        grid.Columns["latency"].Width = 70;
        grid.Columns["seen"].Width = 150;

        foreach (var row in filteredRows)
        {
            // Rows.Add fills cells by position. Both branches must follow the column order above,
            // the admin branch with the probe value in the sixth place, so adding or moving a
            // column means changing both calls.
            if (_isAdminMode)
            {
                grid.Rows.Add(row.StoreName, row.RangeText, row.IpAddress, row.HostName, row.VendorHint, row.ProbeMethod, FormatHourlyRate(row.HourlyRate), row.LatencyText, row.SeenAtText);
            }
            else
            {
                grid.Rows.Add(row.StoreName, row.RangeText, row.IpAddress, row.HostName, row.VendorHint, FormatHourlyRate(row.HourlyRate), row.LatencyText, row.SeenAtText);
            }
        }

        layout.Controls.Add(grid, 0, 1);
        detailForm.ShowDialog(this);
    }

    /// <summary>
    /// Rows are looked up in three places: the cache, then the snapshot's preloaded rows (copied
    /// into the cache), then the history file by timestamp. Whatever is found is cached, so each
    /// timestamp is loaded at most once until its entry is removed. A null cached value counts as a
    /// miss.
    /// </summary>
    private async Task<IReadOnlyList<StoreResultRow>> GetSnapshotDetailRowsAsync(StoreSummarySnapshot snapshot)
    {
        var cacheKey = GetStoreSummarySnapshotCacheKey(snapshot.Timestamp);
        if (_storeSummaryDetailRowsCache.TryGetValue(cacheKey, out var cachedRows) && cachedRows is not null)
        {
            return cachedRows;
        }

        if (snapshot.DetailRows.Count > 0)
        {
            var preloadedRows = snapshot.DetailRows.ToArray();
            _storeSummaryDetailRowsCache[cacheKey] = preloadedRows;
            return preloadedRows;
        }

        var loadedRows = await StoreHistoryStore.LoadDetailRowsAsync(_historyPath, snapshot.Timestamp);
        _storeSummaryDetailRowsCache[cacheKey] = loadedRows;
        return loadedRows;
    }

    /// <summary>
    /// OnStoreSummaryContextMenuOpening addresses items by position: 0 is details, 1 is delete, 2
    /// is the separator, 3 is the revenue menu and 4 is the scan menu. Inserting or reordering
    /// items here changes which item it enables.
    /// </summary>
    private ContextMenuStrip CreateStoreSummaryContextMenu()
    {
        var menu = new ContextMenuStrip();
        menu.BackColor = CurrentUiThemePalette.ReadOnlyTextBackground;
        menu.ForeColor = CurrentUiThemePalette.ReadOnlyTextForeground;
        menu.ShowImageMargin = false;

        menu.Items.Add("상세 스캔 이력", null, async (_, _) => await ShowSelectedSnapshotDetailsAsync());
        menu.Items.Add("선택 이력 삭제", null, async (_, _) => await DeleteSelectedSummarySnapshotAsync());
        menu.Items.Add(new ToolStripSeparator());

        var analyticsMenu = new ToolStripMenuItem("예상 매출 / 가동률");
        analyticsMenu.DropDownItems.Add("시간별", null, async (_, _) => await ShowRevenueUtilizationAnalyticsAsync(UtilizationGrouping.Hourly));
        analyticsMenu.DropDownItems.Add("일간", null, async (_, _) => await ShowRevenueUtilizationAnalyticsAsync(UtilizationGrouping.Daily));
        analyticsMenu.DropDownItems.Add("주간", null, async (_, _) => await ShowRevenueUtilizationAnalyticsAsync(UtilizationGrouping.Weekly));
        analyticsMenu.DropDownItems.Add("월간", null, async (_, _) => await ShowRevenueUtilizationAnalyticsAsync(UtilizationGrouping.Monthly));
        analyticsMenu.DropDownItems.Add("매장별 하루 예상치", null, async (_, _) => await ShowDailyRevenueAnalyticsAsync());
        menu.Items.Add(analyticsMenu);

        var scanAnalyticsMenu = new ToolStripMenuItem("스캔 결과");
        scanAnalyticsMenu.DropDownItems.Add("최근 24시간", null, async (_, _) => await ShowScanResultAnalyticsAsync(UtilizationGrouping.Hourly));
        scanAnalyticsMenu.DropDownItems.Add("일간", null, async (_, _) => await ShowScanResultAnalyticsAsync(UtilizationGrouping.Daily));
        scanAnalyticsMenu.DropDownItems.Add("주간", null, async (_, _) => await ShowScanResultAnalyticsAsync(UtilizationGrouping.Weekly));
        scanAnalyticsMenu.DropDownItems.Add("월간", null, async (_, _) => await ShowScanResultAnalyticsAsync(UtilizationGrouping.Monthly));
        menu.Items.Add(scanAnalyticsMenu);

        menu.Opening += OnStoreSummaryContextMenuOpening;
        return menu;
    }

    /// <summary>
    /// Details and delete need a selected row, while both analytics submenus need at least one
    /// loaded snapshot. With no snapshots at all the menu does not open. The Count check keeps the
    /// index lookups in range.
    /// </summary>
    private void OnStoreSummaryContextMenuOpening(object? sender, CancelEventArgs e)
    {
        var hasSnapshot = GetStoreSummarySnapshotsForView().Any();
        var hasSelectedSnapshot = GetSelectedSummarySnapshot() is not null;
        if (_storeSummaryContextMenu.Items.Count >= 5)
        {
            _storeSummaryContextMenu.Items[0].Enabled = hasSelectedSnapshot;
            _storeSummaryContextMenu.Items[1].Enabled = hasSelectedSnapshot;
            if (_storeSummaryContextMenu.Items[3] is ToolStripMenuItem analyticsMenu)
            {
                analyticsMenu.Enabled = hasSnapshot;
                foreach (ToolStripItem item in analyticsMenu.DropDownItems)
                {
                    item.Enabled = hasSnapshot;
                }
            }

            if (_storeSummaryContextMenu.Items[4] is ToolStripMenuItem scanAnalyticsMenu)
            {
                scanAnalyticsMenu.Enabled = hasSnapshot;
                foreach (ToolStripItem item in scanAnalyticsMenu.DropDownItems)
                {
                    item.Enabled = hasSnapshot;
                }
            }
        }

        e.Cancel = !hasSnapshot;
    }

    /// <summary>
    /// A right-click selects the row under the cursor, so menu commands act on that row. Setting
    /// CurrentCell lets GetSelectedSummaryStoreName pick up the clicked column's store. A
    /// ColumnIndex of -1, the row header, leaves CurrentCell unchanged.
    /// </summary>
    private void OnStoreSummaryGridCellMouseDown(object? sender, DataGridViewCellMouseEventArgs e)
    {
        if (e.Button != MouseButtons.Right || e.RowIndex < 0)
        {
            return;
        }

        _storeSummaryGrid.ClearSelection();
        _storeSummaryGrid.Rows[e.RowIndex].Selected = true;
        if (e.ColumnIndex >= 0)
        {
            _storeSummaryGrid.CurrentCell = _storeSummaryGrid.Rows[e.RowIndex].Cells[e.ColumnIndex];
        }
    }

    /// <summary>
    /// Only the first selected row is used. A row whose Tag is not a snapshot gives null, just as
    /// having no selection does.
    /// </summary>
    private StoreSummarySnapshot? GetSelectedSummarySnapshot()
    {
        if (_storeSummaryGrid.SelectedRows.Count == 0)
        {
            return null;
        }

        return _storeSummaryGrid.SelectedRows[0].Tag as StoreSummarySnapshot;
    }

    private string? GetSelectedSummaryStoreName()
    {
        return _storeSummaryGrid.CurrentCell is not null
            ? GetSummaryStoreNameForColumn(_storeSummaryGrid.CurrentCell.ColumnIndex)
            : null;
    }

    /// <summary>
    /// Columns 0 and 1 never map to a store. Later columns map by trimmed header text, so a header
    /// must match a Results key, ignoring case, for the counts to be found in
    /// ShowSnapshotDetailsAsync.
    /// </summary>
    private string? GetSummaryStoreNameForColumn(int columnIndex)
    {
        if (columnIndex < 2 || columnIndex >= _storeSummaryGrid.Columns.Count)
        {
            return null;
        }

        var storeName = _storeSummaryGrid.Columns[columnIndex].HeaderText?.Trim() ?? string.Empty;
        return string.IsNullOrWhiteSpace(storeName) ? null : storeName;
    }

    private static bool IsDetailRowForStore(StoreResultRow detailRow, string storeName)
    {
        return !string.IsNullOrWhiteSpace(storeName)
            && string.Equals(GetDetailRowStoreDisplayName(detailRow), storeName, StringComparison.OrdinalIgnoreCase);
    }

    private static string GetDetailRowStoreDisplayName(StoreResultRow detailRow)
    {
        return !string.IsNullOrWhiteSpace(detailRow.StoreName) && detailRow.StoreName != "-"
            ? detailRow.StoreName.Trim()
            : detailRow.RangeText?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// The "O" format keeps all seven fractional digits and the Kind marker. Timestamps one tick
    /// apart, or equal but with a different Kind, get different keys, so the snapshot's own
    /// Timestamp must be used every time.
    /// </summary>
    private static string GetStoreSummarySnapshotCacheKey(DateTime timestamp)
    {
        return timestamp.ToString("O", CultureInfo.InvariantCulture);
    }

    private async Task ShowSelectedSnapshotDetailsAsync()
    {
        var snapshot = GetSelectedSummarySnapshot();
        if (snapshot is null)
        {
            MessageBox.Show(this, "선택된 이력 행이 없습니다.", "이력 선택", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // If the current cell is in column 0 or 1, the dialog shows every store.
        await ShowSnapshotDetailsAsync(snapshot, GetSelectedSummaryStoreName());
    }

    private async Task DeleteSelectedSummarySnapshotAsync()
    {
        var snapshot = GetSelectedSummarySnapshot();
        if (snapshot is null)
        {
            MessageBox.Show(this, "삭제할 이력 행을 선택해 주세요.", "이력 삭제", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (MessageBox.Show(this, $"{snapshot.Timestamp:yyyy-MM-dd HH:mm:ss} 이력을 삭제할까요?", "이력 삭제", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        // The cache entry is removed so the deleted timestamp's rows are not served again. The
        // refresh then reloads the available dates, so the picker range reflects the deletion.
        _storeSummaryDetailRowsCache.Remove(GetStoreSummarySnapshotCacheKey(snapshot.Timestamp));
        await DeleteStoreHistorySnapshotAsync(snapshot.Timestamp);
        await RefreshStoreSummaryDataAsync(reloadAvailableDates: true);
        AppendLog($"이력 삭제: {snapshot.Timestamp:yyyy-MM-dd HH:mm:ss}");
    }

    /// <summary>
    /// This is the initial load: dates are reloaded, the date filter is turned off and the first
    /// page is shown. On failure the suppress flag is cleared, because an exception inside
    /// UpdateStoreSummaryDatePickerBounds would leave it set.
    /// </summary>
    private async Task LoadStoreHistoryAsync(int retentionDays)
    {
        try
        {
            await ReloadAvailableStoreSummaryDatesAsync(retentionDays);
            _isStoreSummaryDateFilterEnabled = false;
            _storeSummaryPageIndex = 0;
            await RefreshStoreSummaryPageAsync(logHistoryLoad: true);
        }
        catch (Exception ex)
        {
            _suppressStoreSummaryDateFilterActivation = false;
            AppendLog("이력 로드 실패: " + ex.Message);
        }
    }

    private int GetHistoryRetentionDays()
    {
        // The conversion truncates toward zero, so 7.9 becomes 7.
        return decimal.ToInt32(_historyRetentionNumeric.Value);
    }

    /// <summary>
    /// The optional steps always run in this order: reload dates, then reset the page, then refresh
    /// the page. The page refresh always runs.
    /// </summary>
    private async Task RefreshStoreSummaryDataAsync(bool reloadAvailableDates = false, bool resetPageIndex = false, bool logHistoryLoad = false)
    {
        var retentionDays = GetHistoryRetentionDays();
        if (reloadAvailableDates)
        {
            await ReloadAvailableStoreSummaryDatesAsync(retentionDays);
        }

        if (resetPageIndex)
        {
            _storeSummaryPageIndex = 0;
        }

        await RefreshStoreSummaryPageAsync(logHistoryLoad: logHistoryLoad);
    }

    /// <summary>
    /// The list and the lookup are rebuilt from the same result, so they hold the same dates. The
    /// picker range is updated last, from the new list.
    /// </summary>
    private async Task ReloadAvailableStoreSummaryDatesAsync(int retentionDays)
    {
        var availableDates = await StoreHistoryStore.LoadAvailableDatesAsync(_historyPath, retentionDays);
        _storeSummaryAvailableDates.Clear();
        _storeSummaryAvailableDates.AddRange(availableDates);

        _storeSummaryAvailableDateLookup.Clear();
        foreach (var availableDate in availableDates)
        {
            _storeSummaryAvailableDateLookup.Add(availableDate);
        }

        UpdateStoreSummaryDatePickerBounds();
    }

    /// <summary>
    /// The code takes the first entry as the newest date and the last as the oldest. If dates run
    /// from D-6 to D and today is D+2, the range is D-6..D+2, and with the filter off the value
    /// snaps to D. With no dates, both bounds are today.
    /// </summary>
    private void UpdateStoreSummaryDatePickerBounds()
    {
        var today = DateTime.Today;
        var minDate = _storeSummaryAvailableDates.Count > 0
            ? _storeSummaryAvailableDates[^1].ToDateTime(TimeOnly.MinValue)
            : today;
        var maxDate = _storeSummaryAvailableDates.Count > 0
            ? _storeSummaryAvailableDates[0].ToDateTime(TimeOnly.MinValue)
            : today;

        // MaxDate is never below today, so today stays selectable even when the newest history
        // date is older.
        if (today > maxDate)
        {
            maxDate = today;
        }

        var pickerValue = _storeSummaryDatePicker.Value.Date;
        if (!_isStoreSummaryDateFilterEnabled)
        {
            pickerValue = _storeSummaryAvailableDates.Count > 0
                ? _storeSummaryAvailableDates[0].ToDateTime(TimeOnly.MinValue)
                : today;
        }

        if (pickerValue < minDate)
        {
            pickerValue = minDate;
        }

        if (pickerValue > maxDate)
        {
            pickerValue = maxDate;
        }

        // The flag is raised while the picker's bounds and value are rewritten and lowered at the
        // end.
        _suppressStoreSummaryDateFilterActivation = true;
        // The last entry of the date list becomes MinDate and the first entry, raised to at least
        // today, becomes MaxDate; the value was clamped into that same range just above. MinDate is
        // lowered first, so a new range that lies wholly after the old one never has MinDate
        // above the old MaxDate.
        _storeSummaryDatePicker.MinDate = DateTimePicker.MinimumDateTime;
        _storeSummaryDatePicker.MaxDate = maxDate;
        _storeSummaryDatePicker.MinDate = minDate;
        // Changing MinDate/MaxDate can itself move Value into the new range, so Value is compared
        // after the bounds are set and assigned only when it still differs.
        if (_storeSummaryDatePicker.Value.Date != pickerValue.Date)
        {
            _storeSummaryDatePicker.Value = pickerValue;
        }

        _suppressStoreSummaryDateFilterActivation = false;
    }
}
