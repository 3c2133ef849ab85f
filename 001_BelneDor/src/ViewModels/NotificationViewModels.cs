/*
 * View models that wrap social data (profile summaries, friend requests, voice and game invites,
 * community links, game activity and voice-room members) for data binding. Most keep the model
 * plus a LocalizationService and compute display text each time it is read. Actions come in as
 * Func<Guid, Task> callbacks, which are bound into commands that pass the item's own id, leaving
 * the real work to the caller. Types that raise change notifications offer RefreshLocalization so
 * a parent can re-raise language-dependent labels. Voice members keep mutable state that Apply*
 * methods update, ignoring data meant for another id.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using BelneDor.Services;
using BelneDor.Services.Api;
using BelneDor.Services.Social;

namespace BelneDor.ViewModels;

/// <summary>
/// Read-through projection of a SocialProfileSummary: every property forwards to the model, so it
/// reflects the model as given at construction.
/// </summary>
public sealed class SocialUserItemViewModel : ObservableObject
{
    private readonly SocialProfileSummary _model;
    private readonly LocalizationService _localizer;

    internal SocialUserItemViewModel(
        SocialProfileSummary model,
        LocalizationService localizer,
        Func<Guid, Task> openProfile,
        Func<Guid, Task>? unblock = null)
    {
        _model = model;
        _localizer = localizer;
        OpenProfileCommand = new AsyncRelayCommand(_ => openProfile(PublicId));
        // With no unblock callback, the second lambda reports the command as unavailable, and the
        // execute lambda still returns a completed task as a guard.
        UnblockCommand = new AsyncRelayCommand(
            _ => unblock is null ? Task.CompletedTask : unblock(PublicId),
            _ => unblock is not null);
    }

    public Guid PublicId => _model.PublicId;
    public string Username => _model.Username;
    public string DisplayName => _model.DisplayName;
    public Uri AvatarUri => _model.AvatarUri;
    public IReadOnlyList<SocialBadge> Badges => _model.Badges;
    public string Presence => _model.Presence;
    public string? CurrentGameSlug => _model.CurrentGameSlug;
    internal SocialProfileSummary Summary => _model;
    /// <summary>
    /// Computed on every read, so a language switch only shows once RefreshLocalization raises the
    /// change notification.
    /// </summary>
    public string PresenceLabel => SocialPresenceDisplay.Label(
        _localizer,
        Presence,
        _model.PresenceHidden,
        _model.CurrentGameSlug,
        _model.CurrentGameName);
    /// <summary>
    /// Uses the raw Presence string and ignores PresenceHidden; "offline", an unknown value or
    /// different casing all count as not online.
    /// </summary>
    public bool IsOnline => Presence is "online" or "away" or "in_game" or "in_voice";
    public AsyncRelayCommand OpenProfileCommand { get; }
    public AsyncRelayCommand UnblockCommand { get; }

    /// <summary>
    /// Only PresenceLabel depends on the language; the other properties read straight from the
    /// model.
    /// </summary>
    internal void RefreshLocalization()
    {
        OnPropertyChanged(nameof(PresenceLabel));
    }
}

public sealed class FriendRequestItemViewModel : ObservableObject
{
    private readonly FriendRequest _model;
    private readonly LocalizationService _localizer;

    internal FriendRequestItemViewModel(
        FriendRequest model,
        LocalizationService localizer,
        Func<Guid, Task> accept,
        Func<Guid, Task> decline,
        Func<Guid, Task> cancel,
        Func<Guid, Task> openProfile)
    {
        _model = model;
        _localizer = localizer;
        // Built without an unblock callback, so the nested user's UnblockCommand can never execute
        // here.
        User = new SocialUserItemViewModel(model.User, localizer, openProfile);
        AcceptCommand = new AsyncRelayCommand(_ => accept(Id));
        DeclineCommand = new AsyncRelayCommand(_ => decline(Id));
        CancelCommand = new AsyncRelayCommand(_ => cancel(Id));
    }

    public Guid Id => _model.Id;
    public SocialUserItemViewModel User { get; }
    /// <summary>
    /// Only an exact "incoming" match counts as incoming; any other Direction, including null,
    /// makes the request outgoing.
    /// </summary>
    public bool IsIncoming => _model.Direction == "incoming";
    public bool IsOutgoing => !IsIncoming;
    /// <summary>
    /// Empty when there is no expiry; otherwise the time is converted to local time and placed into
    /// the localized template. In this custom format "/" and ":" become the current culture's date
    /// and time separators.
    /// </summary>
    public string ExpiresLabel => _model.ExpiresAt is null
        ? string.Empty : string.Format(CultureInfo.CurrentCulture, _localizer["SocialInviteExpires"],
            _model.ExpiresAt.Value.ToLocalTime().ToString("yyyy/MM/dd HH:mm"));
    public AsyncRelayCommand AcceptCommand { get; }
    public AsyncRelayCommand DeclineCommand { get; }
    public AsyncRelayCommand CancelCommand { get; }

    /// <summary>
    /// Cascades to the nested user so its presence label follows the new language too.
    /// </summary>
    internal void RefreshLocalization()
    {
        User.RefreshLocalization();
        OnPropertyChanged(nameof(ExpiresLabel));
    }
}

/// <summary>
/// Copies the invite's values once and raises no change notifications; the localizer is used only
/// by the nested sender.
/// </summary>
public sealed class VoiceInviteItemViewModel
{
    internal VoiceInviteItemViewModel(
        VoiceInviteSummary model,
        LocalizationService localizer,
        Func<Guid, Task> accept,
        Func<Guid, Task> openProfile)
    {
        Id = model.Id;
        RoomName = model.RoomName;
        Sender = new SocialUserItemViewModel(model.Sender, localizer, openProfile);
        ExpiresAt = model.ExpiresAt;
        AcceptCommand = new AsyncRelayCommand(_ => accept(Id));
    }

    public Guid Id { get; }
    public string RoomName { get; }
    public SocialUserItemViewModel Sender { get; }
    public DateTimeOffset ExpiresAt { get; }
    public AsyncRelayCommand AcceptCommand { get; }
}

/// <summary>
/// Snapshot of a game invite, like the voice invite, with an extra decline action; the localizer is
/// likewise only used for the sender.
/// </summary>
public sealed class GameInviteItemViewModel
{
    internal GameInviteItemViewModel(
        GameInviteSummary model,
        LocalizationService localizer,
        Func<Guid, Task> accept,
        Func<Guid, Task> decline,
        Func<Guid, Task> openProfile)
    {
        Id = model.Id;
        ServerName = model.ServerName;
        GameName = model.GameName;
        Sender = new SocialUserItemViewModel(model.Sender, localizer, openProfile);
        ExpiresAt = model.ExpiresAt;
        AcceptCommand = new AsyncRelayCommand(_ => accept(Id));
        DeclineCommand = new AsyncRelayCommand(_ => decline(Id));
    }

    public Guid Id { get; }
    public string ServerName { get; }
    public string GameName { get; }
    public SocialUserItemViewModel Sender { get; }
    public DateTimeOffset ExpiresAt { get; }
    public AsyncRelayCommand AcceptCommand { get; }
    public AsyncRelayCommand DeclineCommand { get; }
}

public sealed record SocialInviteServerItem(Guid Id, string GameSlug, string Label)
{
    /// <summary>
    /// Returning Label lets list or combo controls that show the record without a template display
    /// the label text.
    /// </summary>
    public override string ToString() => Label;
}

public sealed class SocialCommunityItemViewModel
{
    private readonly ICommunityLinkLauncher _launcher;
    private readonly LauncherCommunitySummary _model;
    private readonly LocalizationService _localizer;

    internal SocialCommunityItemViewModel(
        LauncherCommunitySummary model,
        LocalizationService localizer,
        ICommunityLinkLauncher launcher)
    {
        _model = model;
        _localizer = localizer;
        _launcher = launcher;
        // Synchronous command that passes the community's type and URI to the launcher, which
        // decides how to open it.
        OpenCommand = new RelayCommand(_ => _launcher.Open(_model.Type, _model.Uri));
    }

    public string Type => _model.Type;
    /// <summary>
    /// Falls back to the Persian name whenever the UI is Persian or the English name is blank, e.g.
    /// an English UI with NameEn "" shows NameFa.
    /// </summary>
    public string Name => _localizer.IsPersian || string.IsNullOrWhiteSpace(_model.NameEn)
        ? _model.NameFa : _model.NameEn;
    public Uri Uri => _model.Uri;
    public RelayCommand OpenCommand { get; }
}

public sealed class SocialProfileGameItemViewModel
{
    private readonly SocialGameActivity _model;
    private readonly LocalizationService _localizer;

    internal SocialProfileGameItemViewModel(SocialGameActivity model, LocalizationService localizer)
    {
        _model = model;
        _localizer = localizer;
    }

    public string Slug => _model.Slug;
    public string Name => _model.Name;
    public Uri? IconUri => _model.IconUri;
    public string PlaytimeLabel
    {
        get
        {
            // A null playtime means it is hidden, so only the hidden text is shown.
            if (_model.PlaytimeSeconds is null)
            {
                return _localizer["SocialPlaytimeHidden"];
            }

            // Hours are fractional: 5400 seconds gives 1.5, and the localized template decides how
            // it is rounded.
            var hours = _model.PlaytimeSeconds.Value / 3600d;
            // "managed_server" and "mixed" get their own labels; null or any other source falls
            // back to the launcher label.
            var source = _model.PlaytimeSource switch
            {
                "managed_server" => "SocialPlaytimeVerified",
                "mixed" => "SocialPlaytimeMixed",
                _ => "SocialPlaytimeLauncher",
            };
            var tracked = _localizer[source];
            var approximate = _model.PlaytimeApproximate ? _localizer["SocialPlaytimeApproximate"] : string.Empty;
            // Trim removes the trailing space left when the approximate marker is empty.
            return string.Format(CultureInfo.CurrentCulture, _localizer["SocialPlaytimeHours"], hours, tracked, approximate)
                .Trim();
        }
    }
}

public sealed class VoiceMemberItemViewModel : ObservableObject
{
    /// <summary>
    /// Called only when the Volume setter actually changes the value, not for updates from
    /// ApplyWebState.
    /// </summary>
    private readonly Action _settingsChanged;
    private int _volume;
    private bool _speaking;
    private string _displayName;
    private Uri? _avatarUri;
    private IReadOnlyList<SocialBadge> _badges = Array.Empty<SocialBadge>();

    internal VoiceMemberItemViewModel(
        Guid publicId,
        int volume,
        Action settingsChanged,
        Func<Guid, Task> openProfile,
        SocialProfileSummary? summary = null)
    {
        PublicId = publicId;
        // Volume is kept within 0 to 200, so 250 becomes 200.
        _volume = Math.Clamp(volume, 0, 200);
        // Until a summary arrives, the display name is the first 8 hex digits of the id in "N"
        // format.
        _displayName = publicId.ToString("N")[..8];
        _settingsChanged = settingsChanged;
        OpenProfileCommand = new AsyncRelayCommand(_ => openProfile(PublicId));
        if (summary is not null)
        {
            ApplySummary(summary);
        }
    }

    public Guid PublicId { get; }
    public string PublicIdLabel => PublicId.ToString("D");
    public string DisplayName => _displayName;
    public Uri? AvatarUri => _avatarUri;
    public IReadOnlyList<SocialBadge> Badges => _badges;
    public bool Speaking
    {
        get => _speaking;
        internal set => SetProperty(ref _speaking, value);
    }
    public int Volume
    {
        get => _volume;
        set
        {
            // The value is clamped before comparing: at 200, setting 300 clamps back to 200, so
            // SetProperty sees no change and the callback does not run.
            if (SetProperty(ref _volume, Math.Clamp(value, 0, 200)))
            {
                _settingsChanged();
            }
        }
    }
    public AsyncRelayCommand OpenProfileCommand { get; }

    /// <summary>
    /// Data for another member is ignored, so a caller can offer one summary to every member.
    /// </summary>
    internal void ApplySummary(SocialProfileSummary summary)
    {
        if (summary.PublicId != PublicId)
        {
            return;
        }

        _displayName = summary.DisplayName;
        _avatarUri = summary.AvatarUri;
        _badges = summary.Badges;
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(AvatarUri));
        OnPropertyChanged(nameof(Badges));
    }

    internal void ApplyProfile(SocialProfile profile)
    {
        if (profile.PublicId != PublicId)
        {
            return;
        }

        _displayName = profile.DisplayName;
        _avatarUri = profile.AvatarUri;
        _badges = profile.Badges;
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(AvatarUri));
        OnPropertyChanged(nameof(Badges));
    }

    /// <summary>
    /// Writes the fields directly rather than through the Volume and Speaking setters, so remote
    /// state never triggers _settingsChanged. It still clamps the volume and raises all five
    /// notifications even when nothing changed.
    /// </summary>
    internal void ApplyWebState(VoiceWebMemberState state)
    {
        if (state.PublicId != PublicId)
        {
            return;
        }

        _displayName = state.DisplayName;
        _avatarUri = state.AvatarUri;
        _badges = state.Badges;
        _speaking = state.Speaking;
        _volume = Math.Clamp(state.Volume, 0, 200);
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(AvatarUri));
        OnPropertyChanged(nameof(Badges));
        OnPropertyChanged(nameof(Speaking));
        OnPropertyChanged(nameof(Volume));
    }
}
