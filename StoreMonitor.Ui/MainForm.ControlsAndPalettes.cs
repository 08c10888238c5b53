/*
 * Builds the form's input controls and grid columns, and holds the static color tables and JSON
 * settings they use. The text box, read-only area and combo box factories read their colors from
 * CurrentUiThemePalette when they are called, and hand the read-only area and combo box to
 * ThemeRegistry.Mark with a role. The store color column lists the names from StoreColorOptions in
 * array order. UiThemes holds four palettes, and CurrentUiThemePalette starts as the one whose Key
 * matches DefaultUiThemeKey. Static initializers in one file run in textual order, so UiThemes is
 * filled before CurrentUiThemePalette reads it.
 */
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Text.Json;
using StoreMonitor.Core;
using System.Net.Http;
using System.Net.NetworkInformation;

namespace StoreMonitor.Ui;

public sealed partial class MainForm : Form
{

    /// <summary>
    /// Builds a plain text column with no formatting or sort settings. FillWeight is a relative
    /// share of width among columns that fill the grid, so weights 100 and 50 split the filled
    /// width 2:1. readOnly defaults to false, which leaves cells editable unless the caller asks
    /// otherwise.
    /// </summary>
    private static DataGridViewTextBoxColumn CreateTextColumn(
        string name,
        string headerText,
        float fillWeight,
        bool readOnly = false)
    {
        return new DataGridViewTextBoxColumn
        {
            Name = name,
            HeaderText = headerText,
            FillWeight = fillWeight,
            ReadOnly = readOnly
        };
    }

    /// <summary>
    /// Builds the store color picker column. Its items are the option names only, not Color values,
    /// so a cell holds a name string. Turning that name back into a color has to go through
    /// StoreColorOptions by name. DataGridView reports a cell value that is not one of these names
    /// through its DataError event.
    /// </summary>
    private static DataGridViewComboBoxColumn CreateStoreColorColumn()
    {
        // DisplayStyleForCurrentCellOnly draws the drop-down button only in the cell being edited,
        // so other rows look like plain text. Automatic sorting compares the stored name strings,
        // not the colors.
        var column = new DataGridViewComboBoxColumn
        {
            Name = "storeColor",
            HeaderText = "색상",
            FlatStyle = FlatStyle.Flat,
            DisplayStyle = DataGridViewComboBoxDisplayStyle.ComboBox,
            DisplayStyleForCurrentCellOnly = true,
            SortMode = DataGridViewColumnSortMode.Automatic
        };

        // The drop-down order is the array order, so reordering StoreColorOptions reorders the
        // list the user sees.
        foreach (var option in StoreColorOptions)
        {
            column.Items.Add(option.Name);
        }

        return column;
    }

