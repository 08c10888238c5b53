using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;

namespace StoreMonitor.Ui;

/// <summary>
/// Kind of a Telegram page: a chart of the stores' values, or a table comparing the stores (the
/// recent-24-hour dialog shows only the tables).
/// </summary>
internal enum TelegramGraphPageKind
{
    CustomerGraph,
    ComparisonTable
}

/// <summary>
/// Draws the PNG pages sent to Telegram and previewed in the window, 1280 x 720 each. Charts carry
/// at most eight stores and tables fourteen rows; more stores run on to further pages.
/// </summary>
internal static class TelegramGraphPreviewRenderer
{
    private const int PageWidth = 1280;
    private const int PageHeight = 720;
    /// <summary>
    /// Eight stores per chart matches the eight SeriesColors, so colours never repeat within one
    /// chart.
    /// </summary>
    private const int StoresPerChart = 8;
    private const int RowsPerTable = 14;

    private static readonly Color[] SeriesColors =
    [
        Color.FromArgb(37, 99, 235), Color.FromArgb(220, 38, 38), Color.FromArgb(22, 163, 74), Color.FromArgb(217, 119, 6),
        Color.FromArgb(147, 51, 234), Color.FromArgb(8, 145, 178), Color.FromArgb(219, 39, 119), Color.FromArgb(101, 163, 13)
    ];

    public static IReadOnlyList<TelegramGraphPage> RenderRecent24Hours(DateTime cutoff, IReadOnlyList<StoreSummarySnapshot> snapshots, IReadOnlyList<string> storeNames)
    {
        // 24 hourly slots ending with the hour that holds the cutoff: a cutoff of 14:00 covers
        // 14:00 yesterday to 13:59 today, and 23:59:59 covers that whole day.
        var end = new DateTime(cutoff.Year, cutoff.Month, cutoff.Day, cutoff.Hour, 0, 0);
        if (end < cutoff) end = end.AddHours(1);
        var start = end.AddHours(-24);
        // The cutoff test matters only when the cutoff falls inside an hour. With 14:30, end
        // becomes 15:00, and scans from 14:30 to 14:59 are left out.
        var inWindow = snapshots.Where(snapshot => snapshot.Timestamp >= start && snapshot.Timestamp < end && snapshot.Timestamp <= cutoff).ToArray();
        var labels = Enumerable.Range(0, 24).Select(hour => start.AddHours(hour).ToString("HH시", CultureInfo.InvariantCulture)).ToArray();
        var series = BuildHourlyActiveSeries(inWindow, storeNames, start);
        // The period text ends at the cutoff, not at end.
        var period = $"{start:yyyy-MM-dd HH:mm} ~ {cutoff:yyyy-MM-dd HH:mm}";

        var pages = new List<TelegramGraphPage>();
        // With no stores, Chunk returns nothing, and neither chart nor table pages are produced.
        var chartChunks = Chunk(series, StoresPerChart);
        for (var index = 0; index < chartChunks.Count; index++)
        {
            var caption = "최근 24시간 스캔결과" + PageSuffix(index, chartChunks.Count);
            pages.Add(new TelegramGraphPage($"recent-24h-graph-{index + 1}.png", caption, DrawChart(caption, period + " · 시간대별 평균 응답 PC 수", labels, chartChunks[index], bars: false, fixedMax: null)));
        }

        // The comparison lists the stores with the highest average first.
        var rows = storeNames.Select(name =>
        {
            // Samples keep the order of the snapshots, so latest is the newest scan only if
            // snapshots arrive sorted by time.
            var samples = inWindow.Where(snapshot => snapshot.Results.ContainsKey(name)).Select(snapshot => snapshot.Results[name]).ToArray();
            var average = samples.Length == 0 ? 0d : samples.Average(count => (double)count.ActiveCount);
            var total = samples.Sum(count => (double)count.TotalCount);
            var latest = samples.LastOrDefault();
            return (Average: average, Cells: new[]
            {
                name,
                average.ToString("N1", CultureInfo.CurrentCulture),
                samples.Length == 0 ? "-" : samples.Max(count => count.ActiveCount).ToString(CultureInfo.CurrentCulture),
                latest is null ? "-" : $"{latest.ActiveCount} / {latest.TotalCount}",
                total <= 0 ? "-" : (samples.Sum(count => (double)count.ActiveCount) * 100d / total).ToString("F1", CultureInfo.CurrentCulture) + "%",
                samples.Length.ToString(CultureInfo.CurrentCulture)
            });
        }).OrderByDescending(row => row.Average).Select((row, rank) => new[] { (rank + 1).ToString(CultureInfo.CurrentCulture) }.Concat(row.Cells).ToArray()).ToArray();
        var tableChunks = Chunk(rows, RowsPerTable);
        for (var index = 0; index < tableChunks.Count; index++)
        {
            var caption = "최근 24시간 매장 비교 · 평균 높은 매장순" + PageSuffix(index, tableChunks.Count);
            // The headers must match the cells one for one: the rank plus six cells give seven
            // headers. The "매장" header marks the wide column in DrawTable.
            pages.Add(new TelegramGraphPage($"recent-24h-table-{index + 1}.png", caption, DrawTable(caption, period, ["순위", "매장", "평균 응답", "최고", "최근", "가동률", "스캔"], tableChunks[index]), TelegramGraphPageKind.ComparisonTable));
        }

        return pages;
    }

