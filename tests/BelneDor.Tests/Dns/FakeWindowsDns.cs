using System.Net.NetworkInformation;
using System.Net.Sockets;
using BelneDor.Services;

namespace BelneDor.Tests.Dns;

/// <summary>
/// One Windows adapter held in memory: the state reader reports its DNS settings, the command
/// runner applies each batch to them, and the journal lives in a field.
/// </summary>
internal sealed class FakeWindowsDns : IDnsNetworkAdapterSource, IWindowsDnsStateReader, IWindowsDnsCommandRunner, IDnsTransactionJournalStore
{
    public static readonly DnsNetworkAdapter Adapter = new(
        "{6c0a3f0e-0000-4000-8000-000000000007}", 7, "Ethernet", "Test adapter", NetworkInterfaceType.Ethernet,
        OperationalStatus.Up, true, false, true, true, []);

    public DnsFamilySnapshot Ipv4 { get; set; } = new(AddressFamily.InterNetwork, DnsConfigurationSource.Automatic, []);
    public List<DnsMutationBatch> Batches { get; } = [];
    public DnsTransactionJournal? Journal { get; set; }

    public IReadOnlyList<DnsNetworkAdapter> GetAdapters() => [Adapter];

    public Task<IReadOnlyList<DnsAdapterSnapshot>> ReadAsync(IReadOnlyList<DnsNetworkAdapter> adapters, CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<DnsAdapterSnapshot>>(adapters.Select(adapter => new DnsAdapterSnapshot(
            adapter.InterfaceId, adapter.InterfaceIndex, adapter.Name, adapter.Description, (int)adapter.InterfaceType,
            Ipv4, new DnsFamilySnapshot(AddressFamily.InterNetworkV6, DnsConfigurationSource.Automatic, []))).ToArray());

    public Task RunAsync(DnsMutationBatch batch, CancellationToken cancellationToken)
    {
        Batches.Add(batch);
        foreach (var mutation in batch.Mutations.Where(mutation => mutation.Configuration.AddressFamily == AddressFamily.InterNetwork))
        {
            Ipv4 = mutation.Configuration;
        }

        return Task.CompletedTask;
    }

    public IDisposable AcquireLease() => new MemoryStream();
    public DnsTransactionJournal? Load() => Journal;
    public void Save(DnsTransactionJournal journal) => Journal = journal;
    public void Delete() => Journal = null;
}
