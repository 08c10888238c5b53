using System.Drawing.Drawing2D;
using Microsoft.Win32;
using StoreMonitor.Core;

namespace StoreMonitor.Ui;

public sealed partial class MainForm
{
    /// <summary>
    /// Theme key used when a stored or typed key matches none of UiThemes.
    /// </summary>
    private const string DefaultUiThemeKey = "cyber";

    private bool _isUpdatingUiThemeSelection;

    private sealed partial class UiThemePalette
    {
        public Color WindowBackground { get; init; }
        public Color HeaderBackground { get; init; }
        public Color HeaderBadgeBackground { get; init; }
        public Color HeaderBadgeForeground { get; init; }
        public Color HeaderTitleColor { get; init; }
        public Color HeaderSubtitleColor { get; init; }
        public Color CardBackground { get; init; }
        public Color CardAccentColor { get; init; }
        public Color CardBorderColor { get; init; }
        public Color SectionTitleColor { get; init; }
        public Color AnalyticsMetaColor { get; init; }
        public Color DescriptionColor { get; init; }
        public Color NoteColor { get; init; }
        public Color InfoValueColor { get; init; }
        public Color FieldLabelColor { get; init; }
        public Color WarningTextColor { get; init; }
        public Color InputBackground { get; init; }
        public Color InputForeground { get; init; }
        public Color ReadOnlyTextBackground { get; init; }
        public Color ReadOnlyTextForeground { get; init; }
        public Color GridBackground { get; init; }
        public Color GridForeground { get; init; }
        public Color GridHeaderBackground { get; init; }
        public Color GridHeaderForeground { get; init; }
        public Color GridSelectionBackground { get; init; }
        public Color GridSelectionForeground { get; init; }
        public Color GridLineColor { get; init; }
        public Color NeutralButtonBackground { get; init; }
        public Color NeutralButtonForeground { get; init; }
        public Color NeutralButtonBorderColor { get; init; }
        public Color NeutralButtonDisabledBackground { get; init; }
        public Color NeutralButtonDisabledForeground { get; init; }
        public Color NeutralButtonDisabledBorderColor { get; init; }
        public Color AccentButtonBackground { get; init; }
        public Color AccentButtonForeground { get; init; }
        public Color AccentButtonBorderColor { get; init; }
        public Color DangerButtonBackground { get; init; }
        public Color DangerButtonForeground { get; init; }
        public Color DangerButtonBorderColor { get; init; }
        public Color ChartBackground { get; init; }
        public Color ChartBorderColor { get; init; }
        public Color ChartGridLineColor { get; init; }
        public Color ChartAxisTextColor { get; init; }
        public Color ChartAxisTitleColor { get; init; }
        public Color MetricTitleColor { get; init; }
        public Color MetricValueColor { get; init; }
        public Color DatePickerBackground { get; init; }
        public Color DatePickerForeground { get; init; }
        public Color DatePickerTitleBackground { get; init; }
        public Color DatePickerTitleForeground { get; init; }
        public Color CheckBoxColor { get; init; }
        public Color PrimaryActionColor { get; init; }
        public Color PrimaryActionForeground { get; init; }
        public Color PrimaryActionBorderColor { get; init; }
        public Color SuccessActionColor { get; init; }
        public Color SuccessActionForeground { get; init; }
        public Color SuccessActionBorderColor { get; init; }
        public Color WarningActionColor { get; init; }
        public Color WarningActionForeground { get; init; }
        public Color WarningActionBorderColor { get; init; }
        public Color RevenueHighlightColor { get; init; }
        public Color RevenueHighlightForeground { get; init; }
        public Color RevenueHighlightBorderColor { get; init; }
        public Color UtilizationHighlightColor { get; init; }
        public Color UtilizationHighlightForeground { get; init; }
        public Color UtilizationHighlightBorderColor { get; init; }
    }

    /// <summary>
    /// Returns the UiThemes key matching the raw key (or display name), ignoring case and spaces
    /// around it. Anything else, including null, gives the default "cyber" key.
    /// </summary>
    private static string NormalizeUiThemeKey(string? rawThemeKey)
    {
        var trimmed = (rawThemeKey ?? string.Empty).Trim();
        var match = UiThemes.FirstOrDefault(theme =>
            string.Equals(theme.Key, trimmed, StringComparison.OrdinalIgnoreCase)
            || string.Equals(theme.DisplayName, trimmed, StringComparison.OrdinalIgnoreCase));
        return match?.Key ?? DefaultUiThemeKey;
    }

