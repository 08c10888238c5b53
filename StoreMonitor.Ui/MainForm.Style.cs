/*
 * Builds the main form's themed controls, repaints them when the theme changes, and keeps the
 * store summary quick-action panel in step with the selected metric mode. Factory helpers create
 * labels, cards, inputs, buttons and grids. Each is tagged with a theme role through
 * ThemeRegistry.Mark and coloured from the static CurrentUiThemePalette when it is created.
 * ApplyUiTheme replaces that palette and walks the whole control tree, recolouring each control by
 * its registered role, or by its type when it has none. Context menus and the summary date picker
 * are styled by explicit calls. PersistSelectedThemeAsync writes the chosen theme key to the
 * settings file, and AppendLog prepends timestamped lines to the log box.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using StoreMonitor.Core;

namespace StoreMonitor.Ui;

public sealed partial class MainForm
{
    /// <summary>
    /// Rebuilds the quick-action panel from two inputs: whether the summary grid has data and the
    /// current quick metric mode. Nothing here reacts to changes by itself, so it has to be called
    /// again after either input changes. For example, with Utilization selected and data present,
    /// the panel is shown, the utilization button gets ▲, the other two get ▼, and each period
    /// tooltip names the utilization label.
    /// </summary>
    private void UpdateStoreSummaryQuickActionPanel()
    {
        // Mode None hides the period buttons even when the grid has data, and an empty grid hides
        // them in every mode.
        var showPeriodButtons = HasStoreSummaryGridData() && _storeSummaryQuickMetricMode != StoreSummaryQuickMetricMode.None;
        _storeSummaryQuickActionPanel.Visible = showPeriodButtons;
        // This label is used only inside the tooltip texts. The default arm covers None and any
        // other enum value.
        var selectedModeLabel = _storeSummaryQuickMetricMode switch
        {
            StoreSummaryQuickMetricMode.Revenue => "예상매출",
            StoreSummaryQuickMetricMode.Utilization => "가동률",
            StoreSummaryQuickMetricMode.ScanResults => "스캔결과",
            _ => "통계"
        };
        // In ScanResults mode the hourly button opens a recent-24-hour view instead of an hourly
        // graph, so its text and tooltip both change.
        var hourlyButtonText = _storeSummaryQuickMetricMode == StoreSummaryQuickMetricMode.ScanResults ? "최근24시간" : "시간별";
        _storeSummaryQuickActionLabel.Text = _storeSummaryQuickMetricMode switch
        {
            StoreSummaryQuickMetricMode.Revenue => "예상매출 기간",
            StoreSummaryQuickMetricMode.Utilization => "가동률 기간",
            StoreSummaryQuickMetricMode.ScanResults => "스캔결과 기간",
            _ => "기간"
        };
        // ▲ marks the button of the active mode and ▼ every other one, so with mode None all three
        // metric buttons show ▼.
        _storeSummaryRevenueButton.Text = _storeSummaryQuickMetricMode == StoreSummaryQuickMetricMode.Revenue ? "예상매출 ▲" : "예상매출 ▼";
        _storeSummaryUtilizationButton.Text = _storeSummaryQuickMetricMode == StoreSummaryQuickMetricMode.Utilization ? "가동률 ▲" : "가동률 ▼";
        _storeSummaryScanResultButton.Text = _storeSummaryQuickMetricMode == StoreSummaryQuickMetricMode.ScanResults ? "스캔결과 ▲" : "스캔결과 ▼";
        _storeSummaryHourlyButton.Text = hourlyButtonText;
        // The four period buttons are enabled under the same condition that makes the panel
        // visible.
        _storeSummaryHourlyButton.Enabled = showPeriodButtons;
        _storeSummaryDailyButton.Enabled = showPeriodButtons;
        _storeSummaryWeeklyButton.Enabled = showPeriodButtons;
        _storeSummaryMonthlyButton.Enabled = showPeriodButtons;
        // With the panel hidden, the tooltips are set to an empty string so the disabled buttons
        // do not advertise a graph they cannot open.
        SetToolTip(_storeSummaryHourlyButton, showPeriodButtons
            ? (_storeSummaryQuickMetricMode == StoreSummaryQuickMetricMode.ScanResults ? "최근 24시간 스캔 결과 비교표를 엽니다." : $"{selectedModeLabel} 시간별 그래프를 엽니다.")
            : string.Empty);
        SetToolTip(_storeSummaryDailyButton, showPeriodButtons ? $"{selectedModeLabel} 일별 그래프를 엽니다." : string.Empty);
        SetToolTip(_storeSummaryWeeklyButton, showPeriodButtons ? $"{selectedModeLabel} 주간 그래프를 엽니다." : string.Empty);
        SetToolTip(_storeSummaryMonthlyButton, showPeriodButtons ? $"{selectedModeLabel} 월별 그래프를 엽니다." : string.Empty);
    }

    /// <summary>
    /// Writes the active colours straight onto the standard Button properties so any Button looks
    /// right at once. A StateAwareButton is also given the disabled colour set and separate active
    /// and disabled border colours.
    /// </summary>
    private static void ApplyFillButtonPalette(
        Button button,
        Color activeBackColor,
        Color activeForeColor,
        Color disabledBackColor,
        Color disabledForeColor,
        Color borderColor)
    {
        button.BackColor = activeBackColor;
        button.ForeColor = activeForeColor;
        button.FlatAppearance.BorderColor = borderColor;
        // The border is dropped when it would match the fill. System.Drawing.Color equality also
        // compares how a colour was created. A named colour and the same ARGB value built with
        // FromArgb therefore count as different, and that button keeps a 1 px border.
        button.FlatAppearance.BorderSize = borderColor == activeBackColor ? 0 : 1;

        if (button is StateAwareButton stateAwareButton)
        {
            stateAwareButton.ActiveBackColor = activeBackColor;
            stateAwareButton.ActiveForeColor = activeForeColor;
            stateAwareButton.DisabledBackColor = disabledBackColor;
            stateAwareButton.DisabledForeColor = disabledForeColor;
            stateAwareButton.ActiveBorderColor = borderColor;
            // Every role takes its disabled border from the neutral palette, whatever border
            // colour was passed in.
            stateAwareButton.DisabledBorderColor = CurrentUiThemePalette.NeutralButtonDisabledBorderColor;
            // Forces a repaint so the newly stored colours show without waiting for another paint
            // trigger.
            stateAwareButton.Invalidate();
        }
    }

    /// <summary>
    /// Prepends the entry, so the newest line is always at the top. The timestamp is local time in
    /// 24-hour HH:mm:ss with no date. The whole Text is rewritten on every call.
    /// </summary>
    private void AppendLog(string message)
    {
        var line = $"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}";
        _logTextBox.Text = line + _logTextBox.Text;
        // Puts the caret at the start, where the newest entry now is, with nothing selected.
        _logTextBox.SelectionStart = 0;
        _logTextBox.SelectionLength = 0;
    }

    /// <summary>
    /// Does nothing for a null, empty or whitespace value, and then nothing is logged either. The
    /// log line does not contain the key itself.
    /// </summary>
    private void CopyNotificationApiKeyToClipboard()
    {
        if (string.IsNullOrWhiteSpace(_notificationKeyClipboardValue))
        {
            return;
        }

        // Clipboard.SetText requires an STA thread, so this must run on the WinForms UI thread.
        Clipboard.SetText(_notificationKeyClipboardValue);
        AppendLog("현재 사용 중인 API Key를 클립보드에 복사했습니다.");
    }

    /// <summary>
    /// Clamps an int into the control's [Minimum, Maximum] so it can be assigned to Value without
    /// the out-of-range exception NumericUpDown throws. Example with Minimum 1 and Maximum 60: 0
    /// becomes 1, 90 becomes 60, and 30 stays 30.
    /// </summary>
    private static decimal ToSafeNumericValue(NumericUpDown control, int value)
    {
        return Math.Min(control.Maximum, Math.Max(control.Minimum, value));
    }

    /// <summary>
    /// The palette is replaced first because every styling helper reads the static
    /// CurrentUiThemePalette rather than taking it as a parameter. Layout is suspended for the
    /// batch of colour changes. The finally block resumes it even if a step throws, and
    /// Invalidate(true) then repaints the form and all its children.
    /// </summary>
    private void ApplyUiTheme(string? rawThemeKey)
    {
        CurrentUiThemePalette = GetUiThemePalette(rawThemeKey);
        SuspendLayout();
        try
        {
            BackColor = CurrentUiThemePalette.WindowBackground;
            // Context menus are not in the Controls hierarchy, so the tree walk cannot reach them
            // and the next lines style them explicitly.
            ApplyThemeToControlTree(this);
            ApplyContextMenuTheme(_trayContextMenu);
            ApplyContextMenuTheme(_targetGridContextMenu);
            ApplyContextMenuTheme(_storeSummaryContextMenu);
            ApplyDatePickerTheme(_storeSummaryDatePicker);
            // Runs after the tree walk, so anything it sets overrides the role-based colours just
            // applied to the same controls.
            ApplyMainActionButtonStyles();
            _rootSplitContainer.BackColor = CurrentUiThemePalette.WindowBackground;
            _rootSplitContainer.Invalidate();
        }
        finally
        {
            ResumeLayout(true);
        }

        Invalidate(true);
    }

    /// <summary>
    /// Read-modify-write of the settings file: the current file is loaded, or defaults are used
    /// when it does not exist, then only the theme key is overridden and the result is saved back.
    /// Any exception from loading, normalising or saving is caught and logged, so the task never
    /// faults. It only stores the key and does not apply the theme.
    /// </summary>
    private async Task PersistSelectedThemeAsync(string? themeKey)
    {
        try
        {
            var currentSettings = File.Exists(_settingsPath)
                ? await ScanSettings.LoadAsync(_settingsPath)
                : new ScanSettings();

            var normalizedThemeKey = NormalizeUiThemeKey(themeKey);
            await currentSettings.WithOverrides(uiTheme: normalizedThemeKey).SaveAsync(_settingsPath);
            // The log names the palette resolved from the raw key, the same lookup ApplyUiTheme
            // performs.
            var paletteName = GetUiThemePalette(themeKey).DisplayName;
            AppendLog($"화면 스타일을 '{paletteName}'으로 저장했습니다.");
        }
        catch (Exception ex)
        {
            AppendLog($"화면 스타일 저장 실패: {ex.Message}");
        }
    }

    /// <summary>
    /// Depth-first, pre-order walk: a control is styled before its children. A registered role
    /// takes priority over the control's type. Roles that need a particular control type check the
    /// actual type, and a control that does not match is left unchanged. Untagged controls get
    /// type-based defaults only for CardPanel, TextBox, NumericUpDown, ComboBox and DataGridView.
    /// Every other untagged control keeps its colours, but its children are still visited.
    /// </summary>
    private void ApplyThemeToControlTree(Control control)
    {
        var palette = CurrentUiThemePalette;
        if (ThemeRegistry.TryGetRole(control, out var role))
        {
            switch (role)
            {
                case UiThemeRole.WindowSurface:
                    control.BackColor = palette.WindowBackground;
                    break;
                case UiThemeRole.HeaderCard:
                    control.BackColor = palette.HeaderBackground;
                    break;
                case UiThemeRole.Card:
                    control.BackColor = palette.CardBackground;
                    break;
                case UiThemeRole.HeaderBadge:
                    control.BackColor = palette.HeaderBadgeBackground;
                    control.ForeColor = palette.HeaderBadgeForeground;
                    break;
                case UiThemeRole.HeaderTitle:
                    control.ForeColor = palette.HeaderTitleColor;
                    break;
                case UiThemeRole.HeaderSubtitle:
                    control.ForeColor = palette.HeaderSubtitleColor;
                    break;
                // Header check boxes reuse the subtitle colour rather than the general CheckBox
                // colour.
                case UiThemeRole.HeaderCheckBox:
                    control.ForeColor = palette.HeaderSubtitleColor;
                    break;
                case UiThemeRole.SectionTitle:
                    control.ForeColor = palette.SectionTitleColor;
                    break;
                case UiThemeRole.AnalyticsMeta:
                    control.ForeColor = palette.AnalyticsMetaColor;
                    break;
                case UiThemeRole.Description:
                    control.ForeColor = palette.DescriptionColor;
                    break;
                case UiThemeRole.Note:
                    control.ForeColor = palette.NoteColor;
                    break;
                case UiThemeRole.InfoValue:
                    control.ForeColor = palette.InfoValueColor;
                    break;
                case UiThemeRole.FieldLabel:
                    control.ForeColor = palette.FieldLabelColor;
                    break;
                case UiThemeRole.WarningText:
                    control.ForeColor = palette.WarningTextColor;
                    break;
                case UiThemeRole.TextInput:
                    if (control is TextBox textInput)
                    {
                        ApplyTextBoxTheme(textInput, readOnly: false);
                    }

                    break;
                case UiThemeRole.ReadOnlyText:
                    if (control is TextBox readOnlyText)
                    {
                        ApplyTextBoxTheme(readOnlyText, readOnly: true);
                    }

                    break;
                case UiThemeRole.NumericInput:
                    if (control is NumericUpDown numericInput)
                    {
                        ApplyNumericTheme(numericInput);
                    }

                    break;
                case UiThemeRole.ComboInput:
                    if (control is ComboBox comboInput)
                    {
                        ApplyComboTheme(comboInput);
                    }

                    break;
                case UiThemeRole.CheckBox:
                    control.ForeColor = palette.CheckBoxColor;
                    break;
                // All three button roles go through one helper, which chooses the accent, danger
                // or neutral colours from the role.
                case UiThemeRole.ButtonAccent:
                case UiThemeRole.ButtonNeutral:
                case UiThemeRole.ButtonDanger:
                    if (control is Button button)
                    {
                        ApplyThemedButtonStyle(button, role);
                    }

                    break;
                case UiThemeRole.Grid:
                    if (control is DataGridView grid)
                    {
                        ApplyGridTheme(grid);
                    }

                    break;
                // A header-strip grid paints its cells with the column-header colours, so it reads
                // as one continuous header band.
                case UiThemeRole.GridHeaderStrip:
                    if (control is DataGridView headerStripGrid)
                    {
                        ApplyGridTheme(headerStripGrid, useHeaderStripPalette: true);
                    }

                    break;
                case UiThemeRole.DatePicker:
                    if (control is DateTimePicker datePicker)
                    {
                        ApplyDatePickerTheme(datePicker);
                    }

                    break;
                case UiThemeRole.ChartSurface:
                    control.BackColor = palette.ChartBackground;
                    break;
                case UiThemeRole.MetricTitle:
                    control.ForeColor = palette.MetricTitleColor;
                    break;
                case UiThemeRole.MetricValue:
                    control.ForeColor = palette.MetricValueColor;
                    break;
            }
        }
        else if (control is CardPanel)
        {
            control.BackColor = palette.CardBackground;
            control.Invalidate();
        }
        else if (control is TextBox textBox)
        {
            // An untagged TextBox gets read-only colours only when it is both ReadOnly and
            // Multiline. A single-line read-only box keeps the input colours.
            ApplyTextBoxTheme(textBox, readOnly: textBox.ReadOnly && textBox.Multiline);
        }
        else if (control is NumericUpDown numericUpDown)
        {
            ApplyNumericTheme(numericUpDown);
        }
        else if (control is ComboBox comboBox)
        {
            ApplyComboTheme(comboBox);
        }
        else if (control is DataGridView dataGridView)
        {
            ApplyGridTheme(dataGridView);
        }

        // Children are visited whether or not this control matched a role or type, so the
        // recursion depth equals the nesting depth of the form.
        foreach (Control childControl in control.Controls)
        {
            ApplyThemeToControlTree(childControl);
        }
    }

    private static void ApplyTextBoxTheme(TextBox textBox, bool readOnly)
    {
        var palette = CurrentUiThemePalette;
        // Picks one of two colour pairs: read-only text or editable input.
        textBox.BackColor = readOnly ? palette.ReadOnlyTextBackground : palette.InputBackground;
        textBox.ForeColor = readOnly ? palette.ReadOnlyTextForeground : palette.InputForeground;
    }

    private static void ApplyNumericTheme(NumericUpDown control)
    {
        var palette = CurrentUiThemePalette;
        control.BackColor = palette.InputBackground;
        control.ForeColor = palette.InputForeground;
    }

    private static void ApplyComboTheme(ComboBox control)
    {
        var palette = CurrentUiThemePalette;
        control.BackColor = palette.InputBackground;
        control.ForeColor = palette.InputForeground;
        // Each theme pass also switches the box to flat style.
        control.FlatStyle = FlatStyle.Flat;
    }

    private static void ApplyDatePickerTheme(DateTimePicker control)
    {
        var palette = CurrentUiThemePalette;
        // The Calendar* properties colour the drop-down month calendar, and BackColor and
        // ForeColor set below cover the control itself.
        control.CalendarMonthBackground = palette.DatePickerBackground;
        control.CalendarForeColor = palette.DatePickerForeground;
        control.CalendarTitleBackColor = palette.DatePickerTitleBackground;
        control.CalendarTitleForeColor = palette.DatePickerTitleForeground;
        control.BackColor = palette.DatePickerBackground;
        control.ForeColor = palette.DatePickerForeground;
    }

    /// <summary>
    /// In header-strip mode the selection colours equal the normal cell colours, so a selected row
    /// shows no highlight. Otherwise the palette's grid selection colours are used.
    /// </summary>
    private static void ApplyGridTheme(DataGridView grid, bool useHeaderStripPalette = false)
    {
        var palette = CurrentUiThemePalette;
        grid.BackgroundColor = useHeaderStripPalette ? palette.GridHeaderBackground : palette.GridBackground;
        grid.GridColor = palette.GridLineColor;
        grid.DefaultCellStyle.BackColor = useHeaderStripPalette ? palette.GridHeaderBackground : palette.GridBackground;
        grid.DefaultCellStyle.ForeColor = useHeaderStripPalette ? palette.GridHeaderForeground : palette.GridForeground;
        grid.DefaultCellStyle.SelectionBackColor = useHeaderStripPalette ? palette.GridHeaderBackground : palette.GridSelectionBackground;
        grid.DefaultCellStyle.SelectionForeColor = useHeaderStripPalette ? palette.GridHeaderForeground : palette.GridSelectionForeground;
        grid.ColumnHeadersDefaultCellStyle.BackColor = palette.GridHeaderBackground;
        grid.ColumnHeadersDefaultCellStyle.ForeColor = palette.GridHeaderForeground;
        // RowsDefaultCellStyle takes precedence over DefaultCellStyle in the grid's style
        // inheritance. Copying the selection colours here keeps a row-level value from an earlier
        // theme from overriding the new one.
        grid.RowsDefaultCellStyle.SelectionBackColor = grid.DefaultCellStyle.SelectionBackColor;
        grid.RowsDefaultCellStyle.SelectionForeColor = grid.DefaultCellStyle.SelectionForeColor;
    }

    /// <summary>
    /// The default arm handles ButtonNeutral and any other role passed in. Accent and danger
    /// buttons use the neutral disabled colours, so all disabled buttons look alike.
    /// </summary>
    private static void ApplyThemedButtonStyle(Button button, UiThemeRole role)
    {
        var palette = CurrentUiThemePalette;
        switch (role)
        {
            case UiThemeRole.ButtonAccent:
                ApplyFillButtonPalette(
                    button,
                    palette.AccentButtonBackground,
                    palette.AccentButtonForeground,
                    palette.NeutralButtonDisabledBackground,
                    palette.NeutralButtonDisabledForeground,
                    palette.AccentButtonBorderColor);
                break;
            case UiThemeRole.ButtonDanger:
                ApplyFillButtonPalette(
                    button,
                    palette.DangerButtonBackground,
                    palette.DangerButtonForeground,
                    palette.NeutralButtonDisabledBackground,
                    palette.NeutralButtonDisabledForeground,
                    palette.DangerButtonBorderColor);
                break;
            default:
                ApplyFillButtonPalette(
                    button,
                    palette.NeutralButtonBackground,
                    palette.NeutralButtonForeground,
                    palette.NeutralButtonDisabledBackground,
                    palette.NeutralButtonDisabledForeground,
                    palette.NeutralButtonBorderColor);
                break;
        }
    }

    /// <summary>
    /// Menus share the read-only text colours. Items are styled recursively, so nested submenus at
    /// any depth are covered.
    /// </summary>
    private static void ApplyContextMenuTheme(ContextMenuStrip contextMenuStrip)
    {
        contextMenuStrip.BackColor = CurrentUiThemePalette.ReadOnlyTextBackground;
        contextMenuStrip.ForeColor = CurrentUiThemePalette.ReadOnlyTextForeground;
        foreach (ToolStripItem item in contextMenuStrip.Items)
        {
            ApplyToolStripTheme(item);
        }
    }

    /// <summary>
    /// Colours the item and, for drop-down items, the drop-down surface too, then recurses into its
    /// children.
    /// </summary>
    private static void ApplyToolStripTheme(ToolStripItem item)
    {
        var palette = CurrentUiThemePalette;
        item.BackColor = palette.ReadOnlyTextBackground;
        item.ForeColor = palette.ReadOnlyTextForeground;
        if (item is ToolStripDropDownItem dropDownItem)
        {
            dropDownItem.DropDown.BackColor = palette.ReadOnlyTextBackground;
            dropDownItem.DropDown.ForeColor = palette.ReadOnlyTextForeground;
            foreach (ToolStripItem child in dropDownItem.DropDownItems)
            {
                ApplyToolStripTheme(child);
            }
        }
    }

    /// <summary>
    /// Adds 6 px to the top padding. For example, Padding(10) becomes (10, 16, 10, 10). The 14 px
    /// bottom margin separates stacked cards.
    /// </summary>
    private static Panel CreateCardPanel(Padding padding)
    {
        return ThemeRegistry.Mark(new CardPanel
        {
            Dock = DockStyle.Fill,
            BackColor = CurrentUiThemePalette.CardBackground,
            Padding = new Padding(padding.Left, padding.Top + 6, padding.Right, padding.Bottom),
            Margin = new Padding(0, 0, 0, 14)
        }, UiThemeRole.Card);
    }

    /// <summary>
    /// The colour comes from the palette current at creation time. Later theme switches reach the
    /// label through its SectionTitle role tag.
    /// </summary>
    private static Label CreateSectionTitle(string text)
    {
        return ThemeRegistry.Mark(new Label
        {
            AutoSize = true,
            Text = text,
            Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold, GraphicsUnit.Point),
            ForeColor = CurrentUiThemePalette.SectionTitleColor,
            Margin = new Padding(0, 0, 0, 8),
            AutoEllipsis = true
        }, UiThemeRole.SectionTitle);
    }

    /// <summary>
    /// AutoSize is off, so the text wraps within the label's width and is not measured to fit. The
    /// 10 px right padding keeps wrapped text off the edge.
    /// </summary>
    private static Label CreateWrappedDescriptionLabel(string text)
    {
        return ThemeRegistry.Mark(new Label
        {
            AutoSize = false,
            Dock = DockStyle.Fill,
            Height = 28,
            Margin = new Padding(0, 6, 0, 0),
            Padding = new Padding(0, 0, 10, 0),
            Text = text,
            ForeColor = CurrentUiThemePalette.DescriptionColor,
            Font = new Font("Segoe UI", 8.25F, FontStyle.Regular, GraphicsUnit.Point),
            TextAlign = ContentAlignment.TopLeft
        }, UiThemeRole.Description);
    }

    /// <summary>
    /// Same pattern as the description label, but with a 30 px height, an 8 px top margin, the note
    /// colour and the Note role.
    /// </summary>
    private static Label CreateWrappedNoteLabel(string text)
    {
        return ThemeRegistry.Mark(new Label
        {
            AutoSize = false,
            Dock = DockStyle.Fill,
            Height = 30,
            Margin = new Padding(0, 8, 0, 0),
            Padding = new Padding(0, 0, 10, 0),
            Text = text,
            ForeColor = CurrentUiThemePalette.NoteColor,
            Font = new Font("Segoe UI", 8.25F, FontStyle.Regular, GraphicsUnit.Point),
            TextAlign = ContentAlignment.TopLeft
        }, UiThemeRole.Note);
    }

    /// <summary>
    /// Created empty for the caller to fill. AutoEllipsis cuts long values with an ellipsis instead
    /// of wrapping them.
    /// </summary>
    private static Label CreateInfoValueLabel()
    {
        return ThemeRegistry.Mark(new Label
        {
            AutoSize = false,
            Dock = DockStyle.Fill,
            Height = 20,
            ForeColor = CurrentUiThemePalette.InfoValueColor,
            Font = new Font("Segoe UI", 8.5F, FontStyle.Regular, GraphicsUnit.Point),
            Margin = new Padding(0, 4, 0, 4),
            AutoEllipsis = true,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(0, 0, 6, 0)
        }, UiThemeRole.InfoValue);
    }

    private static Label CreateFieldLabel(string text)
    {
        return ThemeRegistry.Mark(new Label
        {
            AutoSize = true,
            Text = text,
            ForeColor = CurrentUiThemePalette.FieldLabelColor,
            Margin = new Padding(0, 4, 10, 4),
            Font = new Font("Segoe UI", 8.5F, FontStyle.Regular, GraphicsUnit.Point)
        }, UiThemeRole.FieldLabel);
    }

    /// <summary>
    /// Object initializers assign in the order written: Minimum, then Maximum, then Value. Value
    /// must lie within [minimum, maximum], or NumericUpDown throws ArgumentOutOfRangeException.
    /// Example: CreateNumeric(1, 500, 30) gives range 1–500 with 30 shown. For untrusted values,
    /// clamp with ToSafeNumericValue before assigning.
    /// </summary>
    private static NumericUpDown CreateNumeric(int minimum, int maximum, int value)
    {
        return ThemeRegistry.Mark(new NumericUpDown
        {
            Minimum = minimum,
            Maximum = maximum,
            Value = value,
            Width = 92,
            Font = new Font("Segoe UI", 8.5F, FontStyle.Regular, GraphicsUnit.Point),
            BackColor = CurrentUiThemePalette.InputBackground,
            ForeColor = CurrentUiThemePalette.InputForeground,
            ThousandsSeparator = false
        }, UiThemeRole.NumericInput);
    }

    /// <summary>
    /// Lays out the control and a unit label in a single row. WrapContents is false, so the suffix
    /// stays beside the control instead of dropping below it. Only the suffix label gets a role
    /// tag. The panel itself is not tagged and has no colours set here.
    /// </summary>
    private static FlowLayoutPanel CreateSuffixPanel(Control control, string suffix)
    {
        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            WrapContents = false,
            Margin = Padding.Empty
        };

        // Adding the control here moves it into this panel, taking it out of any parent it had.
        panel.Controls.Add(control);
        panel.Controls.Add(ThemeRegistry.Mark(new Label
        {
            AutoSize = true,
            Text = suffix,
            Margin = new Padding(8, 4, 0, 0),
            Font = new Font("Segoe UI", 8.25F, FontStyle.Regular, GraphicsUnit.Point),
            ForeColor = CurrentUiThemePalette.NoteColor
        }, UiThemeRole.Note));
        return panel;
    }

    /// <summary>
    /// The button is tagged and styled with the same role. The first look therefore matches what
    /// later theme switches apply through ApplyThemeToControlTree.
    /// </summary>
    private static Button CreateActionButton(string text, bool primary)
    {
        var button = new StateAwareButton
        {
            AutoSize = true,
            Text = text,
            FlatStyle = FlatStyle.Flat,
            Margin = new Padding(0, 0, 8, 0),
            Padding = new Padding(7, 4, 7, 4),
            Font = new Font("Segoe UI", 8F, FontStyle.Regular, GraphicsUnit.Point)
        };

        // Icons are applied before the colours are set. Both use the same primary flag, so an icon
        // and its colours always agree.
        UiButtonIcons.Apply(button, text, primary);
        ThemeRegistry.Mark(button, primary ? UiThemeRole.ButtonAccent : UiThemeRole.ButtonNeutral);
        ApplyThemedButtonStyle(button, primary ? UiThemeRole.ButtonAccent : UiThemeRole.ButtonNeutral);
        return button;
    }

    /// <summary>
    /// Differs from the action button in layout only: it fills its cell at a height of 32 with a
    /// bottom margin, and has no AutoSize or inner padding.
    /// </summary>
    private static Button CreateFillButton(string text, bool primary)
    {
        var button = new StateAwareButton
        {
            Dock = DockStyle.Fill,
            Height = 32,
            Text = text,
            FlatStyle = FlatStyle.Flat,
            Margin = new Padding(0, 0, 8, 8),
            Font = new Font("Segoe UI", 8F, FontStyle.Regular, GraphicsUnit.Point)
        };

        UiButtonIcons.Apply(button, text, primary);
        ThemeRegistry.Mark(button, primary ? UiThemeRole.ButtonAccent : UiThemeRole.ButtonNeutral);
        ApplyThemedButtonStyle(button, primary ? UiThemeRole.ButtonAccent : UiThemeRole.ButtonNeutral);
        return button;
    }

    /// <summary>
    /// Reuses the card panel, so its padding is (10, 16, 10, 10), then replaces the margin and sets
    /// a 72 px minimum height. The value label comes back through the out parameter so the caller
    /// can update the number later without searching the card.
    /// </summary>
    private static Panel CreateMetricCard(string title, string initialValue, out Label valueLabel)
    {
        var card = CreateCardPanel(new Padding(10));
        card.Margin = new Padding(0, 0, 12, 12);
        card.MinimumSize = new Size(0, 72);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2
        };
        // The title row takes its label's height, while the value row takes all remaining space.
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        layout.Controls.Add(ThemeRegistry.Mark(new Label
        {
            AutoSize = true,
            Text = title,
            ForeColor = CurrentUiThemePalette.MetricTitleColor,
            Font = new Font("Segoe UI", 8.25F, FontStyle.Regular, GraphicsUnit.Point)
        }, UiThemeRole.MetricTitle), 0, 0);

        valueLabel = ThemeRegistry.Mark(new Label
        {
            AutoSize = false,
            Dock = DockStyle.Fill,
            Text = initialValue,
            Margin = new Padding(0, 6, 0, 0),
            Padding = new Padding(0, 0, 8, 0),
            Font = new Font("Segoe UI Semibold", 9.25F, FontStyle.Bold, GraphicsUnit.Point),
            ForeColor = CurrentUiThemePalette.MetricValueColor,
            TextAlign = ContentAlignment.TopLeft,
            AutoEllipsis = true
        }, UiThemeRole.MetricValue);
        layout.Controls.Add(valueLabel, 0, 1);

        card.Controls.Add(layout);
        return card;
    }

    /// <summary>
    /// Users cannot add, delete or resize rows here, but cells stay editable.
    /// EnableHeadersVisualStyles must be false, or the system visual style overrides the
    /// ColumnHeadersDefaultCellStyle colours set by ApplyGridTheme.
    /// </summary>
    private static DataGridView CreateEditableGrid()
    {
        var grid = ThemeRegistry.Mark(new DataGridView(), UiThemeRole.Grid);
        grid.Dock = DockStyle.Fill;
        grid.AllowUserToAddRows = false;
        grid.AllowUserToDeleteRows = false;
        grid.AllowUserToResizeRows = false;
        grid.MultiSelect = true;
        grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        grid.RowHeadersVisible = false;
        grid.BorderStyle = BorderStyle.FixedSingle;
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        grid.EnableHeadersVisualStyles = false;
        grid.DefaultCellStyle.Font = new Font("Segoe UI", 8.25F, FontStyle.Regular, GraphicsUnit.Point);
        grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI Semibold", 8.25F, FontStyle.Bold, GraphicsUnit.Point);
        grid.ColumnHeadersHeight = 28;
        grid.RowTemplate.Height = 24;
        ApplyGridTheme(grid);
        return grid;
    }

    /// <summary>
    /// Builds on the editable grid, then blocks cell editing and restricts selection to one full
    /// row at a time.
    /// </summary>
    private static DataGridView CreateReadOnlyGrid()
    {
        var grid = CreateEditableGrid();
        grid.ReadOnly = true;
        grid.MultiSelect = false;
        ApplyGridTheme(grid);
        return grid;
    }
}
