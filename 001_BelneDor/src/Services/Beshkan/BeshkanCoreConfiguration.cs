/*
 * Turns a proxy link or WireGuard text into a sing-box JSON configuration that sends only the
 * chosen executables through one metered outbound. ValidatePaths first checks and normalizes the
 * executable list. Build then either turns an http or vless link into an outbound, or hands text
 * that begins with [Interface] to BuildWireGuard. BuildWireGuard calls Build to get the common
 * log, DNS, TUN inbound, routing rules and stats API skeleton, and then puts a WireGuard endpoint
 * under the same tag. Each rejection is raised as an InvalidOperationException carrying a short
 * code string.
 */
using System.IO;
using System.Text.Json.Nodes;

namespace BelneDor.Services.Beshkan;

internal static class BeshkanCoreConfiguration
{
	/// <summary>
	/// The proxy outbound, the WireGuard endpoint, each routing rule that targets it and the stats
	/// counter all use this tag, so they must stay in step.
	/// </summary>
	internal const string MeteredOutbound = "psplay-game";
	/// <summary>
	/// ValidatePaths refuses any path whose file name matches an entry here, ignoring case,
	/// whatever folder it sits in.
	/// </summary>
	private static readonly HashSet<string> DeniedExecutables = new(StringComparer.OrdinalIgnoreCase)
	{
		"chrome.exe", "msedge.exe", "firefox.exe", "opera.exe", "brave.exe", "iexplore.exe",
		"browser.exe", "chromium.exe", "vivaldi.exe", "tor.exe", "waterfox.exe", "powershell.exe",
		"pwsh.exe", "cmd.exe", "wscript.exe", "cscript.exe", "rundll32.exe", "curl.exe", "wget.exe",
		"python.exe", "pythonw.exe", "node.exe", "xray.exe", "sing-box.exe", "psplay-route.exe",
		"mihomo.exe", "clash.exe", "PSPlay.exe", "explorer.exe", "svchost.exe", "System"
	};
	/// <summary>
	/// AddDiscordDnsRecovery gives each name here its own route rule, and those rules match only
	/// Discord.exe processes.
	/// </summary>
	internal static readonly string[] DiscordRecoveryHosts =
	{
		"discord.com", "discord.gg", "discordapp.com", "discordapp.net",
		"gateway.discord.gg", "cdn.discordapp.com", "media.discordapp.net",
		"images-ext-1.discordapp.net", "images-ext-2.discordapp.net",
		"updates.discord.com", "stable.dl2.discordapp.net", "dl.discordapp.net",
		"status.discord.com", "support.discord.com"
	};

	/// <summary>
	/// Accepts one to 32 entries and returns full paths with case-insensitive duplicates removed,
	/// so two spellings of the same path yield one element. A single bad entry aborts the whole
	/// call.
	/// </summary>
	internal static string[] ValidatePaths(IReadOnlyList<string> paths, bool requireExisting = true)
	{
		if (paths is null || paths.Count is < 1 or > 32)
		{
			throw new InvalidOperationException("beshkan_application_required");
		}
		return paths.Select(path =>
		{
			// Rejects blank, over-512-character, control-character, relative or UNC paths,
			// non-.exe files and denied names before it touches the disk.
			if (string.IsNullOrWhiteSpace(path) || path.Length > 512 || path.Any(char.IsControl) ||
				!Path.IsPathFullyQualified(path) || path.StartsWith(@"\\", StringComparison.Ordinal) ||
				!string.Equals(Path.GetExtension(path), ".exe", StringComparison.OrdinalIgnoreCase) ||
				DeniedExecutables.Contains(Path.GetFileName(path)))
			{
				throw new InvalidOperationException("beshkan_application_path_rejected");
			}
			string full = Path.GetFullPath(path);
			// When requireExisting is false, the existence and reparse checks are skipped, so
			// paths to files that are not present yet still pass.
			if (requireExisting)
			{
				if (!File.Exists(full))
				{
					throw new InvalidOperationException("beshkan_application_missing");
				}
				// Walks from the file up through each parent directory to the root; a reparse
				// point such as a symlink or junction anywhere on that chain rejects the path.
				for (FileSystemInfo? item = new FileInfo(full);
					item is not null;
					item = item is FileInfo file ? file.Directory : ((DirectoryInfo)item).Parent)
				{
					if ((item.Attributes & FileAttributes.ReparsePoint) != 0)
					{
						throw new InvalidOperationException("beshkan_application_path_rejected");
					}
				}
			}
			return full;
		}).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
	}

