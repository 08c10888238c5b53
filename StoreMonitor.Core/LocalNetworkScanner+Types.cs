/*
 * Models IPv4 scan targets and their results. NetworkTarget is built from either a start–end pair
 * or CIDR text through its factories, which validate IPv4 input, normalize ports, store name and
 * rate, and derive a CIDR label. It then walks every address in its inclusive range by converting
 * through LocalNetworkScanner's uint helpers. LiveHost holds one responding address, and
 * SubnetScanResult pairs a target with either its found hosts or the reason it was skipped.
 */
using System.Net;
using System.Numerics;

namespace StoreMonitor.Core;

public sealed record NetworkTarget(
    IPAddress StartAddress,
    IPAddress EndAddress,
    string Source,
    string StoreName = "",
    string ManagementProgram = ManagementProgramCatalog.None,
    string? CidrNotation = null,
    IReadOnlyList<int>? ProbePorts = null,
    decimal HourlyRate = 0m)
{
    /// <summary>
    /// Composite identity string over store, range, program, ports and rate; the factories sort and
    /// dedupe ports, so the same port set gives the same key regardless of input order.
    /// </summary>
    public string Key => $"{StoreName}|{StartAddress}-{EndAddress}|{ManagementProgram}|{string.Join(',', ProbePorts ?? Array.Empty<int>())}|{HourlyRate}";
    public string RangeText => $"{StartAddress} - {EndAddress}";
    public string CidrText => CidrNotation ?? "자동 CIDR 계산 결과";
    public string DisplayName => string.IsNullOrWhiteSpace(StoreName)
        ? RangeText
        : $"{StoreName} / {RangeText}";

    /// <summary>
    /// Inclusive count computed on the uint values, e.g. .1 to .254 gives 254 - 1 + 1 = 254.
    /// </summary>
    public long HostAddressCount =>
        checked(LocalNetworkScanner.ToUInt32(EndAddress) - LocalNetworkScanner.ToUInt32(StartAddress) + 1);

    public IEnumerable<IPAddress> EnumerateAddresses()
    {
        var start = LocalNetworkScanner.ToUInt32(StartAddress);
        var end = LocalNetworkScanner.ToUInt32(EndAddress);

        // The uint counter would wrap to 0 after uint.MaxValue and loop forever, so the check
        // below stops after yielding 255.255.255.255.
        for (var current = start; current <= end; current++)
        {
            yield return LocalNetworkScanner.FromUInt32(current);

            if (current == uint.MaxValue)
            {
                yield break;
            }
        }
    }

    /// <summary>
    /// Only IPv4 addresses are accepted and start must not exceed end; the store name is trimmed,
    /// the program name normalized and a negative hourly rate clamped to 0.
    /// </summary>
    public static NetworkTarget FromRange(
        string startIp,
        string endIp,
        string source = "사용자 지정",
        string storeName = "",
        string managementProgram = ManagementProgramCatalog.None,
        IReadOnlyList<int>? probePorts = null,
        decimal hourlyRate = 0m)
    {
        if (!IPAddress.TryParse(startIp, out var start) || start.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
        {
            throw new FormatException($"?쒖옉 遺꾨같 IP媛 ?щ컮瑜댁? ?딆뒿?덈떎: {startIp}");
        }

        if (!IPAddress.TryParse(endIp, out var end) || end.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
        {
            throw new FormatException($"醫낅즺 遺꾨같 IP媛 ?щ컮瑜댁? ?딆뒿?덈떎: {endIp}");
        }

        var startValue = LocalNetworkScanner.ToUInt32(start);
        var endValue = LocalNetworkScanner.ToUInt32(end);
        if (startValue > endValue)
        {
            throw new FormatException($"?쒖옉 遺꾨같 IP媛 醫낅즺 遺꾨같 IP蹂대떎 ?꾩엯?덈떎: {startIp} > {endIp}");
        }

        // Prefers a single subnet whose usable hosts match the range exactly, else lists covering
        // blocks.
        var cidr = BuildRangeCidrText(startValue, endValue);
        return new NetworkTarget(start, end, source, storeName.Trim(), ManagementProgramCatalog.NormalizeManagementProgram(managementProgram), cidr, NormalizeProbePorts(probePorts), Math.Max(0, hourlyRate));
    }

    public static NetworkTarget FromCidr(
        string cidr,
        string source = "사용자 지정",
        string storeName = "",
        string managementProgram = ManagementProgramCatalog.None,
        IReadOnlyList<int>? probePorts = null,
        decimal hourlyRate = 0m)
    {
        var parts = cidr.Split('/', 2).Select(part => part.Trim()).ToArray();
        if (parts.Length != 2
            || !IPAddress.TryParse(parts[0], out var network)
            || network.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork
            || !int.TryParse(parts[1], out var prefixLength)
            || prefixLength is < 0 or > 32)
        {
            throw new FormatException($"CIDR ?뺤떇???щ컮瑜댁? ?딆뒿?덈떎: {cidr}");
        }

        // The zero-prefix case is special because a C# uint shift by 32 shifts by 0 and would keep
        // every bit set.
        var mask = prefixLength == 0 ? 0 : uint.MaxValue << (32 - prefixLength);
        var networkValue = LocalNetworkScanner.ToUInt32(network) & mask;
        var (startValue, endValue) = GetUsableRange(networkValue, prefixLength);

        return new NetworkTarget(
            LocalNetworkScanner.FromUInt32(startValue),
            LocalNetworkScanner.FromUInt32(endValue),
            source,
            storeName.Trim(),
            ManagementProgramCatalog.NormalizeManagementProgram(managementProgram),
            $"{LocalNetworkScanner.FromUInt32(networkValue)}/{prefixLength}",
            NormalizeProbePorts(probePorts),
            Math.Max(0, hourlyRate));
    }

    /// <summary>
    /// Drops ports outside 1–65535, removes duplicates and sorts, e.g. [443, 0, 80, 443] becomes
    /// [80, 443].
    /// </summary>
    private static IReadOnlyList<int> NormalizeProbePorts(IReadOnlyList<int>? probePorts)
    {
        return (probePorts ?? Array.Empty<int>())
            .Where(port => port is >= 1 and <= 65535)
            .Distinct()
            .OrderBy(port => port)
            .ToArray();
    }

    /// <summary>
    /// Ordinary subnets exclude the network and broadcast addresses; /31 and /32 keep every
    /// address, since excluding them would leave nothing usable.
    /// </summary>
    private static (uint StartValue, uint EndValue) GetUsableRange(uint networkValue, int prefixLength)
    {
        if (prefixLength == 32)
        {
            return (networkValue, networkValue);
        }

        var blockSize = 1UL << (32 - prefixLength);
        var broadcastValue = prefixLength == 0
            ? uint.MaxValue
            : (uint)(networkValue + blockSize - 1);

        if (prefixLength >= 31)
        {
            return (networkValue, broadcastValue);
        }

        return (networkValue + 1, broadcastValue - 1);
    }

    private static string BuildRangeCidrText(uint startValue, uint endValue)
    {
        var cidr = TryGetSingleSubnetCidr(startValue, endValue);
        if (!string.IsNullOrWhiteSpace(cidr))
        {
            return cidr;
        }

        return string.Join(", ", BuildCoveringCidrs(startValue, endValue));
    }

    private static string? TryGetSingleSubnetCidr(uint startValue, uint endValue)
    {
        for (var prefixLength = 32; prefixLength >= 0; prefixLength--)
        {
            var mask = prefixLength == 0 ? 0 : uint.MaxValue << (32 - prefixLength);
            var networkValue = startValue & mask;
            var usableRange = GetUsableRange(networkValue, prefixLength);
            if (usableRange.StartValue == startValue && usableRange.EndValue == endValue)
            {
                return $"{LocalNetworkScanner.FromUInt32(networkValue)}/{prefixLength}";
            }
        }

        return null;
    }

    private static IEnumerable<string> BuildCoveringCidrs(uint startValue, uint endValue)
    {
        // ulong lets current pass uint.MaxValue after the last block so the loop ends.
        var current = (ulong)startValue;
        var final = (ulong)endValue;

        while (current <= final)
        {
            var blockBits = current == 0
                ? 32
                : BitOperations.TrailingZeroCount((uint)current);
            var remaining = final - current + 1;

            while (blockBits > 0 && (1UL << blockBits) > remaining)
            {
                blockBits--;
            }

            var prefixLength = 32 - blockBits;
            yield return $"{LocalNetworkScanner.FromUInt32((uint)current)}/{prefixLength}";
            current += 1UL << blockBits;
        }
    }
}

public sealed record LiveHost(
    IPAddress Address,
    string HostName,
    long RoundtripTimeMs,
    string ProbeMethod,
    string? VendorHint = null);

/// <summary>
/// A null SkippedReason marks a completed scan.
/// </summary>
public sealed record SubnetScanResult(
    NetworkTarget Target,
    int ScannedHostCount,
    IReadOnlyList<LiveHost> LiveHosts,
    TimeSpan Elapsed,
    string? SkippedReason)
{
    public static SubnetScanResult CreateCompleted(
        NetworkTarget target,
        int scannedHostCount,
        IReadOnlyList<LiveHost> liveHosts,
        TimeSpan elapsed)
    {
        return new SubnetScanResult(target, scannedHostCount, liveHosts, elapsed, null);
    }

    /// <summary>
    /// A skipped result carries zero hosts scanned, an empty host list and zero elapsed time.
    /// </summary>
    public static SubnetScanResult CreateSkipped(NetworkTarget target, string skippedReason)
    {
        return new SubnetScanResult(target, 0, Array.Empty<LiveHost>(), TimeSpan.Zero, skippedReason);
    }
}