    /// <summary>
    /// One chart of a day's hourly average live PCs per store (00시 to 23시), for the remote
    /// date graphs.
    /// </summary>
    public static byte[] RenderDailyScanGraph(DateOnly date, IReadOnlyList<StoreSummarySnapshot> snapshots, IReadOnlyList<string> storeNames)
    {
        var start = date.ToDateTime(TimeOnly.MinValue);
        var labels = Enumerable.Range(0, 24).Select(hour => $"{hour:00}시").ToArray();
        return DrawChart($"{date:yyyy-MM-dd} 시간대별 스캔 추이", "시간대별 평균 응답 PC 수", labels, BuildHourlyActiveSeries(snapshots, storeNames, start), bars: false, fixedMax: null);
    }

    public static IReadOnlyList<TelegramGraphPage> RenderSevenDayGroupReport(
        string groupName,
        DateOnly end,
        IReadOnlyList<StoreMetricBucket> activeBuckets,
        IReadOnlyList<StoreMetricBucket> utilizationBuckets,
        IReadOnlyList<StoreMetricBucket> totalRevenueBuckets,
        IReadOnlyList<string> storeNames)
    {
        // The seven days include end itself.
        var period = $"{end.AddDays(-6):yyyy-MM-dd} ~ {end:yyyy-MM-dd}";
        var title = $"[{groupName}] 최근 7일 운영·예상 매출";
        var pages = new List<TelegramGraphPage>();
        var revenueChunks = Chunk(BuildBucketSeries(totalRevenueBuckets, storeNames), StoresPerChart);
        for (var index = 0; index < revenueChunks.Count; index++)
        {
            var caption = $"{title} - 일별 예상 매출{PageSuffix(index, revenueChunks.Count)}";
            pages.Add(new TelegramGraphPage($"weekly-revenue-{index + 1}.png", caption, DrawChart(caption, period + " · 단위 원", Labels(totalRevenueBuckets), revenueChunks[index], bars: true, fixedMax: null)));
        }

        var utilizationChunks = Chunk(BuildBucketSeries(utilizationBuckets, storeNames), StoresPerChart);
        for (var index = 0; index < utilizationChunks.Count; index++)
        {
            var caption = $"{title} - 일별 가동률{PageSuffix(index, utilizationChunks.Count)}";
            // The axis is fixed at 100, and Y clips any value above it to the top edge.
            pages.Add(new TelegramGraphPage($"weekly-utilization-{index + 1}.png", caption, DrawChart(caption, period + " · 단위 %", Labels(utilizationBuckets), utilizationChunks[index], bars: false, fixedMax: 100d)));
        }

        // The summary table averages the daily values and sums the revenue, highest revenue first.
        var rows = storeNames.Select(name => (Revenue: Sum(totalRevenueBuckets, name), Cells: new[]
        {
            name,
            Average(activeBuckets, name).ToString("N1", CultureInfo.CurrentCulture),
            Average(utilizationBuckets, name).ToString("F1", CultureInfo.CurrentCulture) + "%",
            $"{Sum(totalRevenueBuckets, name):N0}원",
            $"{(totalRevenueBuckets.Count == 0 ? 0d : Sum(totalRevenueBuckets, name) / totalRevenueBuckets.Count):N0}원"
        })).OrderByDescending(row => row.Revenue).Select(row => row.Cells).ToArray();
        var tableChunks = Chunk(rows, RowsPerTable);
        for (var index = 0; index < tableChunks.Count; index++)
        {
            var caption = $"{title} - 매장별 요약{PageSuffix(index, tableChunks.Count)}";
            pages.Add(new TelegramGraphPage($"weekly-summary-{index + 1}.png", caption, DrawTable(caption, period, ["매장", "평균 응답 PC", "평균 가동률", "7일 예상 매출", "일평균 매출"], tableChunks[index]), TelegramGraphPageKind.ComparisonTable));
        }

        return pages;
    }

