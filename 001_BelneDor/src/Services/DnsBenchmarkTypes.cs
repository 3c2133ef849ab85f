namespace BelneDor.Services;

public enum DnsBenchmarkMode {
    /// <summary>
    /// Quick is 0, so an unset mode reads as Quick.
    /// </summary>
    Quick,
    Deep
}

public enum DnsProbeFailure {
    /// <summary>
    /// None is 0, so an unset failure field reads as no failure.
    /// </summary>
    None,
    Timeout,
    NetworkError,
    InvalidResponse,
    ServerFailure,
    Cancelled
}

public enum DnsProviderCategory {
    Standard,
    Security,
    Filtering,
    Family,
    Custom
}

public enum DnsTransport {
    Udp,
    Tcp
}

public interface IDnsNetworkAdapterSource {
    IReadOnlyList<DnsNetworkAdapter> GetAdapters();
}

public interface IDnsProviderCatalogSource {
    DnsProviderCatalogSnapshot GetSnapshot();
}

/// <summary>
/// Untested is 0, so a provider that was never benchmarked reads as untested.
/// </summary>
public enum DnsProviderTestState {
    Untested,
    Testing,
    Available,
    Unavailable
}
