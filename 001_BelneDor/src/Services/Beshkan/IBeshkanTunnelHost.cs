/*
 * Controls a tunnel host. Callers start it with a configuration, executable paths, an expiry and a
 * byte allowance, then update or renew those limits, read traffic counters and stop it. Disposal
 * is asynchronous.
 */
namespace BelneDor.Services.Beshkan;

public interface IBeshkanTunnelHost : IAsyncDisposable
{
    bool IsRunning { get; }

    /// <summary>
    /// allowUnencryptedVless defaults to false, so a caller must pass true explicitly to enable it.
    /// </summary>
    Task StartAsync(
        string configuration,
        IReadOnlyList<string> executablePaths,
        DateTimeOffset expiresAt,
        long remainingBytes,
        CancellationToken cancellationToken = default,
        bool allowUnencryptedVless = false);

    Task UpdateApplicationsAsync(
        IReadOnlyList<string> paths,
        DateTimeOffset expiresAt,
        long remainingBytes,
        BeshkanTraffic reportedCounters,
        CancellationToken cancellationToken);

    Task<BeshkanTraffic> ReadCountersAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Renew is synchronous, unlike UpdateApplicationsAsync, and passes back the counters the
    /// caller last reported.
    /// </summary>
    void Renew(DateTimeOffset expiresAt, long remainingBytes, BeshkanTraffic reportedCounters);

    Task StopAsync();
}
