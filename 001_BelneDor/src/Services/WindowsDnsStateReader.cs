using System.Net.Sockets;
using Microsoft.Win32;

#pragma warning disable CA1416

namespace BelneDor.Services;

/// <summary>
/// Reads each adapter's DNS source and servers from the TCP/IP interface keys in the registry. A
/// non-empty NameServer value means static servers; otherwise the DHCP-assigned list applies.
/// </summary>
internal sealed class WindowsDnsStateReader : IWindowsDnsStateReader, IDnsConfigurationOriginReader
{
    public Task<IReadOnlyList<DnsAdapterSnapshot>> ReadAsync(
        IReadOnlyList<DnsNetworkAdapter> adapters,
        CancellationToken cancellationToken)
    {
        var snapshots = new List<DnsAdapterSnapshot>(adapters.Count);
        foreach (var adapter in adapters)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (ipv4Source, ipv4Servers) = Read(adapter.InterfaceId, AddressFamily.InterNetwork);
            var (ipv6Source, ipv6Servers) = Read(adapter.InterfaceId, AddressFamily.InterNetworkV6);
            snapshots.Add(new DnsAdapterSnapshot(
                adapter.InterfaceId,
                adapter.InterfaceIndex,
                adapter.Name,
                adapter.Description,
                (int)adapter.InterfaceType,
                new DnsFamilySnapshot(AddressFamily.InterNetwork, ipv4Source, ipv4Servers.ToArray()),
                new DnsFamilySnapshot(AddressFamily.InterNetworkV6, ipv6Source, ipv6Servers.ToArray())).Validate());
        }

        return Task.FromResult<IReadOnlyList<DnsAdapterSnapshot>>(snapshots);
    }

    /// <summary>
    /// Static servers are returned as written, so an unusable entry fails validation instead of
    /// being dropped. DHCP lists keep only usable addresses of the family, at most 16.
    /// </summary>
    public (DnsConfigurationSource, IReadOnlyList<string>) Read(string interfaceId, AddressFamily family)
    {
        var service = family == AddressFamily.InterNetwork ? "Tcpip" : "Tcpip6";
        using var key = Registry.LocalMachine.OpenSubKey(
            $@"SYSTEM\CurrentControlSet\Services\{service}\Parameters\Interfaces\{interfaceId}");
        var configured = Split(key?.GetValue("NameServer") as string);
        if (configured.Length > 0)
        {
            return (DnsConfigurationSource.Static, configured);
        }

        var assigned = Split(key?.GetValue("DhcpNameServer") as string)
            .Select(value => DnsServerAddress.TryParse(value, out var address) ? address : null)
            .Where(address => address is not null && address.AddressFamily == family)
            .Select(address => address!.Value)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(16)
            .ToArray();
        return (DnsConfigurationSource.Automatic, assigned);
    }

    private static string[] Split(string? value)
        => (value ?? string.Empty).Split([',', ' ', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
