/*
 * Immutable records for social data: a relationship to another user, a full profile, a compact
 * profile summary, and a friend request that embeds a summary.
 */
using System;
using System.Collections.Generic;

namespace BelneDor.Services.Social;

public sealed record SocialRelationship(
    bool IsFriend,
    SocialRelationshipState State,
    bool IsBlocked);

/// <summary>
/// GamesVisible and PlaytimeVisible are only stored flags, so nothing here hides Games when they
/// are false; OwnerGames defaults to null.
/// </summary>
public sealed record SocialProfile(
    Guid PublicId,
    string Username,
    string DisplayName,
    Uri? AvatarUri,
    Uri? CoverUri,
    DateTimeOffset? JoinedAt,
    IReadOnlyList<SocialBadge> Badges,
    IReadOnlyList<SocialGameActivity> Games,
    bool GamesVisible,
    bool PlaytimeVisible,
    SocialRelationship? Relationship,
    IReadOnlyList<SocialGameActivity>? OwnerGames = null);

/// <summary>
/// PresenceHidden defaults to false and CurrentGameName to null, so callers may omit both.
/// </summary>
public sealed record SocialProfileSummary(
    Guid PublicId,
    string Username,
    string DisplayName,
    Uri? AvatarUri,
    IReadOnlyList<SocialBadge> Badges,
    string? Presence,
    string? CurrentGameSlug,
    bool PresenceHidden = false,
    string? CurrentGameName = null);

/// <summary>
/// Direction is a plain string, so its values are not checked here.
/// </summary>
public sealed record FriendRequest(
    Guid Id,
    SocialProfileSummary User,
    string Direction,
    DateTimeOffset CreatedAt,
    DateTimeOffset? ExpiresAt);
