using System.Collections.Concurrent;
using System.Net;

namespace StoreMonitor.Core;

/// <summary>
/// Open TCP ports of one host found by a port range scan, in ascending order.
/// </summary>
public sealed record PortRangeHostResult(IPAddress Address, IReadOnlyList<int> OpenPorts);

/// <summary>
/// TCP connect probes over an IP range and a port range. Hosts are scanned one after another, the
/// ports of a host in parallel; each host is reported through progress when its ports are done.
/// </summary>
public sealed class PortRangeScanner
{
    public async Task<IReadOnlyList<PortRangeHostResult>> ScanAsync(
        IPAddress startAddress,
        IPAddress endAddress,
        int startPort,
        int endPort,
        int timeoutMs,
        int maxDegreeOfParallelism,
        IProgress<PortRangeHostResult>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var first = LocalNetworkScanner.ToUInt32(startAddress);
        var last = LocalNetworkScanner.ToUInt32(endAddress);
        if (last < first)
        {
            throw new ArgumentException("마지막 IP가 시작 IP보다 앞에 있습니다.");
        }

        if (startPort < 1 || endPort > 65535 || endPort < startPort)
        {
            throw new ArgumentException("포트 범위가 올바르지 않습니다.");
        }

        var results = new List<PortRangeHostResult>();
        for (var value = (long)first; value <= last; value++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var address = LocalNetworkScanner.FromUInt32((uint)value);
            var openPorts = new ConcurrentBag<int>();
            var nextPort = startPort - 1;
            var workers = Enumerable.Range(0, Math.Max(1, Math.Min(maxDegreeOfParallelism, endPort - startPort + 1))).Select(async _ =>
            {
                int port;
                while ((port = Interlocked.Increment(ref nextPort)) <= endPort)
                {
                    if (await LocalNetworkScanner.TryConnectAsync(address, port, timeoutMs, cancellationToken))
                    {
                        openPorts.Add(port);
                    }
                }
            });
            await Task.WhenAll(workers);

            var hostResult = new PortRangeHostResult(address, openPorts.OrderBy(port => port).ToArray());
            if (hostResult.OpenPorts.Count > 0)
            {
                results.Add(hostResult);
            }

            progress?.Report(hostResult);
        }

        return results;
    }
}
