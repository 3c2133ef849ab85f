/*
 * Immutable records carry launcher data: per-server preference flags with last view and launch
 * times, partial preference updates, and LAN rooms with their members.
 */
namespace BelneDor.Services.Api;

public sealed record LauncherGameServerPreference(
    Guid ServerId,
    bool Favorite,
    bool NotifyOnline,
    bool NotifySlotAvailable,
    DateTimeOffset? LastViewedAt,
    DateTimeOffset? LastLaunchedAt);

/// <summary>
/// A null field carries no change for that setting.
/// </summary>
public sealed record LauncherGameServerPreferenceChange(
    bool? Favorite = null,
    bool? NotifyOnline = null,
    bool? NotifySlotAvailable = null)
{
    /// <summary>
    /// Tests presence, not value: setting only Favorite = false still yields true, while all three
    /// left null yields false.
    /// </summary>
    public bool HasChange => Favorite.HasValue || NotifyOnline.HasValue || NotifySlotAvailable.HasValue;
}

public sealed record LauncherLanRoom(
    Guid Id, string Code, string Name, string? GameSlug, string? GameName,
    string HostUsername, int MemberCount, int MaxMembers, int StateVersion,
    bool IsMember, bool IsHost, bool PasswordRequired, string Status,
    Guid? ConversationId, IReadOnlyList<LauncherLanMember> Members,
    bool TransportReady, string? TransportReason);

public sealed record LauncherLanMember(Guid PublicId, string Username, string Role, bool Online);
