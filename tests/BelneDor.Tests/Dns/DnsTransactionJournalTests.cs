using System.Net.Sockets;
using BelneDor.Services;

namespace BelneDor.Tests.Dns;

public sealed class DnsTransactionJournalTests
{
    private static readonly DnsProvider Provider = DnsToolsViewModelTests.Provider("documentation", "192.0.2.53");

    [Fact]
    public async Task AppliedProviderIsJournaledAndRecoveredAtTheNextStart()
    {
        var dns = new FakeWindowsDns();
        using (var service = new WindowsDnsConfigurationService(dns, dns, dns, dns))
        {
            var applied = await service.ApplyAsync(Provider, FakeWindowsDns.Adapter.InterfaceIndex);

            Assert.True(applied.FlushCacheRequested && applied.RecoveryRetained);
            Assert.Equal(["192.0.2.53"], dns.Ipv4.ServerAddresses);
            var entry = Assert.Single(dns.Journal!.Adapters);
            Assert.Equal(DnsJournalPhase.Active, dns.Journal.Phase);
            Assert.Equal((DnsConfigurationSource.Automatic, DnsConfigurationSource.Static), (entry.Original.Ipv4.Source, entry.Owned.Ipv4.Source));
            Assert.True(service.HasPreviousConfiguration(FakeWindowsDns.Adapter.InterfaceIndex));
        }

        // The launcher ended with the provider still applied; the next one puts DHCP back.
        using var next = new WindowsDnsConfigurationService(dns, dns, dns, dns);
        var recovery = await next.RecoverPendingAsync();

        Assert.Equal((DnsRecoveryStatus.Restored, 1, 0), (recovery.Status, recovery.RestoredAdapters, recovery.RemainingAdapters));
        Assert.Equal(DnsConfigurationSource.Automatic, dns.Ipv4.Source);
        Assert.Null(dns.Journal);
        Assert.Same(recovery, next.LastRecoveryResult);
    }

    [Fact]
    public async Task RecoveryLeavesADnsChangeMadeOutsideTheLauncherAlone()
    {
        var dns = new FakeWindowsDns();
        using (var service = new WindowsDnsConfigurationService(dns, dns, dns, dns))
        {
            await service.ApplyAsync(Provider, FakeWindowsDns.Adapter.InterfaceIndex);
        }

        dns.Ipv4 = new DnsFamilySnapshot(AddressFamily.InterNetwork, DnsConfigurationSource.Static, ["198.51.100.1"]);
        var batches = dns.Batches.Count;
        using var next = new WindowsDnsConfigurationService(dns, dns, dns, dns);

        var recovery = await next.RecoverPendingAsync();

        Assert.Equal(DnsRecoveryStatus.Conflict, recovery.Status);
        Assert.Equal([FakeWindowsDns.Adapter.InterfaceId], recovery.ConflictInterfaceIds);
        Assert.Equal(batches, dns.Batches.Count);
        Assert.Equal(DnsJournalPhase.RecoveryRequired, dns.Journal!.Phase);
    }
}