    public static IReadOnlyList<TelegramGraphPage> RenderThirtyDayGroupRevenueReport(
        string groupName,
        DateOnly end,
        IReadOnlyList<StoreMetricBucket> totalRevenueBuckets,
        IReadOnlyList<string> storeNames)
    {
        var period = $"{end.AddDays(-29):yyyy-MM-dd} ~ {end:yyyy-MM-dd}";
        var title = $"[{groupName}] 최근 30일 매장별 예상 매출";
        var pages = new List<TelegramGraphPage>();
        var chunks = Chunk(BuildBucketSeries(totalRevenueBuckets, storeNames), StoresPerChart);
        for (var index = 0; index < chunks.Count; index++)
        {
            var caption = $"{title} - 일별 추이{PageSuffix(index, chunks.Count)}";
            pages.Add(new TelegramGraphPage($"monthly-revenue-{index + 1}.png", caption, DrawChart(caption, period + " · 단위 원", Labels(totalRevenueBuckets), chunks[index], bars: false, fixedMax: null)));
        }

        var rows = storeNames.Select(name =>
        {
            // A stable sort makes ties resolve to the earliest bucket. A store with no revenue
            // therefore shows the first bucket's label with 0원, and "-" appears only when there
            // are no buckets.
            var best = totalRevenueBuckets.OrderByDescending(bucket => Value(bucket, name)).FirstOrDefault();
            return (Revenue: Sum(totalRevenueBuckets, name), Cells: new[]
            {
                name,
                $"{Sum(totalRevenueBuckets, name):N0}원",
                $"{(totalRevenueBuckets.Count == 0 ? 0d : Sum(totalRevenueBuckets, name) / totalRevenueBuckets.Count):N0}원",
                best is null ? "-" : $"{best.Label} · {Value(best, name):N0}원"
            });
        }).OrderByDescending(row => row.Revenue).Select(row => row.Cells).ToArray();
        var tableChunks = Chunk(rows, RowsPerTable);
        for (var index = 0; index < tableChunks.Count; index++)
        {
            var caption = $"{title} - 합계{PageSuffix(index, tableChunks.Count)}";
            pages.Add(new TelegramGraphPage($"monthly-summary-{index + 1}.png", caption, DrawTable(caption, period, ["매장", "30일 예상 매출", "일평균 매출", "최고 매출일"], tableChunks[index]), TelegramGraphPageKind.ComparisonTable));
        }

        return pages;
    }

