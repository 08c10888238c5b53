using StoreMonitor.Core;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Net.Http.Json;
using System.Threading;
using System.Windows.Forms;

namespace StoreMonitor.Ui;

public sealed partial class MainForm : Form
{
    private readonly LocalNetworkScanner _scanner = new();
    private readonly TelegramNotifier _telegramNotifier = new();
    private readonly string _settingsPath = ScanSettings.GetDefaultPath(Program.GetCurrentStorageDirectory());
    private readonly string _historyPath = StoreHistoryStore.GetDefaultPath(Program.GetCurrentStorageDirectory());
    private readonly string _hourlyTelegramGraphStatePath = Path.Combine(Program.GetCurrentStorageDirectory(), "telegram-hourly-graph-state.json");
    private readonly string _hourlyTelegramGraphLogPath = Path.Combine(Program.GetCurrentStorageDirectory(), "telegram-hourly-graph.log");
    private readonly System.Windows.Forms.Timer _scheduleTimer = new() { Interval = 1000 };
    private readonly System.Windows.Forms.Timer _hourlyTelegramGraphTimer = new() { Interval = 30000 };
    private readonly ToolTip _toolTip = new();
    private string _weeklyStoreReportFrequency = "daily";
    private string _weeklyStoreReportDailyTime = "09:05";
    private string _thirtyDayRevenueReportFrequency = "daily";
    private string _thirtyDayRevenueReportDailyTime = "09:05";
    private readonly List<StoreSummarySnapshot> _storeSummarySnapshots = new();
    private readonly Dictionary<string, IReadOnlyList<StoreResultRow>> _storeSummaryDetailRowsCache = new(StringComparer.Ordinal);
    private readonly List<DateOnly> _storeSummaryAvailableDates = new();
    private readonly HashSet<DateOnly> _storeSummaryAvailableDateLookup = new();
    private List<int> _priorityProbePorts = LocalNetworkScanner.GetDefaultProbePorts().ToList();
    private Dictionary<int, string> _priorityProbePortDescriptions = new();
    private readonly System.Windows.Forms.Timer _probePortSyncTimer = new();
    private string _probePortPolicyVersionToken = string.Empty;
    private int _probePortRefreshIntervalSeconds = 300;
    private string _announcedUpdateReleaseId = string.Empty;
    private readonly System.Windows.Forms.Timer _updateCheckTimer = new() { Interval = 6 * 60 * 60 * 1000 };
    private readonly bool _isAdminMode;
    private readonly bool _portProbeOnlyMode;
    private readonly Program.RuntimeApiContext? _runtimeApiContext;
    private readonly ContextMenuStrip _storeSummaryContextMenu;
    private readonly ContextMenuStrip _trayContextMenu;
    private readonly ContextMenuStrip _targetGridContextMenu;
    private readonly DateTimePicker _storeSummaryDatePicker;
    private readonly NotifyIcon _trayIcon;
    private readonly SplitContainer _rootSplitContainer;
    private readonly DataGridView _targetGrid;
    private readonly DataGridView _resultsGrid;
    private readonly DataGridView _storeSummaryGrid;
    private readonly TextBox _logTextBox;
    private readonly TextBox _telegramBotTokenTextBox;
    private readonly TextBox _telegramChatIdTextBox;
    private readonly ComboBox _uiThemeComboBox;
    private readonly NumericUpDown _timeoutNumeric;
    private readonly NumericUpDown _parallelNumeric;
    private readonly NumericUpDown _maxHostsNumeric;
    private readonly NumericUpDown _scheduleIntervalNumeric;
    private readonly NumericUpDown _historyRetentionNumeric;
    private readonly CheckBox _runImmediatelyCheckBox;
    private readonly CheckBox _sendHourlyDailyScanGraphCheckBox;
    private readonly Button _addTargetButton;
    private readonly Button _removeTargetButton;
    private readonly Button _saveButton;
    private readonly Button _scanButton;
    private readonly Button _cancelScanButton;
    private readonly Button _startSchedulerButton;
    private readonly Button _stopSchedulerButton;
    private readonly Button _portProbeButton;
    private readonly Button _importSettingsAndHistoryButton;
    private readonly Button _telegramReportSelectionButton;
    private readonly Button _notificationActionButton;
    private readonly Button _storeSummaryPreviousPageButton;
    private readonly Button _storeSummaryNextPageButton;
    private readonly Button _storeSummaryHourlyButton;
    private readonly Button _storeSummaryDailyButton;
    private readonly Button _storeSummaryWeeklyButton;
    private readonly Button _storeSummaryMonthlyButton;
    private readonly Button _storeSummaryScanResultButton;
    private readonly Button _storeSummaryUtilizationButton;
    private readonly Button _storeSummaryRevenueButton;
    private readonly TableLayoutPanel _storeSummaryPagingPanel;
    private readonly TableLayoutPanel _storeSummaryQuickActionPanel;
    private readonly Label _storeSummaryQuickActionLabel;
    private readonly Label _storeSummaryPageInfoLabel;
    private readonly Label _statusValueLabel;
    private readonly Label _nextRunValueLabel;
    private readonly Label _lastScanValueLabel;
    private readonly Label _summaryValueLabel;
    private readonly Label _notificationStatusLabel;
    private readonly Label _notificationConnectionValueLabel;
    private readonly Label _notificationKeyValueLabel;
    private readonly Label _notificationPeriodValueLabel;
    private readonly Label _notificationStoreLimitValueLabel;
    private ToolStripMenuItem _trayUpdateMenuItem = null!;
    private Button? _updateButton;
    private Button? _policySyncButton;
    private string? _notificationKeyClipboardValue;
    private string? _lastLicenseNoticeMessage;
    private bool _licenseNoticeShownForCurrentSession;
    private bool _initialized;
    private bool _allowExit;
    private bool _isApplyingSettings;
    private bool _isImportingWorkspace;
    private bool _isScanning;
    private bool _trayBalloonShown;
    private bool _probePortSyncInProgress;
    private bool _updateCheckInProgress;
    private bool _sendWeeklyStoreReportToTelegram;
    private bool _sendThirtyDayRevenueReportToTelegram;
    private bool _isStoreSummaryDateFilterEnabled;
    private bool _suppressStoreSummaryDateFilterActivation;
    private bool _storeSummaryPageLoadInProgress;
    private int _storeSummaryPageIndex;
    private int _storeSummaryTotalCount;
    private StoreSummaryQuickMetricMode _storeSummaryQuickMetricMode = StoreSummaryQuickMetricMode.None;
    private CancellationTokenSource? _scanCancellationSource;
    private ScanSettings? _scheduledSettings;
    private ScanReport? _lastReport;
    private StoreMonitorUpdateSnapshot? _pendingStoreMonitorUpdate;