    private static UiThemePalette GetUiThemePalette(string? rawThemeKey)
    {
        var key = NormalizeUiThemeKey(rawThemeKey);
        return UiThemes.First(theme => string.Equals(theme.Key, key, StringComparison.OrdinalIgnoreCase));
    }

    private void SetToolTip(Control? control, string text)
    {
        // Fields such as _policySyncButton may not exist in every mode; a missing control has no tip.
        if (control is not null)
        {
            _toolTip.SetToolTip(control, text);
        }
    }

    /// <summary>
    /// Gives the main action buttons their own colours on top of the role colours: scan in the
    /// primary colour, scheduler start/stop and scan cancel in the success/warning colours, and
    /// the store-summary metric button of the open metric in that metric's highlight colour.
    /// </summary>
    private void ApplyMainActionButtonStyles()
    {
        var palette = CurrentUiThemePalette;
        void Fill(Button button, Color back, Color fore, Color border) => ApplyFillButtonPalette(
            button, back, fore, palette.NeutralButtonDisabledBackground, palette.NeutralButtonDisabledForeground, border);
        void Metric(Button button, StoreSummaryQuickMetricMode mode, Color back, Color fore, Color border)
        {
            if (_storeSummaryQuickMetricMode == mode)
            {
                Fill(button, back, fore, border);
            }
            else
            {
                ApplyThemedButtonStyle(button, UiThemeRole.ButtonNeutral);
            }
        }

        Fill(_scanButton, palette.PrimaryActionColor, palette.PrimaryActionForeground, palette.PrimaryActionBorderColor);
        Fill(_startSchedulerButton, palette.SuccessActionColor, palette.SuccessActionForeground, palette.SuccessActionBorderColor);
        Fill(_stopSchedulerButton, palette.WarningActionColor, palette.WarningActionForeground, palette.WarningActionBorderColor);
        Fill(_cancelScanButton, palette.WarningActionColor, palette.WarningActionForeground, palette.WarningActionBorderColor);
        Metric(_storeSummaryRevenueButton, StoreSummaryQuickMetricMode.Revenue, palette.RevenueHighlightColor, palette.RevenueHighlightForeground, palette.RevenueHighlightBorderColor);
        Metric(_storeSummaryUtilizationButton, StoreSummaryQuickMetricMode.Utilization, palette.UtilizationHighlightColor, palette.UtilizationHighlightForeground, palette.UtilizationHighlightBorderColor);
        Metric(_storeSummaryScanResultButton, StoreSummaryQuickMetricMode.ScanResults, palette.ScanResultHighlightColor, palette.ScanResultHighlightForeground, palette.ScanResultHighlightBorderColor);
    }

    /// <summary>
    /// Top banner of the left column: the badge with, to its right, the Windows start-up check box,
    /// the update button and (admin mode) the policy sync and admin console buttons; then the title
    /// and subtitle across the card.
    /// </summary>
    private Control CreateHeaderCard()
    {
        var palette = CurrentUiThemePalette;
        var card = ThemeRegistry.Mark(new Panel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = palette.HeaderBackground,
            Padding = new Padding(18, 12, 18, 12),
            Margin = new Padding(0, 0, 0, 14)
        }, UiThemeRole.HeaderCard);
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 2,
            RowCount = 3,
            BackColor = Color.Transparent
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        layout.Controls.Add(ThemeRegistry.Mark(new Label
        {
            AutoSize = true,
            Text = _isAdminMode ? "ADMIN" : "STORE NETWORK",
            BackColor = palette.HeaderBadgeBackground,
            ForeColor = palette.HeaderBadgeForeground,
            Padding = new Padding(6, 2, 6, 2),
            Anchor = AnchorStyles.Left,
            Margin = new Padding(0, 0, 0, 6),
            Font = new Font("Segoe UI Semibold", 7.5F, FontStyle.Bold, GraphicsUnit.Point)
        }, UiThemeRole.HeaderBadge), 0, 0);
        var title = ThemeRegistry.Mark(new Label
        {
            AutoSize = true,
            Text = "StoreMonitor 매장 네트워크 모니터",
            ForeColor = palette.HeaderTitleColor,
            Margin = new Padding(0, 0, 0, 2),
            Font = new Font("Segoe UI Semibold", 14F, FontStyle.Bold, GraphicsUnit.Point)
        }, UiThemeRole.HeaderTitle);
        layout.Controls.Add(title, 0, 1);
        layout.SetColumnSpan(title, 2);
        var subtitle = ThemeRegistry.Mark(new Label
        {
            AutoSize = true,
            Text = "매장별 IP 대역의 장비 응답을 확인하고 가동률·예상 매출 이력을 관리합니다.",
            ForeColor = palette.HeaderSubtitleColor,
            Margin = Padding.Empty,
            Font = new Font("Segoe UI", 8.5F, FontStyle.Regular, GraphicsUnit.Point)
        }, UiThemeRole.HeaderSubtitle);
        layout.Controls.Add(subtitle, 0, 2);
        layout.SetColumnSpan(subtitle, 2);