    /// <summary>
    /// Average live PCs per store in each of 24 hourly slots from <paramref name="start"/>; a slot
    /// without a scan of the store is NaN and leaves a gap in the line.
    /// </summary>
    private static (string Name, double[] Values)[] BuildHourlyActiveSeries(IReadOnlyList<StoreSummarySnapshot> snapshots, IReadOnlyList<string> storeNames, DateTime start)
    {
        return storeNames.Select(name => (name, Enumerable.Range(0, 24).Select(hour =>
        {
            var counts = snapshots
                .Where(snapshot => snapshot.Timestamp >= start.AddHours(hour) && snapshot.Timestamp < start.AddHours(hour + 1) && snapshot.Results.ContainsKey(name))
                .Select(snapshot => (double)snapshot.Results[name].ActiveCount)
                .ToArray();
            return counts.Length == 0 ? double.NaN : counts.Average();
        }).ToArray())).ToArray();
    }

    private static (string Name, double[] Values)[] BuildBucketSeries(IReadOnlyList<StoreMetricBucket> buckets, IReadOnlyList<string> storeNames) =>
        storeNames.Select(name => (name, buckets.Select(bucket => Value(bucket, name)).ToArray())).ToArray();

    private static string[] Labels(IReadOnlyList<StoreMetricBucket> buckets) => buckets.Select(bucket => bucket.Label).ToArray();

    /// <summary>
    /// A store missing from a bucket counts as 0, not as a gap, so bucket charts draw it on the
    /// baseline.
    /// </summary>
    private static double Value(StoreMetricBucket bucket, string storeName) =>
        bucket.Values.TryGetValue(storeName, out var value) ? (double)value : 0d;

    private static double Sum(IReadOnlyList<StoreMetricBucket> buckets, string storeName) => buckets.Sum(bucket => Value(bucket, storeName));

    private static double Average(IReadOnlyList<StoreMetricBucket> buckets, string storeName) =>
        buckets.Count == 0 ? 0d : buckets.Average(bucket => Value(bucket, storeName));

    /// <summary>
    /// For example, the second of three pages gets " (2/3)", and a single page gets nothing.
    /// </summary>
    private static string PageSuffix(int index, int count) => count > 1 ? $" ({index + 1}/{count})" : string.Empty;

    private static List<T[]> Chunk<T>(IReadOnlyList<T> items, int size)
    {
        var chunks = new List<T[]>();
        // The last chunk may be shorter: 19 stores in eights give 8, 8 and 3.
        for (var offset = 0; offset < items.Count; offset += size)
            chunks.Add(items.Skip(offset).Take(size).ToArray());
        return chunks;
    }