    /// <summary>
    /// Returns a docked single-line text box. secret switches on the system password character so
    /// typed text is masked; with the default false the text stays visible.
    /// </summary>
    private static TextBox CreateInputTextBox(bool secret = false)
    {
        // These colors are fixed values rather than reads from CurrentUiThemePalette. They equal
        // the cyber palette's InputBackground and InputForeground, and this box is not passed to
        // ThemeRegistry.Mark, so its colors stay the same under every theme. The 3-pixel top and
        // bottom margins match the combo input, so both line up in a row.
        var textBox = new TextBox
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 3, 0, 3),
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = Color.FromArgb(18, 31, 54),
            ForeColor = Color.FromArgb(230, 246, 255)
        };

        textBox.UseSystemPasswordChar = secret;
        return textBox;
    }

    /// <summary>
    /// Returns a multi-line, read-only, vertically scrolling text box whose colors come from
    /// CurrentUiThemePalette at the moment of the call. A palette chosen later does not reach this
    /// box through these assignments.
    /// </summary>
    private static TextBox CreateReadOnlyTextArea()
    {
        // TabStop false keeps the box out of keyboard tab order. HideSelection hides any selection
        // while the box lacks focus. Each call creates its own Font object, which the box then
        // holds.
        var textBox = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            TabStop = false,
            HideSelection = true,
            ScrollBars = ScrollBars.Vertical,
            BackColor = CurrentUiThemePalette.ReadOnlyTextBackground,
            ForeColor = CurrentUiThemePalette.ReadOnlyTextForeground,
            BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point)
        };

        // The ReadOnlyText role is attached before the box is returned, and callers receive the
        // value Mark returns, typed as TextBox.
        return ThemeRegistry.Mark(textBox, UiThemeRole.ReadOnlyText);
    }

    /// <summary>
    /// Returns a drop-down-list combo box, which only accepts one of its items and allows no free
    /// text. It takes its colors from CurrentUiThemePalette and is registered under the ComboInput
    /// role.
    /// </summary>
    private static ComboBox CreateComboInput()
    {
        var combo = ThemeRegistry.Mark(new ComboBox
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 3, 0, 3),
            DropDownStyle = ComboBoxStyle.DropDownList,
            FlatStyle = FlatStyle.Flat,
            BackColor = CurrentUiThemePalette.InputBackground,
            ForeColor = CurrentUiThemePalette.InputForeground,
            Font = new Font("Segoe UI", 8.5F, FontStyle.Regular, GraphicsUnit.Point)
        }, UiThemeRole.ComboInput);

        // ApplyComboTheme runs after the combo is marked and after its palette colors are set. So
        // it sees a control that already carries the ComboInput role and the current input colors.
        ApplyComboTheme(combo);
        return combo;
    }

    /// <summary>
    /// One shared serializer options instance, built once when the type initializes.
    /// JsonSerializerOptions cannot be changed after its first use in serialization, so any further
    /// options must be added in CreateApiJsonOptions, not on this field later.
    /// </summary>
    private static readonly JsonSerializerOptions ApiJsonOptions = CreateApiJsonOptions();
    /// <summary>
    /// The ko-KR culture is fetched once. GetCultureInfo returns a cached read-only instance, so
    /// sharing it across calls needs no copying.
    /// </summary>
    private static readonly CultureInfo KoreanDateDisplayCulture = CultureInfo.GetCultureInfo("ko-KR");

    /// <summary>
    /// Six fixed saturated colors for analytics drawing. They do not come from any entry in
    /// UiThemes, so they stay the same whichever theme is active.
    /// </summary>
    private static readonly Color[] AnalyticsHighContrastPalette =
    {
        Color.FromArgb(255, 82, 109),
        Color.FromArgb(255, 210, 48),
        Color.FromArgb(52, 232, 255),
        Color.FromArgb(122, 245, 91),
        Color.FromArgb(255, 148, 64),
        Color.FromArgb(186, 127, 255)
    };

    /// <summary>
    /// Property names in incoming JSON match case-insensitively, so "storeName" and "StoreName"
    /// bind the same way. IpAddressJsonConverter is registered so the serializer uses it for the
    /// types that converter handles.
    /// </summary>
    private static JsonSerializerOptions CreateApiJsonOptions()
    {
        return new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            Converters = { new IpAddressJsonConverter() }
        };
    }


    /// <summary>
    /// Seventeen named colors offered for stores. The grid column stores only Name, so names must
    /// stay distinct: two entries with the same name could not be told apart in a cell. Changing a
    /// name also stops existing cell values with the old name from matching any item.
    /// </summary>
    private static readonly StoreColorOption[] StoreColorOptions =
    {
        new("사이언", Color.FromArgb(0, 191, 255)),
        new("핑크", Color.FromArgb(255, 0, 127)),
        new("골드", Color.FromArgb(255, 205, 0)),
        new("블루", Color.FromArgb(0, 102, 255)),
        new("보라", Color.FromArgb(138, 43, 226)),
        new("민트", Color.FromArgb(0, 200, 150)),
        new("오렌지", Color.FromArgb(255, 127, 0)),
        new("레드", Color.FromArgb(220, 53, 69)),
        new("라임", Color.FromArgb(153, 204, 0)),
        new("에메랄드", Color.FromArgb(0, 158, 115)),
        new("코발트", Color.FromArgb(0, 71, 171)),
        new("마젠타", Color.FromArgb(204, 0, 204)),
        new("앰버", Color.FromArgb(191, 120, 0)),
        new("코랄", Color.FromArgb(255, 94, 77)),
        new("스카이", Color.FromArgb(86, 180, 233)),
        new("바이올렛", Color.FromArgb(106, 13, 173)),
        new("틸", Color.FromArgb(0, 128, 128))
    };

    /// <summary>
    /// Four complete palettes, and each initializer sets the same list of properties. Key is the
    /// case-insensitive identifier compared with DefaultUiThemeKey, and DisplayName is the label
    /// text. In most action and highlight groups the border repeats the fill color, so the border
    /// blends in. The cyber palette breaks this pattern: its SuccessActionColor is (0,158,115) with
    /// a brighter (0,209,178) border, and its DangerButtonBorderColor differs from its fill.
    /// </summary>
    private static readonly UiThemePalette[] UiThemes =
    {
        new()
        {
            // A light palette with white inputs and grids and a dark blue header. Its DisplayName
            // is what a picker would show, and Key is what matching uses.
            Key = "bright",
            DisplayName = "오퍼레이터 라이트",
            WindowBackground = Color.FromArgb(245, 247, 250),
            HeaderBackground = Color.FromArgb(37, 58, 86),
            HeaderBadgeBackground = Color.FromArgb(63, 148, 230),
            HeaderBadgeForeground = Color.White,
            HeaderTitleColor = Color.FromArgb(255, 255, 255),
            HeaderSubtitleColor = Color.FromArgb(209, 221, 235),
            CardBackground = Color.FromArgb(252, 253, 255),
            CardAccentColor = Color.FromArgb(74, 153, 230),
            CardBorderColor = Color.FromArgb(178, 196, 216),
            SectionTitleColor = Color.FromArgb(41, 88, 144),
            AnalyticsMetaColor = Color.FromArgb(86, 111, 140),
            DescriptionColor = Color.FromArgb(79, 97, 120),
            NoteColor = Color.FromArgb(101, 118, 138),
            InfoValueColor = Color.FromArgb(31, 53, 80),
            FieldLabelColor = Color.FromArgb(53, 82, 112),
            WarningTextColor = Color.FromArgb(186, 109, 23),
            InputBackground = Color.FromArgb(255, 255, 255),
            InputForeground = Color.FromArgb(36, 53, 74),
            ReadOnlyTextBackground = Color.FromArgb(248, 250, 253),
            ReadOnlyTextForeground = Color.FromArgb(46, 63, 83),
            GridBackground = Color.FromArgb(255, 255, 255),
            GridForeground = Color.FromArgb(39, 55, 77),
            GridHeaderBackground = Color.FromArgb(231, 239, 247),
            GridHeaderForeground = Color.FromArgb(47, 92, 144),
            GridSelectionBackground = Color.FromArgb(188, 214, 241),
            GridSelectionForeground = Color.FromArgb(22, 42, 65),
            GridLineColor = Color.FromArgb(179, 198, 220),
            NeutralButtonBackground = Color.FromArgb(235, 242, 249),
            NeutralButtonForeground = Color.FromArgb(43, 90, 145),
            NeutralButtonBorderColor = Color.FromArgb(160, 183, 210),
            NeutralButtonDisabledBackground = Color.FromArgb(224, 230, 238),
            NeutralButtonDisabledForeground = Color.FromArgb(112, 130, 150),
            NeutralButtonDisabledBorderColor = Color.FromArgb(188, 200, 213),
            AccentButtonBackground = Color.FromArgb(71, 154, 236),
            AccentButtonForeground = Color.White,
            AccentButtonBorderColor = Color.FromArgb(71, 154, 236),
            DangerButtonBackground = Color.FromArgb(193, 79, 73),
            DangerButtonForeground = Color.White,
            DangerButtonBorderColor = Color.FromArgb(193, 79, 73),
            ChartBackground = Color.FromArgb(252, 253, 255),
            ChartBorderColor = Color.FromArgb(168, 189, 212),
            ChartGridLineColor = Color.FromArgb(222, 232, 243),
            ChartAxisTextColor = Color.FromArgb(63, 92, 121),
            ChartAxisTitleColor = Color.FromArgb(44, 91, 145),
            MetricTitleColor = Color.FromArgb(72, 102, 136),
            MetricValueColor = Color.FromArgb(27, 51, 79),
            DatePickerBackground = Color.White,
            DatePickerForeground = Color.FromArgb(36, 53, 74),
            DatePickerTitleBackground = Color.FromArgb(63, 148, 230),
            DatePickerTitleForeground = Color.White,
            CheckBoxColor = Color.FromArgb(62, 92, 124),
            PrimaryActionColor = Color.FromArgb(63, 148, 230),
            PrimaryActionForeground = Color.White,
            PrimaryActionBorderColor = Color.FromArgb(63, 148, 230),
            SuccessActionColor = Color.FromArgb(74, 148, 107),
            SuccessActionForeground = Color.White,
            SuccessActionBorderColor = Color.FromArgb(74, 148, 107),
            WarningActionColor = Color.FromArgb(233, 153, 65),
            WarningActionForeground = Color.FromArgb(55, 33, 6),
            WarningActionBorderColor = Color.FromArgb(233, 153, 65),
            RevenueHighlightColor = Color.FromArgb(239, 190, 69),
            RevenueHighlightForeground = Color.FromArgb(71, 52, 8),
            RevenueHighlightBorderColor = Color.FromArgb(239, 190, 69),
            UtilizationHighlightColor = Color.FromArgb(74, 148, 107),
            UtilizationHighlightForeground = Color.White,
            UtilizationHighlightBorderColor = Color.FromArgb(74, 148, 107),
            ScanResultHighlightColor = Color.FromArgb(233, 153, 65),
            ScanResultHighlightForeground = Color.FromArgb(55, 33, 6),
            ScanResultHighlightBorderColor = Color.FromArgb(233, 153, 65)
        },
        new()
        {
            Key = "classic",
            DisplayName = "클래식 브라스",
            WindowBackground = Color.FromArgb(242, 238, 228),
            HeaderBackground = Color.FromArgb(68, 74, 87),
            HeaderBadgeBackground = Color.FromArgb(177, 136, 74),
            HeaderBadgeForeground = Color.FromArgb(255, 249, 239),
            HeaderTitleColor = Color.FromArgb(255, 250, 242),
            HeaderSubtitleColor = Color.FromArgb(224, 214, 197),
            CardBackground = Color.FromArgb(251, 248, 240),
            CardAccentColor = Color.FromArgb(184, 144, 86),
            CardBorderColor = Color.FromArgb(188, 166, 133),
            SectionTitleColor = Color.FromArgb(114, 82, 43),
            AnalyticsMetaColor = Color.FromArgb(99, 82, 58),
            DescriptionColor = Color.FromArgb(82, 67, 49),
            NoteColor = Color.FromArgb(96, 80, 60),
            InfoValueColor = Color.FromArgb(70, 61, 51),
            FieldLabelColor = Color.FromArgb(100, 83, 63),
            WarningTextColor = Color.FromArgb(171, 108, 25),
            InputBackground = Color.FromArgb(255, 252, 246),
            InputForeground = Color.FromArgb(61, 55, 48),
            ReadOnlyTextBackground = Color.FromArgb(255, 251, 244),
            ReadOnlyTextForeground = Color.FromArgb(69, 62, 54),
            GridBackground = Color.FromArgb(255, 252, 247),
            GridForeground = Color.FromArgb(61, 55, 48),
            GridHeaderBackground = Color.FromArgb(222, 212, 193),
            GridHeaderForeground = Color.FromArgb(88, 69, 40),
            GridSelectionBackground = Color.FromArgb(209, 189, 152),
            GridSelectionForeground = Color.FromArgb(53, 45, 34),
            GridLineColor = Color.FromArgb(190, 174, 147),
            NeutralButtonBackground = Color.FromArgb(239, 232, 219),
            NeutralButtonForeground = Color.FromArgb(92, 69, 42),
            NeutralButtonBorderColor = Color.FromArgb(186, 166, 132),
            NeutralButtonDisabledBackground = Color.FromArgb(230, 223, 212),
            NeutralButtonDisabledForeground = Color.FromArgb(118, 99, 74),
            NeutralButtonDisabledBorderColor = Color.FromArgb(194, 182, 166),
            AccentButtonBackground = Color.FromArgb(176, 133, 72),
            AccentButtonForeground = Color.FromArgb(255, 249, 239),
            AccentButtonBorderColor = Color.FromArgb(176, 133, 72),
            DangerButtonBackground = Color.FromArgb(150, 78, 71),
            DangerButtonForeground = Color.FromArgb(255, 245, 243),
            DangerButtonBorderColor = Color.FromArgb(150, 78, 71),
            ChartBackground = Color.FromArgb(255, 253, 248),
            ChartBorderColor = Color.FromArgb(179, 160, 132),
            ChartGridLineColor = Color.FromArgb(228, 219, 201),
            ChartAxisTextColor = Color.FromArgb(96, 81, 63),
            ChartAxisTitleColor = Color.FromArgb(122, 95, 55),
            MetricTitleColor = Color.FromArgb(113, 94, 69),
            MetricValueColor = Color.FromArgb(66, 58, 49),
            DatePickerBackground = Color.FromArgb(255, 252, 246),
            DatePickerForeground = Color.FromArgb(61, 55, 48),
            DatePickerTitleBackground = Color.FromArgb(176, 133, 72),
            DatePickerTitleForeground = Color.FromArgb(255, 249, 239),
            CheckBoxColor = Color.FromArgb(83, 64, 41),
            PrimaryActionColor = Color.FromArgb(176, 133, 72),
            PrimaryActionForeground = Color.FromArgb(255, 249, 239),
            PrimaryActionBorderColor = Color.FromArgb(176, 133, 72),
            SuccessActionColor = Color.FromArgb(105, 129, 92),
            SuccessActionForeground = Color.FromArgb(246, 247, 240),
            SuccessActionBorderColor = Color.FromArgb(105, 129, 92),
            WarningActionColor = Color.FromArgb(212, 148, 77),
            WarningActionForeground = Color.FromArgb(73, 48, 16),
            WarningActionBorderColor = Color.FromArgb(212, 148, 77),
            RevenueHighlightColor = Color.FromArgb(203, 166, 86),
            RevenueHighlightForeground = Color.FromArgb(69, 52, 20),
            RevenueHighlightBorderColor = Color.FromArgb(203, 166, 86),
            UtilizationHighlightColor = Color.FromArgb(105, 129, 92),
            UtilizationHighlightForeground = Color.FromArgb(246, 247, 240),
            UtilizationHighlightBorderColor = Color.FromArgb(105, 129, 92),
            ScanResultHighlightColor = Color.FromArgb(212, 148, 77),
            ScanResultHighlightForeground = Color.FromArgb(73, 48, 16),
            ScanResultHighlightBorderColor = Color.FromArgb(212, 148, 77)
        },
        new()
        {
            Key = "slate",
            DisplayName = "슬레이트 프로",
            WindowBackground = Color.FromArgb(223, 229, 236),
            HeaderBackground = Color.FromArgb(54, 67, 84),
            HeaderBadgeBackground = Color.FromArgb(69, 146, 176),
            HeaderBadgeForeground = Color.FromArgb(242, 249, 252),
            HeaderTitleColor = Color.FromArgb(247, 250, 252),
            HeaderSubtitleColor = Color.FromArgb(201, 214, 225),
            CardBackground = Color.FromArgb(245, 248, 251),
            CardAccentColor = Color.FromArgb(72, 164, 187),
            CardBorderColor = Color.FromArgb(162, 178, 192),
            SectionTitleColor = Color.FromArgb(50, 84, 108),
            AnalyticsMetaColor = Color.FromArgb(92, 110, 126),
            DescriptionColor = Color.FromArgb(78, 93, 108),
            NoteColor = Color.FromArgb(94, 108, 123),
            InfoValueColor = Color.FromArgb(46, 59, 73),
            FieldLabelColor = Color.FromArgb(71, 88, 104),
            WarningTextColor = Color.FromArgb(181, 104, 38),
            InputBackground = Color.FromArgb(253, 254, 255),
            InputForeground = Color.FromArgb(49, 59, 72),
            ReadOnlyTextBackground = Color.FromArgb(241, 245, 249),
            ReadOnlyTextForeground = Color.FromArgb(64, 76, 89),
            GridBackground = Color.FromArgb(250, 252, 255),
            GridForeground = Color.FromArgb(48, 59, 72),
            GridHeaderBackground = Color.FromArgb(220, 228, 235),
            GridHeaderForeground = Color.FromArgb(62, 95, 118),
            GridSelectionBackground = Color.FromArgb(181, 209, 218),
            GridSelectionForeground = Color.FromArgb(29, 43, 53),
            GridLineColor = Color.FromArgb(181, 192, 202),
            NeutralButtonBackground = Color.FromArgb(233, 239, 244),
            NeutralButtonForeground = Color.FromArgb(58, 93, 116),
            NeutralButtonBorderColor = Color.FromArgb(154, 174, 188),
            NeutralButtonDisabledBackground = Color.FromArgb(219, 226, 232),
            NeutralButtonDisabledForeground = Color.FromArgb(110, 124, 136),
            NeutralButtonDisabledBorderColor = Color.FromArgb(183, 193, 202),
            AccentButtonBackground = Color.FromArgb(67, 162, 189),
            AccentButtonForeground = Color.White,
            AccentButtonBorderColor = Color.FromArgb(67, 162, 189),
            DangerButtonBackground = Color.FromArgb(181, 97, 76),
            DangerButtonForeground = Color.FromArgb(255, 248, 244),
            DangerButtonBorderColor = Color.FromArgb(181, 97, 76),
            ChartBackground = Color.FromArgb(248, 250, 253),
            ChartBorderColor = Color.FromArgb(162, 178, 192),
            ChartGridLineColor = Color.FromArgb(220, 228, 235),
            ChartAxisTextColor = Color.FromArgb(82, 98, 114),
            ChartAxisTitleColor = Color.FromArgb(60, 100, 127),
            MetricTitleColor = Color.FromArgb(84, 103, 121),
            MetricValueColor = Color.FromArgb(43, 58, 73),
            DatePickerBackground = Color.FromArgb(253, 254, 255),
            DatePickerForeground = Color.FromArgb(49, 59, 72),
            DatePickerTitleBackground = Color.FromArgb(67, 162, 189),
            DatePickerTitleForeground = Color.White,
            CheckBoxColor = Color.FromArgb(70, 94, 114),
            PrimaryActionColor = Color.FromArgb(67, 162, 189),
            PrimaryActionForeground = Color.White,
            PrimaryActionBorderColor = Color.FromArgb(67, 162, 189),
            SuccessActionColor = Color.FromArgb(84, 145, 111),
            SuccessActionForeground = Color.White,
            SuccessActionBorderColor = Color.FromArgb(84, 145, 111),
            WarningActionColor = Color.FromArgb(216, 141, 75),
            WarningActionForeground = Color.FromArgb(70, 43, 12),
            WarningActionBorderColor = Color.FromArgb(216, 141, 75),
            RevenueHighlightColor = Color.FromArgb(235, 179, 86),
            RevenueHighlightForeground = Color.FromArgb(72, 49, 13),
            RevenueHighlightBorderColor = Color.FromArgb(235, 179, 86),
            UtilizationHighlightColor = Color.FromArgb(84, 145, 111),
            UtilizationHighlightForeground = Color.White,
            UtilizationHighlightBorderColor = Color.FromArgb(84, 145, 111),
            ScanResultHighlightColor = Color.FromArgb(216, 141, 75),
            ScanResultHighlightForeground = Color.FromArgb(70, 43, 12),
            ScanResultHighlightBorderColor = Color.FromArgb(216, 141, 75)
        },
        new()
        {
            Key = "cyber",
            DisplayName = "네온 사이버",
            WindowBackground = Color.FromArgb(6, 14, 28),
            HeaderBackground = Color.FromArgb(24, 58, 86),
            HeaderBadgeBackground = Color.FromArgb(69, 122, 184),
            HeaderBadgeForeground = Color.White,
            HeaderTitleColor = Color.White,
            HeaderSubtitleColor = Color.FromArgb(212, 225, 238),
            CardBackground = Color.FromArgb(12, 20, 38),
            CardAccentColor = Color.FromArgb(64, 244, 255),
            CardBorderColor = Color.FromArgb(36, 115, 156),
            SectionTitleColor = Color.FromArgb(116, 231, 255),
            AnalyticsMetaColor = Color.FromArgb(188, 215, 242),
            DescriptionColor = Color.FromArgb(149, 174, 202),
            NoteColor = Color.FromArgb(124, 146, 172),
            InfoValueColor = Color.FromArgb(214, 239, 255),
            FieldLabelColor = Color.FromArgb(171, 211, 241),
            WarningTextColor = Color.FromArgb(255, 213, 127),
            InputBackground = Color.FromArgb(18, 31, 54),
            InputForeground = Color.FromArgb(230, 246, 255),
            ReadOnlyTextBackground = Color.FromArgb(10, 19, 34),
            ReadOnlyTextForeground = Color.FromArgb(224, 243, 255),
            GridBackground = Color.FromArgb(10, 19, 34),
            GridForeground = Color.FromArgb(224, 243, 255),
            GridHeaderBackground = Color.FromArgb(14, 50, 72),
            GridHeaderForeground = Color.FromArgb(112, 237, 255),
            GridSelectionBackground = Color.FromArgb(22, 92, 128),
            GridSelectionForeground = Color.FromArgb(240, 251, 255),
            GridLineColor = Color.FromArgb(34, 78, 108),
            NeutralButtonBackground = Color.FromArgb(16, 29, 50),
            NeutralButtonForeground = Color.FromArgb(117, 228, 255),
            NeutralButtonBorderColor = Color.FromArgb(52, 117, 150),
            NeutralButtonDisabledBackground = Color.FromArgb(20, 39, 64),
            NeutralButtonDisabledForeground = Color.FromArgb(95, 129, 156),
            NeutralButtonDisabledBorderColor = Color.FromArgb(52, 67, 89),
            AccentButtonBackground = Color.FromArgb(64, 244, 255),
            AccentButtonForeground = Color.FromArgb(6, 16, 30),
            AccentButtonBorderColor = Color.FromArgb(64, 244, 255),
            DangerButtonBackground = Color.FromArgb(86, 32, 42),
            DangerButtonForeground = Color.FromArgb(255, 240, 243),
            DangerButtonBorderColor = Color.FromArgb(220, 53, 69),
            ChartBackground = Color.FromArgb(10, 19, 34),
            ChartBorderColor = Color.FromArgb(36, 115, 156),
            ChartGridLineColor = Color.FromArgb(24, 52, 82),
            ChartAxisTextColor = Color.FromArgb(208, 236, 255),
            ChartAxisTitleColor = Color.FromArgb(132, 208, 233),
            MetricTitleColor = Color.FromArgb(121, 172, 209),
            MetricValueColor = Color.FromArgb(232, 247, 255),
            DatePickerBackground = Color.FromArgb(18, 31, 54),
            DatePickerForeground = Color.FromArgb(230, 246, 255),
            DatePickerTitleBackground = Color.FromArgb(64, 244, 255),
            DatePickerTitleForeground = Color.FromArgb(6, 16, 30),
            CheckBoxColor = Color.FromArgb(203, 223, 246),
            PrimaryActionColor = Color.FromArgb(64, 244, 255),
            PrimaryActionForeground = Color.FromArgb(6, 16, 30),
            PrimaryActionBorderColor = Color.FromArgb(64, 244, 255),
            SuccessActionColor = Color.FromArgb(0, 158, 115),
            SuccessActionForeground = Color.FromArgb(4, 16, 12),
            SuccessActionBorderColor = Color.FromArgb(0, 209, 178),
            WarningActionColor = Color.FromArgb(255, 127, 0),
            WarningActionForeground = Color.FromArgb(18, 10, 2),
            WarningActionBorderColor = Color.FromArgb(255, 166, 77),
            RevenueHighlightColor = Color.FromArgb(255, 205, 0),
            RevenueHighlightForeground = Color.FromArgb(26, 18, 0),
            RevenueHighlightBorderColor = Color.FromArgb(255, 205, 0),
            UtilizationHighlightColor = Color.FromArgb(0, 158, 115),
            UtilizationHighlightForeground = Color.FromArgb(4, 16, 12),
            UtilizationHighlightBorderColor = Color.FromArgb(0, 209, 178),
            ScanResultHighlightColor = Color.FromArgb(255, 127, 0),
            ScanResultHighlightForeground = Color.FromArgb(28, 12, 0),
            ScanResultHighlightBorderColor = Color.FromArgb(255, 166, 77)
        }
    };

    /// <summary>
    /// Last returns the final palette whose Key equals DefaultUiThemeKey under OrdinalIgnoreCase,
    /// so a key of "Cyber" selects the "cyber" entry. The four keys here are distinct, so at most
    /// one entry matches. If none matches, Last throws InvalidOperationException during type
    /// initialization and the form type cannot be used. The field is not readonly, so it can be
    /// reassigned. The factories above read it each time they run, so controls created after a
    /// reassignment get the new colors, while controls created earlier keep the colors they were
    /// built with unless something recolors them.
    /// </summary>
    private static UiThemePalette CurrentUiThemePalette = UiThemes.Last(theme => string.Equals(theme.Key, DefaultUiThemeKey, StringComparison.OrdinalIgnoreCase));
}
