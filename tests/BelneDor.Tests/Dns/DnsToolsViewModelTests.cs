using System.Net;
using BelneDor.Services;
using BelneDor.ViewModels;

namespace BelneDor.Tests.Dns;

[Collection(LoopbackDnsResponder.Port53)]
public sealed class DnsToolsViewModelTests
{
    internal static DnsProvider Provider(string id, string address)
        => new(id, id, DnsProviderCategory.Standard, [DnsServerAddress.Parse(address)]);

    [Fact]
    public async Task QuickTestMarksAndSelectsTheAnsweringProviderAsFastest()
    {
        await using var answering = new LoopbackDnsResponder(IPAddress.Parse("127.0.0.1"), answers: true);
        await using var silent = new LoopbackDnsResponder(IPAddress.Parse("127.0.0.2"), answers: false);
        var dns = new FakeWindowsDns();
        var catalog = new DnsProviderCatalog(new DnsProviderCatalogSnapshot(
            "r1",
            [Provider("silent", "127.0.0.2"), Provider("answering", "127.0.0.1")]));
        using var tools = new DnsToolsViewModel(
            new LocalizationService(),
            catalog,
            new DnsBenchmarkService(),
            new WindowsDnsConfigurationService(dns, dns, dns, dns));

        tools.QuickTestCommand.Execute(null);
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!tools.QuickTestCommand.CanExecute(null) && DateTime.UtcNow < deadline)
        {
            await Task.Delay(50);
        }

        Assert.False(tools.HasError);
        Assert.Equal(["answering", "silent"], tools.Providers.Select(provider => provider.Provider.Id));
        Assert.True(tools.Providers[0] is { IsAvailable: true, IsFastest: true });
        Assert.True(tools.Providers[1] is { IsUnavailable: true, IsFastest: false });
        Assert.Same(tools.Providers[0], tools.SelectedProvider);
        Assert.Equal(100, tools.ProgressPercent);
    }
}