    private static byte[] DrawChart(string title, string subtitle, IReadOnlyList<string> labels, IReadOnlyList<(string Name, double[] Values)> series, bool bars, double? fixedMax)
    {
        return DrawPage(title, subtitle, (graphics, font) =>
        {
            // The plot spans x 110–1240 and y 110–590. The hour labels sit 8 px below it and the
            // legend 44 px below it.
            var plot = new Rectangle(110, 110, PageWidth - 150, PageHeight - 240);
            // NaN gaps are ignored. With no values at all the peak is 0, and NiceMax turns that
            // into 1.
            var peak = series.SelectMany(item => item.Values).Where(value => !double.IsNaN(value)).DefaultIfEmpty(0d).Max();
            var max = fixedMax ?? NiceMax(peak);
            using var gridPen = new Pen(Color.FromArgb(226, 232, 240));
            using var axisBrush = new SolidBrush(Color.FromArgb(71, 85, 105));
            for (var step = 0; step <= 5; step++)
            {
                var y = plot.Bottom - plot.Height * step / 5f;
                graphics.DrawLine(gridPen, plot.Left, y, plot.Right, y);
                // Ticks show whole numbers from 10 up and one decimal below. A top of 2.5 gives
                // 0.0, 0.5, … 2.5.
                var text = (max * step / 5d).ToString(max >= 10 ? "N0" : "N1", CultureInfo.CurrentCulture);
                var size = graphics.MeasureString(text, font);
                graphics.DrawString(text, font, axisBrush, plot.Left - size.Width - 8, y - size.Height / 2);
            }

            // Math.Max keeps the slot width finite when there are no labels.
            var slot = plot.Width / (float)Math.Max(1, labels.Count);
            // Labels thin out so that they never overlap along the axis.
            var widest = labels.Select(label => graphics.MeasureString(label, font).Width + 12f).DefaultIfEmpty(0f).Max();
            // For example, 24 labels share 1130 px, so each slot is about 47 px. With a widest
            // label of 60 px the step is 2, and every other label is drawn.
            var labelStep = Math.Max(1, (int)Math.Ceiling(widest / slot));
            for (var index = 0; index < labels.Count; index += labelStep)
            {
                var size = graphics.MeasureString(labels[index], font);
                graphics.DrawString(labels[index], font, axisBrush, plot.Left + slot * (index + 0.5f) - size.Width / 2, plot.Bottom + 8);
            }

            for (var seriesIndex = 0; seriesIndex < series.Count; seriesIndex++)
            {
                var color = SeriesColors[seriesIndex % SeriesColors.Length];
                var values = series[seriesIndex].Values;
                // Values above max stay at the top edge. max is never 0: NiceMax returns at least
                // 1, and the only fixedMax passed is 100.
                float Y(double value) => plot.Bottom - (float)(Math.Min(value, max) / max * plot.Height);
                if (bars)
                {
                    using var brush = new SolidBrush(color);
                    // The series share 80% of a slot, offset by series index, leaving 10% of the
                    // slot free on each side.
                    var barWidth = slot * 0.8f / series.Count;
                    for (var index = 0; index < values.Length; index++)
                    {
                        // NaN, zero and negative values draw no bar.
                        if (double.IsNaN(values[index]) || values[index] <= 0) continue;
                        var x = plot.Left + slot * (index + 0.1f) + barWidth * seriesIndex;
                        graphics.FillRectangle(brush, x, Y(values[index]), Math.Max(1f, barWidth - 1f), plot.Bottom - Y(values[index]));
                    }
                    continue;
                }

                using var pen = new Pen(color, 3f);
                using var dotBrush = new SolidBrush(color);
                PointF? previous = null;
                for (var index = 0; index < values.Length; index++)
                {
                    if (double.IsNaN(values[index]))
                    {
                        // Clearing previous breaks the line, so a missing hour is not bridged.
                        previous = null;
                        continue;
                    }

                    var point = new PointF(plot.Left + slot * (index + 0.5f), Y(values[index]));
                    if (previous is PointF from) graphics.DrawLine(pen, from, point);
                    graphics.FillEllipse(dotBrush, point.X - 3.5f, point.Y - 3.5f, 7f, 7f);
                    previous = point;
                }
            }

            // The legend runs along the bottom, wrapping onto a second line when needed.
            float legendX = plot.Left, legendY = plot.Bottom + 44;
            for (var seriesIndex = 0; seriesIndex < series.Count; seriesIndex++)
            {
                var text = series[seriesIndex].Name;
                var width = graphics.MeasureString(text, font).Width + 34;
                // An entry that would pass 30 px from the right edge moves to the next legend
                // line.
                if (legendX + width > PageWidth - 30)
                {
                    legendX = plot.Left;
                    legendY += 26;
                }

                using var brush = new SolidBrush(SeriesColors[seriesIndex % SeriesColors.Length]);
                graphics.FillRectangle(brush, legendX, legendY + 4, 14, 14);
                graphics.DrawString(text, font, axisBrush, legendX + 20, legendY + 1);
                legendX += width;
            }
        });
    }

