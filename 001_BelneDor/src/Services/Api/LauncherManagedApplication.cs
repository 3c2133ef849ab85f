/*
 * Holds one managed application's catalog entry as an immutable positional record: identity,
 * paired Fa and En texts, capabilities, media and a revision number, with value-based equality
 * from the record type.
 */
using System;
using System.Collections.Generic;

namespace BelneDor.Services.Api;

/// <summary>
/// The last six parameters default to null, so callers may omit them and readers must handle their
/// absence.
/// </summary>
public sealed record LauncherManagedApplication(
    Guid Id,
    string Slug,
    string Type,
    string NameFa,
    string NameEn,
    string ShortDescriptionFa,
    string ShortDescriptionEn,
    string LongDescriptionFa,
    string LongDescriptionEn,
    LauncherManagedApplicationCapabilities Capabilities,
    IReadOnlyList<LauncherManagedApplicationMedia> Media,
    int Revision,
    LauncherManagedApplicationArtwork Artwork = null,
    LauncherManagedApplicationRoutePolicy RoutePolicy = null,
    IReadOnlyList<LauncherManagedApplicationExecutable> Executables = null,
    LauncherManagedApplicationProductSurfaces ProductSurfaces = null,
    LauncherManagedApplicationAvailability Availability = null,
    Uri CatalogIconUri = null);
