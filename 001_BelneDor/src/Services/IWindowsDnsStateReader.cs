/*
 * Reads DNS state snapshots for a given list of network adapters.
 */
namespace BelneDor.Services;

internal interface IWindowsDnsStateReader {
    Task<IReadOnlyList<DnsAdapterSnapshot>> ReadAsync(
        IReadOnlyList<DnsNetworkAdapter> adapters,
        CancellationToken cancellationToken);
}
