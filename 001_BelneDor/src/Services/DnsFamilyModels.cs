/*
 * Records describing the DNS state of network adapters, with each adapter's IPv4 and IPv6 settings
 * held as separate family snapshots, plus a command that pairs one adapter with one family
 * configuration. Validation parses each server address through DnsServerAddress and throws
 * DnsConfigurationException on malformed data. The equality checks validate both sides first, so
 * comparing an invalid snapshot throws rather than returning false.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace BelneDor.Services;

public sealed record DnsNetworkAdapter(string InterfaceId, int InterfaceIndex, string Name, string Description, NetworkInterfaceType InterfaceType, OperationalStatus OperationalStatus, bool HasDefaultGateway, bool HasGlobalIpv6Connectivity, bool IsActive, bool CanConfigure, IReadOnlyList<string> CurrentDnsServers);

public sealed record DnsFamilySnapshot(AddressFamily AddressFamily, DnsConfigurationSource Source, string[] ServerAddresses)
{
    public DnsFamilySnapshot Validate()
    {
        var supported = AddressFamily is AddressFamily.InterNetwork or AddressFamily.InterNetworkV6;
        // A null array or more than 16 entries is rejected before any address is parsed.
        if (!supported || ServerAddresses == null || ServerAddresses.Length > 16) throw new DnsConfigurationException("invalid_dns_snapshot", "A DNS family snapshot is invalid.");
        var servers = ServerAddresses.Select(DnsServerAddress.Parse).ToArray();
        // Rejects addresses from the other family, case-insensitive duplicates, and a static
        // source with no servers; two entries differing only in letter case count as duplicates.
        if (servers.Any(server => server.AddressFamily != AddressFamily) || servers.Select(server => server.Value).Distinct(StringComparer.OrdinalIgnoreCase).Count() != servers.Length || (Source == DnsConfigurationSource.Static && servers.Length == 0)) throw new DnsConfigurationException("invalid_dns_snapshot", "A DNS family snapshot is invalid.");
        // Returns a copy holding the parsed Value form of each address and leaves this instance
        // unchanged.
        return this with { ServerAddresses = servers.Select(server => server.Value).ToArray() };
    }
    public bool ConfigurationEquals(DnsFamilySnapshot other)
    {
        var left = Validate();
        var right = other.Validate();
        // Server lists are ignored for automatic sources, so two automatic snapshots with
        // different servers compare equal.
        return left.AddressFamily == right.AddressFamily && left.Source == right.Source && (left.Source == DnsConfigurationSource.Automatic || left.ServerAddresses.SequenceEqual(right.ServerAddresses, StringComparer.OrdinalIgnoreCase));
    }
}

public sealed record DnsAdapterSnapshot(string InterfaceId, int InterfaceIndex, string Name, string Description, int InterfaceType, DnsFamilySnapshot Ipv4, DnsFamilySnapshot Ipv6)
{
    public DnsAdapterSnapshot Validate()
    {
        if (string.IsNullOrWhiteSpace(InterfaceId) || InterfaceId.Length > 128 || InterfaceId.Any(char.IsControl) || InterfaceIndex <= 0 || string.IsNullOrWhiteSpace(Name) || Name.Length > 256 || Name.Any(char.IsControl) || Description.Length > 512 || Description.Any(char.IsControl) || InterfaceType < 0) throw new DnsConfigurationException("invalid_dns_snapshot", "A DNS adapter snapshot is invalid.");
        var ipv4 = Ipv4.Validate();
        var ipv6 = Ipv6.Validate();
        // Each family must sit in its own slot, so an IPv6 snapshot placed in Ipv4 fails here.
        if (ipv4.AddressFamily != AddressFamily.InterNetwork || ipv6.AddressFamily != AddressFamily.InterNetworkV6) throw new DnsConfigurationException("invalid_dns_snapshot", "DNS address families are inconsistent.");
        return this with { Ipv4 = ipv4, Ipv6 = ipv6 };
    }
    /// <summary>
    /// Adapters match by interface id, ignoring case; index, name and description play no part.
    /// </summary>
    public bool ConfigurationEquals(DnsAdapterSnapshot other) => string.Equals(InterfaceId, other.InterfaceId, StringComparison.OrdinalIgnoreCase) && Ipv4.ConfigurationEquals(other.Ipv4) && Ipv6.ConfigurationEquals(other.Ipv6);
}

public sealed record DnsMutationCommand(string InterfaceId, int InterfaceIndex, DnsFamilySnapshot Configuration);
