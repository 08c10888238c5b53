using System.Globalization;
using System.Net;
using StoreMonitor.Core;

namespace StoreMonitor.Ui;

/// <summary>
/// One preset store colour; the target grid's colour column stores only Name.
/// </summary>
internal sealed record StoreColorOption(string Name, Color Color);

/// <summary>
/// One configured store as the history and analytics views name it: the store name, or the first
/// range ("start - end") for an unnamed store, the same key GetStoreDisplayName gives a scan.
/// </summary>
internal sealed record ConfiguredStoreInfo(string DisplayName, decimal HourlyRate, decimal SnackRevenuePercent, Color? Color);

public sealed partial class MainForm : Form
{
    private ContextMenuStrip CreateTargetGridContextMenu()
    {
        var menu = new ContextMenuStrip
        {
            ShowImageMargin = false,
            BackColor = CurrentUiThemePalette.ReadOnlyTextBackground,
            ForeColor = CurrentUiThemePalette.ReadOnlyTextForeground
        };
        menu.Items.Add("매장 추가", null, (_, _) => ShowAddTargetDialog());
        menu.Items.Add("매장 수정", null, (_, _) => ShowEditTargetDialog());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("선택 매장 삭제", null, (_, _) => RemoveSelectedTargetRows());
        // Items 1 and 3 are edit and delete; they need one and at least one selected row.
        menu.Opening += (_, _) =>
        {
            menu.Items[1].Enabled = _targetGrid.SelectedRows.Count == 1;
            menu.Items[3].Enabled = _targetGrid.SelectedRows.Count > 0;
        };
        return menu;
    }

    private void ShowAddTargetDialog()
    {
        if (!CanInsertTargetRow(showMessage: true))
        {
            return;
        }

        ShowTargetEditorDialog(null);
    }

    private void ShowEditTargetDialog()
    {
        var row = _targetGrid.SelectedRows.Count > 0 ? _targetGrid.SelectedRows[0] : _targetGrid.CurrentRow;
        if (row is null || row.IsNewRow)
        {
            MessageBox.Show(this, "수정할 매장을 선택해 주세요.", "매장 수정", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        ShowTargetEditorDialog(row);
    }

    /// <summary>
    /// One dialog for adding (row null) and editing. OK runs TryCommitTargetEditor and keeps the
    /// dialog open with the message when ScanSettings or NetworkTarget refuses the input; a
    /// committed change is saved at once.
    /// </summary>
    private void ShowTargetEditorDialog(DataGridViewRow? row)
    {
        var palette = CurrentUiThemePalette;
        var existing = row is null ? null : ReadTargetRow(row);
        using var dialog = new Form
        {
            Text = row is null ? "매장 추가" : "매장 수정",
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            ClientSize = new Size(440, 400),
            BackColor = palette.WindowBackground,
            ForeColor = palette.InfoValueColor,
            Font = Font
        };
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(16, 14, 16, 10) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112F));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        var rowIndex = 0;
        T AddField<T>(string label, T input) where T : Control
        {
            input.Dock = DockStyle.Fill;
            input.BackColor = palette.InputBackground;
            input.ForeColor = palette.InputForeground;
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(CreateFieldLabel(label), 0, rowIndex);
            layout.Controls.Add(input, 1, rowIndex++);
            return input;
        }

        var groupBox = AddField("그룹", new TextBox { Text = existing?.GroupName ?? "미분류" });
        var nameBox = AddField("매장명", new TextBox { Text = existing?.StoreName ?? string.Empty });
        var startBox = AddField("시작 IP", new TextBox { Text = existing?.StartIp ?? string.Empty });
        var endBox = AddField("마지막 IP", new TextBox { Text = existing?.EndIp ?? string.Empty });
        var additionalStartBox = AddField("추가 시작 IP", new TextBox { Text = existing?.AdditionalStartIp ?? string.Empty });
        var additionalEndBox = AddField("추가 마지막 IP", new TextBox { Text = existing?.AdditionalEndIp ?? string.Empty });
        var rateNumeric = AddField("시간당 요금", new NumericUpDown { Maximum = 1000000, Increment = 100, ThousandsSeparator = true });
        rateNumeric.Value = Math.Min(rateNumeric.Maximum, existing?.HourlyRate ?? 0m);
        var snackNumeric = AddField("먹거리 %", new NumericUpDown { Maximum = 100, DecimalPlaces = 2, Increment = 0.5m });
        snackNumeric.Value = Math.Min(snackNumeric.Maximum, existing?.SnackRevenuePercent ?? 0m);
        var colorCombo = AddField("색상", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList });
        colorCombo.Items.Add("(자동)");
        colorCombo.Items.AddRange(StoreColorOptions.Select(option => (object)option.Name).ToArray());
        var colorIndex = Array.FindIndex(StoreColorOptions, option => option.Name == existing?.StoreColor);
        colorCombo.SelectedIndex = colorIndex + 1;