        var actions = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Anchor = AnchorStyles.Right,
            Margin = new Padding(0, 0, 0, 6),
            BackColor = Color.Transparent
        };
        _updateButton = CreateActionButton("업데이트 확인", primary: false);
        _updateButton.Margin = Padding.Empty;
        _updateButton.Click += async (_, _) => await CheckStoreMonitorUpdateAsync(showLatestMessage: true, showErrorMessage: true, promptToInstall: true);
        actions.Controls.Add(_updateButton);
        if (_isAdminMode)
        {
            var adminConsoleButton = CreateActionButton("관리 콘솔", primary: true);
            adminConsoleButton.Click += async (_, _) => await ShowAdminConsoleAsync();
            SetToolTip(adminConsoleButton, "API 키, 라이선스, 접속 기록과 포트 정책을 관리합니다.");
            _policySyncButton = CreateActionButton("정책 동기화", primary: false);
            _policySyncButton.Click += async (_, _) => await RefreshProbePortPolicyAsync(force: true, showError: true);
            SetToolTip(_policySyncButton, "서버의 우선 검사 포트 정책을 지금 다시 불러옵니다.");
            actions.Controls.Add(adminConsoleButton);
            actions.Controls.Add(_policySyncButton);
        }

        var startupCheckBox = ThemeRegistry.Mark(new CheckBox
        {
            AutoSize = true,
            Text = "Windows 시작 시 실행",
            Checked = IsWindowsStartupRegistered(),
            ForeColor = palette.HeaderSubtitleColor,
            BackColor = Color.Transparent,
            Margin = new Padding(0, 6, 12, 0),
            Font = new Font("Segoe UI", 8.25F, FontStyle.Regular, GraphicsUnit.Point)
        }, UiThemeRole.HeaderCheckBox);
        startupCheckBox.CheckedChanged += (_, _) =>
        {
            try
            {
                SetWindowsStartupRegistration(startupCheckBox.Checked);
                AppendLog(startupCheckBox.Checked ? "Windows 시작 시 자동 실행을 등록했습니다." : "Windows 시작 시 자동 실행을 해제했습니다.");
            }
            catch (Exception ex)
            {
                AppendLog($"Windows 시작 프로그램 설정 실패: {ex.Message}");
            }
        };
        SetToolTip(startupCheckBox, "Windows에 로그인하면 현재 프로필로 StoreMonitor를 자동 실행합니다.");
        actions.Controls.Add(startupCheckBox);
        layout.Controls.Add(actions, 1, 0);

        card.Controls.Add(layout);
        return card;
    }

    private static bool IsWindowsStartupRegistered()
    {
        try
        {
            // "StoreMonitor" is the Run value name SetWindowsStartupRegistration writes.
            using var key = Registry.CurrentUser.OpenSubKey(WindowsStartupRegistryPath, false);
            return key?.GetValue("StoreMonitor") is not null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Keeps the left column at about 40% of the window, never below Panel1MinSize and never so
    /// wide that the right column loses its minimum.
    /// </summary>
    private void AdjustResponsiveLayout()
    {
        if (WindowState == FormWindowState.Minimized)
        {
            return;
        }

        var split = _rootSplitContainer;
        var maximum = split.Width - split.SplitterWidth - split.Panel2MinSize;
        var target = Math.Min(Math.Max(split.Panel1MinSize, (int)(split.Width * 0.4)), maximum);
        if (target >= split.Panel1MinSize && target != split.SplitterDistance)
        {
            split.SplitterDistance = target;
        }
    }

    /// <summary>
    /// Card surface painted with a top accent strip and a thin border in the current palette.
    /// CreateCardPanel adds six pixels of top padding so content stays clear of the strip.
    /// </summary>
    private sealed class CardPanel : Panel
    {
        public CardPanel()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var bounds = ClientRectangle;
            if (bounds.Width <= 0 || bounds.Height <= 0)
            {
                return;
            }

            using var accentBrush = new SolidBrush(CurrentUiThemePalette.CardAccentColor);
            using var borderPen = new Pen(CurrentUiThemePalette.CardBorderColor);
            e.Graphics.FillRectangle(accentBrush, 0, 0, bounds.Width, 3);
            e.Graphics.DrawRectangle(borderPen, 0, 0, bounds.Width - 1, bounds.Height - 1);
        }
    }
}