	/// <summary>
	/// The configuration must be 1 to 8192 characters and statsPort 1024 to 65535. The paths are
	/// validated before the configuration text is inspected.
	/// </summary>
	internal static string Build(string configuration, IReadOnlyList<string> executablePaths, int statsPort, bool requireExisting = true,
		bool allowUnencryptedVless = false, bool recoverDiscordNames = true)
	{
		if (configuration.Length is < 1 or > 8 * 1024 || statsPort is < 1024 or > 65535)
		{
			throw new InvalidOperationException("beshkan_configuration_rejected");
		}
		var paths = ValidatePaths(executablePaths, requireExisting);
		// After leading whitespace is trimmed, text that starts with an [Interface] section is
		// treated as WireGuard.
		if (configuration.TrimStart().StartsWith("[Interface]", StringComparison.OrdinalIgnoreCase))
		{
			return BuildWireGuard(configuration, paths, statsPort, requireExisting);
		}
		var profile = new Core.Parsing.ProxyLinkParser().Parse(configuration);
		// Only http and vless links are accepted, and a link flagged IsBlockedInsecureVless passes
		// only when allowUnencryptedVless is set.
		if (profile.Protocol is not (Core.Models.ProxyProtocol.Http or Core.Models.ProxyProtocol.Vless) ||
			(profile.IsBlockedInsecureVless && !allowUnencryptedVless))
		{
			throw new InvalidOperationException("beshkan_protocol_unavailable");
		}
		// A plaintext vless link is allowed only in its simplest form: TCP transport with no flow,
		// server name, fingerprint or ALPN.
		if (profile.Protocol == Core.Models.ProxyProtocol.Vless && profile.Security == Core.Models.TransportSecurity.None &&
			(profile.Transport != Core.Models.TransportKind.Tcp ||
			!string.IsNullOrEmpty(profile.Flow) || !string.IsNullOrEmpty(profile.ServerName) ||
			!string.IsNullOrEmpty(profile.Fingerprint) || !string.IsNullOrEmpty(profile.Alpn)))
		{
			throw new InvalidOperationException("beshkan_configuration_rejected");
		}
		var proxy = new JsonObject
		{
			["type"] = profile.Protocol == Core.Models.ProxyProtocol.Http ? "http" : "vless",
			["tag"] = MeteredOutbound,
			["server"] = profile.Host, ["server_port"] = profile.Port, ["connect_timeout"] = "15s"
		};
		if (profile.Protocol == Core.Models.ProxyProtocol.Http)
		{
			proxy["username"] = profile.AuthenticationId;
			proxy["password"] = profile.Password;
		}
		else
		{
			// Every vless outbound gets xudp packet encoding.
			proxy["uuid"] = profile.AuthenticationId; proxy["packet_encoding"] = "xudp";
			if (!string.IsNullOrEmpty(profile.Flow)) proxy["flow"] = profile.Flow;
			if (profile.Security == Core.Models.TransportSecurity.Tls)
			{
				// When the link carries no server name, the proxy host is used as the TLS server
				// name.
				JsonObject tls = new() { ["enabled"] = true,
					["server_name"] = string.IsNullOrWhiteSpace(profile.ServerName) ? profile.Host : profile.ServerName };
				// WebSocket transport forces ALPN http/1.1. Otherwise a comma-separated list such
				// as "h2,http/1.1" becomes a two-element array.
				if (profile.Transport == Core.Models.TransportKind.WebSocket) tls["alpn"] = Strings("http/1.1");
				else if (!string.IsNullOrEmpty(profile.Alpn)) tls["alpn"] = Strings(profile.Alpn.Split(','));
				if (!string.IsNullOrEmpty(profile.Fingerprint)) tls["utls"] = new JsonObject { ["enabled"] = true, ["fingerprint"] = profile.Fingerprint };
				proxy["tls"] = tls;
			}
			if (profile.Transport == Core.Models.TransportKind.WebSocket)
				proxy["transport"] = new JsonObject { ["type"] = "ws", ["path"] = profile.WebSocketPath,
					["headers"] = new JsonObject { ["Host"] = string.IsNullOrEmpty(profile.WebSocketHost) ? profile.Host : profile.WebSocketHost } };
		}
		// Order matters because sing-box applies rules in sequence: the UDP reject and the Discord
		// rules have to come before the catch-all route for the selected processes.
		var rules = new JsonArray();
		// For an http proxy, UDP from the selected executables is rejected rather than falling
		// through to the direct outbound.
		if (profile.Protocol == Core.Models.ProxyProtocol.Http)
			rules.Add(new JsonObject { ["process_path"] = Strings(paths), ["network"] = "udp", ["action"] = "reject" });
		if (recoverDiscordNames) AddDiscordDnsRecovery(rules, paths);
		rules.Add(new JsonObject { ["process_path"] = Strings(paths), ["action"] = "route", ["outbound"] = MeteredOutbound });
		// Traffic that no process rule matches leaves through direct, DNS uses the system
		// resolver, and the loopback stats API counts only the metered outbound.
		JsonObject config = new()
		{
			["log"] = new JsonObject { ["disabled"] = true },
			["dns"] = new JsonObject { ["servers"] = new JsonArray(new JsonObject { ["type"] = "local", ["tag"] = "system" }), ["final"] = "system" },
			["inbounds"] = new JsonArray(new JsonObject
			{
				["type"] = "tun", ["tag"] = "psplay-tun", ["interface_name"] = "PSPlay Beshkan",
				["address"] = Strings("172.29.253.1/30", "fd31:7073:706c::1/126"), ["mtu"] = 1500,
				["auto_route"] = true, ["strict_route"] = false, ["dns_mode"] = "disabled", ["stack"] = "mixed"
			}),
			["outbounds"] = new JsonArray(proxy, new JsonObject { ["type"] = "direct", ["tag"] = "direct" }),
			["route"] = new JsonObject
			{
				["auto_detect_interface"] = true, ["default_domain_resolver"] = "system",
				["rules"] = rules, ["final"] = "direct"
			},
			["experimental"] = new JsonObject { ["v2ray_api"] = new JsonObject { ["listen"] = "127.0.0.1:" + statsPort, ["stats"] = new JsonObject
			{ ["enabled"] = true, ["outbounds"] = Strings(MeteredOutbound) } } }
		};
		return config.ToJsonString();
	}

