using System.Collections.Generic;

namespace StoreMonitor.Ui;

public sealed partial class MainForm
{
    private const int StoreSummaryPageSize = 20;

    /// <summary>
    /// Rebuilds the history grid from the loaded page: the scan time, the active total and one
    /// column per store (header = store name, coloured like the store) holding its active count.
    /// Each row's Tag is its snapshot.
    /// </summary>
    private void RenderStoreSummary()
    {
        var storeNames = GetSummaryStoreNames();
        var colorMap = GetSummaryStoreColorMap(storeNames);
        _storeSummaryGrid.Rows.Clear();
        _storeSummaryGrid.Columns.Clear();

        var timeColumn = CreateTextColumn("time", "스캔 시각", 18f, true);
        timeColumn.Width = 140;
        _storeSummaryGrid.Columns.Add(timeColumn);
        var totalColumn = CreateTextColumn("total", "합계", 10f, true);
        totalColumn.Width = 72;
        totalColumn.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        _storeSummaryGrid.Columns.Add(totalColumn);
        for (var index = 0; index < storeNames.Count; index++)
        {
            var storeColumn = CreateTextColumn($"store_{index}", storeNames[index], 12f, true);
            storeColumn.Width = 104;
            storeColumn.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            storeColumn.HeaderCell.Style.ForeColor = colorMap[storeNames[index]];
            _storeSummaryGrid.Columns.Add(storeColumn);
        }

        foreach (var snapshot in GetStoreSummarySnapshotsForView())
        {
            var values = new List<object> { snapshot.Timestamp.ToString("yyyy-MM-dd HH:mm:ss"), $"{snapshot.Results.Values.Sum(count => count.ActiveCount):N0}" };
            foreach (var storeName in storeNames)
                values.Add(snapshot.Results.TryGetValue(storeName, out var count) ? $"{count.ActiveCount:N0}" : "-");

            var rowIndex = _storeSummaryGrid.Rows.Add(values.ToArray());
            _storeSummaryGrid.Rows[rowIndex].Tag = snapshot;
        }

        UpdateStoreSummaryToolbarButtons();
    }

    private bool HasStoreSummaryGridData()
    {
        return _storeSummarySnapshots.Count > 0 && _storeSummaryGrid.Rows.Count > 0;
    }

    /// <summary>
    /// The three metric buttons work only while the grid shows history; the period panel follows
    /// the chosen metric.
    /// </summary>
    private void UpdateStoreSummaryToolbarButtons()
    {
        var hasData = HasStoreSummaryGridData();
        _storeSummaryRevenueButton.Enabled = hasData;
        _storeSummaryUtilizationButton.Enabled = hasData;
        _storeSummaryScanResultButton.Enabled = hasData;
        UpdateStoreSummaryQuickActionPanel();
    }
}
