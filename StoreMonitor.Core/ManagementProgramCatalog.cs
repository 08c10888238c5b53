namespace StoreMonitor.Core;

public static class ManagementProgramCatalog
{
    public const string None = "없음";

    private static readonly Dictionary<string, IReadOnlyList<int>> ProbePortsByProgram =
        new(StringComparer.OrdinalIgnoreCase)
        {
            [None] = LocalNetworkScanner.GetDefaultProbePorts()
        };

    /// <summary>
    /// A blank or unknown name reads as "없음".
    /// </summary>
    public static string NormalizeManagementProgram(string? managementProgram)
    {
        var trimmed = managementProgram?.Trim() ?? string.Empty;
        return ProbePortsByProgram.Keys.FirstOrDefault(key => string.Equals(key, trimmed, StringComparison.OrdinalIgnoreCase)) ?? None;
    }

    public static IReadOnlyList<int> GetProbePorts(string managementProgram)
    {
        return ProbePortsByProgram[NormalizeManagementProgram(managementProgram)];
    }
}