	/// <summary>
	/// Adds rules only when a selected path is named Discord.exe; otherwise the rule list is left
	/// unchanged.
	/// </summary>
	private static void AddDiscordDnsRecovery(JsonArray rules, string[] paths)
	{
		var discordPaths = paths.Where(path => string.Equals(Path.GetFileName(path), "Discord.exe", StringComparison.OrdinalIgnoreCase)).ToArray();
		if (discordPaths.Length == 0)
		{
			return;
		}
		// Sniff TLS/HTTP/QUIC, then route only the exact Discord names
		// into the game proxy.
		rules.Add(new JsonObject
		{
			["process_path"] = Strings(discordPaths), ["action"] = "sniff",
			["sniffer"] = Strings("tls", "http", "quic"), ["timeout"] = "300ms"
		});
		// Adds one rule per host. The sniffed domain must equal that host, and the destination is
		// rewritten to the name so the proxy connects by name.
		foreach (var host in DiscordRecoveryHosts)
		{
			rules.Add(new JsonObject
			{
				["process_path"] = Strings(discordPaths), ["domain"] = Strings(host),
				["action"] = "route", ["outbound"] = MeteredOutbound,
				["override_address"] = host
			});
		}
	}

	/// <summary>
	/// Reads the WireGuard text twice: the core parser validates it, then a simple line reader
	/// collects the key/value pairs that sing-box needs.
	/// </summary>
	private static string BuildWireGuard(string configuration, string[] paths, int statsPort, bool requireExisting)
	{
		byte[] raw = System.Text.Encoding.UTF8.GetBytes(configuration);
		// The UTF-8 copy is zeroed in finally whether or not the parser throws, so key material
		// does not stay in that buffer.
		try { new Core.Parsing.TunnelConfigurationParser().ParseWireGuard(raw, "Managed game route"); }
		finally { Array.Clear(raw); }
		Dictionary<string, string> interfaceValues = new(StringComparer.OrdinalIgnoreCase);
		Dictionary<string, string> peerValues = new(StringComparer.OrdinalIgnoreCase);
		Dictionary<string, string>? target = null; int peers = 0;
		// Text after # is dropped. A key before any section, a line with no '=' after its first
		// character, or a key repeated within a section throws.
		foreach (string line in configuration.Split('\n'))
		{
			string text = line.Split('#')[0].Trim();
			if (text.Length == 0) continue;
			if (text.Equals("[Interface]", StringComparison.OrdinalIgnoreCase)) target = interfaceValues;
			else if (text.Equals("[Peer]", StringComparison.OrdinalIgnoreCase)) { target = peerValues; peers++; }
			else { int separator = text.IndexOf('='); if (target is null || separator < 1 || !target.TryAdd(text[..separator].Trim(), text[(separator + 1)..].Trim())) throw new InvalidOperationException("beshkan_configuration_rejected"); }
		}
		// Only one [Peer] section is allowed, because all peer lines share a single dictionary.
		if (peers != 1) throw new InvalidOperationException("beshkan_single_peer_required");
		// Splitting at the last colon keeps IPv6 working: for a bracketed IPv6 endpoint ending in
		// ":51820", the address keeps its inner colons and loses its brackets, and the port is
		// 51820.
		string endpoint = peerValues["Endpoint"]; int split = endpoint.LastIndexOf(':');
		JsonObject peer = new() { ["address"] = endpoint[..split].Trim('[', ']'), ["port"] = int.Parse(endpoint[(split + 1)..], System.Globalization.CultureInfo.InvariantCulture), ["public_key"] = peerValues["PublicKey"], ["allowed_ips"] = Strings(Cidrs(peerValues["AllowedIPs"])) };
		if (peerValues.TryGetValue("PresharedKey", out string? psk)) peer["pre_shared_key"] = psk;
		if (peerValues.TryGetValue("PersistentKeepalive", out string? keepalive)) peer["persistent_keepalive_interval"] = int.Parse(keepalive, System.Globalization.CultureInfo.InvariantCulture);
		// MTU defaults to 1408 when the Interface section leaves it out.
		JsonObject endpointConfig = new() { ["type"] = "wireguard", ["tag"] = MeteredOutbound, ["system"] = false, ["address"] = Strings(Cidrs(interfaceValues["Address"])), ["private_key"] = interfaceValues["PrivateKey"], ["peers"] = new JsonArray(peer), ["workers"] = 2, ["mtu"] = interfaceValues.TryGetValue("MTU", out string? mtu) ? int.Parse(mtu, System.Globalization.CultureInfo.InvariantCulture) : 1408 };
		// Build supplies the shared skeleton with Discord recovery turned off. Its proxy outbound
		// is then dropped, leaving only direct, and the endpoint takes the metered tag, so the
		// existing process rules and the stats counter point to it.
		JsonObject root = JsonNode.Parse(Build("vless://11111111-1111-4111-8111-111111111111@example.test:443?security=tls&type=tcp", paths, statsPort, requireExisting, recoverDiscordNames: false))!.AsObject();
		root["outbounds"] = new JsonArray(new JsonObject { ["type"] = "direct", ["tag"] = "direct" });
		root["endpoints"] = new JsonArray(endpointConfig);
		return root.ToJsonString();
	}

	private static IEnumerable<string> Cidrs(string value) => value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
	/// <summary>
	/// Wraps strings as a JSON array and is used for every list-valued field.
	/// </summary>
	private static JsonArray Strings(params IEnumerable<string> values) => new(values.Select(value => (JsonNode?)JsonValue.Create(value)).ToArray());
}
