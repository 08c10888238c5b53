/*
 * Helpers for the admin console dialog that reset the API-key editor, rank a key among the keys
 * sharing its license, keep the license start date, day count and end date consistent, and build
 * the dialog's dark-themed WinForms controls and grid columns. SetLicensePeriod,
 * SyncEndDateFromDuration and SyncDurationFromEndDate share _licensePeriodSyncInProgress. While
 * one of them is writing to the date pickers or the day count, either sync method returns at once.
 * ResetKeyEditor combines SetLicensePeriod, SelectRole and the editor fields, and calls
 * UpdateSelectionState last. The static factories each return a new control with fixed colors and
 * fonts, and the grid configurators add columns by name so cells and widths can later be looked up
 * by that name.
 */
using System.Drawing;
using System.Windows.Forms;

namespace StoreMonitor.Ui;

internal sealed partial class AdminConsoleDialog : Form
{
    /// <summary>
    /// Puts every editor field back to its default: no edited key id, an empty name, a period from
    /// today to today plus 30 days, numeric defaults 10, 1 and 300, and role ApiClient. Passing
    /// preserveIssuedKey as true leaves the issued key text and its copy flag untouched, so a key
    /// shown after issuing survives the reset.
    /// </summary>
    private void ResetKeyEditor(bool preserveIssuedKey = false)
    {
        _editingApiKeyId = null;
        _keyNameTextBox.Clear();
        SetLicensePeriod(
            DateTime.Today,
            DateTime.Today.AddDays(30));
        // NumericUpDown.Value throws ArgumentOutOfRangeException outside Minimum..Maximum, so each
        // default is clamped first; if Maximum were 5, the value would become 5 instead of
        // throwing.
        _maxStoreCountNumeric.Value = Math.Min(_maxStoreCountNumeric.Maximum, Math.Max(_maxStoreCountNumeric.Minimum, 10));
        _allowedConcurrentKeysNumeric.Value = Math.Min(
            _allowedConcurrentKeysNumeric.Maximum,
            Math.Max(_allowedConcurrentKeysNumeric.Minimum, 1));
        _sessionTimeoutNumeric.Value = Math.Min(_sessionTimeoutNumeric.Maximum, Math.Max(_sessionTimeoutNumeric.Minimum, 300));
        // SelectRole adds the role to the combo box if it is missing, so this also works after the
        // items have changed.
        SelectRole("ApiClient");
        // Only the issued key is optional to keep; the Telegram link box and status labels below
        // are cleared in every case.
        if (!preserveIssuedKey)
        {
            _issuedKeyTextBox.Clear();
            _issuedKeyCanCopy = false;
        }

        _telegramBindingLinkTextBox.Clear();
        _telegramLinkStatusLabel.Text = "API Key를 선택한 뒤 연결 링크를 발급하세요.";

        _keyEditorStatusLabel.Text = "새 실행 키 발급 모드입니다. 같은 전화번호로 여러 키를 발급하면 한 고객 라이선스로 묶입니다.";

        // Called after every field has been reset, so it runs against the default values rather
        // than the previous key's.
        UpdateSelectionState();
    }

    /// <summary>
    /// Builds text such as "mode: name / 실행 키 3/3 / 좌석 2/5" for the third of three keys in a
    /// license with 2 active sessions out of 5 allowed. GetApiKeyPositionInLicense never returns a
    /// count below 1, so the else branch covers exactly the single-key case.
    /// </summary>
    private string BuildKeyEditorStatus(AdminApiKeyRow selectedItem, string modeLabel)
    {
        var (slotIndex, slotCount) = GetApiKeyPositionInLicense(selectedItem);
        var slotLabel = slotCount > 1 ? $"실행 키 {slotIndex}/{slotCount}" : "실행 키 1/1";
        return $"{modeLabel}: {selectedItem.KeyName} / {slotLabel} / 좌석 {selectedItem.ActiveSessionCount}/{selectedItem.AllowedConcurrentKeys}";
    }

