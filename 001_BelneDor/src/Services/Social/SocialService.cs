/*
 * Immutable record types carry social data: friend lists and requests, voice and game invites, and
 * voice launcher tickets. Only the managed game server invite action checks its own fields,
 * through Validate, and the launcher ticket replaces the generated ToString.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace BelneDor.Services.Social;

public sealed record SocialFriendsSnapshot(IReadOnlyList<SocialProfileSummary> Friends, IReadOnlyList<FriendRequest> Incoming, IReadOnlyList<FriendRequest> Outgoing, IReadOnlyList<SocialProfileSummary> Blocked);
public sealed record VoiceInviteSummary(Guid Id, Guid RoomId, string RoomName, SocialProfileSummary Sender, DateTimeOffset ExpiresAt);
public sealed record ManagedGameServerInviteAction(int Schema, string Kind, string GameId, Guid ServerId)
{
    public void Validate()
    {
        // Schema must be 1 and Kind match exactly; GameId needs 2 to 64 ASCII letters, digits or
        // hyphens, starting with a letter or digit, so "my-game" passes while "-game" and "a"
        // fail; ServerId must be non-empty.
        var valid = this.Schema == 1
            && this.Kind == "managed_game_server"
            && this.GameId is { Length: >= 2 and <= 64 }
            && char.IsAsciiLetterOrDigit(this.GameId[0])
            && this.GameId.All(character => char.IsAsciiLetterOrDigit(character) || character == '-')
            && this.ServerId != Guid.Empty;
        // Failure throws instead of returning false, so callers must catch this exception.
        if (!valid) throw new InvalidOperationException("invalid_game_invite_action");
    }
}
public sealed record GameInviteSummary(
    Guid Id,
    SocialProfileSummary Sender,
    Guid ServerId,
    string ServerName,
    string GameId,
    string GameName,
    DateTimeOffset ExpiresAt);
public sealed record VoiceLauncherTicket(string Ticket, DateTimeOffset ExpiresAt, Uri ConsumeUri, string Transport, IReadOnlyList<Uri> AllowedNavigationOrigins)
{
    /// <summary>
    /// The ticket string is left out, so interpolating or logging the record shows only the expiry
    /// in round-trip "O" format.
    /// </summary>
    public override string ToString() => $"Voice launcher ticket (secret redacted; expires {this.ExpiresAt:O})";
}
