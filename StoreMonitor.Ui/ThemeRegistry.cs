using System.Runtime.CompilerServices;

namespace StoreMonitor.Ui;

/// <summary>
/// The part a control plays in the window's look; MainForm.ApplyThemeToControlTree colours each
/// marked control by its role when the theme changes.
/// </summary>
internal enum UiThemeRole
{
    WindowSurface,
    HeaderCard,
    Card,
    HeaderBadge,
    HeaderTitle,
    HeaderSubtitle,
    HeaderCheckBox,
    SectionTitle,
    AnalyticsMeta,
    Description,
    Note,
    InfoValue,
    FieldLabel,
    WarningText,
    TextInput,
    ReadOnlyText,
    NumericInput,
    ComboInput,
    CheckBox,
    ButtonAccent,
    ButtonNeutral,
    ButtonDanger,
    Grid,
    GridHeaderStrip,
    DatePicker,
    ChartSurface,
    MetricTitle,
    MetricValue
}

/// <summary>
/// Remembers the theme role of each marked control without keeping disposed controls alive.
/// Marking a control again replaces its role.
/// </summary>
internal static class ThemeRegistry
{
    private sealed class RoleHolder
    {
        public UiThemeRole Role;
    }

    private static readonly ConditionalWeakTable<Control, RoleHolder> Roles = new();

    public static T Mark<T>(T control, UiThemeRole role) where T : Control
    {
        Roles.GetValue(control, _ => new RoleHolder()).Role = role;
        return control;
    }

    public static bool TryGetRole(Control control, out UiThemeRole role)
    {
        if (Roles.TryGetValue(control, out var holder))
        {
            role = holder.Role;
            return true;
        }

        role = default;
        return false;
    }
}
