namespace BelneDor.Services.Social;

public enum SocialReportCategory
{
    Cheating,
    Toxic,
    Abuse
}

public enum SocialReportContext
{
    Voice,
    Chat,
    Game
}

public enum SocialPresenceState
{
    Online,
    Away,
    InVoice
}

public enum SocialVisibility
{
    Public,
    Members,
    Friends,
    Private
}

public enum VoiceQualityPreset
{
    Low,
    Balanced,
    High
}

public enum SocialRelationshipState
{
    None,
    Incoming,
    Outgoing,
    Friend,
    Blocked
}

/// <summary>
/// IsBaseline is true when the ledger held nothing for this user; ClaimedIds then is empty.
/// </summary>
public sealed record SocialNotificationClaimBatch(bool IsBaseline, IReadOnlySet<Guid> ClaimedIds);

/// <summary>Wire names of the realtime notification types the launcher presents.</summary>
public static class LauncherRealtimeNotificationTypes
{
    public const string FriendOnline = "social_friend_online";
    public const string FriendRequest = "social_friend_request";
    public const string FriendGameStarted = "social_friend_game_started";
    public const string GameInvite = "social_game_invite";
    public const string VoiceInvite = "social_voice_invite";
    public const string TicketUpdate = "support_ticket_update";
    public const string DirectMessage = "social_direct_message";
}

/// <summary>Localized one-line presence of a member, as the friend lists show it.</summary>
public static class SocialPresenceDisplay
{
    /// <summary>
    /// Hidden presence wins over the reported value; an unknown value reads as offline. In game
    /// shows the game's name, else its slug.
    /// </summary>
    public static string Label(LocalizationService localizer, string? presence, bool hidden, string? gameSlug, string? gameName)
    {
        bool fa = localizer.IsPersian;
        if (hidden) return fa ? "وضعیت پنهان" : "Status hidden";
        return presence switch
        {
            "online" => fa ? "آنلاین" : "Online",
            "away" => fa ? "دور از سیستم" : "Away",
            "in_voice" => fa ? "در گفت‌وگوی صوتی" : "In voice",
            "in_game" when (gameName ?? gameSlug) is { } game => (fa ? "در حال بازی " : "Playing ") + game,
            "in_game" => fa ? "در حال بازی" : "In game",
            _ => fa ? "آفلاین" : "Offline"
        };
    }

    /// <summary>A game slug as the site writes it: 2 to 100 lowercase ASCII letters, digits or hyphens, not starting with a hyphen.</summary>
    public static bool IsSafeGameSlug(string? value) =>
        value is { Length: >= 2 and <= 100 } && value[0] is >= 'a' and <= 'z' or >= '0' and <= '9' &&
        value.All(character => character is >= 'a' and <= 'z' or >= '0' and <= '9' or '-');
}
