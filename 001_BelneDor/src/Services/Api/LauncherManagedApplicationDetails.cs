/*
 * Declares the immutable records nested in an application entry (capabilities, artwork with its
 * license, and route policy with per-protocol states), plus the request record for creating a LAN
 * room.
 */
using System.Collections.Generic;

namespace BelneDor.Services.Api;

public sealed record LauncherManagedApplicationCapabilities(
    bool Online,
    bool Lan,
    bool Offline);

public sealed record LauncherManagedApplicationLicense(
    string Provenance,
    string LicenseId,
    string Attribution);

public sealed record LauncherManagedApplicationArtwork(
    string Source,
    string IconKey,
    string Monogram,
    int PaletteIndex,
    LauncherManagedApplicationLicense License);

public sealed record LauncherManagedApplicationProtocolCapability(
    string Key,
    string State,
    string Reason);

public sealed record LauncherManagedApplicationRoutePolicy(
    bool Direct,
    bool ManagedTunnel,
    bool ServerDirectory,
    bool DestinationRequired,
    bool DestinationConfigured,
    IReadOnlyList<LauncherManagedApplicationProtocolCapability> Protocols);

public sealed record LauncherLanCreate(
    string GameSlug,
    string Name,
    bool IsPrivate,
    string Password,
    int MaxMembers)
{
    /// <summary>
    /// Replaces the default record ToString, which would print every property including Password.
    /// Only GameSlug and IsPrivate appear here, so Name and MaxMembers are left out as well.
    /// </summary>
    public override string ToString() => $"LAN room for {GameSlug}; private={IsPrivate}; password redacted";
}