    /// <summary>
    /// Builds the whole main window in code. Theme, context menus and the date picker are created
    /// before any control that reads CurrentUiThemePalette, so every control picks up the saved
    /// theme instead of a default.
    /// </summary>
    internal MainForm(bool isAdminMode = false, Program.RuntimeApiContext? runtimeApiContext = null, bool portProbeOnlyMode = false)
    {
        _isAdminMode = isAdminMode;
        _portProbeOnlyMode = portProbeOnlyMode;
        _runtimeApiContext = runtimeApiContext;
        // The theme key is read from the settings file before anything else is built, because
        // almost every control below takes its colours from CurrentUiThemePalette at creation
        // time.
        CurrentUiThemePalette = GetUiThemePalette(LoadInitialUiThemeKey(_settingsPath));
        _storeSummaryContextMenu = CreateStoreSummaryContextMenu();
        _trayContextMenu = CreateTrayContextMenu();
        _storeSummaryDatePicker = new DateTimePicker
        {
            Format = DateTimePickerFormat.Custom,
            CustomFormat = "yyyy-MM-dd (ddd)",
            Width = 144,
            CalendarMonthBackground = CurrentUiThemePalette.DatePickerBackground,
            CalendarForeColor = CurrentUiThemePalette.DatePickerForeground,
            CalendarTitleBackColor = CurrentUiThemePalette.DatePickerTitleBackground,
            CalendarTitleForeColor = CurrentUiThemePalette.DatePickerTitleForeground
        };
        ThemeRegistry.Mark(_storeSummaryDatePicker, UiThemeRole.DatePicker);
        // Any user change to the date enables the date filter. Code that sets the picker's value
        // on purpose must raise _suppressStoreSummaryDateFilterActivation first, or the filter
        // switches itself on.
        _storeSummaryDatePicker.ValueChanged += (_, _) =>
        {
            if (_suppressStoreSummaryDateFilterActivation)
            {
                return;
            }

            _isStoreSummaryDateFilterEnabled = true;
            // Before initialisation finishes, a date change only records that the filter is on;
            // the page is loaded later by the start-up path.
            if (_initialized)
            {
                // The page index stays the same while the date changes; the page is always reloaded,
                // so the grid shows the new date's rows.
                RefreshStoreSummaryPageAsync();
            }
        };
        _toolTip.AutomaticDelay = 500;
        _toolTip.ReshowDelay = 120;
        _toolTip.AutoPopDelay = 12000;
        _toolTip.ShowAlways = true;

        // The tray icon is created hidden and becomes visible only when the window is sent to the
        // tray. It shares _trayContextMenu, so that menu must exist before this point.
        Text = BuildWindowTitle();
        ApplyWindowIcon();
        _trayIcon = new NotifyIcon
        {
            Text = GetTrayTitleText(),
            Visible = false,
            ContextMenuStrip = _trayContextMenu,
            Icon = GetNotifyIcon()
        };
        _trayIcon.DoubleClick += (_, _) => RestoreFromTray();
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(1360, 820);
        Size = new Size(1700, 960);
        WindowState = FormWindowState.Normal;
        BackColor = CurrentUiThemePalette.WindowBackground;
        Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);

        // SplitterDistance 620 has to stay at or above Panel1MinSize (610), which is set after it,
        // or the left column can be squeezed below the width its cards need.
        _rootSplitContainer = new SplitContainer
        {
            Dock = DockStyle.Fill,
            SplitterDistance = 620,
            FixedPanel = FixedPanel.None,
            SplitterWidth = 2,
            BackColor = BackColor,
            Padding = new Padding(16, 10, 16, 12)
        };
        ThemeRegistry.Mark(_rootSplitContainer, UiThemeRole.WindowSurface);
        _rootSplitContainer.Panel1MinSize = 610;
        Controls.Add(_rootSplitContainer);

