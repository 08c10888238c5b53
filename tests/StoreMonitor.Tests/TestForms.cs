using System.Reflection;
using System.Windows.Forms;
using StoreMonitor.Core;
using StoreMonitor.Ui;

namespace StoreMonitor.Tests;

/// <summary>
/// The real MainForm as Program creates it behind the licence gate, with the profile's files in the
/// test's own folder, and reflection access to its private members.
/// </summary>
internal static class TestForms
{
    /// <summary>
    /// Builds the form without showing it, then points its settings, history and hourly graph files
    /// into the given folder.
    /// </summary>
    internal static MainForm CreateMainForm(string folder, Program.RuntimeApiContext? context = null)
    {
        // Without a context, the form gets a non-admin one with a loopback API address.
        context ??= new Program.RuntimeApiContext { ApiBaseUrl = "http://127.0.0.1:9/", IsAdminMode = false };
        var form = new MainForm(context.IsAdminMode, context);
        Set(form, "_settingsPath", ScanSettings.GetDefaultPath(folder));
        Set(form, "_historyPath", StoreHistoryStore.GetDefaultPath(folder));
        Set(form, "_hourlyTelegramGraphStatePath", Path.Combine(folder, "telegram-hourly-graph-state.json"));
        Set(form, "_hourlyTelegramGraphLogPath", Path.Combine(folder, "telegram-hourly-graph.log"));
        return form;
    }

    /// <summary>
    /// Reaches only private or internal instance members. A wrong name fails with a null reference.
    /// An exception thrown by the method arrives wrapped in TargetInvocationException.
    /// </summary>
    internal static object? Call(MainForm form, string name, params object?[] args) =>
        typeof(MainForm).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, args);

    internal static T Get<T>(MainForm form, string name) =>
        (T)typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)!;

    internal static void Set(MainForm form, string name, object value) =>
        typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(form, value);

    /// <summary>
    /// Depth-first, each parent before its children. The root itself is left out.
    /// </summary>
    internal static IEnumerable<Control> Descendants(Control root)
        => root.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Descendants(child)));
}