    /// <summary>
    /// Collects all rows in _apiKeys with the same LicenseId, sorts them by ApiKeyId and returns
    /// the selected key's 1-based position and the group size. For ids 12, 3 and 7 in one license,
    /// selecting 7 gives the order 3, 7, 12 and the result (2, 3).
    /// </summary>
    private (int SlotIndex, int SlotCount) GetApiKeyPositionInLicense(AdminApiKeyRow selectedItem)
    {
        var slots = _apiKeys
            .Where(item => item.LicenseId == selectedItem.LicenseId)
            .OrderBy(item => item.ApiKeyId)
            .ToList();
        // An empty group happens when the selected row's license has no rows in _apiKeys; it is
        // reported as a single key.
        if (slots.Count == 0)
        {
            return (1, 1);
        }

        var index = slots.FindIndex(item => item.ApiKeyId == selectedItem.ApiKeyId);
        // If the license has rows but the selected key is not among them, FindIndex returns -1 and
        // the position falls back to 1 while the count stays the real group size.
        return (index >= 0 ? index + 1 : 1, slots.Count);
    }

    /// <summary>
    /// Appends "(position/count)" only for licenses with more than one key, e.g. "Shop (2/3)"; a
    /// lone key shows its bare name. Each call rescans _apiKeys, so formatting n rows costs n full
    /// scans.
    /// </summary>
    private string FormatApiKeyDisplayName(AdminApiKeyRow item)
    {
        var (slotIndex, slotCount) = GetApiKeyPositionInLicense(item);
        return slotCount > 1
            ? $"{item.KeyName} ({slotIndex}/{slotCount})"
            : item.KeyName;
    }

    /// <summary>
    /// Reduces both dates to midnight, raises an end before the start up to the start, and derives
    /// a non-negative whole-day count. The end picker is then recomputed from the clamped day count
    /// rather than copied from endDate. With start on the 1st and end on the 31st, days is 30; if
    /// the numeric's Maximum were 20, the end picker would show the 21st.
    /// </summary>
    private void SetLicensePeriod(DateTime startDate, DateTime endDate)
    {
        var normalizedStart = startDate.Date;
        var normalizedEnd = endDate.Date < normalizedStart ? normalizedStart : endDate.Date;
        var days = Math.Max(0, (normalizedEnd - normalizedStart).Days);

        // Set before touching any control, so any call to either sync method during these writes
        // returns at once. The finally block clears it even if a setter throws, for example a
        // DateTimePicker value outside MinDate..MaxDate.
        _licensePeriodSyncInProgress = true;
        try
        {
            _validFromPicker.Value = normalizedStart;
            _validDaysNumeric.Value = Math.Min(_validDaysNumeric.Maximum, Math.Max(_validDaysNumeric.Minimum, days));
            // Uses the numeric's clamped value so the end date always agrees with the displayed
            // day count.
            _validToPicker.Value = normalizedStart.AddDays((double)_validDaysNumeric.Value);
        }
        finally
        {
            _licensePeriodSyncInProgress = false;
        }
    }

    /// <summary>
    /// Recomputes the end date as the start date plus the day count. The guard makes a call return
    /// at once while another period update is writing. Setting it here makes a
    /// SyncDurationFromEndDate call triggered by this write return too, so the two methods never
    /// bounce values back and forth.
    /// </summary>
    private void SyncEndDateFromDuration()
    {
        if (_licensePeriodSyncInProgress)
        {
            return;
        }

        _licensePeriodSyncInProgress = true;
        try
        {
            _validToPicker.Value = _validFromPicker.Value.Date.AddDays((double)_validDaysNumeric.Value);
        }
        finally
        {
            _licensePeriodSyncInProgress = false;
        }
    }

    /// <summary>
    /// Recomputes the day count from the two pickers. An end date earlier than the start is first
    /// snapped to the start and written back, giving 0 days before clamping. With start on the 10th
    /// and end on the 25th, the count becomes 15.
    /// </summary>
    private void SyncDurationFromEndDate()
    {
        if (_licensePeriodSyncInProgress)
        {
            return;
        }

        _licensePeriodSyncInProgress = true;
        try
        {
            var startDate = _validFromPicker.Value.Date;
            var endDate = _validToPicker.Value.Date;
            if (endDate < startDate)
            {
                endDate = startDate;
                _validToPicker.Value = startDate;
            }

            var days = Math.Max(0, (endDate - startDate).Days);
            _validDaysNumeric.Value = Math.Min(_validDaysNumeric.Maximum, Math.Max(_validDaysNumeric.Minimum, days));
        }
        finally
        {
            _licensePeriodSyncInProgress = false;
        }
    }

