using System.Net.Sockets;

namespace BelneDor.Services;

/// <summary>Whether an adapter's DNS servers are obtained automatically or set statically.</summary>
public enum DnsConfigurationSource {
    /// <summary>
    /// Values follow declaration order, so inserting a member before another renumbers it.
    /// </summary>
    Automatic,
    Static
}

/// <summary>One DNS configuration transition.</summary>
public enum DnsConfigurationAction {
    ApplyStatic,
    RestorePrevious,
    RecoverPending,
    FlushCache
}

/// <summary>Outcome of an explicit pending-DNS recovery action.</summary>
public enum DnsRecoveryStatus {
    /// <summary>
    /// Recovery outcomes are separate values from Failed, so callers can tell them apart.
    /// </summary>
    NoPendingTransaction,
    Restored,
    PartiallyRestored,
    Conflict,
    StaleAdapter,
    Failed
}

/// <summary>Reads the DNS source and servers of one interface for one address family.</summary>
internal interface IDnsConfigurationOriginReader {
    (DnsConfigurationSource, IReadOnlyList<string>) Read(string interfaceId, AddressFamily family);
}
