/*
 * Immutable positional records carry availability data: an overall state and reason with readiness
 * and capability flags over a list of per-profile entries, plus a separate pair of product-surface
 * records made of flags and one string.
 */
namespace BelneDor.Services.Api;

public sealed record LauncherManagedApplicationAvailabilityProfile(
    string Key,
    string NameFa,
    string NameEn,
    bool IsDefault,
    Guid DestinationId,
    string State,
    string Reason,
    Guid? ServiceInstanceId);

/// <summary>
/// Record equality compares Profiles by list reference, so two values holding different list
/// instances with equal items are unequal.
/// </summary>
public sealed record LauncherManagedApplicationAvailability(
    string State,
    string Reason,
    bool IdentityReady,
    bool CanTest,
    bool CanActivate,
    string ActivationGate,
    IReadOnlyList<LauncherManagedApplicationAvailabilityProfile> Profiles);

public sealed record LauncherBeshkanSurface(
    bool Available,
    bool NetworkOnly,
    bool DirectRoute,
    bool ManagedTunnel,
    bool LanProxy,
    bool ContentDelivery);

public sealed record LauncherGameCenterSurface(
    bool CatalogIdentity,
    string ContentDeliveryAuthority,
    bool NetworkProfiles);

public sealed record LauncherManagedApplicationProductSurfaces(
    LauncherBeshkanSurface Beshkan,
    LauncherGameCenterSurface GameCenter);