    private static byte[] DrawTable(string title, string subtitle, IReadOnlyList<string> headers, IReadOnlyList<string[]> rows)
    {
        return DrawPage(title, subtitle, (graphics, font) =>
        {
            var left = 40f;
            var width = PageWidth - 80f;
            var rowHeight = 36f;
            var top = 110f;
            // The store column takes a third of the width; the rest share the remainder.
            var storeColumnIndex = headers.ToList().IndexOf("매장");
            // With five headers and width 1200, the store column is 400 px and the other four are
            // 200 px each.
            var widths = headers.Select((_, index) => index == storeColumnIndex ? width / 3f : (width - width / 3f) / (headers.Count - 1)).ToArray();
            using var headerBrush = new SolidBrush(Color.FromArgb(30, 41, 59));
            using var stripeBrush = new SolidBrush(Color.FromArgb(241, 245, 249));
            using var headerTextBrush = new SolidBrush(Color.White);
            using var textBrush = new SolidBrush(Color.FromArgb(15, 23, 42));
            using var bold = new Font(font, FontStyle.Bold);
            using var leftFormat = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
            using var rightFormat = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };

            graphics.FillRectangle(headerBrush, left, top, width, rowHeight);
            for (var row = -1; row < rows.Count; row++)
            {
                var y = top + (row + 1) * rowHeight;
                // Odd data rows get the stripe. The header row (-1) is filled separately above.
                if (row >= 0 && row % 2 == 1) graphics.FillRectangle(stripeBrush, left, y, width, rowHeight);
                var x = left;
                for (var column = 0; column < headers.Count; column++)
                {
                    var cell = new RectangleF(x + 10, y, widths[column] - 20, rowHeight);
                    var text = row < 0 ? headers[column] : rows[row][column];
                    // Columns up to and including the store column are left-aligned, and the
                    // numeric columns after it are right-aligned.
                    graphics.DrawString(text, row < 0 ? bold : font, row < 0 ? headerTextBrush : textBrush, cell, column <= Math.Max(0, storeColumnIndex) ? leftFormat : rightFormat);
                    x += widths[column];
                }
            }

            if (rows.Count == 0)
                graphics.DrawString("표시할 매장이 없습니다.", font, textBrush, left + 10, top + rowHeight + 10);
        });
    }

    private static byte[] DrawPage(string title, string subtitle, Action<Graphics, Font> drawBody)
    {
        // The page has no alpha channel; Clear(White) gives every page an opaque background.
        using var bitmap = new Bitmap(PageWidth, PageHeight, PixelFormat.Format24bppRgb);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            graphics.Clear(Color.White);
            using var titleFont = new Font("Segoe UI", 20f, FontStyle.Bold, GraphicsUnit.Point);
            using var subtitleFont = new Font("Segoe UI", 11f, FontStyle.Regular, GraphicsUnit.Point);
            using var bodyFont = new Font("Segoe UI", 10.5f, FontStyle.Regular, GraphicsUnit.Point);
            using var titleBrush = new SolidBrush(Color.FromArgb(15, 23, 42));
            using var subtitleBrush = new SolidBrush(Color.FromArgb(100, 116, 139));
            graphics.DrawString(title, titleFont, titleBrush, 36, 22);
            graphics.DrawString("StoreMonitor · " + subtitle, subtitleFont, subtitleBrush, 38, 66);
            drawBody(graphics, bodyFont);
        }

        // The bitmap is disposed only at the end of the method, so it is still valid when saved
        // here.
        using var output = new MemoryStream();
        bitmap.Save(output, ImageFormat.Png);
        return output.ToArray();
    }

    /// <summary>
    /// Rounds the axis top up to 1, 2, 2.5 or 5 times a power of ten above the peak plus 10 %;
    /// e.g. a peak of 37 gives 50.
    /// </summary>
    private static double NiceMax(double peak)
    {
        // A zero or negative peak gives 1. Log10 would otherwise be infinite, and Y would divide
        // by zero.
        if (peak <= 0) return 1d;
        var padded = peak * 1.1d;
        var magnitude = Math.Pow(10d, Math.Floor(Math.Log10(padded)));
        var normalized = padded / magnitude;
        // Padding can cross a power of ten. A peak of 95 pads to 104.5, which normalizes to 1.045
        // of 100 and gives 200. A peak of 90 pads to 99 and gives 100.
        var nice = normalized <= 1d ? 1d : normalized <= 2d ? 2d : normalized <= 2.5d ? 2.5d : normalized <= 5d ? 5d : 10d;
        return nice * magnitude;
    }
}
