using System.Collections.Generic;

namespace StoreMonitor.Ui;

public sealed partial class MainForm
{
    /// <summary>
    /// A card holding a title row (with the focus text on the right), a description and the chart.
    /// </summary>
    private Control CreateAnalyticsMetricCard(string title, string description, Control chart, string? metaText = null)
    {
        // Card padding is 10 px. The margin leaves an 8 px gap only on the right and bottom, so
        // cards placed side by side are spaced without a doubled gap.
        var card = CreateCardPanel(new Padding(10));
        card.Margin = new Padding(0, 0, 8, 8);
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            BackColor = Color.Transparent
        };
        // The title and description rows size to their content, and the third row takes whatever
        // height is left, so the chart absorbs any resize.
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layout.Controls.Add(CreateAnalyticsTitleRow(title, metaText), 0, 0);
        layout.Controls.Add(CreateWrappedDescriptionLabel(description), 0, 1);
        chart.Dock = DockStyle.Fill;
        layout.Controls.Add(chart, 0, 2);
        card.Controls.Add(layout);
        return card;
    }

    /// <summary>
    /// One row per bucket label of either series; each store cell shows "revenue / utilisation",
    /// then the revenue sum and the utilisation average over all stores.
    /// </summary>
    private DataGridView CreateRevenueUtilizationGrid(
        RevenueMetricBundle revenueMetrics,
        IReadOnlyList<StoreMetricBucket> utilizationBuckets,
        IReadOnlyList<string> storeNames)
    {
        var grid = CreateReadOnlyGrid();
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        grid.ScrollBars = ScrollBars.Both;
        grid.Columns.Add(CreateTextColumn("bucket", "구분", 16f, true));
        grid.Columns["bucket"].Width = 120;
        foreach (var storeName in storeNames)
        {
            // Naming by column count keeps names distinct even when two stores share a display
            // name.
            var storeColumn = CreateTextColumn($"store_{grid.Columns.Count}", storeName, 16f, true);
            storeColumn.Width = 150;
            storeColumn.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            grid.Columns.Add(storeColumn);
        }

        foreach (var (name, header) in new[] { ("revenueTotal", "합계 매출"), ("utilizationAverage", "평균 가동률") })
        {
            var summaryColumn = CreateTextColumn(name, header, 14f, true);
            summaryColumn.Width = 110;
            summaryColumn.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            grid.Columns.Add(summaryColumn);
        }

        // Labels must be unique ignoring case in each series, because ToDictionary throws on a
        // duplicate.
        var revenueByLabel = revenueMetrics.TotalRevenueBuckets.ToDictionary(bucket => bucket.Label, StringComparer.OrdinalIgnoreCase);
        var utilizationByLabel = utilizationBuckets.ToDictionary(bucket => bucket.Label, StringComparer.OrdinalIgnoreCase);
        // Labels are merged ignoring case, and where both series have a label the revenue spelling
        // is kept. Sorting is ordinal and case-sensitive, so the row order follows character
        // codes.
        var labels = revenueMetrics.TotalRevenueBuckets.Select(bucket => bucket.Label)
            .Union(utilizationBuckets.Select(bucket => bucket.Label), StringComparer.OrdinalIgnoreCase)
            .OrderBy(label => label, StringComparer.Ordinal);
        foreach (var label in labels)
        {
            var values = new List<object> { label };
            decimal revenueTotal = 0m, utilizationTotal = 0m;
            foreach (var storeName in storeNames)
            {
                var revenue = GetBucketValue(revenueByLabel, label, storeName);
                var utilization = GetBucketValue(utilizationByLabel, label, storeName);
                revenueTotal += revenue;
                utilizationTotal += utilization;
                values.Add($"{revenue:N0}원 / {utilization:F1}%");
            }

            values.Add($"{revenueTotal:N0}원");
            // The average divides by every store, so a store missing from a bucket counts as 0%.
            // With no stores it shows 0.0%.
            values.Add($"{(storeNames.Count > 0 ? utilizationTotal / storeNames.Count : 0m):F1}%");
            grid.Rows.Add(values.ToArray());
        }

        return grid;
    }
}
