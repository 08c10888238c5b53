using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using StoreMonitor.Core;
using StoreMonitor.Ui;

using static StoreMonitor.Tests.TestForms;

namespace StoreMonitor.Tests;

/// <summary>
/// The four screen styles, the fallback for an unknown key, and switching the style on the real
/// MainForm (created behind the licence gate with a context as Program gives it).
/// </summary>
public sealed class ThemeTests : IDisposable
{
    /// <summary>
    /// Each test gets a fresh instance, so each test gets its own folder.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "sm-theme-" + Guid.NewGuid().ToString("N"));

    public ThemeTests() => Directory.CreateDirectory(_folder);

    public void Dispose()
    {
        // A failed cleanup does not fail the test. Other exception types still propagate.
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }

    [Fact]
    public void FourThemeKeysGiveDistinctPalettes()
    {
        var keys = new[] { "bright", "classic", "slate", "cyber" };

        // Padding and upper case check that palette lookup trims the key and ignores case.
        var palettes = keys.Select(key => Static("GetUiThemePalette", " " + key.ToUpperInvariant() + " ")!).ToList();

        Assert.Equal(keys, keys.Select(key => (string)Static("NormalizeUiThemeKey", key.ToUpperInvariant())!));
        Assert.Equal(keys, palettes.Select(palette => Prop<string>(palette, "Key")));
        Assert.Equal(new[] { "오퍼레이터 라이트", "클래식 브라스", "슬레이트 프로", "네온 사이버" }, palettes.Select(palette => Prop<string>(palette, "DisplayName")));
        foreach (var colour in new[] { "WindowBackground", "CardBackground", "AccentButtonBackground", "GridBackground" })
        {
            // Each colour must differ between all four palettes, not just from its neighbour.
            Assert.Equal(4, palettes.Select(palette => Prop<Color>(palette, colour)).Distinct().Count());
        }
    }

    [Fact]
    public void UnknownOrMissingThemeKeyFallsBackToNeonCyber()
    {
        Assert.Equal("cyber", Static("NormalizeUiThemeKey", "sunset"));
        Assert.Equal("cyber", Prop<string>(Static("GetUiThemePalette", (string?)null)!, "Key"));
        // A settings file without a "uiTheme" gives no key, so the window opens in the default style.
        var path = Path.Combine(_folder, "no-theme.json");
        // The file holds another setting but no theme key.
        File.WriteAllText(path, "{\"pingTimeoutMs\":800}");
        Assert.Null(Static("LoadInitialUiThemeKey", path));
    }

    [Fact]
    public void ChoosingStyleRecoloursMarkedControlsAndIsKeptForNextStart() => TestUiThread.Run(() =>
    {
        var context = new Program.RuntimeApiContext { ApiBaseUrl = "http://127.0.0.1:9/", IsAdminMode = false };
        using var form = new MainForm(false, context);
        var settingsPath = ScanSettings.GetDefaultPath(_folder);
        Set(form, "_settingsPath", settingsPath);
        // Set directly because the form is never shown here.
        Set(form, "_initialized", true);
        var combo = Get<ComboBox>(form, "_uiThemeComboBox");
        var bright = Static("GetUiThemePalette", "bright")!;

        // Assigning SelectedItem raises the change handler at once, so the colours can be checked
        // right after.
        combo.SelectedItem = combo.Items.Cast<object>().Single(item => Prop<string>(item, "Key") == "bright");

        Assert.Equal(Prop<Color>(bright, "WindowBackground"), form.BackColor);
        Assert.Equal(Prop<Color>(bright, "ReadOnlyTextBackground"), Get<TextBox>(form, "_logTextBox").BackColor);
        Assert.Equal(Prop<Color>(bright, "PrimaryActionColor"), Get<Button>(form, "_scanButton").BackColor);
        Assert.Equal(Prop<Color>(bright, "NeutralButtonBackground"), Get<Button>(form, "_saveButton").BackColor);

        // The choice is written to the profile's settings file in the background; the next start
        // reads it back before building the window.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        // DoEvents pumps this thread's messages so work posted back to it can finish. After 10
        // seconds the loop stops and the assert below reports the failure.
        while (Static("LoadInitialUiThemeKey", settingsPath) as string != "bright" && DateTime.UtcNow < deadline)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }

        Assert.Equal("bright", Static("LoadInitialUiThemeKey", settingsPath));
        Assert.Contains("화면 스타일을 '오퍼레이터 라이트'으로 저장했습니다.", Get<TextBox>(form, "_logTextBox").Text);
        return Task.CompletedTask;
    });

    /// <summary>
    /// Reaches static private or internal members only.
    /// </summary>
    private static object? Static(string name, params object?[] args) =>
        typeof(MainForm).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, args);

    /// <summary>
    /// Reads public properties only. A wrong name fails with a null reference.
    /// </summary>
    private static T Prop<T>(object target, string name) => (T)target.GetType().GetProperty(name)!.GetValue(target)!;
}
