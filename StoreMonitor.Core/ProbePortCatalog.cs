namespace StoreMonitor.Core;

public static class ProbePortCatalog
{
    private static readonly Dictionary<int, string> DefaultRoles = new()
    {
        [21] = "FTP",
        [22] = "SSH",
        [23] = "Telnet",
        [80] = "HTTP",
        [135] = "Windows RPC",
        [139] = "NetBIOS",
        [443] = "HTTPS",
        [445] = "Windows 파일 공유(SMB)",
        [3389] = "원격 데스크톱(RDP)",
        [5900] = "VNC",
        [8080] = "HTTP 대체"
    };

    public static string GetDefaultRole(int port)
    {
        return DefaultRoles.TryGetValue(port, out var role) ? role : "사용자 지정";
    }

    public static string GetRole(int port, IReadOnlyDictionary<int, string>? overrides)
    {
        return overrides is not null && overrides.TryGetValue(port, out var role) && !string.IsNullOrWhiteSpace(role)
            ? role.Trim()
            : GetDefaultRole(port);
    }

    public static string GetDisplayText(int port, IReadOnlyDictionary<int, string>? overrides)
    {
        return $"{port} ({GetRole(port, overrides)})";
    }

    /// <summary>
    /// Keeps valid ports with a non-blank description, trimmed.
    /// </summary>
    public static IReadOnlyDictionary<int, string> NormalizeOverrides(IReadOnlyDictionary<int, string>? overrides)
    {
        return (overrides ?? new Dictionary<int, string>())
            .Where(entry => entry.Key is >= 1 and <= 65535 && !string.IsNullOrWhiteSpace(entry.Value))
            .ToDictionary(entry => entry.Key, entry => entry.Value.Trim());
    }
}
