using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using StoreMonitor.Core;
using StoreMonitor.Ui;

using static StoreMonitor.Tests.TestForms;

namespace StoreMonitor.Tests;

/// <summary>
/// Store targets, settings and import through the real MainForm, created behind the licence gate;
/// each test's profile files live in its own temporary folder.
/// </summary>
public sealed class MainWindowTests : IDisposable
{
    /// <summary>
    /// A fresh folder per test instance, so no test inherits another's settings or history files.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "sm-window-" + Guid.NewGuid().ToString("N"));

    public MainWindowTests() => Directory.CreateDirectory(_folder);

    public void Dispose()
    {
        // A file still held open must not turn cleanup into a test failure; the folder is then
        // left behind.
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }

    [Fact]
    public void AddedStoreIsSavedAndSeenAfterReopen() => TestUiThread.Run(async () =>
    {
        using (var form = CreateForm(_folder))
        {
            // The end "20" is only a last octet; it is read against the start address and comes
            // back as 127.0.0.20.
            var input = new StoreTargetEntry("강남점", "127.0.0.1", "20", HourlyRate: 1500m, SnackRevenuePercent: 12.5m, StoreColor: "핑크",
                AdditionalStartIp: "127.0.1.1", GroupName: "서울");
            // A null reply means the entry was accepted; otherwise it is the message shown to the
            // user. A null row adds a new row.
            Assert.Null(form.TryCommitTargetEditor(null, input));
            // Saved while the first form is still open, so the file is complete before the second
            // form reads it.
            await form.SaveSettingsAsync(showMessage: false);
        }

        using var reopened = CreateForm(_folder);
        reopened.ApplySettingsToInputs(await ScanSettings.LoadAsync(ScanSettings.GetDefaultPath(_folder)));

        var entry = Assert.Single(reopened.BuildSettingsFromInputs().StoreTargets);
        Assert.Equal(("서울", "127.0.0.1", "127.0.0.20"), (entry.GroupName, entry.StartIp, entry.EndIp));
        // A blank second end means the single host of the second start.
        Assert.Equal(("127.0.1.1", "127.0.1.1"), (entry.AdditionalStartIp, entry.AdditionalEndIp));
        Assert.Equal((1500m, 12.5m, "핑크"), (entry.HourlyRate, entry.SnackRevenuePercent, entry.StoreColor));
        Assert.StartsWith("STORE-", entry.StoreId);
        var store = Assert.Single(reopened.GetConfiguredStores());
        Assert.Equal("강남점", store.DisplayName);
        Assert.Equal(Color.FromArgb(255, 0, 127), store.Color);
    });

    [Fact]
    public void EditingStoreNameKeepsItsIdentity() => TestUiThread.Run(() =>
    {
        using var form = CreateForm(_folder);
        Assert.Null(form.TryCommitTargetEditor(null, new StoreTargetEntry("A점", "127.0.0.1", "127.0.0.9")));
        var row = Grid(form).Rows[0];
        var storeId = row.Cells["storeId"].Value;

        // Passing the existing row edits it in place; starting from row.Tag keeps every field but
        // the name.
        Assert.Null(form.TryCommitTargetEditor(row, (StoreTargetEntry)row.Tag! with { StoreName = "B점" }));

        Assert.Equal(1, Grid(form).Rows.Count);
        Assert.Equal("B점", row.Cells["store"].Value);
        Assert.Equal(storeId, row.Cells["storeId"].Value);
        return Task.CompletedTask;
    });

    [Fact]
    public void InvalidIpIsRefusedWithItsMessage() => TestUiThread.Run(() =>
    {
        using var form = CreateForm(_folder);
        // The expected text comes from the parser itself, because the editor passes its message
        // through unchanged.
        var expected = Assert.Throws<FormatException>(() => NetworkTarget.FromRange("127.0.0.300", "127.0.0.5")).Message;

        var message = form.TryCommitTargetEditor(null, new StoreTargetEntry("A점", "127.0.0.300", "127.0.0.5"));

        Assert.Equal(expected, message);
        Assert.Equal(0, Grid(form).Rows.Count);
        return Task.CompletedTask;
    });

