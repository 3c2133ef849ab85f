/*
 * Immutable records describing an application's publisher, its executables and its media; an
 * executable carries its whole publisher profile record rather than referring to it by Id.
 */
using System;
using System.Collections.Generic;

namespace BelneDor.Services.Api;

public sealed record LauncherManagedApplicationPublisherProfile(
    Guid Id,
    string Key,
    string NameFa,
    string NameEn,
    string ReviewSource);

public sealed record LauncherManagedApplicationExecutable(
    string FileName,
    string Role,
    IReadOnlyList<string> InstallRootKeys,
    string TrustMode,
    LauncherManagedApplicationPublisherProfile PublisherProfile,
    bool IsRequired);

/// <summary>
/// License is the only parameter with a default (null), so callers may omit it;
/// DurationMilliseconds and PosterMediaId are nullable and may also be null.
/// </summary>
public sealed record LauncherManagedApplicationMedia(
    Guid Id,
    string Kind,
    string Role,
    Uri ContentUri,
    string MimeType,
    long SizeBytes,
    int Width,
    int Height,
    int? DurationMilliseconds,
    string VideoCodec,
    string AudioCodec,
    string Container,
    Guid? PosterMediaId,
    string CaptionFa,
    string CaptionEn,
    string AltFa,
    string AltEn,
    int SortOrder,
    bool IsFeatured,
    LauncherManagedApplicationLicense License = null);