    /// <summary>
    /// Null or blank input falls back to ApiClient, and other names are trimmed. Items.Contains
    /// compares strings exactly, so "admin" is added as a new item separate from "Admin". Adding an
    /// unknown role first guarantees the SelectedItem assignment finds a matching item.
    /// </summary>
    private void SelectRole(string roleName)
    {
        var normalized = string.IsNullOrWhiteSpace(roleName) ? "ApiClient" : roleName.Trim();
        if (!_roleComboBox.Items.Contains(normalized))
        {
            _roleComboBox.Items.Add(normalized);
        }

        _roleComboBox.SelectedItem = normalized;
    }

    /// <summary>
    /// Uses the same background color as WrapCard, so cards blend into the tab.
    /// </summary>
    private static TabPage CreateTabPage(string text)
    {
        return new TabPage(text)
        {
            BackColor = Color.FromArgb(12, 20, 38),
            ForeColor = Color.FromArgb(230, 246, 255)
        };
    }

    /// <summary>
    /// Two columns: a fixed 92-pixel label column and a second column taking all remaining width.
    /// RowCount is one more than contentRows, and every row, including that trailing one, is
    /// AutoSize. For contentRows 3, the layout has 4 rows.
    /// </summary>
    private static TableLayoutPanel CreateCardLayout(int contentRows)
    {
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = contentRows + 1,
            BackColor = Color.Transparent,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = Padding.Empty
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        for (var i = 0; i < contentRows; i++)
        {
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        }
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        return layout;
    }