    [Fact]
    public void SnackPercentOfHundredIsRefused() => TestUiThread.Run(() =>
    {
        using var form = CreateForm(_folder);

        var message = form.TryCommitTargetEditor(null, new StoreTargetEntry("A점", "127.0.0.1", "127.0.0.5", SnackRevenuePercent: 100m));

        // 100 would make the divisor in PC x 100 / (100 - snack %) zero.
        Assert.Contains("100% 미만", message);
        Assert.Equal(0, Grid(form).Rows.Count);
        return Task.CompletedTask;
    });

    [Fact]
    public void ImportFromAnotherFolderBringsSettingsIn() => TestUiThread.Run(async () =>
    {
        var source = Path.Combine(_folder, "old");
        var profile = Path.Combine(_folder, "profile");
        Directory.CreateDirectory(profile);
        await new ScanSettings { StoreTargets = [new StoreTargetEntry("예전점", "127.0.0.1", "127.0.0.30")], ScanIntervalMinutes = 15 }
            .SaveAsync(ScanSettings.GetDefaultPath(source));
        // The old folder has only the older JSON history; the profile already has a database.
        File.WriteAllText(Path.Combine(source, "scan-history.json"),
            """{"Snapshots":[{"Timestamp":"2024-01-05T10:00:00","Results":{"예전점":{"ActiveCount":3,"TotalCount":10,"HourlyRate":900}},"DetailRows":[]}]}""");
        await new ScanSettings().SaveAsync(ScanSettings.GetDefaultPath(profile));
        await StoreHistoryStore.UpsertSnapshotAsync(StoreHistoryStore.GetDefaultPath(profile),
            new StoreSummarySnapshot(DateTime.Now, new Dictionary<string, StoreSummaryCount> { ["A점"] = new(1, 5, 0m) }, []), 0);
        using var form = CreateForm(profile);

        var copied = await form.ImportWorkspaceFromFolderAsync(source);

        // Two files were copied: the settings file and the JSON history in the old folder.
        Assert.Equal(2, copied);
        var history = await StoreHistoryStore.LoadSummaryPageAsync(StoreHistoryStore.GetDefaultPath(profile), 0, null, 0, 20);
        // Only the imported snapshot is left and the profile's own snapshot from now is gone, so
        // history is replaced, not merged.
        Assert.Equal(new DateTime(2024, 1, 5, 10, 0, 0), Assert.Single(history.Snapshots).Timestamp);
        Assert.Equal("예전점", Assert.Single(form.GetConfiguredStores()).DisplayName);
        Assert.Equal(15, form.BuildSettingsFromInputs().ScanIntervalMinutes);
        Assert.Equal("예전점", Assert.Single((await ScanSettings.LoadAsync(ScanSettings.GetDefaultPath(profile))).StoreTargets).StoreName);
        // The replaced settings file is kept aside.
        Assert.Single(Directory.GetFiles(Path.Combine(profile, "import-backup"), ScanSettings.DefaultFileName, SearchOption.AllDirectories));
    });

    [Fact]
    public void ImportFromFolderWithoutDataChangesNothing() => TestUiThread.Run(async () =>
    {
        var empty = Path.Combine(_folder, "empty");
        Directory.CreateDirectory(empty);
        using var form = CreateForm(_folder);
        Assert.Null(form.TryCommitTargetEditor(null, new StoreTargetEntry("A점", "127.0.0.1", "127.0.0.9")));

        await Assert.ThrowsAsync<InvalidOperationException>(() => form.ImportWorkspaceFromFolderAsync(empty));

        Assert.Equal("A점", Assert.Single(form.GetConfiguredStores()).DisplayName);
    });

    private static MainForm CreateForm(string folder) => CreateMainForm(folder);

    /// <summary>
    /// Reads the private grid by field name, so a rename breaks this at run time, not at compile
    /// time.
    /// </summary>
    private static DataGridView Grid(MainForm form) =>
        (DataGridView)typeof(MainForm).GetField("_targetGrid", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)!;
}
