using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace BelneDor.Services;

/// <summary>
/// Enumerates physical and virtual network adapters installed on the system.
/// </summary>
public sealed class NetworkAdapterDiscoveryService : IDnsNetworkAdapterSource
{

    /// <summary>
    /// Unspecified, loopback, link-local, multicast and unique-local addresses are not global.
    /// </summary>
    private static bool IsGlobalIpv6Address(IPAddress address)
    {
        if (address.AddressFamily != AddressFamily.InterNetworkV6 ||
            address.Equals(IPAddress.IPv6Any) ||
            address.Equals(IPAddress.IPv6Loopback) ||
            address.IsIPv6LinkLocal ||
            address.IsIPv6Multicast)
        {
            return false;
        }

        byte first = address.GetAddressBytes()[0];
        // Masking the low bit matches both 0xFC and 0xFD, which is the whole fc00::/7 range. For
        // example, fd12:: is treated as not global.
        return (first & 0b1111_1110) != 0b1111_1100;
    }

    /// <summary>
    /// The IPv4 index is preferred. The IPv6 index is used when IPv4 is absent or throws. 0 means
    /// no index and makes the adapter non-controllable.
    /// </summary>
    private static int GetInterfaceIndex(IPInterfaceProperties properties)
    {
        try
        {
            IPv4InterfaceProperties? ipv4 = properties.GetIPv4Properties();
            if (ipv4 is not null && ipv4.Index > 0)
            {
                return ipv4.Index;
            }
        }
        catch (NetworkInformationException)
        {
        }

        try
        {
            IPv6InterfaceProperties? ipv6 = properties.GetIPv6Properties();
            if (ipv6 is not null && ipv6.Index > 0)
            {
                return ipv6.Index;
            }
        }
        catch (NetworkInformationException)
        {
        }

        return 0;
    }


    public IReadOnlyList<DnsNetworkAdapter> GetAdapters()
    {
        List<DnsNetworkAdapter> adapters = [];

        foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
        {
            // A failure while reading one adapter skips only that adapter.
            try
            {
                IPInterfaceProperties ipProperties = networkInterface.GetIPProperties();

                int interfaceIndex = GetInterfaceIndex(ipProperties);
                bool hasUsableIpAddress = ipProperties.UnicastAddresses.Any(address =>
                    address.Address.AddressFamily is AddressFamily.InterNetwork or AddressFamily.InterNetworkV6 &&
                    !IPAddress.IsLoopback(address.Address) &&
                    !address.Address.Equals(IPAddress.Any) &&
                    !address.Address.Equals(IPAddress.IPv6Any));
                bool hasIpv4DefaultRoute = ipProperties.GatewayAddresses.Any(gateway =>
                    !gateway.Address.Equals(IPAddress.Any) &&
                    !gateway.Address.Equals(IPAddress.IPv6Any));
                bool hasGlobalIpv6Address = ipProperties.UnicastAddresses.Any(address =>
                    IsGlobalIpv6Address(address.Address));
                bool hasIpv6DefaultRoute = ipProperties.GatewayAddresses.Any(gateway =>
                    gateway.Address.AddressFamily == AddressFamily.InterNetworkV6 &&
                    !gateway.Address.Equals(IPAddress.IPv6Any));
                // Needs link up, a global IPv6 address and a non-unspecified IPv6 gateway.
                bool hasIpv6ManagedNetwork = networkInterface.OperationalStatus == OperationalStatus.Up
                    && hasGlobalIpv6Address
                    && hasIpv6DefaultRoute;
                bool controllable = interfaceIndex > 0
                    && networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback;
                // Active adapters must also be up, not tunnels, and have a usable address and a
                // gateway.
                bool isActive = controllable
                    && networkInterface.OperationalStatus == OperationalStatus.Up
                    && networkInterface.NetworkInterfaceType != NetworkInterfaceType.Tunnel
                    && hasUsableIpAddress
                    && hasIpv4DefaultRoute;

                string[] dnsServers = ipProperties.DnsAddresses
                    .Where(address => address.AddressFamily is AddressFamily.InterNetwork or AddressFamily.InterNetworkV6)
                    .Select(address => address.ToString())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();

                adapters.Add(new DnsNetworkAdapter(
                    networkInterface.Id,
                    interfaceIndex,
                    networkInterface.Name,
                    networkInterface.Description,
                    networkInterface.NetworkInterfaceType,
                    networkInterface.OperationalStatus,
                    hasIpv4DefaultRoute,
                    hasIpv6ManagedNetwork,
                    isActive,
                    controllable,
                    Array.AsReadOnly(dnsServers)));
            }
            catch (NetworkInformationException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        // Active adapters come first, then by name, with the index breaking ties between equal
        // names.
        return adapters
            .OrderByDescending(adapter => adapter.IsActive)
            .ThenBy(adapter => adapter.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(adapter => adapter.InterfaceIndex)
            .ToArray();
    }


    /// <summary>
    /// Returns only adapters the system considers actively connected (link up,
    /// has usable IP addresses and a default route, not a loopback/tunnel adapter).
    /// </summary>
    public IReadOnlyList<DnsNetworkAdapter> GetActiveAdapters()
        => GetAdapters().Where(adapter => adapter.IsActive).ToArray();

}
