using System.Net;
using System.Net.Sockets;
using StoreMonitor.Core;

namespace StoreMonitor.Tests;

public class CoreTests
{
    [Fact]
    public async Task SettingsRoundTripThroughJsonFile()
    {
        var path = Path.Combine(Path.GetTempPath(), "sm-core-" + Guid.NewGuid().ToString("N"), ScanSettings.DefaultFileName);
        var settings = ScanSettings.FromJson("{}").WithOverrides(
            storeTargets: [new StoreTargetEntry("A점", "127.0.0.1", "127.0.0.9", HourlyRate: 1200m, SnackRevenuePercent: 12.5m, AdditionalStartIp: "127.0.1.1", AdditionalEndIp: "127.0.1.2")],
            pingTimeoutMs: 300,
            scanIntervalMinutes: 15,
            dailyScanTimes: [new TimeOnly(9, 30)]);
        await settings.SaveAsync(path);

        var loaded = await ScanSettings.LoadAsync(path);

        var store = Assert.Single(loaded.StoreTargets);
        Assert.Equal(("A점", "127.0.0.9", 1200m, 12.5m, "127.0.1.2"), (store.StoreName, store.EndIp, store.HourlyRate, store.SnackRevenuePercent, store.AdditionalEndIp));
        Assert.StartsWith("STORE-", store.StoreId);
        Assert.Equal((300, 15), (loaded.PingTimeoutMs, loaded.ScanIntervalMinutes));
        Assert.Equal([new TimeOnly(9, 30)], loaded.DailyScanTimes);
    }

    [Fact]
    public void SettingsRefuseBadIpReversedRangeAndFullSnackShare()
    {
        Assert.Throws<FormatException>(() => ScanSettings.FromJson("""{"storeTargets":[{"storeName":"A","startIp":"127.0.0.300","endIp":"127.0.0.9"}]}"""));
        Assert.Throws<FormatException>(() => ScanSettings.FromJson("""{"storeTargets":[{"storeName":"A","startIp":"127.0.0.9","endIp":"127.0.0.1"}]}"""));
        Assert.Throws<InvalidOperationException>(() => ScanSettings.FromJson("""{"pingTimeoutMs":0}"""));
        var fullSnack = new ScanSettings { StoreTargets = [new StoreTargetEntry("A", "127.0.0.1", "127.0.0.2", SnackRevenuePercent: 100m)] };
        Assert.Throws<InvalidOperationException>(() => fullSnack.ToJson());
        Assert.Throws<FormatException>(() => ScanSettings.ParseProbePorts("80, 70000"));
        Assert.Equal([22, 80], ScanSettings.ParseProbePorts(" 80; 22 , 80"));
    }

    [Fact]
    public void NetworkTargetsFromCidrAndRange()
    {
        var cidr = NetworkTarget.FromCidr("127.0.0.77/30");
        Assert.Equal(("127.0.0.77", "127.0.0.78", "127.0.0.76/30", 2L), (cidr.StartAddress.ToString(), cidr.EndAddress.ToString(), cidr.CidrText, cidr.HostAddressCount));
        var single = NetworkTarget.FromCidr(" 127.0.0.5 / 32 ");
        Assert.Equal(1, single.HostAddressCount);

        Assert.Equal("127.0.0.0/29", NetworkTarget.FromRange("127.0.0.1", "127.0.0.6").CidrText);
        var range = NetworkTarget.FromRange("127.0.0.1", "127.0.0.9");
        Assert.Equal("127.0.0.1/32, 127.0.0.2/31, 127.0.0.4/30, 127.0.0.8/31", range.CidrText);
        Assert.Equal(9, range.EnumerateAddresses().Count());
        Assert.Throws<FormatException>(() => NetworkTarget.FromCidr("127.0.0.0/33"));
    }

    [Fact]
    public void ScheduleHelpersGiveTheNextRun()
    {
        var now = new DateTime(2026, 1, 5, 14, 0, 0);
        Assert.Equal(now.AddMinutes(15), IntervalScheduleHelper.GetNextOccurrence(15, now));
        Assert.Equal(new DateTime(2026, 1, 5, 14, 5, 0), IntervalScheduleHelper.GetNextOccurrence(15, now, new DateTime(2026, 1, 5, 13, 20, 0)));
        Assert.Throws<InvalidOperationException>(() => IntervalScheduleHelper.GetNextOccurrence(0, now));

        Assert.Equal(new DateTime(2026, 1, 5, 18, 0, 0), DailyScheduleHelper.GetNextOccurrence([new TimeOnly(9, 0), new TimeOnly(18, 0)], now));
        Assert.Equal(new DateTime(2026, 1, 6, 9, 0, 0), DailyScheduleHelper.GetNextOccurrence([new TimeOnly(9, 0)], now));
        Assert.Throws<InvalidOperationException>(() => DailyScheduleHelper.GetNextOccurrence([], now));
    }

    [Fact]
    public void ScanSummaryMessageGroupsByStore()
    {
        var hosts = new[] { new LiveHost(IPAddress.Loopback, "host", 1, "ICMP") };
        var report = new ScanReport(new DateTimeOffset(2026, 1, 5, 9, 0, 0, TimeSpan.Zero), [
            SubnetScanResult.CreateCompleted(NetworkTarget.FromRange("127.0.0.1", "127.0.0.4", storeName: "b점"), 4, hosts, TimeSpan.Zero),
            SubnetScanResult.CreateCompleted(NetworkTarget.FromRange("127.0.1.1", "127.0.1.2", storeName: "B점"), 2, hosts, TimeSpan.Zero),
            SubnetScanResult.CreateSkipped(NetworkTarget.FromRange("127.0.2.1", "127.0.2.9"), "too big")]);

        var message = TelegramNotifier.BuildScanSummaryMessage(report);

        Assert.Contains("전체: 2 / 6", message);
        Assert.Contains("- b점: 2 / 6", message);
        Assert.Contains("- 127.0.2.1 - 127.0.2.9: too big", message);
        Assert.False(message.EndsWith("\n"));
    }

    [Fact]
    public async Task ScannerFindsLoopbackListenerAndSkipsOversizedRange()
    {
        var listener = new TcpListener(IPAddress.Parse("127.0.0.1"), 0);
        listener.Start();
        try
        {
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var settings = new ScanSettings
            {
                StoreTargets = [new StoreTargetEntry("루프", "127.0.0.1", "127.0.0.1", ProbePorts: [port], HourlyRate: 1000m)],
                Subnets = ["127.0.5.0/24"],
                PingTimeoutMs = 300,
                MaxHostsPerSubnet = 16
            };

            var report = await new LocalNetworkScanner().ScanAsync(settings);

            var found = report.Subnets[0];
            var host = Assert.Single(found.LiveHosts);
            Assert.Equal("127.0.0.1", host.Address.ToString());
            Assert.Equal(1, found.ScannedHostCount);
            Assert.Equal(1000m, found.Target.HourlyRate);
            Assert.NotNull(report.Subnets[1].SkippedReason);
            Assert.Equal(0, report.Subnets[1].ScannedHostCount);
        }
        finally
        {
            listener.Stop();
        }
    }
}
