/*
 * Builds the analytics dialogs and the store projection panels of the main form from bucketed
 * store metrics. The two async entry points run a loop: load snapshots around a focus date,
 * compute buckets through StoreAnalytics, show a modal chart dialog, then move the focus date one
 * step and reload if the dialog returned a date. Each dialog shares one layout: a header that can
 * report a requested date through a callback, a wrapped subtitle, and a horizontal split with
 * charts above and a grid below. The projection helpers build cards, a one-bucket chart and a
 * detailed grid from a single day's projection analysis.
 */
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;
using StoreMonitor.Core;

namespace StoreMonitor.Ui;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Shows a modal dialog with the revenue chart and the utilization chart side by side above a
    /// combined grid. It returns the date the header reported, or null when the dialog closes
    /// without one. The caller uses that value to decide which way to navigate.
    /// </summary>
    private System.DateOnly? ShowRevenueUtilizationDialog(
        string title,
        string subtitle,
        RevenueMetricBundle revenueMetrics,
        IReadOnlyList<StoreMetricBucket> utilizationBuckets,
        IReadOnlyList<string> storeNames,
        UtilizationGrouping grouping,
        System.DateOnly focusDate)
    {
        // The header callback writes this local. It stays null unless the header invokes the
        // callback before the dialog closes.
        System.DateOnly? requestedDate = null;
        using var dialog = new Form
        {
            Text = title,
            StartPosition = FormStartPosition.CenterParent,
            Size = new Size(1300, 820),
            MinimumSize = new Size(1040, 700),
            BackColor = BackColor,
            Font = Font
        };

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(12)
        };
        // Rows 0 and 1 size to the header and the subtitle. Row 2 takes all remaining height for
        // the split.
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

        dialog.Controls.Add(layout);
        // The lambda captures requestedDate, so any date the header reports is still there after
        // ShowDialog returns.
        layout.Controls.Add(CreateAnalyticsDialogHeader(title, grouping, focusDate, dialog, nextFocusDate => requestedDate = nextFocusDate), 0, 0);
        layout.Controls.Add(CreateWrappedDescriptionLabel(subtitle), 0, 1);

        var split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
            BackColor = BackColor,
            SplitterWidth = 6
        };

        var topGrid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Margin = Padding.Empty
        };
        topGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        topGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));

        // Hourly data is drawn as lines and every other grouping as columns. Both charts in this
        // dialog use the same mode.
        var chartMode = grouping == UtilizationGrouping.Hourly
            ? AnalyticsChartMode.Lines
            : AnalyticsChartMode.Columns;
        // One tooltip map is built from the revenue and utilization buckets and given to both
        // charts. Hovering a label in either chart can then show PC, snack, total and utilization
        // values together.
        var tooltipValues = BuildAnalyticsTooltipMap(revenueMetrics, utilizationBuckets, storeNames);
        var focusMetaText = GetAnalyticsFocusMetaText(grouping, focusDate);
        // The left card plots TotalRevenueBuckets as money, because isPercentage is false. The
        // right card plots the utilization buckets as percentages.
        topGrid.Controls.Add(
            CreateAnalyticsMetricCard(
                "예상 매출",
                "그래프 안의 값은 기간별 총 예상 금액입니다.",
                CreateAnalyticsChartControl(
                    revenueMetrics.TotalRevenueBuckets,
                    storeNames,
                    chartMode,
                    false,
                    "예상 금액 (원)",
                    GetConfiguredStoreColorMap(),
                    tooltipValues),
                focusMetaText),
            0,
            0);
        topGrid.Controls.Add(
            CreateAnalyticsMetricCard(
                "가동률",
                "그래프 안의 값은 기간별 평균 가동률입니다.",
                CreateAnalyticsChartControl(
                    utilizationBuckets,
                    storeNames,
                    chartMode,
                    true,
                    "가동률 (%)",
                    GetConfiguredStoreColorMap(),
                    tooltipValues),
                focusMetaText),
            1,
            0);

        split.Panel1.Controls.Add(topGrid);
        // The grid below the split receives the full revenue bundle and the utilization buckets
        // for the same store names, so its rows match the chart labels.
        split.Panel2.Controls.Add(CreateRevenueUtilizationGrid(revenueMetrics, utilizationBuckets, storeNames));
        layout.Controls.Add(split, 0, 2);
        // Set once shown, when the container has its docked size; set earlier it would be clamped to
        // the control's default size.
        dialog.Shown += (_, _) => split.SplitterDistance = 390;

        // ShowDialog blocks until the dialog closes. The using declaration then disposes the form
        // and its controls, which is why only the captured date is returned.
        dialog.ShowDialog(this);
        return requestedDate;
    }

    /// <summary>
    /// Builds a wrapping row of fixed-minimum cards, one per store, ordered by estimated daily
    /// total revenue with the highest first. Each card shows the store name in its configured
    /// color, the projected total, and a line with the PC and snack split and the average
    /// utilization.
    /// </summary>
    private Control CreateStoreProjectionSummaryPanel(StoreDailyProjectionAnalysis analysis)
    {
        var colorMap = GetConfiguredStoreColorMap();
        var palette = CurrentUiThemePalette;
        var host = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            WrapContents = true,
            Margin = new Padding(0, 0, 0, 8)
        };

        // The cards use the same descending order as the grid rows in CreateStoreProjectionGrid,
        // so a store's position is consistent across the two views.
        foreach (var store in analysis.Stores.OrderByDescending(store => store.EstimatedDailyTotalRevenue))
        {
            var card = CreateCardPanel(new Padding(12));
            // A filled child of the flow panel loses its fixed size, so the card is not docked.
            card.Dock = DockStyle.None;
            card.Size = new Size(190, 86);
            card.Margin = new Padding(0, 0, 12, 12);

            // A store without a configured color falls back to the first entry of
            // StoreColorOptions. Several unconfigured stores can therefore share one color.
            var color = colorMap.TryGetValue(store.StoreName, out var configuredColor) ? configuredColor : StoreColorOptions[0].Color;
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                BackColor = Color.Transparent
            };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            layout.Controls.Add(new Label
            {
                AutoSize = true,
                Text = store.StoreName,
                ForeColor = color,
                Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold)
            }, 0, 0);
            layout.Controls.Add(new Label
            {
                AutoSize = true,
                Text = $"{store.EstimatedDailyTotalRevenue:N0}원",
                Margin = new Padding(0, 6, 0, 0),
                ForeColor = palette.MetricValueColor,
                Font = new Font("Segoe UI Semibold", 12.5f, FontStyle.Bold)
            }, 0, 1);
            layout.Controls.Add(new Label
            {
                AutoSize = true,
                Text = $"PC {store.EstimatedDailyPcRevenue:N0}원 · 먹거리 {store.EstimatedDailySnackRevenue:N0}원 · 평균 {store.AverageUtilizationPercent:F1}%",
                Margin = new Padding(0, 4, 0, 0),
                ForeColor = palette.DescriptionColor,
                Font = new Font("Segoe UI", 8.25f)
            }, 0, 2);

            // The card is at least 190 x 86 and grows where its three lines need more room.
            var needed = layout.GetPreferredSize(Size.Empty);
            // Worked example: a preferred layout width of 200 plus a horizontal padding of 24 (12
            // on each side) gives 224, which beats 190, so the card widens to 224. Its height
            // stays 86 unless the three labels plus 24 of vertical padding need more.
            card.Size = new Size(Math.Max(card.Width, needed.Width + card.Padding.Horizontal), Math.Max(card.Height, needed.Height + card.Padding.Vertical));
            // The layout is added only after the card has its final size, so the filled layout
            // docks into the resized card.
            card.Controls.Add(layout);
            host.Controls.Add(card);
        }

        return host;
    }

    /// <summary>
    /// Wraps a single day's projection in one bucket whose label is the analysis date formatted
    /// with the invariant culture. The chart therefore shows one group of columns, one per store,
    /// of estimated daily total revenue.
    /// </summary>
    private Control CreateStoreProjectionChart(StoreDailyProjectionAnalysis analysis)
    {
        var buckets = new[]
        {
            new StoreMetricBucket(
                analysis.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                analysis.Stores.ToDictionary(store => store.StoreName, store => store.EstimatedDailyTotalRevenue, StringComparer.OrdinalIgnoreCase))
        };

        // No tooltip map is passed here, unlike in the utilization dialogs.
        return CreateAnalyticsChartControl(
            buckets,
            analysis.Stores.Select(store => store.StoreName).ToArray(),
            AnalyticsChartMode.Columns,
            false,
            "총 예상 매출 (원)",
            GetConfiguredStoreColorMap());
    }

    /// <summary>
    /// Builds a read-only grid with one row per store. It lists the rate and snack settings, the
    /// averages, the accrued PC, snack and total revenue, the projected daily revenue, the sample
    /// count, and the time of the last sample.
    /// </summary>
    private DataGridView CreateStoreProjectionGrid(StoreDailyProjectionAnalysis analysis)
    {
        var grid = CreateReadOnlyGrid();
        // Auto-sizing is turned off so the fixed pixel widths set below take effect. Both scroll
        // bars are enabled because those widths together can exceed the visible area.
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        grid.ScrollBars = ScrollBars.Both;
        grid.Columns.Add(CreateTextColumn("store", "매장명", 18f, true));
        grid.Columns.Add(CreateTextColumn("rate", "시간당 요금", 12f, true));
        grid.Columns.Add(CreateTextColumn("snackPercent", "먹거리 %", 12f, true));
        grid.Columns.Add(CreateTextColumn("avgActive", "평균 활성", 12f, true));
        grid.Columns.Add(CreateTextColumn("avgUtil", "평균 가동률", 12f, true));
        grid.Columns.Add(CreateTextColumn("pcAccrued", "PC 누적", 14f, true));
        grid.Columns.Add(CreateTextColumn("snackAccrued", "먹거리 누적", 14f, true));
        grid.Columns.Add(CreateTextColumn("accrued", "총 누적", 14f, true));
        grid.Columns.Add(CreateTextColumn("pcProjected", "PC 하루", 14f, true));
        grid.Columns.Add(CreateTextColumn("snackProjected", "먹거리 하루", 14f, true));
        grid.Columns.Add(CreateTextColumn("projected", "총 하루", 14f, true));
        grid.Columns.Add(CreateTextColumn("samples", "반영 횟수", 10f, true));
        grid.Columns.Add(CreateTextColumn("lastSeen", "마지막 반영", 16f, true));
        grid.Columns["store"].Width = 130;
        grid.Columns["rate"].Width = 90;
        grid.Columns["snackPercent"].Width = 82;
        grid.Columns["avgActive"].Width = 92;
        grid.Columns["avgUtil"].Width = 96;
        grid.Columns["pcAccrued"].Width = 98;
        grid.Columns["snackAccrued"].Width = 108;
        grid.Columns["accrued"].Width = 98;
        grid.Columns["pcProjected"].Width = 98;
        grid.Columns["snackProjected"].Width = 108;
        grid.Columns["projected"].Width = 98;
        grid.Columns["samples"].Width = 80;
        grid.Columns["lastSeen"].Width = 140;
        // Only the listed numeric columns are right-aligned. The sample count and last-seen
        // columns keep the default alignment.
        foreach (var columnName in new[] { "rate", "snackPercent", "avgActive", "avgUtil", "pcAccrued", "snackAccrued", "accrued", "pcProjected", "snackProjected", "projected" })
        {
            grid.Columns[columnName].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        }

        foreach (var store in analysis.Stores.OrderByDescending(store => store.EstimatedDailyTotalRevenue))
        {
            grid.Rows.Add(
                store.StoreName,
                FormatHourlyRate(store.HourlyRate),
                FormatSnackRevenuePercent(store.SnackRevenuePercent),
                store.AverageActiveCount > 0 ? $"{store.AverageActiveCount:F1}" : "0.0",
                $"{store.AverageUtilizationPercent:F1}%",
                $"{store.AccruedPcRevenue:N0}원",
                $"{store.AccruedSnackRevenue:N0}원",
                $"{store.AccruedTotalRevenue:N0}원",
                $"{store.EstimatedDailyPcRevenue:N0}원",
                $"{store.EstimatedDailySnackRevenue:N0}원",
                $"{store.EstimatedDailyTotalRevenue:N0}원",
                $"{store.SampleCount:N0}",
                store.LastSample?.ToString("HH:mm:ss") ?? "-");
        }

        return grid;
    }

    /// <summary>
    /// Runs the utilization analytics loop for one grouping, starting from the focus date returned
    /// by GetAnalyticsFocusDate. Each pass reloads snapshots, so every step of navigation shows
    /// freshly computed buckets. The loop ends on empty data, on a dialog closed without a date, or
    /// when no navigation target exists.
    /// </summary>
    private async Task ShowUtilizationAnalyticsAsync(UtilizationGrouping grouping)
    {
        var configuredStores = GetConfiguredStores();
        // With no configured stores there is nothing to group by, so the method shows the same
        // no-data message as the empty-snapshot case and exits.
        if (configuredStores.Count == 0)
        {
            MessageBox.Show(
                this,
                "통계를 표시할 이력 데이터가 없습니다.",
                "통계 보기",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        // Display names are the keys used for bucketing, for the revenue calculation and for the
        // chart series. Rates and colors must therefore be looked up by the same names.
        var displayStoreNames = configuredStores.Select(store => store.DisplayName).ToArray();
        var focusDate = GetAnalyticsFocusDate();

        while (true)
        {
            // Snapshots are loaded per pass for the current focus date and grouping, so each
            // navigation step queries again rather than reusing earlier data.
            var snapshots = await LoadSnapshotsForAnalyticsAsync(focusDate, grouping);
            if (snapshots.Count == 0)
            {
                MessageBox.Show(
                    this,
                    "통계를 표시할 이력 데이터가 없습니다.",
                    "통계 보기",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            var utilizationBuckets = StoreAnalytics.BuildUtilization(
                snapshots,
                configuredStores.Select(store => store.DisplayName),
                grouping);
            if (utilizationBuckets.Count == 0)
            {
                MessageBox.Show(
                    this,
                    "가동률을 계산할 이력 데이터가 없습니다.",
                    "가동률 그래프",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // The schedule interval is read from the numeric control on every pass, and the cast
            // to int drops any fractional part. A change to the control between passes affects the
            // next revenue computation.
            var revenueMetrics = StoreAnalytics.BuildRevenueByGrouping(
                snapshots,
                displayStoreNames,
                GetConfiguredStoreRates(),
                GetConfiguredStoreSnackPercents(),
                (int)_scheduleIntervalNumeric.Value,
                grouping);

            // GetGroupingTitleTag is evaluated once for the title and again for the subtitle, with
            // the same snapshots and focus date.
            var title = $"{grouping switch
            {
                UtilizationGrouping.Daily => "일별 가동률 그래프",
                UtilizationGrouping.Hourly => "시간별 가동률 그래프",
                UtilizationGrouping.Weekly => "주간 가동률 그래프",
                UtilizationGrouping.Monthly => "월별 가동률 그래프",
                _ => "가동률 그래프"
            }} [{GetGroupingTitleTag(grouping, snapshots, focusDate)}]";
            var subtitle = $"{grouping switch
            {
                UtilizationGrouping.Daily => "일자별 평균 활성화 비율입니다.",
                UtilizationGrouping.Hourly => "시간대별 평균 활성화 비율입니다.",
                UtilizationGrouping.Weekly => "주간 평균 활성화 비율입니다.",
                UtilizationGrouping.Monthly => "월별 평균 활성화 비율입니다.",
                _ => "평균 활성화 비율입니다."
            }} 기준 기간: {GetGroupingTitleTag(grouping, snapshots, focusDate)} 마우스를 올리면 해당 시점 수치를 봅니다.";

            var chartType = grouping == UtilizationGrouping.Hourly
                ? AnalyticsChartMode.Lines
                : AnalyticsChartMode.Columns;

            // This path shows only the utilization chart, but it still builds the revenue metrics
            // so the tooltips can show revenue beside utilization.
            var requestedDate = ShowMetricChartDialog(
                title,
                subtitle,
                utilizationBuckets,
                displayStoreNames,
                chartType,
                true,
                "가동률 (%)",
                GetConfiguredStoreColorMap(),
                grouping,
                focusDate,
                BuildAnalyticsTooltipMap(revenueMetrics, utilizationBuckets, displayStoreNames));
            if (requestedDate is null)
            {
                return;
            }

            // Only the direction of the requested date is used, not the date itself. An earlier
            // date gives -1; an equal or later date gives +1.
            var direction = requestedDate.Value < focusDate ? -1 : 1;
            // TryGetAnalyticsNavigationTarget steps focusDate by one grouping period in the chosen
            // direction. When it returns false, the loop ends instead of reopening the dialog.
            if (!TryGetAnalyticsNavigationTarget(
                    focusDate,
                    grouping,
                    direction,
                    out var nextDate))
            {
                return;
            }

            focusDate = nextDate;
        }
    }

    /// <summary>
    /// Runs the same navigation loop as the utilization view, but charts the average count of
    /// responding hosts per store. It computes no revenue and passes no tooltip map.
    /// </summary>
    private async Task ShowScanResultAnalyticsAsync(UtilizationGrouping grouping)
    {
        var configuredStores = GetConfiguredStores();
        if (configuredStores.Count == 0)
        {
            MessageBox.Show(
                this,
                "통계를 표시할 이력 데이터가 없습니다.",
                "통계 보기",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        // The hourly grouping is handed to ShowRecent24HourScanResultAsync, which returns without
        // entering the date-navigation loop.
        if (grouping == UtilizationGrouping.Hourly)
        {
            await ShowRecent24HourScanResultAsync(configuredStores);
            return;
        }

        var displayStoreNames = configuredStores.Select(store => store.DisplayName).ToArray();
        var focusDate = GetAnalyticsFocusDate();

        while (true)
        {
        var snapshots = await LoadSnapshotsForAnalyticsAsync(focusDate, grouping);
        if (snapshots.Count == 0)
        {
            MessageBox.Show(
                this,
                "통계를 표시할 이력 데이터가 없습니다.",
                "통계 보기",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        // BuildAverageActiveCounts averages the active counts per bucket. An empty result ends the
        // loop with its own message, separate from the no-snapshot case.
        var scanResultBuckets = StoreAnalytics.BuildAverageActiveCounts(snapshots, displayStoreNames, grouping);
        if (scanResultBuckets.Count == 0)
        {
            MessageBox.Show(
                this,
                "스캔 결과를 계산할 이력 데이터가 없습니다.",
                "스캔 결과 그래프",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
                return;
        }

        var title = $"{grouping switch
        {
            UtilizationGrouping.Daily => "일별 스캔 결과 그래프",
            UtilizationGrouping.Hourly => "시간별 스캔 결과 그래프",
            UtilizationGrouping.Weekly => "주간 스캔 결과 그래프",
            UtilizationGrouping.Monthly => "월별 스캔 결과 그래프",
            _ => "스캔 결과 그래프"
        }} [{GetGroupingTitleTag(grouping, snapshots, focusDate)}]";
        var subtitle = $"{grouping switch
        {
            UtilizationGrouping.Daily => "일자별 평균 응답 호스트 수입니다.",
            UtilizationGrouping.Hourly => "시간대별 평균 응답 호스트 수입니다.",
            UtilizationGrouping.Weekly => "주간 평균 응답 호스트 수입니다.",
            UtilizationGrouping.Monthly => "월별 평균 응답 호스트 수입니다.",
            _ => "평균 응답 호스트 수입니다."
        }} 기준 기간: {GetGroupingTitleTag(grouping, snapshots, focusDate)} 각 점의 숫자는 응답 호스트 수이며, 색상 라벨을 위아래로 나누어 표시합니다.";
        var chartType = grouping == UtilizationGrouping.Hourly
            ? AnalyticsChartMode.Lines
            : AnalyticsChartMode.Columns;

        // The values are counts, so isPercentage is false. valueLabel and a null valueSuffix
        // replace the revenue label and the won suffix that the dialog uses by default.
        var requestedDate = ShowMetricChartDialog(
            title,
            subtitle,
            scanResultBuckets,
            displayStoreNames,
            chartType,
            false,
            "응답 호스트 수",
            GetConfiguredStoreColorMap(),
            grouping,
            focusDate,
            valueLabel: "응답 호스트",
            valueSuffix: null);
        if (requestedDate is null)
        {
            return;
        }

            // Same navigation rule as the utilization loop: earlier dates move back one period,
            // while equal or later dates move forward.
            var direction = requestedDate.Value < focusDate ? -1 : 1;
            if (!TryGetAnalyticsNavigationTarget(
                    focusDate,
                    grouping,
                    direction,
                    out var nextDate))
            {
                return;
            }

            focusDate = nextDate;
        }
    }

    /// <summary>
    /// Shows one chart above a bucket grid in a modal dialog and returns the date the header
    /// reported, or null. By default, valueLabel and valueSuffix describe revenue in won. Callers
    /// charting other quantities override both, and tooltipValues may be null.
    /// </summary>
    private System.DateOnly? ShowMetricChartDialog(
        string title,
        string subtitle,
        IReadOnlyList<StoreMetricBucket> buckets,
        IReadOnlyList<string> storeNames,
        AnalyticsChartMode chartType,
        bool isPercentage,
        string yAxisTitle,
        IReadOnlyDictionary<string, Color> storeColors,
        UtilizationGrouping grouping,
        System.DateOnly focusDate,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, AnalyticsTooltipValue>>? tooltipValues = null,
        string valueLabel = "예상 금액",
        string? valueSuffix = "원")
    {
        System.DateOnly? requestedDate = null;
        using var dialog = new Form
        {
            Text = title,
            StartPosition = FormStartPosition.CenterParent,
            Size = new Size(1320, 860),
            MinimumSize = new Size(1040, 700),
            BackColor = BackColor,
            Font = Font
        };

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(12)
        };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

        dialog.Controls.Add(layout);
        layout.Controls.Add(CreateAnalyticsDialogHeader(title, grouping, focusDate, dialog, nextFocusDate => requestedDate = nextFocusDate), 0, 0);
        layout.Controls.Add(CreateWrappedDescriptionLabel(subtitle), 0, 1);

        var split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
            BackColor = BackColor,
            SplitterWidth = 6
        };

        // All chart settings pass straight through, so the caller alone decides the mode, the
        // percentage formatting, the axis title, the colors and the tooltips.
        split.Panel1.Controls.Add(CreateAnalyticsChartControl(
            buckets,
            storeNames,
            chartType,
            isPercentage,
            yAxisTitle,
            storeColors,
            tooltipValues,
            valueLabel,
            valueSuffix));
        // The grid uses the same buckets and store order as the chart, and the percentage flag
        // controls how it formats values.
        split.Panel2.Controls.Add(CreateAnalyticsGrid(buckets, storeNames, isPercentage));
        layout.Controls.Add(split, 0, 2);
        // Set once shown, when the container has its docked size; set earlier it would be clamped to
        // the control's default size.
        dialog.Shown += (_, _) => split.SplitterDistance = 440;

        dialog.ShowDialog(this);
        return requestedDate;
    }

    /// <summary>
    /// Builds a lookup from bucket label, ignoring case, to a per-store tooltip value of PC
    /// revenue, snack revenue, total revenue and utilization. Each label maps every store name in
    /// storeNames, whether or not a bucket holds that store.
    /// </summary>
    private static IReadOnlyDictionary<string, IReadOnlyDictionary<string, AnalyticsTooltipValue>> BuildAnalyticsTooltipMap(
        RevenueMetricBundle revenueMetrics,
        IReadOnlyList<StoreMetricBucket> utilizationBuckets,
        IReadOnlyList<string> storeNames)
    {
        // Each bucket list is indexed by label. Two buckets in one list with labels equal except
        // for case make ToDictionary throw an ArgumentException.
        var pcByLabel = revenueMetrics.PcRevenueBuckets.ToDictionary(bucket => bucket.Label, StringComparer.OrdinalIgnoreCase);
        var snackByLabel = revenueMetrics.SnackRevenueBuckets.ToDictionary(bucket => bucket.Label, StringComparer.OrdinalIgnoreCase);
        var totalByLabel = revenueMetrics.TotalRevenueBuckets.ToDictionary(bucket => bucket.Label, StringComparer.OrdinalIgnoreCase);
        var utilizationByLabel = utilizationBuckets.ToDictionary(bucket => bucket.Label, StringComparer.OrdinalIgnoreCase);

        var result = new Dictionary<string, IReadOnlyDictionary<string, AnalyticsTooltipValue>>(StringComparer.OrdinalIgnoreCase);
        // Labels come from the union of the total-revenue and utilization labels. A label found
        // only in the PC or snack buckets gets no entry.
        foreach (var label in totalByLabel.Keys.Union(utilizationByLabel.Keys, StringComparer.OrdinalIgnoreCase))
        {
            var valuesByStore = new Dictionary<string, AnalyticsTooltipValue>(StringComparer.OrdinalIgnoreCase);
            foreach (var storeName in storeNames)
            {
                // GetBucketValue resolves the label and store pair in each index. The PC and snack
                // lookups use labels taken from the total and utilization lists.
                var pcRevenue = GetBucketValue(pcByLabel, label, storeName);
                var snackRevenue = GetBucketValue(snackByLabel, label, storeName);
                var totalRevenue = GetBucketValue(totalByLabel, label, storeName);
                var utilization = GetBucketValue(utilizationByLabel, label, storeName);
                // The indexer assignment means a repeated store name, or one that differs only by
                // case, keeps the value from its last occurrence.
                valuesByStore[storeName] = new AnalyticsTooltipValue(pcRevenue, snackRevenue, totalRevenue, utilization);
            }

            result[label] = valuesByStore;
        }

        return result;
    }
}
