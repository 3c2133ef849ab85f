using System.Net;
using System.Net.Sockets;

namespace BelneDor.Services;

/// <summary>
/// Canonical IP literal of a DNS server.
/// The parser rejects names, overlong input, and unusable unicast addresses.
/// </summary>
public sealed record DnsServerAddress
{
    private DnsServerAddress(string value, AddressFamily addressFamily)
    {
        Value = value;
        AddressFamily = addressFamily;
    }

    public string Value { get; }
    public AddressFamily AddressFamily { get; }

    /// <summary>
    /// Value is the canonical output of IPAddress, so parsing it again succeeds.
    /// </summary>
    public IPAddress ToIPAddress() => IPAddress.Parse(Value);

    public static DnsServerAddress Parse(string value)
    {
        return TryParse(value, out var address)
            ? address!
            : throw new ArgumentException("DNS server must be a usable IPv4 or IPv6 literal.", nameof(value));
    }

    public static bool TryParse(
        string? value,
        out DnsServerAddress? address)
    {
        address = null;
        // The 64-character limit applies before trimming, so padded input can be rejected even
        // when the address itself would fit.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 64 ||
            !IPAddress.TryParse(value.Trim(), out var parsed) || !IsUsableUnicast(parsed))
        {
            return false;
        }

        // ToString canonicalizes valid alternate spellings without arbitrary expansion.
        address = new DnsServerAddress(parsed.ToString(), parsed.AddressFamily);
        return true;
    }

    private static bool IsUsableUnicast(IPAddress address)
    {
        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            var bytes = address.GetAddressBytes();
            return !address.Equals(IPAddress.Any) &&
                   !address.Equals(IPAddress.Broadcast) &&
                   bytes[0] is not (>= 224 and <= 239);
        }

        // Any family other than IPv4 or IPv6 is rejected.
        return address.AddressFamily == AddressFamily.InterNetworkV6 &&
               !address.Equals(IPAddress.IPv6Any) &&
               !address.IsIPv6Multicast &&
               (!address.IsIPv6LinkLocal || address.ScopeId != 0);
    }
}

/// <summary>
/// DNS provider with its servers kept in the given order.
/// </summary>
public sealed class DnsProvider
{
    public DnsProvider(
        string id,
        string displayName,
        DnsProviderCategory category,
        IEnumerable<DnsServerAddress> servers,
        string? description = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentException.ThrowIfNullOrWhiteSpace(displayName);
        // Ids are at most 64 ASCII letters, digits, hyphens or underscores.
        if (id.Length > 64 || id.Any(static character =>
                !char.IsAsciiLetterOrDigit(character) && character != '-' && character != '_'))
        {
            throw new ArgumentException("Provider ID contains unsupported characters.", nameof(id));
        }

        // Distinct uses record equality on the canonical value and keeps first-seen order. The
        // count is checked after duplicates are removed, so five entries with one repeat pass.
        var normalizedServers = servers?.Distinct().ToArray()
            ?? throw new ArgumentNullException(nameof(servers));
        if (normalizedServers.Length is < 1 or > 4)
        {
            throw new ArgumentException(
                "A DNS provider must contain between one and four unique servers.",
                nameof(servers));
        }

        Id = id;
        if (displayName.Length > 100)
        {
            throw new ArgumentException("Provider name is too long.", nameof(displayName));
        }

        DisplayName = displayName;
        Category = category;
        Servers = Array.AsReadOnly(normalizedServers);
        // A null description, or one over 300 characters, becomes empty instead of throwing.
        Description = description is not null && description.Length <= 300
            ? description
            : string.Empty;
    }

    public string Id { get; }
    public string DisplayName { get; }
    public DnsProviderCategory Category { get; }
    public IReadOnlyList<DnsServerAddress> Servers { get; }
    public string Description { get; }
}

/// <summary>
/// One revision of the DNS provider list, as delivered with the launcher composition.
/// </summary>
public sealed record DnsProviderCatalogSnapshot(
    string Revision,
    IReadOnlyList<DnsProvider> Providers);

/// <summary>
/// Source of the providers shown by the DNS tools. Without a snapshot the list is empty.
/// </summary>
public sealed class DnsProviderCatalog : IDnsProviderCatalogSource
{
    private volatile DnsProviderCatalogSnapshot _snapshot;

    public DnsProviderCatalog(DnsProviderCatalogSnapshot? snapshot = null)
    {
        _snapshot = snapshot ?? new DnsProviderCatalogSnapshot(string.Empty, []);
    }

    public DnsProviderCatalogSnapshot GetSnapshot() => _snapshot;

    /// <summary>
    /// Replaces the list with the revision an account synchronization delivered.
    /// </summary>
    public void Apply(DnsProviderCatalogSnapshot snapshot) =>
        _snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));

    /// <summary>
    /// Keeps each provider's IPv4 servers in order and drops providers without one, so benchmark
    /// and apply work on IPv4 only.
    /// </summary>
    public static IReadOnlyList<DnsProvider> SelectIpv4Providers(IEnumerable<DnsProvider> providers)
        => providers
            .Where(provider => provider.Servers.Any(server => server.AddressFamily == AddressFamily.InterNetwork))
            .Select(provider => provider.Servers.All(server => server.AddressFamily == AddressFamily.InterNetwork)
                ? provider
                : new DnsProvider(
                    provider.Id,
                    provider.DisplayName,
                    provider.Category,
                    provider.Servers.Where(server => server.AddressFamily == AddressFamily.InterNetwork),
                    provider.Description))
            .ToArray();
}
