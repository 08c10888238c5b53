using System.Diagnostics;
using System.Text.Json;

namespace StoreMonitor.Ui;

/// <summary>
/// CanCheck is true only when a release version was parsed; otherwise ErrorMessage is set.
/// HasUpdate can be true only together with CanCheck.
/// </summary>
internal sealed class StoreMonitorUpdateSnapshot
{
    public bool CanCheck { get; init; }
    public bool HasUpdate { get; init; }
    public string? ErrorMessage { get; init; }
    public string CurrentDisplay { get; init; } = string.Empty;
    public string TargetDisplay { get; init; } = string.Empty;
    public string TargetReleaseId { get; init; } = string.Empty;
    public string? DownloadUrl { get; init; }
}

/// <summary>
/// Reads the release information (JSON: version, releaseId, downloadUrl) from the update server and
/// compares it with the program's own assembly version. STOREMONITOR_UPDATE_URL overrides the address.
/// </summary>
internal static class StoreMonitorUpdateCoordinator
{
    internal const string DefaultUpdateUrl = "https://www.vendor.example/storemonitor/release.json";
    internal const string UpdateUrlEnvironmentVariable = "STOREMONITOR_UPDATE_URL";

    private sealed record ReleaseInfoDto(string? Version, string? ReleaseId, string? DownloadUrl);

    /// <summary>
    /// An empty variable counts as unset, so the default address is used.
    /// </summary>
    internal static string UpdateUrl => Environment.GetEnvironmentVariable(UpdateUrlEnvironmentVariable) is { Length: > 0 } url ? url : DefaultUpdateUrl;

    internal static async Task<StoreMonitorUpdateSnapshot> GetUpdateSnapshotAsync()
    {
        // An assembly without a version compares as 0.0, so any release above 0.0 counts as newer.
        var currentVersion = typeof(StoreMonitorUpdateCoordinator).Assembly.GetName().Version ?? new Version(0, 0);
        var currentDisplay = FormatVersion(currentVersion);
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            // Property names bind case-insensitively. A JSON null body yields null and is reported
            // below as a missing version.
            var release = JsonSerializer.Deserialize<ReleaseInfoDto>(await client.GetStringAsync(UpdateUrl), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // A leading v is dropped, so "v1.4.2" parses as 1.4.2. A one-part version such as "3"
            // fails Version.TryParse and is reported as missing.
            if (release is null || !Version.TryParse(release.Version?.Trim().TrimStart('v', 'V'), out var targetVersion))
            {
                return new StoreMonitorUpdateSnapshot { ErrorMessage = "업데이트 정보에 버전이 없습니다.", CurrentDisplay = currentDisplay };
            }

            return new StoreMonitorUpdateSnapshot
            {
                CanCheck = true,
                HasUpdate = targetVersion > currentVersion,
                CurrentDisplay = currentDisplay,
                TargetDisplay = FormatVersion(targetVersion),
                TargetReleaseId = string.IsNullOrWhiteSpace(release.ReleaseId) ? FormatVersion(targetVersion) : release.ReleaseId!.Trim(),
                DownloadUrl = release.DownloadUrl
            };
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or JsonException)
        {
            return new StoreMonitorUpdateSnapshot { ErrorMessage = "업데이트 서버에 연결하지 못했습니다.\r\n" + exception.Message, CurrentDisplay = currentDisplay };
        }
    }

    /// <summary>
    /// Asks whether to install the new version; on yes, downloads the installer, starts it and exits.
    /// Returns true when the installer was started.
    /// </summary>
    internal static async Task<bool> PromptAndRunUpdateAsync(IWin32Window owner, Action<string> log, Action exit, StoreMonitorUpdateSnapshot snapshot, bool isStartup, bool showErrorMessage)
    {
        if (!snapshot.HasUpdate)
        {
            return false;
        }

        var question = (isStartup ? "시작하면서 새 버전을 확인했습니다." : "새 버전이 있습니다.")
            + $"{Environment.NewLine}{Environment.NewLine}현재 버전: {snapshot.CurrentDisplay}{Environment.NewLine}새 버전: {snapshot.TargetDisplay}{Environment.NewLine}{Environment.NewLine}지금 설치하시겠습니까?";
        if (MessageBox.Show(owner, question, "업데이트", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            log("업데이트 설치를 미뤘습니다. (" + snapshot.TargetDisplay + ")");
            return false;
        }

        try
        {
            if (string.IsNullOrWhiteSpace(snapshot.DownloadUrl))
            {
                throw new InvalidOperationException("업데이트 정보에 다운로드 주소가 없습니다.");
            }

            // A relative DownloadUrl resolves against the update address, and an absolute one
            // replaces it.
            var downloadUri = new Uri(new Uri(UpdateUrl), snapshot.DownloadUrl);
            // The file name carries the target version and the download's extension. The extension
            // lets the shell pick the program that opens it. A file of the same name is
            // overwritten.
            var installerPath = Path.Combine(Path.GetTempPath(), "StoreMonitor-" + snapshot.TargetDisplay + Path.GetExtension(downloadUri.AbsolutePath));
            using (var client = new HttpClient { Timeout = TimeSpan.FromMinutes(5) })
            {
                File.WriteAllBytes(installerPath, await client.GetByteArrayAsync(downloadUri));
            }

            log("업데이트 파일을 내려받았습니다: " + installerPath);
            Process.Start(new ProcessStartInfo { FileName = installerPath, UseShellExecute = true });
            // exit runs only after the installer has started. If the download or the start throws,
            // the catch logs the failure and the program keeps running.
            exit();
            return true;
        }
        catch (Exception exception)
        {
            log("업데이트 실행 실패: " + exception.Message);
            // The failure is always logged; the message box appears only when requested.
            if (showErrorMessage)
            {
                MessageBox.Show(owner, "업데이트를 실행하지 못했습니다.\r\n" + exception.Message, "업데이트", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            return false;
        }
    }

    /// <summary>
    /// The check at start: when a newer version exists the user is asked at once; true means the
    /// update started and the program is exiting.
    /// </summary>
    internal static async Task<bool> TryRunStartupUpdateAsync(IWin32Window owner, Action<string> log, Action exit)
    {
        var snapshot = await GetUpdateSnapshotAsync();
        if (!snapshot.CanCheck)
        {
            log("업데이트 확인 실패: " + snapshot.ErrorMessage);
            return false;
        }

        // HasUpdate is tested first, so a current version never shows a prompt.
        return snapshot.HasUpdate && await PromptAndRunUpdateAsync(owner, log, exit, snapshot, true, showErrorMessage: true);
    }

    private static string FormatVersion(Version version)
    {
        return version.Build < 0 ? version.ToString(2) : version.Revision > 0 ? version.ToString(4) : version.ToString(3);
    }
}
