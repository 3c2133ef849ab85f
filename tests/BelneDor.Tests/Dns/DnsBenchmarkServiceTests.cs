using System.Net;
using BelneDor.Services;

namespace BelneDor.Tests.Dns;

[Collection(LoopbackDnsResponder.Port53)]
public sealed class DnsBenchmarkServiceTests
{
    internal static DnsProvider Provider(string id, string address)
        => new(id, id, DnsProviderCategory.Standard, [DnsServerAddress.Parse(address)]);

    [Fact]
    public async Task QuickBenchmarkRanksTheAnsweringServerFirstAndTimesOutTheSilentOne()
    {
        await using var answering = new LoopbackDnsResponder(IPAddress.Parse("127.0.0.1"), answers: true);
        await using var silent = new LoopbackDnsResponder(IPAddress.Parse("127.0.0.2"), answers: false);
        var progress = new List<DnsBenchmarkProgress>();

        var report = await new DnsBenchmarkService().BenchmarkAsync(
            [Provider("silent", "127.0.0.2"), Provider("answering", "127.0.0.1")],
            DnsBenchmarkMode.Quick,
            new SynchronousProgress(progress));

        var best = report.Results[0];
        Assert.Equal(("answering", 1, 100d, 100d, 100d), (best.Provider.Id, best.Rank, best.SuccessRate, best.UdpSuccessRate, best.TcpSuccessRate));
        Assert.NotNull(best.MedianLatencyMilliseconds);
        var worst = report.Results[1];
        Assert.Equal(("silent", 2, 0d), (worst.Provider.Id, worst.Rank, worst.SuccessRate));
        // Quick mode: two UDP and one TCP probe per server.
        Assert.Equal(3, worst.Probes.Count);
        Assert.All(worst.Probes, probe => Assert.Equal(DnsProbeFailure.Timeout, probe.Failure));
        Assert.Equal(6, progress.Count);
        Assert.All(progress, update => Assert.Equal(6, update.TotalProbes));
    }

    private sealed class SynchronousProgress(List<DnsBenchmarkProgress> updates) : IProgress<DnsBenchmarkProgress>
    {
        public void Report(DnsBenchmarkProgress value)
        {
            lock (updates)
            {
                updates.Add(value);
            }
        }
    }
}
