/*
 * Immutable records for per-app routing: a route chosen for a destination, a running executable's
 * observed identity with cached hash data, and a per-policy revision marker.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32.SafeHandles;

namespace BelneDor.Core.Routing;

/// <summary>
/// GeneratedAt and FreshUntil bound the binding's freshness window; the record does not check their
/// order.
/// </summary>
public sealed record ManagedSelectedRouteBinding(
    Guid DestinationId,
    Guid RouteId,
    DateTimeOffset GeneratedAt,
    DateTimeOffset FreshUntil);

public sealed record ManagedExecutableObservation(
    string TargetId,
    string InstallRootId,
    string CanonicalInstallRootPath,
    string CanonicalPath,
    string PublisherCertificateSha256,
    bool PublisherSignatureValid,
    int ProcessId,
    DateTimeOffset ProcessStartedAt,
    string VolumeId,
    string FileId,
    bool ReparseFree,
    ManagedExecutableIdentityCache IdentityCache)
{
    /// <summary>
    /// Replaces the record's default ToString, which would print every property, so only TargetId
    /// and ProcessId appear.
    /// </summary>
    public override string ToString() => $"Observed target {TargetId} pid {ProcessId} (path and identity redacted)";
}

public sealed record ManagedExecutableIdentityCache(
    string Sha256,
    string TrustedInstallReceiptSha256,
    string VolumeId,
    string FileId,
    DateTimeOffset ProcessStartedAt,
    bool TrustedInstallReceipt)
{
    /// <summary>
    /// Prints no member values, so neither hash appears in the text.
    /// </summary>
    public override string ToString() => "Managed executable identity cache (hashes redacted)";
}

public sealed record ManagedPerAppPolicyReplayFence(Guid PolicyId, int HighestConsumedRevision);
