/*
 * Collects the DNS servers of the machine's active adapters and writes them into a sing-box
 * configuration as TUN route exclusions. CaptureDnsAddresses skips loopback adapters and the TUN,
 * which it finds by name. ProtectNativeDns then filters out unusable addresses and sets the
 * exclusions on the first inbound.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Text.Json.Nodes;

namespace BelneDor.Services.Beshkan;

// Every active adapter except loopback and the TUN itself is part of the
// DNS snapshot.
internal static class BeshkanNetworkIsolation
{
	internal static IPAddress[] CaptureDnsAddresses() => NetworkInterface.GetAllNetworkInterfaces()
		.Where(nic => nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
			!nic.Name.StartsWith("PSPlay Beshkan", StringComparison.OrdinalIgnoreCase))
		.SelectMany(nic => nic.GetIPProperties().DnsAddresses).Distinct().ToArray();

	internal static string ProtectNativeDns(string configuration, IEnumerable<IPAddress> addresses)
	{
		// Drops unspecified, broadcast, multicast or class D/E IPv4 addresses (first octet 224 or
		// higher) and scoped IPv6 addresses. It then makes each one a single-host range, appending
		// /32 for IPv4 and /128 for IPv6.
		string[] exclusions = addresses.Where(address => !address.Equals(IPAddress.Any) && !address.Equals(IPAddress.IPv6Any) &&
			!address.Equals(IPAddress.Broadcast) && !address.IsIPv6Multicast &&
			(address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork || address.GetAddressBytes()[0] < 224) &&
			(address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6 || address.ScopeId == 0))
			.Select(address => address + (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? "/32" : "/128")).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
		JsonObject root = JsonNode.Parse(configuration)!.AsObject();
		// When no usable address remains, the configuration is only reserialized and is otherwise
		// unchanged.
		if (exclusions.Length > 0)
		{
			// Exclusions are sing-box TUN options (`route_exclude_address`),
			// not route-rule actions.
			root["inbounds"]![0]!["route_exclude_address"] = new JsonArray(exclusions.Select(host => (JsonNode?)JsonValue.Create(host)).ToArray());
		}
		return root.ToJsonString();
	}

}
