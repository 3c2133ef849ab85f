using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using BelneDor.Core.Distribution;
using BelneDor.Core.Security;

namespace BelneDor.Core.Routing;

/// <summary>One inclusive TCP/UDP port range in a route destination fingerprint.</summary>
public sealed record ManagedRoutePortRange(int From, int To);

/// <summary>One normalized routing fingerprint.</summary>
public sealed record ManagedRouteDestinationRule(
    string Type,
    string Value,
    IReadOnlyList<string>? Protocols,
    IReadOnlyList<ManagedRoutePortRange>? Ports);

/// <summary>A service-reported executable identity.</summary>
public sealed record ManagedExecutablePolicy(
    string InstallRootId,
    string FileName,
    string TrustMode,
    string? PublisherCertificateSha256)
{
    /// <inheritdoc/>
    public override string ToString() => $"Managed executable {FileName} (identity redacted)";
}

/// <summary>One explicit per-process route.</summary>
public sealed record ManagedPerAppRouteAssignment(
    string TargetId,
    Guid DestinationId,
    Guid RouteId,
    ManagedExecutablePolicy Executable,
    string? DnsMode,
    bool KillSwitch,
    IReadOnlyList<ManagedRouteDestinationRule>? Rules);

/// <summary>
/// Parsed, signature-verified, process-local per-app route policy. Because it
/// contains computer and topology identifiers, no debug rendering retains its
/// payload, scope, expiry, or signing-key identity.
/// </summary>
public sealed class VerifiedManagedPerAppRoutePolicy
{
    /// <summary>
    /// The constructor is internal, so only this assembly can create a verified policy. Values are
    /// stored as given, with no checks here.
    /// </summary>
    internal VerifiedManagedPerAppRoutePolicy(
        Guid id, int revision, Guid serviceInstanceId, DateTimeOffset issuedAt,
        DateTimeOffset expiresAt, IReadOnlyList<ManagedPerAppRouteAssignment> assignments,
        string payloadSha256, string signingKeyId)
    {
        Id = id; Revision = revision; ServiceInstanceId = serviceInstanceId;
        IssuedAt = issuedAt; ExpiresAt = expiresAt; Assignments = assignments;
        PayloadSha256 = payloadSha256; SigningKeyId = signingKeyId;
    }
    /// <summary>
    /// Properties have no setters, so an instance keeps the values it was built with.
    /// </summary>
    public Guid Id { get; }
    public int Revision { get; }
    public Guid ServiceInstanceId { get; }
    public DateTimeOffset IssuedAt { get; }
    public DateTimeOffset ExpiresAt { get; }
    public IReadOnlyList<ManagedPerAppRouteAssignment> Assignments { get; }
    public string PayloadSha256 { get; }
    public string SigningKeyId { get; }
    /// <inheritdoc/>
    public override string ToString() =>
        $"Verified per-app route policy {Id:D} r{Revision} ({Assignments.Count} bindings; topology redacted)";
}