    /// <summary>
    /// Wraps content in a padded panel that grows and shrinks with it; the padding argument is the
    /// only spacing between the card and its surroundings.
    /// </summary>
    private static Control WrapCard(Control content, Padding padding)
    {
        var wrapper = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = padding,
            BackColor = Color.FromArgb(12, 20, 38),
            Margin = Padding.Empty,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink
        };
        wrapper.Controls.Add(content);
        return wrapper;
    }

    /// <summary>
    /// Buttons flow left to right and wrap onto new lines when the panel is too narrow, with 8
    /// pixels above and below the panel.
    /// </summary>
    private static FlowLayoutPanel CreateActionPanel()
    {
        return new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            Margin = new Padding(0, 8, 0, 8),
            BackColor = Color.Transparent
        };
    }

    /// <summary>
    /// Shorthand for the common case: label in column 0 and control in column 1.
    /// </summary>
    private static void AddLabeledControl(TableLayoutPanel layout, int rowIndex, string labelText, Control control)
    {
        AddLabeledControl(layout, rowIndex, 0, labelText, control);
    }

    /// <summary>
    /// The label goes in columnIndex and the control in the next column. Only the control receives
    /// the span; span 1 is the default and needs no call.
    /// </summary>
    private static void AddLabeledControl(TableLayoutPanel layout, int rowIndex, int columnIndex, string labelText, Control control, int columnSpan = 1)
    {
        var label = CreateFieldLabel(labelText);
        layout.Controls.Add(label, columnIndex, rowIndex);
        layout.Controls.Add(control, columnIndex + 1, rowIndex);
        if (columnSpan > 1)
        {
            layout.SetColumnSpan(control, columnSpan);
        }
    }

    /// <summary>
    /// Switches off the Fill sizing that CreateReadOnlyGrid sets, so the fixed widths below apply
    /// and the fill weights passed to CreateTextColumn do not size these columns. The widths total
    /// 655 pixels, and with only a vertical scroll bar any width beyond the grid cannot be scrolled
    /// to. Other code can index the columns by these names, so renaming one means updating every
    /// lookup.
    /// </summary>
    private static void ConfigureApiKeyGrid(DataGridView grid)
    {
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        grid.ScrollBars = ScrollBars.Vertical;
        grid.Columns.Add(CreateTextColumn("keyName", "키 이름", 18));
        grid.Columns.Add(CreateTextColumn("keyPrefix", "Prefix", 12));
        grid.Columns.Add(CreateTextColumn("roleName", "용도", 8));
        grid.Columns.Add(CreateTextColumn("state", "상태", 7));
        grid.Columns.Add(CreateTextColumn("validFromDate", "시작", 8));
        grid.Columns.Add(CreateTextColumn("validToDate", "종료", 8));
        grid.Columns.Add(CreateTextColumn("maxStoreCount", "매장", 6));
        grid.Columns.Add(CreateTextColumn("seatUsage", "좌석", 7));
        grid.Columns.Add(CreateTextColumn("lastUsedAt", "최근 사용", 12));
        grid.Columns["keyName"].Width = 145;
        grid.Columns["keyPrefix"].Width = 96;
        grid.Columns["roleName"].Width = 60;
        grid.Columns["state"].Width = 54;
        grid.Columns["validFromDate"].Width = 62;
        grid.Columns["validToDate"].Width = 62;
        grid.Columns["maxStoreCount"].Width = 44;
        grid.Columns["seatUsage"].Width = 50;
        grid.Columns["lastUsedAt"].Width = 82;
        grid.Columns["keyName"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
        grid.Columns["keyPrefix"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
        grid.Columns["roleName"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        grid.Columns["state"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        grid.Columns["validFromDate"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        grid.Columns["validToDate"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        grid.Columns["maxStoreCount"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        grid.Columns["seatUsage"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        grid.Columns["lastUsedAt"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
    }

    /// <summary>
    /// Keeps the grid's Fill mode, so the fill weights share the width: they total 122, giving the
    /// message column 20/122, about 16 percent.
    /// </summary>
    private static void ConfigureAccessLogGrid(DataGridView grid)
    {
        grid.Columns.Add(CreateTextColumn("createdAt", "시간", 12));
        grid.Columns.Add(CreateTextColumn("keyName", "키 이름", 12));
        grid.Columns.Add(CreateTextColumn("keyPrefix", "Prefix", 10));
        grid.Columns.Add(CreateTextColumn("eventType", "이벤트", 12));
        grid.Columns.Add(CreateTextColumn("success", "결과", 8));
        grid.Columns.Add(CreateTextColumn("clientName", "클라이언트", 10));
        grid.Columns.Add(CreateTextColumn("machineName", "장치명", 10));
        grid.Columns.Add(CreateTextColumn("localIpAddress", "로컬 IP", 10));
        grid.Columns.Add(CreateTextColumn("remoteIpAddress", "원격 IP", 10));
        grid.Columns.Add(CreateTextColumn("requestedStoreCount", "매장 수", 8));
        grid.Columns.Add(CreateTextColumn("message", "메시지", 20));
    }

    /// <summary>
    /// Fixed widths as in ConfigureApiKeyGrid, totalling 340 pixels across the four columns.
    /// </summary>
    private static void ConfigureLicenseGrid(DataGridView grid)
    {
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        grid.ScrollBars = ScrollBars.Vertical;
        grid.Columns.Add(CreateTextColumn("keyName", "고객", 22));
        grid.Columns.Add(CreateTextColumn("seatUsage", "좌석", 10));
        grid.Columns.Add(CreateTextColumn("issuedKeyCount", "실행 키", 9));
        grid.Columns.Add(CreateTextColumn("lastUsedAt", "최근 사용", 12));
        grid.Columns["keyName"].Width = 150;
        grid.Columns["seatUsage"].Width = 54;
        grid.Columns["issuedKeyCount"].Width = 58;
        grid.Columns["lastUsedAt"].Width = 78;
        grid.Columns["keyName"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
        grid.Columns["seatUsage"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        grid.Columns["issuedKeyCount"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        grid.Columns["lastUsedAt"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
    }

    /// <summary>
    /// Fill weights total 127, so the error column, weighted 20, gets about 16 percent of the
    /// width.
    /// </summary>
    private static void ConfigureTelegramRecipientGrid(DataGridView grid)
    {
        grid.Columns.Add(CreateTextColumn("keyName", "키 이름", 16));
        grid.Columns.Add(CreateTextColumn("keyPrefix", "Prefix", 11));
        grid.Columns.Add(CreateTextColumn("chatId", "Chat ID", 14));
        grid.Columns.Add(CreateTextColumn("telegramUsername", "텔레그램 ID", 12));
        grid.Columns.Add(CreateTextColumn("displayName", "이름", 12));
        grid.Columns.Add(CreateTextColumn("state", "상태", 8));
        grid.Columns.Add(CreateTextColumn("boundAt", "연결 시각", 12));
        grid.Columns.Add(CreateTextColumn("lastMessageAt", "마지막 발송", 12));
        grid.Columns.Add(CreateTextColumn("lastMessageStatus", "발송 상태", 10));
        grid.Columns.Add(CreateTextColumn("lastMessageError", "오류", 20));
    }

    /// <summary>
    /// Each label factory creates a new Font for every label it returns.
    /// </summary>
    private static Label CreateSectionTitle(string text) => new()
    {
        AutoSize = true,
        Text = text,
        Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold, GraphicsUnit.Point),
        ForeColor = Color.FromArgb(116, 231, 255),
        Margin = new Padding(0, 0, 0, 8)
    };

    /// <summary>
    /// A MaximumSize height of 0 means no height limit, so an AutoSize label wraps its text at 880
    /// pixels and grows downward.
    /// </summary>
    private static Label CreateDescriptionLabel(string text) => new()
    {
        AutoSize = true,
        Text = text,
        MaximumSize = new Size(880, 0),
        ForeColor = Color.FromArgb(149, 174, 202),
        Font = new Font("Segoe UI", 8.25F, FontStyle.Regular, GraphicsUnit.Point),
        Margin = new Padding(0, 0, 0, 10)
    };

    private static Label CreateFieldLabel(string text) => new()
    {
        AutoSize = true,
        Text = text,
        ForeColor = Color.FromArgb(171, 211, 241),
        Margin = new Padding(0, 4, 8, 4),
        Font = new Font("Segoe UI", 8.5F, FontStyle.Regular, GraphicsUnit.Point)
    };

    private static Label CreateStatusLabel(string text) => new()
    {
        AutoSize = true,
        Text = text,
        ForeColor = Color.FromArgb(124, 146, 172),
        Font = new Font("Segoe UI", 8.25F, FontStyle.Regular, GraphicsUnit.Point),
        Margin = new Padding(0, 4, 0, 0)
    };

    /// <summary>
    /// With secret set, UseSystemPasswordChar masks the typed characters.
    /// </summary>
    private static TextBox CreateInputTextBox(bool secret = false) => new()
    {
        Dock = DockStyle.Fill,
        Margin = new Padding(0, 3, 0, 3),
        BorderStyle = BorderStyle.FixedSingle,
        BackColor = Color.FromArgb(18, 31, 54),
        ForeColor = Color.FromArgb(230, 246, 255),
        UseSystemPasswordChar = secret
    };

    private static TextBox CreateReadOnlyTextBox() => new()
    {
        Dock = DockStyle.Fill,
        Margin = new Padding(0, 3, 0, 3),
        BorderStyle = BorderStyle.FixedSingle,
        BackColor = Color.FromArgb(10, 19, 34),
        ForeColor = Color.FromArgb(233, 248, 255),
        ReadOnly = true
    };

    /// <summary>
    /// The default gives a multiline editor with both scroll bars that accepts Tab and Enter as
    /// text and does not wrap lines. With singleLine set, it is a plain one-line box; WordWrap true
    /// has no visible effect there. Consolas gives fixed-width text.
    /// </summary>
    private static TextBox CreateEditorTextBox(bool singleLine = false) => new()
    {
        Dock = DockStyle.Fill,
        Margin = new Padding(0, 3, 0, 3),
        BorderStyle = BorderStyle.FixedSingle,
        BackColor = Color.FromArgb(10, 19, 34),
        ForeColor = Color.FromArgb(230, 246, 255),
        Multiline = !singleLine,
        ScrollBars = singleLine ? ScrollBars.None : ScrollBars.Both,
        AcceptsTab = !singleLine,
        AcceptsReturn = !singleLine,
        WordWrap = singleLine,
        Font = new Font("Consolas", 9F, FontStyle.Regular, GraphicsUnit.Point)
    };

    /// <summary>
    /// In the initializer, Minimum and Maximum are set before Value. NumericUpDown's default range
    /// is 0..100, so a value of 300 would throw if assigned before a larger Maximum.
    /// </summary>
    private static NumericUpDown CreateNumeric(int minimum, int maximum, int value) => new()
    {
        Minimum = minimum,
        Maximum = maximum,
        Value = value,
        Width = 80,
        Font = new Font("Segoe UI", 8.5F, FontStyle.Regular, GraphicsUnit.Point),
        BackColor = Color.FromArgb(18, 31, 54),
        ForeColor = Color.FromArgb(226, 244, 255),
        BorderStyle = BorderStyle.FixedSingle
    };

    /// <summary>
    /// Shows the date only, as yyyy-MM-dd. The value must lie within the picker's MinDate..MaxDate,
    /// or the setter throws.
    /// </summary>
    private static DateTimePicker CreateDatePicker(DateTime value) => new()
    {
        Format = DateTimePickerFormat.Custom,
        CustomFormat = "yyyy-MM-dd",
        Value = value,
        Width = 126
    };

    /// <summary>
    /// DropDownList stops free typing, so only listed items can be chosen. Index 1 is ApiClient,
    /// the same default that SelectRole and ResetKeyEditor use.
    /// </summary>
    private static ComboBox CreateRoleComboBox()
    {
        var comboBox = new ComboBox
        {
            Dock = DockStyle.Fill,
            DropDownStyle = ComboBoxStyle.DropDownList,
            BackColor = Color.FromArgb(18, 31, 54),
            ForeColor = Color.FromArgb(230, 246, 255),
            FlatStyle = FlatStyle.Flat
        };
        comboBox.Items.AddRange(["Admin", "ApiClient", "User"]);
        comboBox.SelectedIndex = 1;
        return comboBox;
    }

    /// <summary>
    /// Puts the control and a trailing text label on one line, which never wraps because
    /// WrapContents is false.
    /// </summary>
    private static Control CreateSuffixPanel(Control control, string suffix)
    {
        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            WrapContents = false,
            Margin = Padding.Empty,
            BackColor = Color.Transparent
        };
        panel.Controls.Add(control);
        panel.Controls.Add(new Label
        {
            AutoSize = true,
            Text = suffix,
            Margin = new Padding(8, 5, 0, 0),
            ForeColor = Color.FromArgb(132, 176, 208)
        });
        return panel;
    }

    /// <summary>
    /// An accent button has a bright cyan background with dark text; otherwise the colors are
    /// reversed onto a dark background. UiButtonIcons.Apply runs after styling and receives the
    /// same text and accent flag.
    /// </summary>
    private static Button CreateActionButton(string text, bool accent)
    {
        var button = new Button
        {
            AutoSize = true,
            Text = text,
            FlatStyle = FlatStyle.Flat,
            Margin = new Padding(0, 0, 8, 0),
            Padding = new Padding(7, 4, 7, 4),
            BackColor = accent ? Color.FromArgb(64, 244, 255) : Color.FromArgb(16, 29, 50),
            ForeColor = accent ? Color.FromArgb(6, 16, 30) : Color.FromArgb(117, 228, 255),
            Font = new Font("Segoe UI", 8F, FontStyle.Regular, GraphicsUnit.Point)
        };
        UiButtonIcons.Apply(button, text, accent);
        return button;
    }

    /// <summary>
    /// A display-only grid with single full-row selection and no row adding, deleting or resizing.
    /// EnableHeadersVisualStyles must be false, or WinForms draws headers with the system theme and
    /// ignores the header colors set here.
    /// </summary>
    private static DataGridView CreateReadOnlyGrid()
    {
        return new DataGridView
        {
            Dock = DockStyle.Fill,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            RowHeadersVisible = false,
            ReadOnly = true,
            BackgroundColor = Color.FromArgb(10, 19, 34),
            BorderStyle = BorderStyle.FixedSingle,
            GridColor = Color.FromArgb(34, 78, 108),
            EnableHeadersVisualStyles = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            DefaultCellStyle =
            {
                Font = new Font("Segoe UI", 8.25F, FontStyle.Regular, GraphicsUnit.Point),
                BackColor = Color.FromArgb(10, 19, 34),
                ForeColor = Color.FromArgb(224, 243, 255),
                SelectionBackColor = Color.FromArgb(22, 92, 128),
                SelectionForeColor = Color.FromArgb(240, 251, 255)
            },
            ColumnHeadersDefaultCellStyle =
            {
                Font = new Font("Segoe UI Semibold", 8.25F, FontStyle.Bold, GraphicsUnit.Point),
                BackColor = Color.FromArgb(14, 50, 72),
                ForeColor = Color.FromArgb(112, 237, 255)
            },
            ColumnHeadersHeight = 28,
            RowTemplate = { Height = 24 }
        };
    }

    /// <summary>
    /// Header-click sorting is disabled. FillWeight only matters when the column is sized in Fill
    /// mode.
    /// </summary>
    private static DataGridViewTextBoxColumn CreateTextColumn(string name, string headerText, float fillWeight)
    {
        return new DataGridViewTextBoxColumn
        {
            Name = name,
            HeaderText = headerText,
            FillWeight = fillWeight,
            SortMode = DataGridViewColumnSortMode.NotSortable
        };
    }

}
