/*
 * Immutable records carry one member row of a chat directory and one page of such rows, with
 * presence, messaging flags and optional badges and current game. A page pairs its members with a
 * page number, a HasMore flag and a nullable online count next to an availability flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Security.Cryptography;

namespace BelneDor.Services.Social;

/// <summary>Directory row and presence projection.</summary>
public sealed record LauncherChatMember(
    Guid PublicId,
    string Username,
    string DisplayName,
    Uri? AvatarUri,
    Uri ProfileUri,
    string Presence,
    bool LauncherOnline,
    bool CanMessage,
    bool ViewerIsSelf,
    bool PresenceHidden = false,
    IReadOnlyList<SocialBadge>? Badges = null,
    bool Silenced = false,
    string? CurrentGameSlug = null,
    string? CurrentGameName = null)
{
    /// <summary>
    /// The exact string match is case-sensitive, so "Online" or "offline" gives false.
    /// </summary>
    public bool IsOnline => Presence is "online" or "away" or "in_game" or "in_voice";
}

/// <summary>
/// Both values and HasMore come from the caller.
/// </summary>
public sealed record LauncherChatDirectoryPage(
    IReadOnlyList<LauncherChatMember> Members,
    int Page,
    bool HasMore,
    bool OnlineCountAvailable,
    int? OnlineCount);
