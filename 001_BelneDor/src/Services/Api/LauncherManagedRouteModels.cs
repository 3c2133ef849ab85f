/*
 * Immutable route records: a destination nests its access record, and a server label may nest a
 * location and protocol list.
 */
using System;
using System.Collections.Generic;

namespace BelneDor.Services.Api;

/// <summary>
/// Mode defaults to "direct"; Protocols and Location stay null when not supplied.
/// </summary>
public sealed record LauncherManagedRouteServerLabel(
    string NameFa,
    string NameEn,
    string ZoneFa,
    string ZoneEn,
    string Mode = "direct",
    IReadOnlyList<string>? Protocols = null,
    LauncherManagedRouteLocation? Location = null);

public sealed record LauncherManagedRouteLocation(
    string CountryCode,
    string CountryFlag,
    string RegionCode,
    string NameFa,
    string NameEn);

public sealed record LauncherManagedRouteDestination(
    Guid Id,
    string Slug,
    string Kind,
    string NameFa,
    string NameEn,
    string IconKey,
    LauncherManagedRouteAccess Access,
    string? GameSlug = null);

/// <summary>
/// ServiceInstanceId is nullable, so an access record may carry no service instance.
/// </summary>
public sealed record LauncherManagedRouteAccess(
    string State,
    string Reason,
    Guid? ServiceInstanceId);