        var note = CreateWrappedNoteLabel("마지막 IP는 끝자리만 적어도 됩니다(예: 254). 비우면 시작 IP 한 대만 검사합니다. 추가 범위는 두 칸을 모두 채울 때만 씁니다.");
        note.Height = 44;
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(note, 0, rowIndex);
        layout.SetColumnSpan(note, 2);
        rowIndex++;

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
        var cancelButton = new Button { Text = "취소", DialogResult = DialogResult.Cancel, Size = new Size(80, 30) };
        var okButton = new Button { Text = "저장", Size = new Size(80, 30) };
        buttons.Controls.Add(cancelButton);
        buttons.Controls.Add(okButton);
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(buttons, 0, rowIndex);
        layout.SetColumnSpan(buttons, 2);
        layout.RowCount = rowIndex + 1;
        dialog.Controls.Add(layout);
        dialog.AcceptButton = okButton;
        dialog.CancelButton = cancelButton;

        okButton.Click += (_, _) =>
        {
            var input = (existing ?? new StoreTargetEntry(string.Empty, string.Empty, string.Empty)) with
            {
                GroupName = groupBox.Text,
                StoreName = nameBox.Text,
                StartIp = startBox.Text,
                EndIp = endBox.Text,
                AdditionalStartIp = additionalStartBox.Text,
                AdditionalEndIp = additionalEndBox.Text,
                HourlyRate = rateNumeric.Value,
                SnackRevenuePercent = snackNumeric.Value,
                StoreColor = colorCombo.SelectedIndex > 0 ? colorCombo.SelectedItem?.ToString() ?? string.Empty : string.Empty
            };
            var error = TryCommitTargetEditor(row, input);
            if (error is not null)
            {
                MessageBox.Show(dialog, error, dialog.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            dialog.DialogResult = DialogResult.OK;
        };

        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        AppendLog($"{dialog.Text}: {nameBox.Text.Trim()}");
        _ = SaveSettingsAsync(showMessage: false);
    }

    /// <summary>
    /// The dialog's commit step: the end IPs are completed, the entry goes through ScanSettings'
    /// own checks (bad IP, end before start, snack % range) and, when they pass, is written to the
    /// row (a new row when row is null). Returns the refusal message, or null when committed.
    /// </summary>
    internal string? TryCommitTargetEditor(DataGridViewRow? row, StoreTargetEntry input)
    {
        StoreTargetEntry entry;
        try
        {
            var typed = input with
            {
                StartIp = input.StartIp.Trim(),
                EndIp = NormalizeEndIpInput(input.StartIp, input.EndIp, true),
                AdditionalStartIp = input.AdditionalStartIp.Trim(),
                AdditionalEndIp = NormalizeEndIpInput(input.AdditionalStartIp, input.AdditionalEndIp, true)
            };
            // ToJson validates the entry as typed; WithOverrides then normalises it and derives
            // the stable StoreId for a new store.
            var single = new ScanSettings { StoreTargets = new[] { typed } };
            _ = single.ToJson();
            entry = single.WithOverrides(storeTargets: single.StoreTargets).StoreTargets[0];
        }
        catch (Exception ex) when (ex is FormatException or InvalidOperationException)
        {
            return ex.Message;
        }

        if (row is null)
        {
            row = _targetGrid.Rows[_targetGrid.Rows.Add()];
        }

        WriteTargetRow(row, entry);
        _targetGrid.ClearSelection();
        row.Selected = true;
        RefreshDerivedTargetColumns();
        return null;
    }

    private void RemoveSelectedTargetRows()
    {
        var rows = _targetGrid.SelectedRows.Cast<DataGridViewRow>().Where(row => !row.IsNewRow).ToList();
        if (rows.Count == 0)
        {
            MessageBox.Show(this, "삭제할 매장을 선택해 주세요.", "매장 삭제", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var names = string.Join(", ", rows.Select(row => GetConfiguredStoreDisplayName(ReadTargetRow(row))));
        if (MessageBox.Show(this, $"선택한 매장 {rows.Count}개를 삭제할까요?{Environment.NewLine}{names}", "매장 삭제", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        foreach (var row in rows)
        {
            _targetGrid.Rows.Remove(row);
        }

        AppendLog("매장 삭제: " + names);
        _ = SaveSettingsAsync(showMessage: false);
    }

    /// <summary>
    /// Redraws what each row shows besides its own cells (the second range as a tooltip) and the
    /// things counted over all rows: the window title and the store-limit summary.
    /// </summary>
    private void RefreshDerivedTargetColumns()
    {
        foreach (DataGridViewRow row in _targetGrid.Rows)
        {
            var entry = ReadTargetRow(row);
            var tip = entry.HasAdditionalRange
                ? $"{entry.StartIp} - {entry.EndIp}{Environment.NewLine}추가 범위: {entry.AdditionalStartIp} - {entry.AdditionalEndIp}"
                : string.Empty;
            row.Cells["startIp"].ToolTipText = tip;
            row.Cells["endIp"].ToolTipText = tip;
        }

        _targetGrid.Invalidate();
        UpdateTitleDisplays();
        UpdateNotificationSummary();
    }

    private void WriteTargetRow(DataGridViewRow row, StoreTargetEntry entry)
    {
        // The row keeps the whole entry, so what has no column (second range, management program,
        // probe ports) survives a load and save.
        row.Tag = entry;
        row.Cells["groupName"].Value = entry.GroupName;
        row.Cells["storeId"].Value = entry.StoreId;
        row.Cells["store"].Value = entry.StoreName;
        row.Cells["startIp"].Value = entry.StartIp;
        row.Cells["endIp"].Value = entry.EndIp;
        row.Cells["hourlyRate"].Value = entry.HourlyRate;
        row.Cells["snackRevenuePercent"].Value = entry.SnackRevenuePercent;
        row.Cells["storeColor"].Value = FindStoreColorOption(entry.StoreColor)?.Name;
    }

    private static StoreTargetEntry ReadTargetRow(DataGridViewRow row)
    {
        string CellText(string column) => row.Cells[column].Value?.ToString()?.Trim() ?? string.Empty;
        var startIp = CellText("startIp");
        var baseEntry = row.Tag as StoreTargetEntry ?? new StoreTargetEntry(string.Empty, string.Empty, string.Empty);
        return baseEntry with
        {
            GroupName = CellText("groupName"),
            StoreId = CellText("storeId"),
            StoreName = CellText("store"),
            StartIp = startIp,
            EndIp = NormalizeEndIpInput(startIp, CellText("endIp"), false),
            HourlyRate = ToDecimalOrZero(row.Cells["hourlyRate"].Value),
            SnackRevenuePercent = ToDecimalOrZero(row.Cells["snackRevenuePercent"].Value),
            StoreColor = CellText("storeColor")
        };
    }

    private static decimal ToDecimalOrZero(object? value)
    {
        return value switch
        {
            decimal number => number,
            null => 0m,
            _ => decimal.TryParse(value.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0m
        };
    }

    private static StoreColorOption? FindStoreColorOption(string? name)
    {
        return StoreColorOptions.FirstOrDefault(option => string.Equals(option.Name, name?.Trim(), StringComparison.Ordinal));
    }

    /// <summary>
    /// Completes a short end IP from the start IP: "254" or "0.254" after "192.168.0.1" gives
    /// "192.168.0.254". A blank end becomes the start IP (one host) only when useStartIpWhenBlank
    /// is set. Anything else is returned trimmed, for NetworkTarget to judge.
    /// </summary>
    private static string NormalizeEndIpInput(string? startIp, string? endIp, bool useStartIpWhenBlank)
    {
        var start = (startIp ?? string.Empty).Trim();
        var end = (endIp ?? string.Empty).Trim();
        if (end.Length == 0)
        {
            return useStartIpWhenBlank ? start : end;
        }

        var startParts = start.Split('.');
        var endParts = end.Split('.');
        if (endParts.Length < 4
            && startParts.Length == 4
            && endParts.All(part => part.Length > 0 && part.All(char.IsDigit)))
        {
            return string.Join(".", startParts.Take(4 - endParts.Length).Concat(endParts));
        }

        return end;
    }

    private static string FormatHourlyRate(decimal hourlyRate)
    {
        return hourlyRate > 0 ? $"{hourlyRate:N0}원" : "-";
    }

    private static string FormatSnackRevenuePercent(decimal snackRevenuePercent)
    {
        return snackRevenuePercent > 0
            ? snackRevenuePercent.ToString("0.##", CultureInfo.InvariantCulture) + "%"
            : "-";
    }

    /// <summary>
    /// Scan results of one store are keyed by its name, so all its ranges add together; an
    /// unnamed range is keyed by its own range text.
    /// </summary>
    private static string GetStoreDisplayName(NetworkTarget target)
    {
        return string.IsNullOrWhiteSpace(target.StoreName) ? target.RangeText : target.StoreName.Trim();
    }

    private static string GetConfiguredStoreDisplayName(StoreTargetEntry entry)
    {
        if (!string.IsNullOrWhiteSpace(entry.StoreName))
        {
            return entry.StoreName.Trim();
        }

        // Written the way NetworkTarget.RangeText writes parsed addresses.
        static string Address(string ip) => IPAddress.TryParse(ip, out var address) ? address.ToString() : ip;
        return $"{Address(entry.StartIp)} - {Address(entry.EndIp)}";
    }

    /// <summary>
    /// The stores in grid order, one per display name (the first row wins).
    /// </summary>
    internal IReadOnlyList<ConfiguredStoreInfo> GetConfiguredStores()
    {
        var stores = new List<ConfiguredStoreInfo>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (DataGridViewRow row in _targetGrid.Rows)
        {
            if (row.IsNewRow || IsTargetRowEffectivelyEmpty(row))
            {
                continue;
            }

            var entry = ReadTargetRow(row);
            var displayName = GetConfiguredStoreDisplayName(entry);
            if (seen.Add(displayName))
            {
                stores.Add(new ConfiguredStoreInfo(displayName, entry.HourlyRate, entry.SnackRevenuePercent, FindStoreColorOption(entry.StoreColor)?.Color));
            }
        }

        return stores;
    }

    private IReadOnlyList<string> GetConfiguredStoreNames()
    {
        return GetConfiguredStores().Select(store => store.DisplayName).ToArray();
    }

    private Dictionary<string, decimal> GetConfiguredStoreRates()
    {
        return GetConfiguredStores().ToDictionary(store => store.DisplayName, store => store.HourlyRate, StringComparer.OrdinalIgnoreCase);
    }

    private Dictionary<string, decimal> GetConfiguredStoreSnackPercents()
    {
        return GetConfiguredStores().ToDictionary(store => store.DisplayName, store => store.SnackRevenuePercent, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only stores with a chosen colour; the views give the others a palette colour.
    /// </summary>
    private Dictionary<string, Color> GetConfiguredStoreColorMap()
    {
        return GetConfiguredStores()
            .Where(store => store.Color.HasValue)
            .ToDictionary(store => store.DisplayName, store => store.Color!.Value, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Named stores only, for the window and tray title. The constructor builds the tray title
    /// before the grid exists, which gives no names.
    /// </summary>
    private IEnumerable<string> GetConfiguredStoreNameTokens()
    {
        if (_targetGrid is null)
        {
            return Array.Empty<string>();
        }

        return _targetGrid.Rows.Cast<DataGridViewRow>()
            .Where(row => !row.IsNewRow)
            .Select(row => row.Cells["store"].Value?.ToString()?.Trim() ?? string.Empty)
            .Where(name => name.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase);
    }

    private void OnTargetGridCellEndEdit(object? sender, DataGridViewCellEventArgs e)
    {
        if (e.RowIndex < 0 || e.ColumnIndex < 0)
        {
            return;
        }

        var row = _targetGrid.Rows[e.RowIndex];
        if (_targetGrid.Columns[e.ColumnIndex].Name == "endIp")
        {
            row.Cells["endIp"].Value = NormalizeEndIpInput(row.Cells["startIp"].Value?.ToString(), row.Cells["endIp"].Value?.ToString(), true);
        }

        RefreshDerivedTargetColumns();
    }

    private void OnTargetGridCellValueChanged(object? sender, DataGridViewCellEventArgs e)
    {
        if (_isApplyingSettings || e.RowIndex < 0 || e.ColumnIndex < 0)
        {
            return;
        }

        var columnName = _targetGrid.Columns[e.ColumnIndex].Name;
        if (columnName == "storeColor")
        {
            _targetGrid.InvalidateCell(e.ColumnIndex, e.RowIndex);
        }
        else if (columnName == "store")
        {
            UpdateTitleDisplays();
        }
    }

    /// <summary>
    /// A combo cell reports its pick only after commit, so the pick is committed at once.
    /// </summary>
    private void OnTargetGridCurrentCellDirtyStateChanged(object? sender, EventArgs e)
    {
        if (_targetGrid.IsCurrentCellDirty && _targetGrid.CurrentCell is DataGridViewComboBoxCell)
        {
            _targetGrid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        }
    }

    private void OnTargetGridEditingControlShowing(object? sender, DataGridViewEditingControlShowingEventArgs e)
    {
        e.Control.BackColor = CurrentUiThemePalette.InputBackground;
        e.Control.ForeColor = CurrentUiThemePalette.InputForeground;
    }

    /// <summary>
    /// A right-click on a row that is not yet selected selects only that row, so the menu acts on
    /// it; a right-click inside a multi-row selection keeps the selection for deleting.
    /// </summary>
    private void OnTargetGridCellMouseDown(object? sender, DataGridViewCellMouseEventArgs e)
    {
        if (e.Button != MouseButtons.Right || e.RowIndex < 0 || _targetGrid.Rows[e.RowIndex].Selected)
        {
            return;
        }

        _targetGrid.ClearSelection();
        _targetGrid.Rows[e.RowIndex].Selected = true;
        if (e.ColumnIndex >= 0)
        {
            _targetGrid.CurrentCell = _targetGrid.Rows[e.RowIndex].Cells[e.ColumnIndex];
        }
    }

    /// <summary>
    /// A click on the empty area below the rows clears the selection (the menu then offers only
    /// adding).
    /// </summary>
    private void OnTargetGridMouseDown(object? sender, MouseEventArgs e)
    {
        if (_targetGrid.HitTest(e.X, e.Y).Type == DataGridViewHitTestType.None)
        {
            _targetGrid.ClearSelection();
        }
    }

    private void OnTargetGridCellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        if (e.RowIndex < 0 || e.ColumnIndex < 0)
        {
            return;
        }

        switch (_targetGrid.Columns[e.ColumnIndex].Name)
        {
            case "hourlyRate":
                e.Value = FormatHourlyRate(ToDecimalOrZero(e.Value));
                e.FormattingApplied = true;
                break;
            case "snackRevenuePercent":
                e.Value = FormatSnackRevenuePercent(ToDecimalOrZero(e.Value));
                e.FormattingApplied = true;
                break;
            case "endIp" when _targetGrid.Rows[e.RowIndex].Tag is StoreTargetEntry { HasAdditionalRange: true }:
                e.Value = $"{e.Value} (+1)";
                e.FormattingApplied = true;
                break;
        }
    }

    /// <summary>
    /// The colour cell shows a swatch of the chosen colour before its name.
    /// </summary>
    private void OnTargetGridCellPainting(object? sender, DataGridViewCellPaintingEventArgs e)
    {
        if (e.RowIndex < 0
            || e.ColumnIndex < 0
            || e.Graphics is null
            || _targetGrid.Columns[e.ColumnIndex].Name != "storeColor"
            || FindStoreColorOption(e.Value?.ToString()) is not { } option)
        {
            return;
        }

        var selected = (e.State & DataGridViewElementStates.Selected) != 0;
        e.PaintBackground(e.ClipBounds, selected);
        var swatch = new Rectangle(e.CellBounds.X + 6, e.CellBounds.Y + (e.CellBounds.Height - 12) / 2, 12, 12);
        using (var brush = new SolidBrush(option.Color))
        {
            e.Graphics.FillRectangle(brush, swatch);
        }

        var textBounds = Rectangle.FromLTRB(swatch.Right + 6, e.CellBounds.Top, e.CellBounds.Right - 2, e.CellBounds.Bottom);
        TextRenderer.DrawText(
            e.Graphics,
            option.Name,
            e.CellStyle?.Font ?? _targetGrid.Font,
            textBounds,
            selected ? e.CellStyle?.SelectionForeColor ?? _targetGrid.ForeColor : e.CellStyle?.ForeColor ?? _targetGrid.ForeColor,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        e.Handled = true;
    }
}
