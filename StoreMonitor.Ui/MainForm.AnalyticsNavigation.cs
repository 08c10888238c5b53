/*
 * Loads paged store history from StoreHistoryStore for the main summary grid and saves, deletes or
 * prunes history snapshots, logging any failure instead of throwing. It also opens the revenue and
 * utilization chart dialogs and the daily projection dialog. Each chart runs in a loop: it loads
 * snapshots for a focus date and grouping, shows a modal dialog, and if the dialog returns a date,
 * moves the focus one period in that direction and opens again. Navigation only moves to periods
 * that have data in the available-date fields, and the dialog header enables its previous and next
 * buttons only for those periods.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using StoreMonitor.Core;

namespace StoreMonitor.Ui;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Works on the shared paging fields: _storeSummaryPageIndex, _storeSummarySnapshots,
    /// _storeSummaryTotalCount and _storeSummaryPageLoadInProgress. resetPageIndex goes back to the
    /// first page, and logHistoryLoad writes a log line with the count, path and retention setting.
    /// </summary>
    private async Task RefreshStoreSummaryPageAsync(bool logHistoryLoad = false, bool resetPageIndex = false)
    {
        // Guards against overlapping loads, for example a second paging click while the first load
        // is still awaited. The second call returns without touching any state.
        if (_storeSummaryPageLoadInProgress)
        {
            return;
        }

        if (resetPageIndex)
        {
            _storeSummaryPageIndex = 0;
        }

        try
        {
            _storeSummaryPageLoadInProgress = true;
            var retentionDays = GetHistoryRetentionDays();
            var filterDate = GetStoreSummaryFilterDate();
            var page = await StoreHistoryStore.LoadSummaryPageAsync(
                _historyPath,
                retentionDays,
                filterDate,
                _storeSummaryPageIndex,
                StoreSummaryPageSize);

            // Index of the last page that holds rows. With 45 rows and a page size of 20, (45 - 1)
            // / 20 = 2, so pages 0 to 2. With no rows it is 0.
            var maxPageIndex = page.TotalCount > 0
                ? Math.Max(0, (page.TotalCount - 1) / StoreSummaryPageSize)
                : 0;
            // The stored index can point past the end after pruning or a filter change. It is
            // clamped to the last page and that page is loaded again, so the grid never shows an
            // empty page while earlier rows exist.
            if (_storeSummaryPageIndex > maxPageIndex)
            {
                _storeSummaryPageIndex = maxPageIndex;
                page = await StoreHistoryStore.LoadSummaryPageAsync(
                    _historyPath,
                    retentionDays,
                    filterDate,
                    _storeSummaryPageIndex,
                    StoreSummaryPageSize);
            }

            // The detail cache is cleared along with the snapshot list so that RenderStoreSummary
            // rebuilds detail rows from the new page instead of reusing rows from the previous
            // one.
            _storeSummarySnapshots.Clear();
            _storeSummaryDetailRowsCache.Clear();
            _storeSummarySnapshots.AddRange(page.Snapshots);
            _storeSummaryTotalCount = page.TotalCount;
            RenderStoreSummary();
            if (logHistoryLoad)
            {
                AppendLog($"이력 로드: {page.TotalCount}건 / {_historyPath} / 보관 {(retentionDays > 0 ? $"{retentionDays}일" : "무제한")}");
            }
        }
        catch (Exception ex)
        {
            AppendLog("이력 페이지 로드 실패: " + ex.Message);
        }
        finally
        {
            // Runs on success and on failure, so the buttons are enabled again and the label
            // matches whatever data is now held.
            _storeSummaryPageLoadInProgress = false;
            UpdateStoreSummaryPagingControls();
        }
    }

    private bool HasNextStoreSummaryPage()
    {
        // True when rows exist beyond the current page. With a page size of 20 and 45 rows, index
        // 1 gives 40 < 45 (true) and index 2 gives 60 < 45 (false).
        return (_storeSummaryPageIndex + 1) * StoreSummaryPageSize < _storeSummaryTotalCount;
    }

    private void UpdateStoreSummaryPagingControls()
    {
        // The range is 1-based and uses the number of snapshots actually loaded. Index 2 with a
        // page size of 20 and 5 loaded snapshots shows 41-45.
        var start = _storeSummaryTotalCount == 0 ? 0 : (_storeSummaryPageIndex * StoreSummaryPageSize) + 1;
        var end = _storeSummaryTotalCount == 0
            ? 0
            : (_storeSummaryPageIndex * StoreSummaryPageSize) + _storeSummarySnapshots.Count;
        _storeSummaryPageInfoLabel.Text = _storeSummaryTotalCount == 0
            ? "이력 없음"
            : $"{start:N0}-{end:N0} / {_storeSummaryTotalCount:N0}";
        // Both buttons stay disabled while a load is running. Without that, a click could change
        // _storeSummaryPageIndex in the middle of a load.
        _storeSummaryPreviousPageButton.Enabled = !_storeSummaryPageLoadInProgress && _storeSummaryPageIndex > 0;
        _storeSummaryNextPageButton.Enabled = !_storeSummaryPageLoadInProgress && HasNextStoreSummaryPage();
        // A disabled button gets an empty tooltip, so its hint does not appear while it cannot be
        // used.
        SetToolTip(
            _storeSummaryPreviousPageButton,
            _storeSummaryPreviousPageButton.Enabled ? "이전 이력 페이지를 불러옵니다." : string.Empty);
        SetToolTip(
            _storeSummaryNextPageButton,
            _storeSummaryNextPageButton.Enabled ? "다음 이력 페이지를 불러옵니다." : string.Empty);
    }

    /// <summary>
    /// Writes the snapshot with the current retention setting so that the store can prune as it
    /// saves. A failure is only logged, so the caller carries on.
    /// </summary>
    private async Task SaveLatestStoreHistorySnapshotAsync(StoreSummarySnapshot snapshot)
    {
        try
        {
            await StoreHistoryStore.UpsertSnapshotAsync(_historyPath, snapshot, GetHistoryRetentionDays());
        }
        catch (Exception ex)
        {
            AppendLog("이력 저장 실패: " + ex.Message);
        }
    }

    /// <summary>
    /// Removes the snapshot identified by its timestamp. A failure is logged and not rethrown.
    /// </summary>
    private async Task DeleteStoreHistorySnapshotAsync(DateTime timestamp)
    {
        try
        {
            await StoreHistoryStore.DeleteSnapshotAsync(_historyPath, timestamp);
        }
        catch (Exception ex)
        {
            AppendLog("이력 삭제 실패: " + ex.Message);
        }
    }

    /// <summary>
    /// Prunes stored history down to retentionDays. A failure is logged, and the stored history
    /// stays as it was.
    /// </summary>
    private async Task ApplyHistoryRetentionAsync(int retentionDays)
    {
        try
        {
            await StoreHistoryStore.PruneSnapshotsAsync(_historyPath, retentionDays);
        }
        catch (Exception ex)
        {
            AppendLog("이력 보관 정리 실패: " + ex.Message);
        }
    }
    /// <summary>
    /// The focus date comes from the selected grid snapshot if there is one, otherwise from the
    /// filter date. The load uses GetAnalyticsFocusDate as a fallback when both are null, but the
    /// projection receives the possibly null focusDate as is.
    /// </summary>
    private async Task ShowDailyRevenueAnalyticsAsync()
    {
        var configuredStores = GetConfiguredStores();
        var selectedSnapshot = GetSelectedSummarySnapshot();
        var focusDate = selectedSnapshot is null
            ? GetStoreSummaryFilterDate()
            : DateOnly.FromDateTime(selectedSnapshot.Timestamp);
        var snapshots = await LoadSnapshotsForAnalyticsAsync(focusDate ?? GetAnalyticsFocusDate(), UtilizationGrouping.Hourly);
        // Stops with an information box when no stores are configured or no snapshots were loaded,
        // before any projection is built.
        if (configuredStores.Count == 0 || snapshots.Count == 0)
        {
            MessageBox.Show(this, "통계를 표시할 이력 데이터가 없습니다.", "통계 보기", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The rates, snack percents and schedule interval, truncated to an int, come from the
        // current settings at call time, so changing them changes the result.
        var projection = StoreAnalytics.BuildStoreDailyProjection(
            snapshots,
            configuredStores.Select(store => store.DisplayName),
            GetConfiguredStoreRates(),
            GetConfiguredStoreSnackPercents(),
            decimal.ToInt32(_scheduleIntervalNumeric.Value),
            focusDate: focusDate);

        if (projection.Stores.Count == 0)
        {
            MessageBox.Show(this, "예상매출을 계산할 이력 데이터가 없습니다.", "예상매출", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        ShowStoreDailyProjectionDialog(projection);
    }


    /// <summary>
    /// Selecting the mode that is already active turns it off: Revenue followed by Revenue gives
    /// None, while Revenue followed by Utilization switches modes. Nothing changes when the grid
    /// has no data.
    /// </summary>
    private void ToggleStoreSummaryQuickMetricMode(StoreSummaryQuickMetricMode mode)
    {
        if (!HasStoreSummaryGridData())
        {
            return;
        }

        _storeSummaryQuickMetricMode = _storeSummaryQuickMetricMode == mode
            ? StoreSummaryQuickMetricMode.None
            : mode;
        UpdateStoreSummaryToolbarButtons();
    }

    private async Task ShowStoreSummaryQuickGroupingAsync(UtilizationGrouping grouping)
    {
        // The None mode matches no case, so no dialog opens.
        switch (_storeSummaryQuickMetricMode)
        {
            case StoreSummaryQuickMetricMode.Revenue:
                await ShowRevenueAnalyticsAsync(grouping);
                break;
            case StoreSummaryQuickMetricMode.Utilization:
                await ShowUtilizationAnalyticsAsync(grouping);
                break;
            case StoreSummaryQuickMetricMode.ScanResults:
                await ShowScanResultAnalyticsAsync(grouping);
                break;
        }
    }

    private async Task ShowRevenueAnalyticsAsync(UtilizationGrouping grouping)
    {
        var configuredStores = GetConfiguredStores();
        if (configuredStores.Count == 0)
        {
            MessageBox.Show(this, "통계를 표시할 이력 데이터가 없습니다.", "통계 보기", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var storeNames = configuredStores.Select(store => store.DisplayName).ToArray();
        var focusDate = GetAnalyticsFocusDate();
        // Each pass reloads snapshots for the current focusDate and shows the dialog again. The
        // loop ends when the dialog returns no date, when no data is found, or when the target
        // period has no data.
        while (true)
        {
            var snapshots = await LoadSnapshotsForAnalyticsAsync(focusDate, grouping);
            if (snapshots.Count == 0)
            {
                MessageBox.Show(this, "예상매출을 계산할 이력 데이터가 없습니다.", "예상매출 그래프", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // When bucketing produces no revenue buckets, for example because the loaded snapshots
            // yield nothing to sum, the method stops even though snapshots exist.
            var revenueBundle = StoreAnalytics.BuildRevenueByGrouping(snapshots, storeNames, GetConfiguredStoreRates(), GetConfiguredStoreSnackPercents(), decimal.ToInt32(_scheduleIntervalNumeric.Value), grouping);
            if (revenueBundle.TotalRevenueBuckets.Count == 0)
            {
                MessageBox.Show(this, "예상매출을 계산할 이력 데이터가 없습니다.", "예상매출 그래프", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Utilization is computed over the same snapshots and grouping so that the tooltip can
            // show it next to the revenue figures for each bucket.
            var utilizationBuckets = StoreAnalytics.BuildUtilization(snapshots, storeNames, grouping);

            var titleSuffix = GetGroupingTitleTag(grouping, snapshots, focusDate);
            var title = grouping switch
            {
                UtilizationGrouping.Daily => $"일별 예상매출 그래프 [{titleSuffix}]",
                UtilizationGrouping.Hourly => $"시간별 예상매출 그래프 [{titleSuffix}]",
                UtilizationGrouping.Weekly => $"주간 예상매출 그래프 [{titleSuffix}]",
                UtilizationGrouping.Monthly => $"월별 예상매출 그래프 [{titleSuffix}]",
                _ => $"예상매출 그래프 [{titleSuffix}]"
            };

            var description = grouping switch
            {
                UtilizationGrouping.Daily => "일자별 총 예상 금액입니다.",
                UtilizationGrouping.Hourly => "시간대별 예상 금액입니다.",
                UtilizationGrouping.Weekly => "주간 단위 예상 금액입니다.",
                UtilizationGrouping.Monthly => "월별 예상 금액입니다.",
                _ => "예상 금액입니다."
            } + " 마우스를 올리면 PC/먹거리/합산/가동률을 함께 봅니다.";

            // Hourly charts use the Historical axis mode and every other grouping uses DateTime.
            var mode = grouping == UtilizationGrouping.Hourly
                ? AnalyticsChartMode.Historical
                : AnalyticsChartMode.DateTime;

            var navigationDate = ShowMetricChartDialog(
                title,
                description,
                revenueBundle.TotalRevenueBuckets,
                storeNames,
                mode,
                isPercentage: false,
                yAxisTitle: "예상 금액 (원)",
                storeColors: GetConfiguredStoreColorMap(),
                grouping: grouping,
                focusDate: focusDate,
                tooltipValues: BuildAnalyticsTooltipMap(
                    revenueBundle,
                    utilizationBuckets,
                    storeNames),
            valueLabel: "예상 금액",
            valueSuffix: "원");

            if (navigationDate is null)
            {
                return;
            }

            // The returned date only sets the direction: earlier than focusDate means back,
            // anything else means forward. The target is recomputed from focusDate and checked for
            // data.
            if (!TryGetAnalyticsNavigationTarget(focusDate, grouping, navigationDate.Value < focusDate ? -1 : 1, out var targetDate))
            {
                return;
            }

            focusDate = targetDate;
            continue;
        }
    }

    private async Task ShowRevenueUtilizationAnalyticsAsync(UtilizationGrouping grouping)
    {
        var configuredStores = GetConfiguredStores();
        if (configuredStores.Count == 0)
        {
            MessageBox.Show(this, "통계를 표시할 이력 데이터가 없습니다.", "통계 보기", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var storeNames = configuredStores.Select(store => store.DisplayName).ToArray();
        var focusDate = GetAnalyticsFocusDate();
        while (true)
        {
            var snapshots = await LoadSnapshotsForAnalyticsAsync(focusDate, grouping);
            if (snapshots.Count == 0)
            {
                MessageBox.Show(this, "그래프를 표시할 이력 데이터가 없습니다.", "통계 보기", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var revenueBundle = StoreAnalytics.BuildRevenueByGrouping(snapshots, storeNames, GetConfiguredStoreRates(), GetConfiguredStoreSnackPercents(), decimal.ToInt32(_scheduleIntervalNumeric.Value), grouping);
            var utilizationBuckets = StoreAnalytics.BuildUtilization(snapshots, storeNames, grouping);
            // Unlike the revenue-only chart, this proceeds when at least one of the two series has
            // buckets.
            if (revenueBundle.TotalRevenueBuckets.Count == 0 && utilizationBuckets.Count == 0)
            {
                MessageBox.Show(this, "그래프를 표시할 이력 데이터가 없습니다.", "통계 보기", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var titleSuffix = GetGroupingTitleTag(grouping, snapshots, focusDate);
            var title = $"예상 매출 / 가동률 [{titleSuffix}]";
            var description = grouping switch
            {
                UtilizationGrouping.Daily => "일자별 총 예상 매출과 평균 가동률을 함께 봅니다.",
                UtilizationGrouping.Hourly => "시간대별 예상 금액과 평균 가동률을 함께 봅니다.",
                UtilizationGrouping.Weekly => "주간 단위 예상 금액과 평균 가동률을 함께 봅니다.",
                UtilizationGrouping.Monthly => "월별 예상 금액과 평균 가동률을 함께 봅니다.",
                _ => "예상 금액과 평균 가동률을 함께 봅니다."
            };

            var navigationDate = ShowRevenueUtilizationDialog(title, description, revenueBundle, utilizationBuckets, storeNames, grouping, focusDate);
            if (navigationDate is null)
            {
                return;
            }

            if (!TryGetAnalyticsNavigationTarget(focusDate, grouping, navigationDate.Value < focusDate ? -1 : 1, out var targetDate))
            {
                return;
            }

            focusDate = targetDate;
            continue;
        }
    }

    /// <summary>
    /// Used for the bracketed part of chart titles. With no focus date and no filter date, it falls
    /// back to the newest snapshot's date, which needs a non-empty list. Every caller here checks
    /// Count == 0 before calling.
    /// </summary>
    private string GetGroupingTitleTag(UtilizationGrouping grouping, IReadOnlyList<StoreSummarySnapshot> snapshots, DateOnly? focusDate = null)
    {
        var selectedDateValue = focusDate ?? GetStoreSummaryFilterDate();
        var selectedDate = selectedDateValue is null
            ? snapshots.OrderByDescending(snapshot => snapshot.Timestamp).First().Timestamp.Date
            : selectedDateValue.Value.ToDateTime(TimeOnly.MinValue);

        return grouping switch
        {
            UtilizationGrouping.Hourly => selectedDate.ToString("yyyy-MM-dd"),
            UtilizationGrouping.Daily => selectedDate.ToString("yyyy-MM-dd"),
            UtilizationGrouping.Weekly => GetWeekRangeText(selectedDate),
            UtilizationGrouping.Monthly => selectedDate.ToString("yyyy년 M월"),
            _ => "구간"
        };
    }

    private static string GetWeekRangeText(DateTime date)
    {
        var start = GetWeekStartDate(date);
        var end = start.AddDays(6);
        return $"{start:yyyy-MM-dd} ~ {end:yyyy-MM-dd}";
    }

    private static DateTime GetWeekStartDate(DateTime date)
    {
        // Makes weeks start on Monday. DayOfWeek counts Sunday as 0, so Sunday gives (0 + 6) % 7 =
        // 6 and steps back six days, Wednesday (3) gives 2, and Monday (1) gives 0.
        var offset = ((int)date.DayOfWeek + 6) % 7;
        return date.Date.AddDays(-offset);
    }

    private DateOnly GetAnalyticsFocusDate()
    {
        // Order of preference: the filter date, then the first entry in
        // _storeSummaryAvailableDates, then today when that list is empty.
        return GetStoreSummaryFilterDate() ?? (_storeSummaryAvailableDates.Count == 0
            ? DateOnly.FromDateTime(DateTime.Today)
            : _storeSummaryAvailableDates[0]);
    }

    private async Task<IReadOnlyList<StoreSummarySnapshot>> LoadSnapshotsForAnalyticsAsync(DateOnly focusDate, UtilizationGrouping grouping)
    {
        return await StoreHistoryStore.LoadAnalyticsSnapshotsAsync(
            _historyPath,
            GetHistoryRetentionDays(),
            focusDate,
            grouping);
    }

    /// <summary>
    /// direction is -1 or 1 at every call site here. Weekly moves by 7 days, Monthly by calendar
    /// months, and Hourly and Daily by one day. DateOnly.AddMonths clamps the day, so January 31
    /// plus one month gives the last day of February.
    /// </summary>
    private static DateOnly MoveAnalyticsFocusDate(DateOnly focusDate, UtilizationGrouping grouping, int direction)
    {
        return grouping switch
        {
            UtilizationGrouping.Weekly => focusDate.AddDays(7 * direction),
            UtilizationGrouping.Monthly => focusDate.AddMonths(direction),
            _ => focusDate.AddDays(direction)
        };
    }

    private bool TryGetAnalyticsNavigationTarget(DateOnly focusDate, UtilizationGrouping grouping, int direction, out DateOnly targetDate)
    {
        targetDate = MoveAnalyticsFocusDate(focusDate, grouping, direction);
        return HasAnalyticsPeriodData(targetDate, grouping);
    }

    /// <summary>
    /// Weekly matches any available date in the same Monday-start week, and Monthly matches the
    /// same year and month. Other groupings need the exact date in
    /// _storeSummaryAvailableDateLookup.
    /// </summary>
    private bool HasAnalyticsPeriodData(DateOnly focusDate, UtilizationGrouping grouping)
    {
        var point = focusDate.ToDateTime(TimeOnly.MinValue);
        return grouping switch
        {
            UtilizationGrouping.Weekly => _storeSummaryAvailableDates.Any(snapshotDate =>
                GetWeekStartDate(snapshotDate.ToDateTime(TimeOnly.MinValue)) == GetWeekStartDate(point)),
            UtilizationGrouping.Monthly => _storeSummaryAvailableDates.Any(snapshotDate =>
                snapshotDate.Year == point.Year && snapshotDate.Month == point.Month),
            _ => _storeSummaryAvailableDateLookup.Contains(focusDate)
        };
    }

    private static string GetAnalyticsNavigationButtonText(UtilizationGrouping grouping, bool isPrevious)
    {
        return grouping switch
        {
            UtilizationGrouping.Weekly => isPrevious ? "◀ 전주" : "다음주 ▶",
            UtilizationGrouping.Monthly => isPrevious ? "◀ 전달" : "다음달 ▶",
            _ => isPrevious ? "◀ 전날" : "다음날 ▶"
        };
    }

    private static string FormatAnalyticsFocusDateText(DateOnly focusDate)
    {
        return focusDate.ToDateTime(TimeOnly.MinValue).ToString("yyyy-MM-dd (ddd)", KoreanDateDisplayCulture);
    }

    private static string GetAnalyticsFocusMetaText(UtilizationGrouping grouping, DateOnly focusDate)
    {
        var dateText = FormatAnalyticsFocusDateText(focusDate);
        // Weekly and monthly charts cover a whole period, so the date gets a prefix marking it as
        // the reference date. Daily and hourly charts show the bare date.
        return grouping is UtilizationGrouping.Weekly or UtilizationGrouping.Monthly
            ? $"기준 {dateText}"
            : dateText;
    }

    private static Label CreateAnalyticsMetaLabel(string text)
    {
        return ThemeRegistry.Mark(new Label
        {
            AutoSize = true,
            Text = text,
            ForeColor = CurrentUiThemePalette.AnalyticsMetaColor,
            Font = new Font("Segoe UI Semibold", 8.25f, FontStyle.Bold),
            TextAlign = ContentAlignment.TopRight,
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
            Margin = new Padding(12, 1, 0, 8)
        }, UiThemeRole.AnalyticsMeta);
    }

    private Control CreateAnalyticsTitleRow(string title, string? metaText = null)
    {
        // Column 0 takes all remaining width for the title, and the auto-sized column 1 holds the
        // meta label against the right edge.
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Margin = Padding.Empty
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        var titleLabel = CreateSectionTitle(title);
        titleLabel.Margin = new Padding(0, 0, 0, 8);
        layout.Controls.Add(titleLabel, 0, 0);

        // When metaText is null or blank, no meta label is added and column 1 stays empty.
        if (!string.IsNullOrWhiteSpace(metaText))
        {
            layout.Controls.Add(CreateAnalyticsMetaLabel(metaText), 1, 0);
        }

        return layout;
    }
    /// <summary>
    /// owner is the dialog that hosts the header, and navigateAction receives the chosen target
    /// date. Targets are computed once, when the header is built.
    /// </summary>
    private Control CreateAnalyticsDialogHeader(string title, UtilizationGrouping grouping, DateOnly focusDate, Form owner, Action<DateOnly> navigateAction)
    {
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 2,
            RowCount = 1,
            Margin = Padding.Empty
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        var titleRow = CreateAnalyticsTitleRow(title, GetAnalyticsFocusMetaText(grouping, focusDate));
        titleRow.Margin = Padding.Empty;
        layout.Controls.Add(titleRow, 0, 0);

        var navPanel = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = false,
            FlowDirection = FlowDirection.LeftToRight,
            Margin = Padding.Empty,
            Anchor = AnchorStyles.Top | AnchorStyles.Right
        };

        var previousButton = CreateActionButton(GetAnalyticsNavigationButtonText(grouping, true), false);
        previousButton.AutoSize = false;
        previousButton.Size = new Size(88, 32);
        previousButton.Margin = new Padding(0, 0, 8, 8);
        // The handler is attached only when the previous period has data. Otherwise the button is
        // disabled, so a click can never pass a date that has no data.
        if (TryGetAnalyticsNavigationTarget(focusDate, grouping, -1, out var previousTargetDate))
        {
            previousButton.Click += (_, _) =>
            {
                // The callback runs before owner.Close(), so the target date is handed over before
                // the dialog closes and its ShowDialog call returns.
                navigateAction(previousTargetDate);
                owner.Close();
            };
        }
        else
        {
            previousButton.Enabled = false;
        }

        navPanel.Controls.Add(previousButton);

        var nextButton = CreateActionButton(GetAnalyticsNavigationButtonText(grouping, false), false);
        nextButton.AutoSize = false;
        nextButton.Size = new Size(88, 32);
        nextButton.Margin = new Padding(0, 0, 0, 8);
        if (TryGetAnalyticsNavigationTarget(focusDate, grouping, 1, out var nextTargetDate))
        {
            nextButton.Click += (_, _) =>
            {
                navigateAction(nextTargetDate);
                owner.Close();
            };
        }
        else
        {
            nextButton.Enabled = false;
        }

        navPanel.Controls.Add(nextButton);

        layout.Controls.Add(navPanel, 1, 0);
        return layout;
    }

    private void ShowStoreDailyProjectionDialog(StoreDailyProjectionAnalysis analysis)
    {
        // The using declaration disposes the dialog and its child controls once ShowDialog returns
        // at the end of the method.
        using var dialog = new Form
        {
            Text = $"매장별 하루 예상치 - {analysis.Date:yyyy-MM-dd}",
            StartPosition = FormStartPosition.CenterParent,
            Size = new Size(1220, 780),
            MinimumSize = new Size(980, 660),
            BackColor = BackColor,
            Font = Font
        };

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            Padding = new Padding(12)
        };
        // The first three rows (title, description and summary panel) take their natural height,
        // and the last row gives the chart and grid split all remaining space.
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        dialog.Controls.Add(layout);

        layout.Controls.Add(CreateAnalyticsTitleRow("매장별 하루 예상치", FormatAnalyticsFocusDateText(analysis.Date)), 0, 0);
        layout.Controls.Add(CreateWrappedDescriptionLabel($"선택한 날짜의 스캔 이력을 바탕으로 매장별 하루 예상 매출을 계산합니다. 추정 간격 {analysis.AssumedIntervalMinutes}분"), 0, 1);
        layout.Controls.Add(CreateStoreProjectionSummaryPanel(analysis), 0, 2);

        // SplitterDistance is set once the dialog is shown and the container has its docked size,
        // so the chart gets its 330 px instead of a value clamped to the control's default size.
        var splitContainer = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
            BackColor = BackColor,
            SplitterWidth = 6
        };
        splitContainer.Panel1.Controls.Add(CreateStoreProjectionChart(analysis));
        splitContainer.Panel2.Controls.Add(CreateStoreProjectionGrid(analysis));
        layout.Controls.Add(splitContainer, 0, 3);
        dialog.Shown += (_, _) => splitContainer.SplitterDistance = 330;

        dialog.ShowDialog(this);
    }

}
