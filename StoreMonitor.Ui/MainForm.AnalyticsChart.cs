/*
 * Draws the store analytics chart and table inside the main form, and shows the recent-24-hour
 * comparison dialog. CreateAnalyticsChartControl builds a legend above a scrollable panel. That
 * panel's Paint handler scales the axis with GetAnalyticsMaxValue and draws lines, stacked bars or
 * grouped bars through DrawAnalyticsSeries. Each paint refills a shared list of hit rectangles,
 * which the mouse handlers search to build tooltips. Series colors come from GetAnalyticsPalette,
 * which brightens configured store colors or falls back to a high-contrast palette.
 * ShowRecent24HourScanResultAsync loads hourly snapshots, renders comparison-table images and
 * shows them in a modal tabbed dialog, repeating while that dialog asks for another date.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using StoreMonitor.Core;

namespace StoreMonitor.Ui;

public sealed partial class MainForm
{
        /// <summary>
        /// Looks up one store's value in one bucket. A missing bucket label or a store absent from
        /// that bucket both read as 0, so gaps in the data plot and print as zero instead of
        /// failing.
        /// </summary>
        private static decimal GetBucketValue(
            IReadOnlyDictionary<string, StoreMetricBucket> bucketsByLabel,
            string label,
            string storeName)
        {
            return bucketsByLabel.TryGetValue(label, out var bucket) &&
                   bucket.Values.TryGetValue(storeName, out var value)
                ? value
                : 0m;
        }

        /// <summary>
        /// Builds the multi-line tooltip for a hovered shape. It starts with the store name and the
        /// bucket label, then adds either the detailed figures or a single value.
        /// </summary>
        private static string BuildAnalyticsTooltipText(
            string label,
            string storeName,
            bool isPercentage,
            IReadOnlyDictionary<string, StoreMetricBucket> bucketsByLabel,
            IReadOnlyDictionary<string, IReadOnlyDictionary<string, AnalyticsTooltipValue>>? tooltipValues,
            string valueLabel,
            string valueSuffix)
        {
            // The detailed breakdown is used only when a value exists for both this label and this
            // store. Otherwise it falls back to the single bucket value.
            if (tooltipValues != null &&
                tooltipValues.TryGetValue(label, out var storeValues) &&
                storeValues.TryGetValue(storeName, out var tooltipValue))
            {
                return $"{storeName}{Environment.NewLine}{label}{Environment.NewLine}총매출 {tooltipValue.TotalRevenue:N0}원{Environment.NewLine}PC매출 {tooltipValue.PcRevenue:N0}원{Environment.NewLine}먹거리 {tooltipValue.SnackRevenue:N0}원{Environment.NewLine}가동률 {tooltipValue.UtilizationPercent:F1}%";
            }

            // In the fallback, percentage charts always show a one-decimal percentage with a fixed
            // prefix. Other charts use the caller's label and suffix through
            // FormatAnalyticsDisplayValue.
            var value = GetBucketValue(bucketsByLabel, label, storeName);
            return storeName + Environment.NewLine + label + Environment.NewLine + (isPercentage ? $"가동률 {value:F1}%" : valueLabel + " " + FormatAnalyticsDisplayValue(value, isPercentage, valueSuffix));
        }

        /// <summary>
        /// Returns a self-contained control: a legend row that sizes to fit its wrapped entries,
        /// over a chart area that fills the rest. Everything the handlers need is captured in
        /// closures, so the returned control carries its own state. The tooltip component is
        /// disposed together with the root panel.
        /// </summary>
        private Control CreateAnalyticsChartControl(
            IReadOnlyList<StoreMetricBucket> buckets,
            IReadOnlyList<string> storeNames,
            AnalyticsChartMode chartMode,
            bool isPercentage,
            string yAxisTitle,
            IReadOnlyDictionary<string, Color>? storeColors = null,
            IReadOnlyDictionary<string, IReadOnlyDictionary<string, AnalyticsTooltipValue>>? tooltipValues = null,
            string valueLabel = "예상 금액",
            string valueSuffix = "원")
        {
            var uiThemePalette = CurrentUiThemePalette;
            var palette = GetAnalyticsPalette(storeNames, storeColors);
            // Shared between the Paint and MouseMove handlers. Paint clears and refills it with
            // every drawn shape, so hit testing always matches the last rendering.
            var hitRegions = new List<(RectangleF Bounds, string BucketLabel, string StoreName)>();
            // Bucket labels must be unique ignoring case, because ToDictionary throws on a
            // duplicate key.
            var bucketsByLabel = buckets.ToDictionary(bucket => bucket.Label, StringComparer.OrdinalIgnoreCase);
            var toolTip = new ToolTip
            {
                AutomaticDelay = 120,
                ReshowDelay = 80,
                AutoPopDelay = 12000,
                ShowAlways = true
            };
            // Remembers the text currently shown, so the tooltip is only re-registered when the
            // hovered shape changes. Null means no tooltip is visible.
            string? currentTooltipText = null;
            var root = ThemeRegistry.Mark(new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                BackColor = uiThemePalette.ChartBackground,
                Padding = new Padding(8)
            }, UiThemeRole.ChartSurface);

            // The first row is sized to the legend's wrapped height; the second row takes all
            // remaining space for the chart.
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            var legend = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                WrapContents = true,
                Margin = Padding.Empty
            };

            // Adds one colored square and one name label per store, in the same order
            // DrawAnalyticsSeries uses. That way the legend colors match the series colors index
            // for index.
            for (var i = 0; i < storeNames.Count; i++)
            {
                var swatch = new Panel
                {
                    Width = 12,
                    Height = 12,
                    BackColor = palette[i % palette.Length],
                    Margin = new Padding(0, 4, 6, 0)
                };

                var label = new Label
                {
                    AutoSize = true,
                    Text = storeNames[i],
                    ForeColor = uiThemePalette.GridForeground,
                    Font = new Font("Segoe UI", 8.5f),
                    Margin = new Padding(0, 0, 14, 0)
                };

                legend.Controls.Add(swatch);
                legend.Controls.Add(label);
            }

            // The host scrolls while the inner panel is sized explicitly. A chart wider than the
            // visible area therefore gets a horizontal scrollbar instead of squeezed bars.
            var chartHost = ThemeRegistry.Mark(new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                BackColor = uiThemePalette.ChartBackground,
                Margin = new Padding(0, 8, 0, 0)
            }, UiThemeRole.ChartSurface);

            var chartPanel = ThemeRegistry.Mark(new BufferedPanel
            {
                Location = Point.Empty,
                BackColor = uiThemePalette.ChartBackground,
                Margin = Padding.Empty
            }, UiThemeRole.ChartSurface);

            // Gives each bucket at least 38 pixels, with a floor of 620, and never narrower than
            // the host. For example, 30 buckets need 1140 pixels; in a 900-pixel host the panel
            // stays 1140 wide and scrolls. Height follows the host minus 8 pixels but never goes
            // below 360.
            void ResizeChartPanel()
            {
                var chartWidth = Math.Max(buckets.Count * 38, 620);
                if (chartHost.ClientSize.Width > 0)
                {
                    chartWidth = Math.Max(chartWidth, chartHost.ClientSize.Width);
                }
                var height = Math.Max(chartHost.ClientSize.Height - 8, 360);
                chartPanel.Size = new Size(chartWidth, height);
                chartPanel.Invalidate();
            }

            // Sizing runs both when the handle is created and on every resize, because the host's
            // client size is only meaningful once it is laid out.
            chartHost.Resize += (_, _) => ResizeChartPanel();
            chartHost.HandleCreated += (_, _) => ResizeChartPanel();
            chartHost.Controls.Add(chartPanel);

            // Repaints the whole chart: grid and axis labels first, then the series on top. The
            // hit regions are rebuilt during the same pass.
            chartPanel.Paint += (_, e) =>
            {
                hitRegions.Clear();
                var bounds = chartPanel.ClientRectangle;
                // The axis maximum is recomputed on every paint from the same buckets, so axis
                // labels and bar heights share one scale.
                var maxValue = GetAnalyticsMaxValue(buckets, storeNames, chartMode);
                // Reserves 72 pixels on the left for axis labels, 28 on top, 24 on the right and
                // 66 at the bottom. A panel 620 wide and 360 high gives a 524 by 266 plot area.
                var plotRect = new Rectangle(72, 28, bounds.Width - 96, bounds.Height - 94);
                using var font = new Font("Segoe UI", 8f);
                using var gridPen = new Pen(uiThemePalette.ChartGridLineColor);
                using var axisPen = new Pen(uiThemePalette.ChartBorderColor, 1.2f);
                using var textBrush = new SolidBrush(uiThemePalette.GridForeground);

                // Draws six horizontal lines, at 0/5 through 5/5 of the plot height, each labelled
                // with the matching fraction of maxValue. With a maximum of 1250 the labels read
                // 0, 250, 500, 750, 1000 and 1250.
                for (var step = 0; step <= 5; step++)
                {
                    // Integer arithmetic: the height is multiplied by the step before dividing by
                    // 5, which keeps rounding loss to under one pixel per line.
                    var y = plotRect.Bottom - (plotRect.Height * step / 5);
                    e.Graphics.DrawLine(gridPen, plotRect.Left, y, plotRect.Right, y);
                    var axisValue = maxValue * step / 5m;
                    e.Graphics.DrawString(
                        isPercentage ? $"{axisValue:F1}%" : $"{axisValue:N0}",
                        font,
                        textBrush,
                        6,
                        y - 9);
                }

                e.Graphics.DrawLine(axisPen, plotRect.Left, plotRect.Top, plotRect.Left, plotRect.Bottom);
                e.Graphics.DrawLine(axisPen, plotRect.Left, plotRect.Bottom, plotRect.Right, plotRect.Bottom);

                DrawAnalyticsSeries(
                    e.Graphics,
                    plotRect,
                    buckets,
                    storeNames,
                    chartMode,
                    maxValue,
                    palette,
                    isPercentage,
                    hitRegions,
                    valueSuffix);
            };

            chartPanel.MouseMove += (_, e) =>
            {
                // Regions are checked from last to first so the shape drawn last, which is on top,
                // wins. A miss returns the default tuple, whose BucketLabel is null.
                var hit = hitRegions.LastOrDefault(region => region.Bounds.Contains(e.Location));
                if (hit.BucketLabel == null)
                {
                    if (currentTooltipText != null)
                    {
                        toolTip.Hide(chartPanel);
                        currentTooltipText = null;
                    }

                    return;
                }

                var tooltipText = BuildAnalyticsTooltipText(
                    hit.BucketLabel,
                    hit.StoreName,
                    isPercentage,
                    bucketsByLabel,
                    tooltipValues,
                    valueLabel,
                    valueSuffix);
                // SetToolTip is only called when the text actually changes, which avoids
                // re-registering the same text on every mouse move over one shape.
                if (!string.Equals(currentTooltipText, tooltipText, StringComparison.Ordinal))
                {
                    currentTooltipText = tooltipText;
                    toolTip.ToolTipTitle = hit.StoreName;
                    toolTip.SetToolTip(chartPanel, tooltipText);
                }

                // Show is called on every move, so the tooltip follows the cursor with a 16-pixel
                // offset down and to the right.
                toolTip.Show(tooltipText, chartPanel, e.Location.X + 16, e.Location.Y + 16);
            };

            // Leaving the panel clears the remembered text, so re-entering over the same shape
            // shows the tooltip again.
            chartPanel.MouseLeave += (_, _) =>
            {
                currentTooltipText = null;
                toolTip.Hide(chartPanel);
            };

            root.Controls.Add(legend, 0, 0);
            root.Controls.Add(chartHost, 0, 1);
            // The tooltip is a component, not a child control, so it is not disposed with the
            // panel tree unless disposed here.
            root.Disposed += (_, _) => toolTip.Dispose();
            return root;
        }

        /// <summary>
        /// Draws all series into plotArea and appends one hit rectangle per drawn point or bar, in
        /// drawing order. Values are scaled linearly so that maxValue reaches the top edge. The
        /// Line and Lines modes share one path, Stacked has its own, and every other mode draws
        /// grouped side-by-side bars.
        /// </summary>
        private static void DrawAnalyticsSeries(
            Graphics graphics,
            Rectangle plotArea,
            IReadOnlyList<StoreMetricBucket> buckets,
            IReadOnlyList<string> storeNames,
            AnalyticsChartMode chartMode,
            decimal maxValue,
            IReadOnlyList<Color> palette,
            bool isPercentage,
            IList<(RectangleF Bounds, string BucketLabel, string StoreName)> hitRegions,
            string valueSuffix = "원")
        {
            // With no buckets or no stores nothing is drawn and no hit regions are added, so
            // hovering the chart shows no tooltip.
            if (buckets.Count == 0 || storeNames.Count == 0)
            {
                return;
            }

            // Splits the plot width evenly into one slot per bucket. The Math.Max guard matters
            // only if the early return above is removed.
            var slotWidth = (float)plotArea.Width / Math.Max(1, buckets.Count);
            using var labelFont = new Font("Segoe UI", 7f, FontStyle.Bold);
            using var valueTextBrush = new SolidBrush(CurrentUiThemePalette.GridForeground);
            // Line mode works in two passes. The first draws every store's polyline and dots while
            // collecting points per bucket; the second draws value badges afterwards, so no later
            // line crosses over a badge.
            if (chartMode is AnalyticsChartMode.Line or AnalyticsChartMode.Lines)
            {
                var linePoints = Enumerable.Range(0, buckets.Count)
                    .Select(_ => new List<(PointF Point, decimal Value, int StoreIndex)>())
                    .ToArray();

                for (var storeIndex = 0; storeIndex < storeNames.Count; storeIndex++)
                {
                    var storeName = storeNames[storeIndex];
                    using var linePen = new Pen(palette[storeIndex % palette.Count], 2.5f);
                    using var pointBrush = new SolidBrush(palette[storeIndex % palette.Count]);
                    PointF? previousPoint = null;

                    for (var index = 0; index < buckets.Count; index++)
                    {
                        var bucket = buckets[index];
                        var value = bucket.Values.TryGetValue(storeName, out var bucketValue)
                            ? bucketValue
                            : 0m;
                        // A zero or negative maximum puts every point on the baseline instead of
                        // dividing by zero. GetAnalyticsMaxValue itself returns at least 1.
                        var normalized = maxValue <= 0 ? 0 : (float)(value / maxValue);
                        var x = plotArea.Left + (slotWidth * index) + (slotWidth / 2f);
                        var y = plotArea.Bottom - (normalized * plotArea.Height);
                        var currentPoint = new PointF(x, y);

                        if (previousPoint.HasValue)
                        {
                            graphics.DrawLine(linePen, previousPoint.Value, currentPoint);
                        }

                        graphics.FillEllipse(pointBrush, x - 4f, y - 4f, 8f, 8f);
                        // The hit box is 16 pixels square, twice the drawn dot, so small markers
                        // are easy to hover. Later stores are added later and therefore win where
                        // boxes overlap.
                        hitRegions.Add((new RectangleF(x - 8f, y - 8f, 16f, 16f), bucket.Label, storeName));
                        // Groups each point under its bucket index, for the badge pass below.
                        linePoints[index].Add((currentPoint, value, storeIndex));
                        previousPoint = currentPoint;
                    }
                }

                for (var index = 0; index < linePoints.Length; index++)
                {
                    var slotPoints = linePoints[index];
                    if (slotPoints.Count == 0)
                    {
                        continue;
                    }

                    var slotX = plotArea.Left + (slotWidth * index);
                    // Inside one slot, each store gets an equal horizontal band and its badge is
                    // centred in that band. For example, a 60-pixel slot with 3 stores gives
                    // 20-pixel bands, and store 1's badge centres at slotX + 30.
                    var slotBandWidth = slotWidth / slotPoints.Count;
                    foreach (var item in slotPoints.OrderBy(item => item.StoreIndex))
                    {
                        var labelText = FormatAnalyticsDisplayValue(item.Value, isPercentage, valueSuffix);
                        var labelSize = TextRenderer.MeasureText(labelText, labelFont);
                        var badgeWidth = labelSize.Width + 10f;
                        var badgeHeight = labelSize.Height + 4f;
                        var centerX = slotX + (slotBandWidth * (item.StoreIndex + 0.5f));
                        // Keeps the badge within the slot with a 2-pixel inset. The Math.Max keeps
                        // the upper bound at or above the lower one when the badge is wider than
                        // the slot, because Math.Clamp throws if max is less than min; such a
                        // badge is then pinned to the slot's left edge.
                        var labelX = Math.Clamp(
                            centerX - (badgeWidth / 2f),
                            slotX + 2f,
                            Math.Max(slotX + 2f, slotX + slotWidth - badgeWidth - 2f));
                        // Even-indexed stores put their badge 7 pixels above the point and
                        // odd-indexed stores 7 pixels below, so neighbouring stores' labels tend
                        // not to overlap. The result is then kept inside the plot area.
                        var labelY = Math.Clamp(
                            item.StoreIndex % 2 == 0
                                ? item.Point.Y - badgeHeight - 7f
                                : item.Point.Y + 7f,
                            plotArea.Top + 2f,
                            plotArea.Bottom - badgeHeight - 2f);

                        var badgeBounds = new RectangleF(labelX, labelY, badgeWidth, badgeHeight);
                        var accentColor = palette[item.StoreIndex % palette.Count];
                        // The badge background is the chart background at alpha 225, so gridlines
                        // behind it show through faintly while the text stays readable.
                        using var badgeFill = new SolidBrush(Color.FromArgb(225, CurrentUiThemePalette.ChartBackground));
                        using var badgeBorder = new Pen(accentColor, 1.2f);
                        using var accentText = new SolidBrush(accentColor);
                        graphics.FillRectangle(badgeFill, badgeBounds);
                        graphics.DrawRectangle(badgeBorder, badgeBounds.X, badgeBounds.Y, badgeBounds.Width, badgeBounds.Height);
                        graphics.DrawString(labelText, labelFont, accentText, badgeBounds.X + 5f, badgeBounds.Y + 2f);
                    }
                }

                return;
            }

            // The bar modes use 76% of each slot for the bar group, leaving 12% of empty space on
            // each side of it.
            for (var index = 0; index < buckets.Count; index++)
            {
                var bucket = buckets[index];
                var slotX = plotArea.Left + (slotWidth * index);
                var groupBarWidth = slotWidth * 0.76f;
                var barX = slotX + (slotWidth * 0.12f);

                if (chartMode == AnalyticsChartMode.Stacked)
                {
                    // Running total of the pixel height already used in this bucket. Each store's
                    // segment is stacked on top of the previous ones in store order.
                    var accumulatedHeight = 0f;
                    for (var storeIndex = 0; storeIndex < storeNames.Count; storeIndex++)
                    {
                        var storeName = storeNames[storeIndex];
                        var value = bucket.Values.TryGetValue(storeName, out var bucketValue)
                            ? bucketValue
                            : 0m;
                        // Zero or negative values produce no segment and no hit region, so they
                        // cannot be hovered in stacked mode.
                        if (value <= 0)
                        {
                            continue;
                        }

                        var normalized = maxValue <= 0 ? 0 : (float)(value / maxValue);
                        var height = normalized * plotArea.Height;
                        var rect = new RectangleF(
                            barX,
                            plotArea.Bottom - accumulatedHeight - height,
                            groupBarWidth,
                            height);

                        using var brush = new SolidBrush(palette[storeIndex % palette.Count]);
                        graphics.FillRectangle(brush, rect);
                        hitRegions.Add((rect, bucket.Label, storeName));

                        // Segment labels appear only when the stack is at least 58 pixels wide and
                        // the segment at least 24 pixels tall. Below that size the text would not
                        // fit.
                        if (groupBarWidth >= 58f && height >= 24f)
                        {
                            var labelText = FormatAnalyticsDisplayValue(value, isPercentage, valueSuffix);
                            var labelSize = TextRenderer.MeasureText(labelText, labelFont);
                            var labelX = Math.Clamp(
                                rect.Left + (rect.Width / 2f) - (labelSize.Width / 2f),
                                plotArea.Left,
                                plotArea.Right - labelSize.Width);
                            // The label sits 4 pixels above the segment's top edge but never above
                            // the plot's top.
                            var labelY = Math.Max(plotArea.Top, rect.Top - labelSize.Height - 4f);
                            graphics.DrawString(labelText, labelFont, valueTextBrush, labelX, labelY);
                        }

                        accumulatedHeight += height;
                    }

                    continue;
                }

                // Divides the group width evenly among stores. For example, a 100-pixel slot gives
                // a 76-pixel group; 2 stores get 38 pixels each, which is below the 48-pixel
                // threshold, so no value labels are drawn.
                var perBarWidth = groupBarWidth / Math.Max(1, storeNames.Count);
                var showValueLabelsForGroupedBars = perBarWidth >= 48f;
                for (var storeIndex = 0; storeIndex < storeNames.Count; storeIndex++)
                {
                    var storeName = storeNames[storeIndex];
                    var value = bucket.Values.TryGetValue(storeName, out var bucketValue)
                        ? bucketValue
                        : 0m;
                    var normalized = maxValue <= 0 ? 0 : (float)(value / maxValue);
                    var height = normalized * plotArea.Height;
                    // Each bar is 4 pixels narrower than its share, which leaves a gap between
                    // neighbours. It is never narrower than 8 pixels, even if that makes bars
                    // overlap when there are many stores.
                    var rect = new RectangleF(
                        barX + (perBarWidth * storeIndex),
                        plotArea.Bottom - height,
                        Math.Max(8f, perBarWidth - 4f),
                        height);

                    using var brush = new SolidBrush(palette[storeIndex % palette.Count]);
                    graphics.FillRectangle(brush, rect);
                    hitRegions.Add((rect, bucket.Label, storeName));

                    // Zero values get a hit region but no label; only positive values are
                    // labelled, and only when the bars are wide enough.
                    if (showValueLabelsForGroupedBars && value > 0)
                    {
                        var labelText = FormatAnalyticsDisplayValue(value, isPercentage, valueSuffix);
                        var labelSize = TextRenderer.MeasureText(labelText, labelFont);
                        var labelX = Math.Clamp(
                            rect.Left + (rect.Width / 2f) - (labelSize.Width / 2f),
                            plotArea.Left,
                            plotArea.Right - labelSize.Width);
                        var labelY = Math.Max(plotArea.Top, rect.Top - labelSize.Height - 4f);
                        graphics.DrawString(labelText, labelFont, valueTextBrush, labelX, labelY);
                    }
                }
            }
        }

        /// <summary>
        /// Percentages always get one decimal and a percent sign. Other values get group separators
        /// and no decimals, with the suffix attached only when it is non-empty; separators follow
        /// the current culture.
        /// </summary>
        private static string FormatAnalyticsDisplayValue(decimal value, bool isPercentage, string valueSuffix = "원")
        {
            if (isPercentage)
            {
                return $"{value:F1}%";
            }

            return string.IsNullOrEmpty(valueSuffix)
                ? $"{value:N0}"
                : $"{value:N0}{valueSuffix}";
        }

        /// <summary>
        /// Returns the value shown at the top of the axis, rounded up to a "nice" number so the
        /// five gridline steps get round labels. Stacked mode scales to the largest per-bucket sum;
        /// every other mode scales to the largest single value.
        /// </summary>
        private static decimal GetAnalyticsMaxValue(
            IReadOnlyList<StoreMetricBucket> buckets,
            IReadOnlyList<string> storeNames,
            AnalyticsChartMode chartMode)
        {
            // Stores missing from a bucket count as 0. DefaultIfEmpty turns an empty bucket list
            // into a maximum of 0 instead of letting Max throw.
            var maxObserved = chartMode switch
            {
                AnalyticsChartMode.Stacked => buckets.Select(bucket => storeNames.Sum(storeName =>
                        bucket.Values.TryGetValue(storeName, out var value) ? value : 0m))
                    .DefaultIfEmpty(0m)
                    .Max(),
                _ => buckets.SelectMany(bucket => storeNames.Select(storeName =>
                        bucket.Values.TryGetValue(storeName, out var value) ? value : 0m))
                    .DefaultIfEmpty(0m)
                    .Max()
            };

            // All-zero or empty data gets an axis of 0 to 1, so callers never divide by zero.
            if (maxObserved <= 0)
            {
                return 1m;
            }

            // Adds 8% headroom, splits it into five steps and rounds the step up to 1, 2, 2.5, 5
            // or 10 times a power of ten. For example, 930 pads to 1004.4, giving a raw step of
            // 200.88 and a magnitude of 100. The normalized 2.0088 rounds up to 2.5, so the step
            // is 250 and the axis maximum is 1250.
            var padded = maxObserved * 1.08m;
            var rawStep = (double)padded / 5d;
            // The power of ten at or below the raw step, used to bring the step into the 1 to 10
            // range.
            var magnitude = Math.Pow(10d, Math.Floor(Math.Log10(rawStep)));
            var normalized = rawStep / magnitude;
            var niceBase = normalized switch
            {
                <= 1d => 1d,
                <= 2d => 2d,
                <= 2.5d => 2.5d,
                <= 5d => 5d,
                _ => 10d
            };

            return (decimal)(niceBase * magnitude * 5d);
        }

        /// <summary>
        /// Shows the comparison dialog for the 24 hours up to a cutoff. Each time the dialog's
        /// header returns a new date, the data is reloaded and the dialog reopened for that date.
        /// Closing the dialog without choosing a date ends the loop.
        /// </summary>
        private async Task ShowRecent24HourScanResultAsync(IReadOnlyList<ConfiguredStoreInfo> configuredStores)
        {
            var focusDate = GetAnalyticsFocusDate();

            while (true)
            {
                var now = DateTime.Now;
                // For today, the window ends now; for any other date, it ends at 23:59:59 of that
                // date.
                var cutoff = focusDate == DateOnly.FromDateTime(now)
                    ? now
                    : focusDate.ToDateTime(new TimeOnly(23, 59, 59));
                var start = cutoff.AddHours(-24);
                var snapshots = new List<StoreSummarySnapshot>();
                // A 24-hour window spans two calendar days unless the cutoff is exactly at
                // midnight. Each day's hourly snapshots load separately and are concatenated; with
                // a 15:00 cutoff, both yesterday and today load.
                for (var date = DateOnly.FromDateTime(start); date <= DateOnly.FromDateTime(cutoff); date = date.AddDays(1))
                {
                    snapshots.AddRange(await StoreHistoryStore.LoadAnalyticsSnapshotsAsync(
                        _historyPath,
                        GetHistoryRetentionDays(),
                        date,
                        UtilizationGrouping.Hourly));
                }

                // The dialog shows one entry per display name. Names that differ only in letter
                // case count as one store.
                var storeNames = configuredStores
                    .Select(store => store.DisplayName)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();

                // With no stored snapshots or no configured stores, an information box is shown
                // and the loop ends without opening the dialog.
                if (snapshots.Count == 0 || storeNames.Length == 0)
                {
                    MessageBox.Show(
                        this,
                        "최근 24시간에 저장된 스캔 이력이 없습니다.",
                        "최근 24시간 스캔 결과",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }

                // Snapshot keys are normalized against the display names before rendering, so they
                // match the names used by the renderer.
                var normalizedSnapshots = NormalizeSnapshotStoreKeys(snapshots, storeNames);
                var comparisonPages = TelegramGraphPreviewRenderer.RenderRecent24Hours(cutoff, normalizedSnapshots, storeNames)
                    .Where(page => page.Kind == TelegramGraphPageKind.ComparisonTable)
                    .ToArray();
                // Blocks until the modal dialog closes. A non-null result is the date picked in
                // its header.
                var requestedDate = ShowRecent24HourComparisonDialog(comparisonPages, focusDate, cutoff);
                if (requestedDate is not DateOnly nextDate)
                {
                    return;
                }

                focusDate = nextDate;
            }
        }

        /// <summary>
        /// Shows the rendered pages as zoomable images, one tab each, in a modal dialog. It returns
        /// the date the header's callback recorded, or null if none was chosen.
        /// </summary>
        private DateOnly? ShowRecent24HourComparisonDialog(
            IReadOnlyList<TelegramGraphPage> pages,
            DateOnly focusDate,
            DateTime cutoff)
        {
            // Written only by the header callback, which may run any number of times while the
            // dialog is open; the last value wins.
            DateOnly? requestedDate = null;
            using var form = new Form
            {
                Text = $"최근 24시간 스캔 결과 [{cutoff:yyyy-MM-dd HH:mm} 기준]",
                StartPosition = FormStartPosition.CenterParent,
                Size = new Size(1480, 900),
                MinimumSize = new Size(1080, 700),
                BackColor = BackColor,
                Font = Font
            };

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(12),
                BackColor = BackColor
            };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            form.Controls.Add(layout);
            layout.Controls.Add(CreateAnalyticsDialogHeader(
                "최근 24시간 스캔 결과 · 평균 높은 매장순",
                UtilizationGrouping.Hourly,
                focusDate,
                form,
                next => requestedDate = next), 0, 0);

            var tabs = new TabControl
            {
                Dock = DockStyle.Fill
            };

            for (var index = 0; index < pages.Count; index++)
            {
                var page = pages[index];
                // A single page is labelled as covering all stores; several pages get a "n /
                // total" label.
                var tab = new TabPage(pages.Count == 1 ? "전체 매장" : $"{index + 1} / {pages.Count} 페이지")
                {
                    BackColor = CurrentUiThemePalette.WindowBackground,
                    Padding = new Padding(6)
                };
                // The stream is kept open for as long as the image lives, because GDI+ images
                // created from a stream need that stream. Both are disposed when the picture box
                // is disposed.
                var imageStream = new MemoryStream(page.Image, writable: false);
                var image = Image.FromStream(imageStream);
                var pictureBox = new PictureBox
                {
                    Dock = DockStyle.Fill,
                    BackColor = CurrentUiThemePalette.ChartBackground,
                    Image = image,
                    SizeMode = PictureBoxSizeMode.Zoom
                };
                // The picture box is disposed with the form at the end of the using block, which
                // releases each page's image and stream.
                pictureBox.Disposed += (_, _) =>
                {
                    image.Dispose();
                    imageStream.Dispose();
                };
                tab.Controls.Add(pictureBox);
                tabs.TabPages.Add(tab);
            }

            layout.Controls.Add(tabs, 0, 1);
            form.ShowDialog(this);
            return requestedDate;
        }

        /// <summary>
        /// Brightens a color so it shows against the chart background. It returns a fallback
        /// palette color for fully transparent or pure black input. The result is always opaque,
        /// because the three-argument FromArgb drops the alpha.
        /// </summary>
        private static Color EnhanceAnalyticsColor(Color color, int fallbackIndex)
        {
            if (color.A == 0)
            {
                return AnalyticsHighContrastPalette[fallbackIndex % AnalyticsHighContrastPalette.Length];
            }

            var maxComponent = Math.Max(color.R, Math.Max(color.G, color.B));
            if (maxComponent <= 0)
            {
                return AnalyticsHighContrastPalette[fallbackIndex % AnalyticsHighContrastPalette.Length];
            }

            // Scales all channels by the same factor until the brightest one reaches 235, which
            // keeps the channel ratios up to rounding. Colors whose brightest channel is already
            // 235 or more are left unchanged.
            var scale = maxComponent < 235 ? 235f / maxComponent : 1f;
            var enhanced = Color.FromArgb(
                Math.Min(255, (int)Math.Round(color.R * scale, MidpointRounding.AwayFromZero)),
                Math.Min(255, (int)Math.Round(color.G * scale, MidpointRounding.AwayFromZero)),
                Math.Min(255, (int)Math.Round(color.B * scale, MidpointRounding.AwayFromZero)));

            // Uses the standard weighted luma. For example, (100, 50, 0) scales by 2.35 to (235,
            // 118, 0), giving a luma of about 139.5. That is under 165, so it is blended with the
            // fallback color.
            var luminance = (0.299 * enhanced.R) + (0.587 * enhanced.G) + (0.114 * enhanced.B);
            if (luminance >= 165d)
            {
                return enhanced;
            }

            // The blend is a channel-wise integer average with the index's high-contrast color,
            // which lifts dark hues.
            var fallback = AnalyticsHighContrastPalette[fallbackIndex % AnalyticsHighContrastPalette.Length];
            return Color.FromArgb(
                Math.Min(255, (enhanced.R + fallback.R) / 2),
                Math.Min(255, (enhanced.G + fallback.G) / 2),
                Math.Min(255, (enhanced.B + fallback.B) / 2));
        }

        /// <summary>
        /// Returns one color per store, in store order, so series, legend and badges can index it
        /// by store position.
        /// </summary>
        private static Color[] GetAnalyticsPalette(
            IReadOnlyList<string> storeNames,
            IReadOnlyDictionary<string, Color>? storeColors = null)
        {
            // With no stores the whole high-contrast palette is returned, so modulo lookups by
            // callers never divide by zero.
            if (storeNames.Count == 0)
            {
                return AnalyticsHighContrastPalette;
            }

            // A store without a configured color gets the high-contrast color at its own index.
            // Every color, configured or not, then passes through EnhanceAnalyticsColor.
            return storeNames
                .Select((storeName, index) => EnhanceAnalyticsColor(
                    storeColors != null && storeColors.TryGetValue(storeName, out var color)
                        ? color
                        : AnalyticsHighContrastPalette[index % AnalyticsHighContrastPalette.Length],
                    index))
                .ToArray();
        }

        /// <summary>
        /// Builds a read-only table with one row per bucket: the label, one formatted value per
        /// store, then a summary column. The summary holds the average for percentages and the sum
        /// otherwise.
        /// </summary>
        private DataGridView CreateAnalyticsGrid(
            IReadOnlyList<StoreMetricBucket> buckets,
            IReadOnlyList<string> storeNames,
            bool isPercentage)
        {
            var grid = CreateReadOnlyGrid();
            // Column autosizing is switched off so the fixed widths set below take effect, with
            // both scrollbars for wide or long tables.
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            grid.ScrollBars = ScrollBars.Both;

            grid.Columns.Add(CreateTextColumn("bucket", "구분", 16f, true));
            grid.Columns["bucket"].Width = 120;

            foreach (var storeName in storeNames)
            {
                // The column name comes from the current column count, not the store name. Store
                // columns are therefore named store_1, store_2 and so on, unique even if two store
                // names repeat.
                var storeColumn = CreateTextColumn($"store_{grid.Columns.Count}", storeName, 14f, true);
                storeColumn.Width = 104;
                storeColumn.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                grid.Columns.Add(storeColumn);
            }

            var summaryHeader = isPercentage ? "평균" : "합계";
            var summaryColumn = CreateTextColumn("summary", summaryHeader, 14f, true);
            summaryColumn.Width = 104;
            summaryColumn.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            grid.Columns.Add(summaryColumn);

            foreach (var bucket in buckets)
            {
                var values = new List<object?> { bucket.Label };
                decimal total = 0;

                foreach (var storeName in storeNames)
                {
                    var value = bucket.Values.TryGetValue(storeName, out var bucketValue)
                        ? bucketValue
                        : 0m;
                    // The total is taken from the raw decimal values, not from the formatted
                    // strings, so the summary has no rounding from the per-cell formatting.
                    total += value;

                    values.Add(isPercentage ? $"{value:F1}%" : $"{value:N0}");
                }

                if (isPercentage)
                {
                    // The average divides by all stores, counting missing ones as 0. For example,
                    // 80%, 60% and a missing store give 140 / 3, shown as 46.7%.
                    var average = storeNames.Count > 0 ? total / storeNames.Count : 0m;
                    values.Add($"{average:F1}%");
                }
                else
                {
                    values.Add($"{total:N0}");
                }

                grid.Rows.Add(values.ToArray());
            }

            return grid;
        }
}