        var leftPane = ThemeRegistry.Mark(new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = BackColor,
            Padding = new Padding(4, 0, 4, 10)
        }, UiThemeRole.WindowSurface);
        _rootSplitContainer.Panel1.Controls.Add(leftPane);

        var leftLayout = ThemeRegistry.Mark(new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 4,
            BackColor = BackColor
        }, UiThemeRole.WindowSurface);
        // Rows: header (auto), store targets (takes the leftover height), options/schedule (fixed
        // 228), licence/actions (fixed 176). Only the targets grid grows when the window grows.
        leftLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 51F));
        leftLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 49F));
        leftLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        leftLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        leftLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 228F));
        leftLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 176F));
        leftPane.Controls.Add(leftLayout);

        var rightPane = ThemeRegistry.Mark(new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = BackColor,
            Padding = new Padding(4, 0, 4, 10)
        }, UiThemeRole.WindowSurface);
        var rightLayout = ThemeRegistry.Mark(new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            BackColor = BackColor,
            Margin = Padding.Empty
        }, UiThemeRole.WindowSurface);
        // Rows: metric tiles (auto), history grid and live results (share the leftover height),
        // run log (fixed 180).
        rightLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        rightLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 60F));
        rightLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 40F));
        rightLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 180F));
        rightPane.Controls.Add(rightLayout);
        _rootSplitContainer.Panel2.Controls.Add(rightPane);

        var headerCard = CreateHeaderCard();
        leftLayout.Controls.Add(headerCard, 0, 0);
        leftLayout.SetColumnSpan(headerCard, 2);

        var targetsCard = CreateCardPanel(new Padding(18));
        targetsCard.MinimumSize = new Size(0, 236);
        targetsCard.Margin = new Padding(0, 0, 0, 12);
        var targetsInner = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3
        };
        targetsInner.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        targetsInner.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        targetsInner.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        targetsInner.Controls.Add(CreateSectionTitle("매장별 스캔 대상"), 0, 0);
        // The grid is read-only and set to EditProgrammatically, so cells can't be typed into
        // directly. Rows change through the add/edit dialogs, the context menu, or code that opens
        // an editor explicitly.
        _targetGrid = CreateEditableGrid();
        _targetGrid.AllowUserToAddRows = false;
        _targetGrid.Columns.Add(CreateTextColumn("groupName", "그룹", 14F, readOnly: false));
        // storeId is a hidden column that carries the row's identity; the visible name column can
        // be edited without losing which store the row is.
        var storeIdColumn = CreateTextColumn("storeId", "매장 ID", 1F, readOnly: false);
        storeIdColumn.Visible = false;
        _targetGrid.Columns.Add(storeIdColumn);
        _targetGrid.Columns.Add(CreateTextColumn("store", "매장명", 20F, readOnly: false));
        _targetGrid.Columns.Add(CreateTextColumn("startIp", "시작 IP", 18F, readOnly: false));
        _targetGrid.Columns.Add(CreateTextColumn("endIp", "마지막 IP", 18F, readOnly: false));
        _targetGrid.Columns.Add(CreateTextColumn("hourlyRate", "시간당 요금", 14F, readOnly: false));
        _targetGrid.Columns.Add(CreateTextColumn("snackRevenuePercent", "먹거리 %", 12F, readOnly: false));
        _targetGrid.Columns.Add(CreateStoreColorColumn());
        // In Fill mode only the FillWeight ratios matter. The weights passed to CreateTextColumn
        // are overwritten just below, so the values set here are the ones that take effect.
        _targetGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _targetGrid.ReadOnly = true;
        _targetGrid.EditMode = DataGridViewEditMode.EditProgrammatically;
        _targetGrid.ScrollBars = ScrollBars.Vertical;
        _targetGrid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        _targetGrid.Columns["groupName"].FillWeight = 14F;
        _targetGrid.Columns["store"].FillWeight = 16F;
        _targetGrid.Columns["startIp"].FillWeight = 23F;
        _targetGrid.Columns["endIp"].FillWeight = 23F;
        _targetGrid.Columns["hourlyRate"].FillWeight = 14F;
        _targetGrid.Columns["snackRevenuePercent"].FillWeight = 12F;
        _targetGrid.Columns["storeColor"].FillWeight = 10F;
        _targetGrid.Columns["store"].MinimumWidth = 86;
        _targetGrid.Columns["groupName"].MinimumWidth = 86;
        _targetGrid.Columns["startIp"].MinimumWidth = 120;
        _targetGrid.Columns["endIp"].MinimumWidth = 120;
        _targetGrid.Columns["hourlyRate"].MinimumWidth = 92;
        _targetGrid.Columns["snackRevenuePercent"].MinimumWidth = 84;
        _targetGrid.Columns["storeColor"].MinimumWidth = 74;
        _targetGrid.Columns["store"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        _targetGrid.Columns["storeColor"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        _targetGrid.Columns["hourlyRate"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        _targetGrid.Columns["snackRevenuePercent"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        _targetGridContextMenu = CreateTargetGridContextMenu();
        _targetGrid.ContextMenuStrip = _targetGridContextMenu;
        _targetGrid.CellEndEdit += OnTargetGridCellEndEdit;
        _targetGrid.CellValueChanged += OnTargetGridCellValueChanged;
        _targetGrid.CurrentCellDirtyStateChanged += OnTargetGridCurrentCellDirtyStateChanged;
        _targetGrid.EditingControlShowing += OnTargetGridEditingControlShowing;
        _targetGrid.CellMouseDown += OnTargetGridCellMouseDown;
        // Double-clicking a row selects only that row before opening the edit dialog, so the
        // dialog always works on the clicked row. Header clicks (RowIndex -1) are ignored.
        _targetGrid.CellDoubleClick += (_, e) =>
        {
            if (e.RowIndex >= 0)
            {
                _targetGrid.ClearSelection();
                _targetGrid.Rows[e.RowIndex].Selected = true;
                ShowEditTargetDialog();
            }
        };
        _targetGrid.CellFormatting += OnTargetGridCellFormatting;
        _targetGrid.CellPainting += OnTargetGridCellPainting;
        _targetGrid.MouseDown += OnTargetGridMouseDown;
        // Bad cell values are swallowed instead of throwing the grid's default error dialog.
        _targetGrid.DataError += (_, e) => e.ThrowException = false;
        // Derived columns are recomputed after row deletion, so any per-row values worked out from
        // the other rows don't go stale.
        _targetGrid.RowsRemoved += (_, _) => RefreshDerivedTargetColumns();
        targetsInner.Controls.Add(_targetGrid, 0, 1);
        _addTargetButton = CreateActionButton("매장 추가", primary: true);
        _removeTargetButton = CreateActionButton("선택 행 삭제", primary: false);
        _addTargetButton.Click += (_, _) => ShowAddTargetDialog();
        _removeTargetButton.Click += (_, _) => RemoveSelectedTargetRows();
        // The add and remove buttons are wired up but hidden. Adding and removing still go through
        // the grid's context menu and dialogs.
        _addTargetButton.Visible = false;
        _removeTargetButton.Visible = false;
        targetsInner.Controls.Add(CreateWrappedNoteLabel("그룹명·매장명·IP 범위를 관리합니다. 통합 라이선스 사용 시 이 구성의 최신 상태만 중앙 관리 화면과 동기화되며, 스캔 결과와 응답 장비 이력은 이 PC에만 저장됩니다."), 0, 2);
        targetsCard.Controls.Add(targetsInner);
        leftLayout.Controls.Add(targetsCard, 0, 1);
        leftLayout.SetColumnSpan(targetsCard, 2);

        var optionsCard = CreateCardPanel(new Padding(18));
        optionsCard.MinimumSize = new Size(0, 214);
        optionsCard.Margin = new Padding(0, 0, 8, 12);
        var optionsInner = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 7
        };
        optionsInner.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92F));
        optionsInner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        optionsInner.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        optionsInner.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        optionsInner.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        optionsInner.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        optionsInner.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        optionsInner.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        optionsInner.Controls.Add(CreateSectionTitle("스캔 옵션"), 0, 0);
        // Controls[^1] is the title that was just added, so it spans both the label and the value
        // columns.
        optionsInner.SetColumnSpan(optionsInner.Controls[^1], 2);
        var timeoutLabel = CreateFieldLabel("Ping");
        optionsInner.Controls.Add(timeoutLabel, 0, 1);
        // Range 100–10000 ms, default 800. The tooltip says the same timeout is used for the TCP
        // checks as well.
        _timeoutNumeric = CreateNumeric(100, 10000, 800);
        optionsInner.Controls.Add(CreateSuffixPanel(_timeoutNumeric, "ms"), 1, 1);
        SetToolTip(timeoutLabel, "Ping 응답을 기다리는 시간입니다. 값이 크면 느린 회선도 더 잘 잡지만 스캔이 길어집니다.");
        SetToolTip(_timeoutNumeric, "Ping과 TCP 확인의 기본 대기 시간(ms)입니다.");
        var parallelLabel = CreateFieldLabel("병렬도");
        optionsInner.Controls.Add(parallelLabel, 0, 2);
        _parallelNumeric = CreateNumeric(1, 1024, 64);
        optionsInner.Controls.Add(CreateSuffixPanel(_parallelNumeric, "동시"), 1, 2);
        SetToolTip(parallelLabel, "동시에 검사할 작업 수입니다. 높을수록 빠르지만 네트워크와 PC 부하가 올라갑니다.");
        SetToolTip(_parallelNumeric, "대역 스캔과 포트 검사에서 동시에 실행할 수입니다.");
        var maxHostsLabel = CreateFieldLabel("최대수");
        optionsInner.Controls.Add(maxHostsLabel, 0, 3);
        // Ranges with more hosts than this number are skipped, not cut short. The limit goes up to
        // 65535 hosts.
        _maxHostsNumeric = CreateNumeric(1, 65535, 4096);
        optionsInner.Controls.Add(CreateSuffixPanel(_maxHostsNumeric, "개"), 1, 3);
        SetToolTip(maxHostsLabel, "한 대역에서 검사할 최대 호스트 수입니다. 너무 큰 범위는 자동으로 건너뜁니다.");
        SetToolTip(_maxHostsNumeric, "이 수를 넘는 대역은 안전하게 스킵합니다.");
        var immediateLabel = CreateFieldLabel("즉시실행");
        optionsInner.Controls.Add(immediateLabel, 0, 4);
        _runImmediatelyCheckBox = new CheckBox
        {
            AutoSize = true,
            Text = "시작 시 1회 스캔",
            Margin = new Padding(0, 4, 0, 0),
            ForeColor = CurrentUiThemePalette.CheckBoxColor,
            Font = new Font("Segoe UI", 8.25F, FontStyle.Regular, GraphicsUnit.Point)
        };
        ThemeRegistry.Mark(_runImmediatelyCheckBox, UiThemeRole.CheckBox);
        optionsInner.Controls.Add(_runImmediatelyCheckBox, 1, 4);
        SetToolTip(immediateLabel, "앱을 실행하자마자 한 번 자동으로 스캔할지 정합니다.");
        SetToolTip(_runImmediatelyCheckBox, "체크하면 프로그램 시작 직후 1회 스캔합니다.");
        var themeLabel = CreateFieldLabel("스타일");
        optionsInner.Controls.Add(themeLabel, 0, 5);
        _uiThemeComboBox = CreateComboInput();
        _uiThemeComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
        _uiThemeComboBox.DropDownWidth = 176;
        _uiThemeComboBox.Margin = new Padding(0, 2, 0, 2);
        _uiThemeComboBox.DisplayMember = nameof(UiThemePalette.DisplayName);
        _uiThemeComboBox.ValueMember = nameof(UiThemePalette.Key);
        _uiThemeComboBox.Items.AddRange(UiThemes.Cast<object>().ToArray());
        // First() throws if no theme matches the normalised current key, so NormalizeUiThemeKey
        // must always return a key that exists in UiThemes.
        _uiThemeComboBox.SelectedItem = UiThemes.First(theme =>
            string.Equals(theme.Key, NormalizeUiThemeKey(CurrentUiThemePalette.Key), StringComparison.OrdinalIgnoreCase));
        _uiThemeComboBox.SelectedIndexChanged += async (_, _) =>
        {
            // _isUpdatingUiThemeSelection guards against re-entry when code sets the selection
            // itself, for example when loaded settings sync the combo box.
            if (_isUpdatingUiThemeSelection
                || _uiThemeComboBox.SelectedItem is not UiThemePalette selectedTheme)
            {
                return;
            }

            // The theme is applied right away. It is only saved after initialisation, so setting
            // the combo box during construction doesn't write back to the settings file.
            ApplyUiTheme(selectedTheme.Key);
            if (_initialized)
            {
                await PersistSelectedThemeAsync(selectedTheme.Key);
            }
        };
        optionsInner.Controls.Add(_uiThemeComboBox, 1, 5);
        SetToolTip(themeLabel, "화면 톤을 바꿉니다. 선택 즉시 적용되고 다음 실행에도 유지됩니다.");
        SetToolTip(_uiThemeComboBox, "오퍼레이터 라이트, 클래식 브라스, 슬레이트 프로, 네온 사이버 중에서 원하는 스타일을 고릅니다.");
        // The retention control is created here but placed in the schedule card below. 0 means old
        // history is never deleted automatically.
        _historyRetentionNumeric = CreateNumeric(0, 3650, 0);
        optionsCard.Controls.Add(optionsInner);
        leftLayout.Controls.Add(optionsCard, 0, 2);

        var scheduleCard = CreateCardPanel(new Padding(18));
        scheduleCard.MinimumSize = new Size(0, 218);
        scheduleCard.Margin = new Padding(8, 0, 0, 12);
        var scheduleInner = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 6
        };
        scheduleInner.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92F));
        scheduleInner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        scheduleInner.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        scheduleInner.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        scheduleInner.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        scheduleInner.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        scheduleInner.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        scheduleInner.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        scheduleInner.Controls.Add(CreateSectionTitle("자동 스캔 예약"), 0, 0);
        scheduleInner.SetColumnSpan(scheduleInner.Controls[^1], 2);
        var scheduleIntervalLabel = CreateFieldLabel("주기");
        scheduleIntervalLabel.Margin = new Padding(0, 2, 10, 2);
        scheduleInner.Controls.Add(scheduleIntervalLabel, 0, 1);
        // 0 turns automatic scanning off; 1–1440 repeats every that many minutes, so at most once
        // a day.
        _scheduleIntervalNumeric = CreateNumeric(0, 1440, 0);
        var scheduleIntervalPanel = CreateSuffixPanel(_scheduleIntervalNumeric, "분");
        scheduleIntervalPanel.Margin = new Padding(0, 1, 0, 0);
        scheduleInner.Controls.Add(scheduleIntervalPanel, 1, 1);
        SetToolTip(scheduleIntervalLabel, "자동 스캔 주기입니다. 0이면 끄고, 1 이상이면 분 단위로 반복합니다.");
        SetToolTip(_scheduleIntervalNumeric, "예: 30이면 30분마다 자동 스캔합니다.");
        var scheduleNote = CreateWrappedNoteLabel("0은 꺼짐, 1 이상은 분 단위 반복");
        scheduleNote.Margin = new Padding(0, 2, 0, 0);
        scheduleNote.Height = 18;
        scheduleInner.Controls.Add(scheduleNote, 0, 2);
        scheduleInner.SetColumnSpan(scheduleNote, 2);
        var historyRetentionLabel = CreateFieldLabel("이력보관");
        historyRetentionLabel.Margin = new Padding(0, 2, 10, 2);
        scheduleInner.Controls.Add(historyRetentionLabel, 0, 3);
        var historyRetentionPanel = CreateSuffixPanel(_historyRetentionNumeric, "일");
        historyRetentionPanel.Margin = new Padding(0, 1, 0, 0);
        scheduleInner.Controls.Add(historyRetentionPanel, 1, 3);
        SetToolTip(historyRetentionLabel, "날짜별 이력 파일을 보관할 일수입니다. 0이면 자동 삭제하지 않습니다.");
        SetToolTip(_historyRetentionNumeric, "7이면 최근 7일만 유지하고, 30이면 최근 30일만 유지합니다.");
        var historyRetentionNoteLabel = CreateWrappedNoteLabel("0일은 자동 삭제 안 함, 7일/30일처럼 지정하면 오래된 이력을 정리합니다.");
        historyRetentionNoteLabel.Margin = new Padding(0, 2, 0, 0);
        historyRetentionNoteLabel.Height = 28;
        scheduleInner.Controls.Add(historyRetentionNoteLabel, 0, 4);
        scheduleInner.SetColumnSpan(historyRetentionNoteLabel, 2);
        // This check box is never shown. It still holds the hourly 24-hour graph setting, which is
        // changed through the Telegram report selection dialog, and it saves on every change.
        _sendHourlyDailyScanGraphCheckBox = new CheckBox
        {
            AutoSize = false,
            Checked = false,
            Visible = false
        };
        _sendHourlyDailyScanGraphCheckBox.CheckedChanged += async (_, _) =>
        {
            // _isApplyingSettings stops a save loop while settings are being loaded into the
            // controls.
            if (_initialized && !_isApplyingSettings)
            {
                await PersistCurrentSettingsSilentlyAsync("매시간 텔레그램 최근 24시간 그래프 설정");
            }
        };

        _telegramReportSelectionButton = CreateFillButton("텔레그램 보고서 선택...", primary: false);
        _telegramReportSelectionButton.Height = 30;
        _telegramReportSelectionButton.Margin = new Padding(0, 8, 0, 0);
        _telegramReportSelectionButton.Click += async (_, _) => await ShowTelegramReportSelectionDialogAsync();
        scheduleInner.Controls.Add(_telegramReportSelectionButton, 0, 5);
        scheduleInner.SetColumnSpan(_telegramReportSelectionButton, 2);
        SetToolTip(_telegramReportSelectionButton, "텔레그램으로 받을 자동 보고서를 한곳에서 선택합니다.");
        scheduleCard.Controls.Add(scheduleInner);
        leftLayout.Controls.Add(scheduleCard, 1, 2);

        var notificationCard = CreateCardPanel(new Padding(16, 8, 16, 10));
        notificationCard.MinimumSize = new Size(0, 170);
        notificationCard.Margin = new Padding(0, 0, 8, 0);
        notificationCard.Dock = DockStyle.Fill;
        notificationCard.AutoSize = false;
        var notificationInner = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = false,
            ColumnCount = 1,
            RowCount = 3
        };
        notificationInner.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        notificationInner.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        notificationInner.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var notificationHeader = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 2,
            RowCount = 1,
            Margin = new Padding(0, 0, 0, 8)
        };
        notificationHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        notificationHeader.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        notificationHeader.Controls.Add(CreateSectionTitle("연결 / 이용 제한"), 0, 0);

        var notificationSummaryTable = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 2,
            RowCount = 4,
            Margin = new Padding(0, 0, 0, 8)
        };
        notificationSummaryTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 54F));
        notificationSummaryTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        _notificationConnectionValueLabel = CreateInfoValueLabel();
        _notificationKeyValueLabel = CreateInfoValueLabel();
        _notificationPeriodValueLabel = CreateInfoValueLabel();
        _notificationStoreLimitValueLabel = CreateInfoValueLabel();
        _notificationKeyValueLabel.Cursor = Cursors.Hand;
        _notificationKeyValueLabel.Click += (_, _) => CopyNotificationApiKeyToClipboard();
        SetToolTip(_notificationKeyValueLabel, "현재 사용 중인 라이선스 정보를 표시합니다.");
        notificationSummaryTable.Controls.Add(CreateFieldLabel("상태"), 0, 0);
        notificationSummaryTable.Controls.Add(_notificationConnectionValueLabel, 1, 0);
        notificationSummaryTable.Controls.Add(CreateFieldLabel("라이선스"), 0, 1);
        notificationSummaryTable.Controls.Add(_notificationKeyValueLabel, 1, 1);
        notificationSummaryTable.Controls.Add(CreateFieldLabel("기간"), 0, 2);
        notificationSummaryTable.Controls.Add(_notificationPeriodValueLabel, 1, 2);
        notificationSummaryTable.Controls.Add(CreateFieldLabel("매장"), 0, 3);
        notificationSummaryTable.Controls.Add(_notificationStoreLimitValueLabel, 1, 3);
        notificationInner.Controls.Add(notificationSummaryTable, 0, 1);

        // A null context is treated like a product-ops licence (`!= false`), so the button opens
        // the Telegram settings unless the context says otherwise.
        _notificationActionButton = CreateFillButton(_runtimeApiContext?.UsesProductOpsLicense != false ? "텔레그램 연결" : "새로고침", primary: false);
        _notificationActionButton.AutoSize = false;
        _notificationActionButton.Width = 96;
        _notificationActionButton.Height = 28;
        _notificationActionButton.Margin = Padding.Empty;
        _notificationActionButton.Padding = new Padding(8, 0, 8, 0);
        _notificationActionButton.Font = new Font("Segoe UI", 8.25F, FontStyle.Regular, GraphicsUnit.Point);
        _notificationActionButton.Click += async (_, _) =>
        {
            if (_runtimeApiContext?.UsesProductOpsLicense != false)
            {
                await ShowTelegramSettingsDialogAsync();
                return;
            }

            // When not using a product-ops licence, only non-admin mode asks the server for a
            // fresh licence status. Admin mode just redraws the summary from the state it already
            // has.
            if (_runtimeApiContext?.IsAdminMode != true)
            {
                try
                {
                    await Program.RefreshCurrentLicenseStatusAsync();
                }
                catch (Exception ex)
                {
                    // A failed refresh is logged and shown, but the summary is still redrawn after
                    // the catch block.
                    AppendLog($"상태 새로고침 실패: {ex.Message}");
                    MessageBox.Show(this, ex.Message, "상태 새로고침", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }

            UpdateNotificationSummary();
        };
        SetToolTip(_notificationActionButton, _runtimeApiContext?.UsesProductOpsLicense != false
            ? "홈페이지의 내 계정에서 본인 텔레그램 연결하기"
            : "API 서버에서 현재 라이선스 상태와 남은 매장 수를 다시 불러옵니다.");
        notificationHeader.Controls.Add(_notificationActionButton, 1, 0);
        notificationInner.Controls.Add(notificationHeader, 0, 0);
        // The bot-token and chat-id boxes are never added to a layout. They only carry values and
        // are not shown on screen.
        _telegramBotTokenTextBox = CreateInputTextBox(secret: true);
        _telegramChatIdTextBox = CreateInputTextBox();
        _notificationStatusLabel = CreateWrappedNoteLabel(string.Empty);
        _notificationStatusLabel.Margin = Padding.Empty;
        _notificationStatusLabel.Height = 18;
        _notificationStatusLabel.Visible = false;
        _notificationStatusLabel.ForeColor = CurrentUiThemePalette.WarningTextColor;
        ThemeRegistry.Mark(_notificationStatusLabel, UiThemeRole.WarningText);
        notificationInner.Controls.Add(_notificationStatusLabel, 0, 2);
        notificationCard.Controls.Add(notificationInner);
        leftLayout.Controls.Add(notificationCard, 0, 3);

        var actionsCard = CreateCardPanel(new Padding(18));
        // Admin mode adds one extra 38-pixel row of buttons, so both the card height and RowCount
        // depend on _isAdminMode. The row styles below must match RowCount.
        actionsCard.MinimumSize = new Size(0, _isAdminMode ? 208 : 170);
        actionsCard.Margin = new Padding(8, 0, 0, 0);
        actionsCard.Dock = DockStyle.Fill;
        actionsCard.AutoSize = false;
        var actionsInner = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = false,
            ColumnCount = 2,
            RowCount = _isAdminMode ? 4 : 3
        };
        actionsInner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        actionsInner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        // The extra row style is added first; the three styles after it are always added, which
        // gives 4 rows in admin mode and 3 otherwise.
        if (_isAdminMode)
        {
            actionsInner.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
        }
        actionsInner.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
        actionsInner.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
        actionsInner.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));

        _scanButton = CreateFillButton("지금 스캔", primary: true);
        _cancelScanButton = CreateFillButton("스캔 취소", primary: false);
        _saveButton = CreateFillButton("설정 저장", primary: false);
        _portProbeButton = CreateFillButton("포트 검사", primary: false);
        _startSchedulerButton = CreateFillButton("스케줄 시작", primary: true);
        _stopSchedulerButton = CreateFillButton("스케줄 중지", primary: false);
        _importSettingsAndHistoryButton = CreateFillButton("데이터 가져오기", primary: false);

        _scanButton.Click += async (_, _) => await StartManualScanAsync();
        // The Cancel button only signals the current scan's token. If no scan is running the
        // source is null and the click does nothing.
        _cancelScanButton.Click += (_, _) => _scanCancellationSource?.Cancel();
        _saveButton.Click += async (_, _) => await SaveSettingsAsync(showMessage: true);
        _portProbeButton.Click += async (_, _) => await ShowPortProbeDialogAsync();
        _startSchedulerButton.Click += async (_, _) => await StartSchedulerAsync(showStartedMessage: true);
        _stopSchedulerButton.Click += (_, _) => StopScheduler(showStoppedMessage: true);
        _importSettingsAndHistoryButton.Click += async (_, _) => await ImportSettingsAndHistoryAsync();
        SetToolTip(_importSettingsAndHistoryButton, "기존 데이터가 있던 폴더를 직접 선택해 설정과 스캔 이력을 안전하게 가져옵니다.");

        actionsInner.Controls.Add(_scanButton, 0, 0);
        actionsInner.Controls.Add(_cancelScanButton, 1, 0);
        actionsInner.Controls.Add(_startSchedulerButton, 0, 1);
        actionsInner.Controls.Add(_stopSchedulerButton, 1, 1);
        actionsInner.Controls.Add(_saveButton, 0, 2);
        // The port-probe button appears only in admin mode. Without admin mode, the import button
        // takes that cell instead.
        if (_isAdminMode)
        {
            actionsInner.Controls.Add(_portProbeButton, 1, 2);
            actionsInner.Controls.Add(_importSettingsAndHistoryButton, 0, 3);
            actionsInner.SetColumnSpan(_importSettingsAndHistoryButton, 2);
            _importSettingsAndHistoryButton.Margin = Padding.Empty;
        }
        else
        {
            actionsInner.Controls.Add(_importSettingsAndHistoryButton, 1, 2);
        }
        actionsCard.Controls.Add(actionsInner);
        leftLayout.Controls.Add(actionsCard, 1, 3);

        var topMetricsTable = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 4,
            RowCount = 1,
            Margin = Padding.Empty,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink
        };
        topMetricsTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
        topMetricsTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
        topMetricsTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
        topMetricsTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
        topMetricsTable.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var statusCard = CreateMetricCard("상태", "대기 중", out _statusValueLabel);
        statusCard.Margin = new Padding(0, 0, 8, 12);
        topMetricsTable.Controls.Add(statusCard, 0, 0);
        var nextRunCard = CreateMetricCard("다음 예약", "-", out _nextRunValueLabel);
        nextRunCard.Margin = new Padding(0, 0, 8, 12);
        topMetricsTable.Controls.Add(nextRunCard, 1, 0);
        var lastScanCard = CreateMetricCard("마지막 스캔", "-", out _lastScanValueLabel);
        lastScanCard.Margin = new Padding(0, 0, 8, 12);
        topMetricsTable.Controls.Add(lastScanCard, 2, 0);
        var respondingHostsCard = CreateMetricCard("응답 호스트", "-", out _summaryValueLabel);
        respondingHostsCard.Margin = new Padding(0, 0, 0, 12);
        topMetricsTable.Controls.Add(respondingHostsCard, 3, 0);
        rightLayout.Controls.Add(topMetricsTable, 0, 0);

        var storeSummaryCard = CreateCardPanel(new Padding(14));
        var storeSummaryLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5
        };
        storeSummaryLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        storeSummaryLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        storeSummaryLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        storeSummaryLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        storeSummaryLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        storeSummaryLayout.Controls.Add(CreateSectionTitle("매장별 결과 이력"), 0, 0);
        var storeSummaryFilterPanel = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 10,
            RowCount = 1,
            Margin = new Padding(0, 2, 0, 8),
            Padding = Padding.Empty
        };
        storeSummaryFilterPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        storeSummaryFilterPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 156F));
        storeSummaryFilterPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 96F));
        storeSummaryFilterPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 86F));
        storeSummaryFilterPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 96F));
        storeSummaryFilterPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 18F));
        storeSummaryFilterPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112F));
        storeSummaryFilterPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 96F));
        storeSummaryFilterPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104F));
        storeSummaryFilterPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        storeSummaryFilterPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));

        var storeSummaryDateLabel = ThemeRegistry.Mark(new Label
        {
            AutoSize = true,
            Text = "날짜",
            Margin = new Padding(0, 8, 8, 0),
            ForeColor = CurrentUiThemePalette.NoteColor,
            Font = new Font("Segoe UI", 8.25F, FontStyle.Regular, GraphicsUnit.Point)
        }, UiThemeRole.Note);
        storeSummaryFilterPanel.Controls.Add(storeSummaryDateLabel, 0, 0);
        _storeSummaryDatePicker.Dock = DockStyle.Fill;
        _storeSummaryDatePicker.Margin = new Padding(0, 2, 8, 0);
        storeSummaryFilterPanel.Controls.Add(_storeSummaryDatePicker, 1, 0);
        var previousStoreSummaryDateButton = CreateFillButton("◀ 전날", primary: false);
        previousStoreSummaryDateButton.AutoSize = false;
        previousStoreSummaryDateButton.Dock = DockStyle.Fill;
        previousStoreSummaryDateButton.Height = 30;
        previousStoreSummaryDateButton.Margin = new Padding(0, 1, 8, 1);
        previousStoreSummaryDateButton.Padding = Padding.Empty;
        previousStoreSummaryDateButton.Font = new Font("Segoe UI", 8.25F, FontStyle.Regular, GraphicsUnit.Point);
        previousStoreSummaryDateButton.Click += (_, _) => MoveStoreSummaryDate(-1);
        storeSummaryFilterPanel.Controls.Add(previousStoreSummaryDateButton, 2, 0);
        var todayStoreSummaryDateButton = CreateFillButton("● 오늘", primary: false);
        todayStoreSummaryDateButton.AutoSize = false;
        todayStoreSummaryDateButton.Dock = DockStyle.Fill;
        todayStoreSummaryDateButton.Height = 30;
        todayStoreSummaryDateButton.Margin = new Padding(0, 1, 8, 1);
        todayStoreSummaryDateButton.Padding = Padding.Empty;
        todayStoreSummaryDateButton.Font = new Font("Segoe UI", 8.25F, FontStyle.Regular, GraphicsUnit.Point);
        todayStoreSummaryDateButton.Click += (_, _) => GoToTodayStoreSummaryDate();
        storeSummaryFilterPanel.Controls.Add(todayStoreSummaryDateButton, 3, 0);
        var nextStoreSummaryDateButton = CreateFillButton("다음날 ▶", primary: false);
        nextStoreSummaryDateButton.AutoSize = false;
        nextStoreSummaryDateButton.Dock = DockStyle.Fill;
        nextStoreSummaryDateButton.Height = 30;
        nextStoreSummaryDateButton.Margin = new Padding(0, 1, 0, 1);
        nextStoreSummaryDateButton.Padding = Padding.Empty;
        nextStoreSummaryDateButton.Font = new Font("Segoe UI", 8.25F, FontStyle.Regular, GraphicsUnit.Point);
        nextStoreSummaryDateButton.Click += (_, _) => MoveStoreSummaryDate(1);
        storeSummaryFilterPanel.Controls.Add(nextStoreSummaryDateButton, 4, 0);
        storeSummaryFilterPanel.Controls.Add(new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent, Margin = Padding.Empty }, 5, 0);
        // The revenue, utilisation and scan-result buttons each toggle the shared period panel
        // (hourly/daily/weekly/monthly) for their own metric.
        _storeSummaryRevenueButton = CreateFillButton("예상매출 ▼", primary: false);
        _storeSummaryRevenueButton.AutoSize = false;
        _storeSummaryRevenueButton.Dock = DockStyle.Fill;
        _storeSummaryRevenueButton.Height = 30;
        _storeSummaryRevenueButton.Margin = new Padding(0, 1, 8, 1);
        _storeSummaryRevenueButton.Padding = Padding.Empty;
        _storeSummaryRevenueButton.Font = new Font("Segoe UI", 8.25F, FontStyle.Regular, GraphicsUnit.Point);
        _storeSummaryRevenueButton.Click += (_, _) => ToggleStoreSummaryQuickMetricMode(StoreSummaryQuickMetricMode.Revenue);
        SetToolTip(_storeSummaryRevenueButton, "시간별/일별/주간별/월별 예상매출 버튼을 펼치거나 접습니다.");
        storeSummaryFilterPanel.Controls.Add(_storeSummaryRevenueButton, 6, 0);
        _storeSummaryUtilizationButton = CreateFillButton("가동률 ▼", primary: false);
        _storeSummaryUtilizationButton.AutoSize = false;
        _storeSummaryUtilizationButton.Dock = DockStyle.Fill;
        _storeSummaryUtilizationButton.Height = 30;
        _storeSummaryUtilizationButton.Margin = new Padding(0, 1, 0, 1);
        _storeSummaryUtilizationButton.Padding = Padding.Empty;
        _storeSummaryUtilizationButton.Font = new Font("Segoe UI", 8.25F, FontStyle.Regular, GraphicsUnit.Point);
        _storeSummaryUtilizationButton.Click += (_, _) => ToggleStoreSummaryQuickMetricMode(StoreSummaryQuickMetricMode.Utilization);
        SetToolTip(_storeSummaryUtilizationButton, "시간별/일별/주간별/월별 가동률 버튼을 펼치거나 접습니다.");
        storeSummaryFilterPanel.Controls.Add(_storeSummaryUtilizationButton, 7, 0);
        _storeSummaryScanResultButton = CreateFillButton("스캔결과 ▼", primary: false);
        _storeSummaryScanResultButton.AutoSize = false;
        _storeSummaryScanResultButton.Dock = DockStyle.Fill;
        _storeSummaryScanResultButton.Height = 30;
        _storeSummaryScanResultButton.Margin = new Padding(8, 1, 0, 1);
        _storeSummaryScanResultButton.Padding = Padding.Empty;
        _storeSummaryScanResultButton.Font = new Font("Segoe UI", 8.25F, FontStyle.Regular, GraphicsUnit.Point);
        _storeSummaryScanResultButton.Click += (_, _) => ToggleStoreSummaryQuickMetricMode(StoreSummaryQuickMetricMode.ScanResults);
        SetToolTip(_storeSummaryScanResultButton, "시간별/일별/주간별/월별 스캔 결과 버튼을 펼치거나 접습니다.");
        storeSummaryFilterPanel.Controls.Add(_storeSummaryScanResultButton, 8, 0);
        storeSummaryFilterPanel.Controls.Add(new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent, Margin = Padding.Empty }, 9, 0);
        storeSummaryLayout.Controls.Add(storeSummaryFilterPanel, 0, 1);
        // The quick-action panel starts hidden and only appears when one of the metric toggles is
        // opened.
        _storeSummaryQuickActionPanel = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 6,
            RowCount = 1,
            Margin = new Padding(0, 0, 0, 8),
            Padding = Padding.Empty,
            Visible = false
        };
        _storeSummaryQuickActionPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _storeSummaryQuickActionPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 76F));
        _storeSummaryQuickActionPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 68F));
        _storeSummaryQuickActionPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 68F));
        _storeSummaryQuickActionPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 68F));
        _storeSummaryQuickActionPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        _storeSummaryQuickActionPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
        _storeSummaryQuickActionLabel = ThemeRegistry.Mark(new Label
        {
            AutoSize = true,
            Text = "기간",
            Margin = new Padding(0, 7, 12, 0),
            ForeColor = CurrentUiThemePalette.NoteColor,
            Font = new Font("Segoe UI Semibold", 8.25F, FontStyle.Bold, GraphicsUnit.Point)
        }, UiThemeRole.Note);
        _storeSummaryQuickActionPanel.Controls.Add(_storeSummaryQuickActionLabel, 0, 0);
        _storeSummaryHourlyButton = CreateFillButton("시간별", primary: false);
        _storeSummaryHourlyButton.AutoSize = false;
        _storeSummaryHourlyButton.Dock = DockStyle.Fill;
        _storeSummaryHourlyButton.Height = 28;
        _storeSummaryHourlyButton.Margin = new Padding(0, 1, 8, 1);
        _storeSummaryHourlyButton.Padding = Padding.Empty;
        _storeSummaryHourlyButton.Font = new Font("Segoe UI", 8F, FontStyle.Regular, GraphicsUnit.Point);
        // The returned task is not awaited, so the click handler returns before the grouping is
        // shown. Any exception from it is not seen here.
        _storeSummaryHourlyButton.Click += (_, _) => ShowStoreSummaryQuickGroupingAsync(UtilizationGrouping.Hourly);
        _storeSummaryQuickActionPanel.Controls.Add(_storeSummaryHourlyButton, 1, 0);
        _storeSummaryDailyButton = CreateFillButton("일별", primary: false);
        _storeSummaryDailyButton.AutoSize = false;
        _storeSummaryDailyButton.Dock = DockStyle.Fill;
        _storeSummaryDailyButton.Height = 28;
        _storeSummaryDailyButton.Margin = new Padding(0, 1, 8, 1);
        _storeSummaryDailyButton.Padding = Padding.Empty;
        _storeSummaryDailyButton.Font = new Font("Segoe UI", 8F, FontStyle.Regular, GraphicsUnit.Point);
        _storeSummaryDailyButton.Click += (_, _) => ShowStoreSummaryQuickGroupingAsync(UtilizationGrouping.Daily);
        _storeSummaryQuickActionPanel.Controls.Add(_storeSummaryDailyButton, 2, 0);
        _storeSummaryWeeklyButton = CreateFillButton("주간별", primary: false);
        _storeSummaryWeeklyButton.AutoSize = false;
        _storeSummaryWeeklyButton.Dock = DockStyle.Fill;
        _storeSummaryWeeklyButton.Height = 28;
        _storeSummaryWeeklyButton.Margin = new Padding(0, 1, 8, 1);
        _storeSummaryWeeklyButton.Padding = Padding.Empty;
        _storeSummaryWeeklyButton.Font = new Font("Segoe UI", 8F, FontStyle.Regular, GraphicsUnit.Point);
        _storeSummaryWeeklyButton.Click += (_, _) => ShowStoreSummaryQuickGroupingAsync(UtilizationGrouping.Weekly);
        _storeSummaryQuickActionPanel.Controls.Add(_storeSummaryWeeklyButton, 3, 0);
        _storeSummaryMonthlyButton = CreateFillButton("월별", primary: false);
        _storeSummaryMonthlyButton.AutoSize = false;
        _storeSummaryMonthlyButton.Dock = DockStyle.Fill;
        _storeSummaryMonthlyButton.Height = 28;
        _storeSummaryMonthlyButton.Margin = new Padding(0, 1, 0, 1);
        _storeSummaryMonthlyButton.Padding = Padding.Empty;
        _storeSummaryMonthlyButton.Font = new Font("Segoe UI", 8F, FontStyle.Regular, GraphicsUnit.Point);
        _storeSummaryMonthlyButton.Click += (_, _) => ShowStoreSummaryQuickGroupingAsync(UtilizationGrouping.Monthly);
        _storeSummaryQuickActionPanel.Controls.Add(_storeSummaryMonthlyButton, 4, 0);
        _storeSummaryQuickActionPanel.Controls.Add(new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent, Margin = Padding.Empty }, 5, 0);
        storeSummaryLayout.Controls.Add(_storeSummaryQuickActionPanel, 0, 2);
        _storeSummaryPagingPanel = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 4,
            RowCount = 1,
            Margin = new Padding(0, 0, 0, 8),
            Padding = Padding.Empty
        };
        _storeSummaryPagingPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        _storeSummaryPagingPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 108F));
        _storeSummaryPagingPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 108F));
        _storeSummaryPagingPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 8F));
        _storeSummaryPagingPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
        _storeSummaryPageInfoLabel = ThemeRegistry.Mark(new Label
        {
            AutoSize = true,
            Text = "이력 없음",
            Margin = new Padding(0, 7, 0, 0),
            ForeColor = CurrentUiThemePalette.NoteColor,
            Font = new Font("Segoe UI", 8.25F, FontStyle.Regular, GraphicsUnit.Point)
        }, UiThemeRole.Note);
        _storeSummaryPagingPanel.Controls.Add(_storeSummaryPageInfoLabel, 0, 0);
        _storeSummaryPreviousPageButton = CreateFillButton("◀ 이전", primary: false);
        _storeSummaryPreviousPageButton.AutoSize = false;
        _storeSummaryPreviousPageButton.Dock = DockStyle.Fill;
        _storeSummaryPreviousPageButton.Height = 28;
        _storeSummaryPreviousPageButton.Margin = new Padding(0, 1, 8, 1);
        _storeSummaryPreviousPageButton.Padding = Padding.Empty;
        _storeSummaryPreviousPageButton.Font = new Font("Segoe UI", 8F, FontStyle.Regular, GraphicsUnit.Point);
        // The page index is changed before the refresh, and the refresh reads it. The Previous
        // button stops at page 0, and the Next button asks HasNextStoreSummaryPage first, so the
        // index never goes outside the valid pages.
        _storeSummaryPreviousPageButton.Click += async (_, _) =>
        {
            if (_storeSummaryPageIndex > 0)
            {
                _storeSummaryPageIndex--;
                await RefreshStoreSummaryPageAsync();
            }
        };
        _storeSummaryPagingPanel.Controls.Add(_storeSummaryPreviousPageButton, 1, 0);
        _storeSummaryNextPageButton = CreateFillButton("다음 ▶", primary: false);
        _storeSummaryNextPageButton.AutoSize = false;
        _storeSummaryNextPageButton.Dock = DockStyle.Fill;
        _storeSummaryNextPageButton.Height = 28;
        _storeSummaryNextPageButton.Margin = new Padding(0, 1, 0, 1);
        _storeSummaryNextPageButton.Padding = Padding.Empty;
        _storeSummaryNextPageButton.Font = new Font("Segoe UI", 8F, FontStyle.Regular, GraphicsUnit.Point);
        _storeSummaryNextPageButton.Click += async (_, _) =>
        {
            if (HasNextStoreSummaryPage())
            {
                _storeSummaryPageIndex++;
                await RefreshStoreSummaryPageAsync();
            }
        };
        _storeSummaryPagingPanel.Controls.Add(_storeSummaryNextPageButton, 2, 0);
        _storeSummaryPagingPanel.Controls.Add(new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent, Margin = Padding.Empty }, 3, 0);
        storeSummaryLayout.Controls.Add(_storeSummaryPagingPanel, 0, 3);
        _storeSummaryGrid = CreateReadOnlyGrid();
        // Column widths are fixed and the grid scrolls both ways. Many history columns don't fit
        // in one width, so they are not squeezed.
        _storeSummaryGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        _storeSummaryGrid.ScrollBars = ScrollBars.Both;
        _storeSummaryGrid.ColumnHeadersHeight = 28;
        _storeSummaryGrid.AllowUserToOrderColumns = false;
        _storeSummaryGrid.AllowUserToResizeColumns = true;
        _storeSummaryGrid.AllowUserToResizeRows = false;
        _storeSummaryGrid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
        _storeSummaryGrid.RowTemplate.Height = 24;
        // The selection colours are set on both DefaultCellStyle and RowsDefaultCellStyle, because
        // the row style would otherwise override the cell default.
        _storeSummaryGrid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(36, 114, 164);
        _storeSummaryGrid.DefaultCellStyle.SelectionForeColor = Color.FromArgb(244, 251, 255);
        _storeSummaryGrid.RowsDefaultCellStyle.SelectionBackColor = Color.FromArgb(36, 114, 164);
        _storeSummaryGrid.RowsDefaultCellStyle.SelectionForeColor = Color.FromArgb(244, 251, 255);
        _storeSummaryGrid.DefaultCellStyle.WrapMode = DataGridViewTriState.False;
        _storeSummaryGrid.CellDoubleClick += OnStoreSummaryGridCellDoubleClick;
        _storeSummaryGrid.CellMouseDown += OnStoreSummaryGridCellMouseDown;
        _storeSummaryGrid.ContextMenuStrip = _storeSummaryContextMenu;
        storeSummaryLayout.Controls.Add(_storeSummaryGrid, 0, 4);
        storeSummaryCard.Controls.Add(storeSummaryLayout);
        rightLayout.Controls.Add(storeSummaryCard, 0, 1);

        var resultsCard = CreateCardPanel(new Padding(14));
        var resultsLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2
        };
        resultsLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        resultsLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        resultsLayout.Controls.Add(CreateSectionTitle("실시간 결과"), 0, 0);
        _resultsGrid = CreateReadOnlyGrid();
        _resultsGrid.Columns.Add(CreateTextColumn("store", "매장명", 16F, readOnly: false));
        _resultsGrid.Columns.Add(CreateTextColumn("range", "범위", 20F, readOnly: false));
        _resultsGrid.Columns.Add(CreateTextColumn("ip", "IP", 14F, readOnly: false));
        _resultsGrid.Columns.Add(CreateTextColumn("host", "호스트명", 18F, readOnly: false));
        _resultsGrid.Columns.Add(CreateTextColumn("vendor", "벤더 힌트", 14F, readOnly: false));
        _resultsGrid.Columns.Add(CreateTextColumn("probe", "확인 방식", 14F, readOnly: false));
        _resultsGrid.Columns.Add(CreateTextColumn("latency", "응답(ms)", 10F, readOnly: false));
        _resultsGrid.Columns.Add(CreateTextColumn("seen", "확인 시각", 17F, readOnly: false));
        _resultsGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        _resultsGrid.ScrollBars = ScrollBars.Both;
        _resultsGrid.Columns["store"].Width = 105;
        _resultsGrid.Columns["range"].Width = 210;
        _resultsGrid.Columns["ip"].Width = 115;
        _resultsGrid.Columns["host"].Width = 110;
        _resultsGrid.Columns["vendor"].Width = 95;
        _resultsGrid.Columns["probe"].Width = 90;
        _resultsGrid.Columns["latency"].Width = 72;
        _resultsGrid.Columns["seen"].Width = 130;
        resultsLayout.Controls.Add(_resultsGrid, 0, 1);
        resultsCard.Controls.Add(resultsLayout);
        rightLayout.Controls.Add(resultsCard, 0, 2);

        var runLogCard = CreateCardPanel(new Padding(14));
        var runLogCardLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2
        };
        runLogCardLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        runLogCardLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        runLogCardLayout.Controls.Add(CreateSectionTitle("실행 로그"), 0, 0);
        _logTextBox = ThemeRegistry.Mark(new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            ReadOnly = true,
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = CurrentUiThemePalette.ReadOnlyTextBackground,
            ForeColor = CurrentUiThemePalette.ReadOnlyTextForeground,
            Font = new Font("Consolas", 8.5F, FontStyle.Regular, GraphicsUnit.Point)
        }, UiThemeRole.ReadOnlyText);
        runLogCardLayout.Controls.Add(_logTextBox, 0, 1);
        runLogCard.Controls.Add(runLogCardLayout);
        runLogCard.Margin = Padding.Empty;

        rightLayout.Controls.Add(runLogCard, 0, 3);

        _scheduleTimer.Tick += async (_, _) => await OnScheduleTimerTickAsync();
        _hourlyTelegramGraphTimer.Tick += async (_, _) => await OnHourlyTelegramGraphTimerTickAsync();
        // The probe-port sync timer's interval isn't set here; it is expected to come from
        // _probePortRefreshIntervalSeconds when the timer starts.
        _probePortSyncTimer.Tick += async (_, _) => await RefreshProbePortPolicyAsync(false, false);
        // The update check runs every 6 hours and stays silent, with no prompt, download or
        // failure message.
        _updateCheckTimer.Tick += async (_, _) => await CheckStoreMonitorUpdateAsync(showLatestMessage: false, promptToInstall: false, showErrorMessage: false);
        Load += (_, _) => AdjustResponsiveLayout();
        Resize += (_, _) =>
        {
            AdjustResponsiveLayout();
            HandleWindowResize();
        };
        // Initialisation waits for Shown so that dialogs and async work run with a visible window
        // handle. In port-probe-only mode the normal start-up (scheduler, history, reports) is
        // skipped entirely.
        Shown += async (_, _) =>
        {
            if (_portProbeOnlyMode)
            {
                await InitializePortProbeOnlyAsync();
                return;
            }
            await InitializeAsync();
        };
        FormClosing += (sender, e) =>
        {
            // 위 X를 누르면 창을 끄지 않고 트레이로 숨겨, 백그라운드 스캔 스케줄러가 계속 돌게 한다.
            // 스케줄러/타이머를 멈추지 않으므로 자동 스캔도 그대로 유지된다(트레이 아이콘은 안 떼어냄).
            if (!_allowExit && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                MinimizeToTray();
                return;
            }
            // This runs only on a real exit (_allowExit set, or a close not started by the user).
            // The tray icon is hidden before it is disposed so no stale icon stays in the
            // notification area.
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
            // The timers are stopped but not disposed here.
            _scheduleTimer.Stop();
            _hourlyTelegramGraphTimer.Stop();
            _probePortSyncTimer.Stop();
            _updateCheckTimer.Stop();
            _probePortSyncTimer.Dispose();
            _updateCheckTimer.Dispose();
            _hourlyTelegramGraphTimer.Dispose();
            // An ongoing scan is cancelled before its token source is disposed, so the scan sees
            // the cancellation instead of an already-disposed token.
            _scanCancellationSource?.Cancel();
            _scanCancellationSource?.Dispose();
        };

        // The licence summary, update state and button states are drawn from the initial state
        // here. InitializeAsync updates them again once settings are loaded.
        UpdateNotificationSummary();
        UpdateStoreMonitorUpdateUi();

        RefreshActionStates();
    }
}
