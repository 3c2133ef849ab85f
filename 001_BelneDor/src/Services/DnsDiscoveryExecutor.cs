/*
 * Declares the immutable records passed into and returned from DNS operations: a mutation batch,
 * and recovery, benchmark and configuration outcomes. It also declares an exception that carries a
 * string Code next to its message.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Channels;

namespace BelneDor.Services;

/// <summary>
/// Groups the commands of one operation under a single OperationId, together with a flag that
/// requests a cache flush.
/// </summary>
public sealed record DnsMutationBatch(
    Guid OperationId,
    IReadOnlyList<DnsMutationCommand> Mutations,
    bool FlushCache);

public sealed record DnsRecoveryResult(
    DnsRecoveryStatus Status,
    int RestoredAdapters,
    int RemainingAdapters,
    IReadOnlyList<string> ConflictInterfaceIds,
    IReadOnlyList<string> StaleInterfaceIds,
    DateTimeOffset CompletedAt);

public sealed record DnsBenchmarkReport(
    DnsBenchmarkMode Mode,
    DateTimeOffset StartedAt,
    DateTimeOffset CompletedAt,
    IReadOnlyList<DnsNetworkAdapter> NetworkAdapters,
    IReadOnlyList<DnsBenchmarkResult> Results);

/// <summary>
/// If TransactionId and RecoveryRetained are omitted, the result has no transaction id and reports
/// no retained way back to the previous state.
/// </summary>
public sealed record DnsConfigurationResult(
    DnsConfigurationAction Action,
    IReadOnlyList<DnsNetworkAdapter> TargetAdapters,
    IReadOnlyList<DnsServerAddress> Servers,
    bool FlushCacheRequested,
    DateTimeOffset OccurredAt,
    Guid? TransactionId = null,
    bool RecoveryRetained = false);

/// <summary>
/// Both constructors assign Code. It is null only when a caller passes null.
/// </summary>
public sealed class DnsConfigurationException : Exception
{
    public DnsConfigurationException(string code, string message)
        : base(message) => Code = code;

    /// <summary>
    /// The inner exception keeps the underlying failure available next to Code.
    /// </summary>
    public DnsConfigurationException(string code, string message, Exception innerException)
        : base(message, innerException) => Code = code;

    public string Code { get; }
}
