namespace BelneDor.Services.Social;

public sealed record SocialPrivacyPreferences(
    SocialVisibility PresenceVisibility,
    SocialVisibility GameActivityVisibility);

public sealed record SocialNotificationPreferences(
    bool FriendOnline,
    bool FriendRequests,
    bool FriendGameStarted,
    bool GameInvites,
    bool VoiceInvites,
    bool DirectMessages,
    bool TicketUpdates,
    bool WebsiteEnabled,
    bool LauncherEnabled,
    bool WindowsToasts,
    bool DndWhilePlaying,
    bool DndAllowDirectInvites);

/// <summary>
/// Records compare by value, so equal flags and visibilities make equal preferences; each
/// notification flag is stored independently.
/// </summary>
public sealed record SocialPreferences(
    SocialPrivacyPreferences Privacy,
    SocialNotificationPreferences Notifications);
