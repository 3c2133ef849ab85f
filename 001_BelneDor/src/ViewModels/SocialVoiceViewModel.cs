/*
 * Backs the launcher's social and voice screen: friends, friend requests, blocking, reporting,
 * voice and game invites, friend search, the signed-in member's own profile images, and the
 * settings of an embedded voice session. Each server call goes through RunAsync, which lets only
 * one action run at a time under IsBusy, maps failures to StatusMessage and replays a refresh that
 * was asked for while busy. Most writes go through MutateAndRefreshAsync, which reloads the full
 * social state with RefreshCoreAsync once the change succeeds. Results are dropped when the
 * account generation captured at the start of a call no longer matches, or, for the own profile,
 * when _ownProfileRevision has moved. Host code feeds in catalog snapshots, voice-web state and
 * device lists, and listens to the ticket, reset, settings, invite and chat events raised here.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using BelneDor.Services;
using BelneDor.Services.Api;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BelneDor.Services.Social;

namespace BelneDor.ViewModels;

public sealed class SocialVoiceViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Root of every cancellation token in this type; linked sources hang off it, so cancelling it
    /// in DisposeAsync stops all outstanding calls at once.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly LocalizationService _localizer;
    /// <summary>
    /// Invite-eligible game servers from the latest snapshot, keyed by parsed id; sending and
    /// accepting game invites are both checked against this map.
    /// </summary>
    private readonly Dictionary<Guid, LauncherGameServerSummary> _allowedServers = [];
    private readonly LauncherAuthService _auth;
    private readonly ILauncherSocialApi _api;
    private readonly IDiscordSocialPresence _discord;
    private readonly ICommunityLinkLauncher _communityLauncher;
    private readonly SocialPresenceStateController? _presenceState;
    /// <summary>
    /// Time source for freshness and throttle checks; the constructor puts UtcNow here when none is
    /// passed, so tests can supply a fixed clock.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// FetchedAt of the snapshot that filled _allowedServers, passed with the current time to every
    /// server freshness check.
    /// </summary>
    private DateTimeOffset _gameServerSnapshotFetchedAt;
    /// <summary>
    /// Token source of the current full refresh; it is replaced on each refresh and cancelled when
    /// the signed-in account changes.
    /// </summary>
    private CancellationTokenSource? _refreshCancellation;
    /// <summary>
    /// Last account generation this view model reacted to, so SessionChanged ignores events that
    /// leave the account unchanged.
    /// </summary>
    private long _observedAccountGeneration;
    /// <summary>
    /// Set when a refresh is asked for while another action holds IsBusy; the finally block of
    /// RunAsync reads it and starts the deferred refresh.
    /// </summary>
    private bool _refreshRequested;
    private bool _noiseSuppression = true;
    private bool _echoCancellation = true;
    private SocialProfile? _selectedProfile;
    private SocialProfile? _ownProfile;
    /// <summary>
    /// Timeout source of the own-profile fetch in flight; compared by reference so that only that
    /// fetch clears the loading state.
    /// </summary>
    private CancellationTokenSource? _ownProfileCancellation;
    /// <summary>
    /// Time of the last own-profile fetch attempt, used for the 60-second throttle of unforced
    /// refreshes.
    /// </summary>
    private DateTimeOffset _ownProfileCheckedAt;
    /// <summary>
    /// Bumped by uploads and by ClearSocialData; an own-profile fetch that sees a different value
    /// when it returns drops its result.
    /// </summary>
    private long _ownProfileRevision;
    private bool _ownProfileImagesLoading;
    private bool _ownProfileRefreshFailed;
    private string _friendTarget = string.Empty;
    private bool _isBusy;
    private string _statusMessage = string.Empty;
    private bool _hasError;
    private bool _voiceCapabilityAvailable;
    private bool _chatCapabilityAvailable;
    private bool _browserRuntimeReady;
    private string _browserRuntimeReason = "not_initialized";
    private bool _embeddedVoiceConnected;
    private Guid? _currentVoiceRoomId;
    private bool _muted;
    private bool _deafened;
    private string _reportNote = string.Empty;
    private bool _isReportConfirmed;
    private SocialReportCategory _reportCategory = SocialReportCategory.Toxic;
    private SocialReportContext _reportContext;
    /// <summary>
    /// Idempotency id for the report being written, reused across retries while
    /// _pendingReportFingerprint matches the form.
    /// </summary>
    private Guid? _pendingReportRequestId;
    private string? _pendingReportFingerprint;
    private VoiceQualityPreset _selectedQuality = VoiceQualityPreset.Balanced;
    private SocialUserItemViewModel? _selectedInviteFriend;
    private SocialInviteServerItem? _selectedInviteServer;
    private VoiceDeviceOption? _selectedMicrophone;
    private VoiceDeviceOption? _selectedOutput;
    private SocialLocalizedOption<VoiceQualityPreset>? _selectedQualityOption;
    private SocialLocalizedOption<SocialReportCategory>? _selectedReportCategoryOption;
    private SocialLocalizedOption<SocialReportContext>? _selectedReportContextOption;
    private bool _disposed;
    /// <summary>
    /// Null when no WPF Application exists, in which case no periodic friend polling runs.
    /// </summary>
    private readonly DispatcherTimer? _friendsTimer;
    private string _friendSearchStatus = string.Empty;
    /// <summary>
    /// Cancels a friend search in flight when the query text changes or the session is cleared.
    /// </summary>
    private CancellationTokenSource? _friendSearchCancellation;
    private bool _friendSearchBusy;
    public ObservableCollection<SocialUserItemViewModel> Friends { get; } = [];
    public ObservableCollection<SocialUserItemViewModel> FriendSearchResults { get; } = [];
    public ObservableCollection<SocialUserItemViewModel> Blocked { get; } = [];
    public ObservableCollection<FriendRequestItemViewModel> IncomingRequests { get; } = [];
    public ObservableCollection<FriendRequestItemViewModel> OutgoingRequests { get; } = [];
    public ObservableCollection<VoiceInviteItemViewModel> VoiceInvites { get; } = [];
    public ObservableCollection<GameInviteItemViewModel> GameInvites { get; } = [];
    public ObservableCollection<SocialCommunityItemViewModel> Community { get; } = [];
    public ObservableCollection<SocialInviteServerItem> InviteServers { get; } = [];
    public ObservableCollection<SocialProfileGameItemViewModel> ProfileGames { get; } = [];
    public ObservableCollection<VoiceMemberItemViewModel> VoiceMembers { get; } = [];
    public ObservableCollection<VoiceDeviceOption> Microphones { get; } = [];
    public ObservableCollection<VoiceDeviceOption> Outputs { get; } = [];
    public ObservableCollection<SocialLocalizedOption<VoiceQualityPreset>> QualityOptions { get; } = [];
    public ObservableCollection<SocialLocalizedOption<SocialReportCategory>> ReportCategoryOptions { get; } = [];
    public ObservableCollection<SocialLocalizedOption<SocialReportContext>> ReportContextOptions { get; } = [];

    /// <summary>
    /// Wires the services, builds one command per user action with its CanExecute rule, subscribes
    /// to session and language changes, and starts a 15-second friend poll on the UI dispatcher.
    /// </summary>
    public SocialVoiceViewModel(
        LocalizationService localizer,
        TeamSpeakLauncherService teamSpeak,
        LauncherAuthService auth,
        ILauncherSocialApi api,
        ILauncherNativeChatApi nativeChatApi,
        IDiscordSocialPresence discord,
        ICommunityLinkLauncher communityLauncher,
        SocialPresenceStateController? presenceState = null,
        Func<DateTimeOffset>? clock = null)
    {
        _localizer = localizer;
        _auth = auth;
        _api = api;
        _discord = discord;
        _communityLauncher = communityLauncher;
        _presenceState = presenceState;
        // With no clock injected, time is read from DateTimeOffset.UtcNow.
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        // Seeds the generation check in SessionChanged, so the first event for the account already
        // signed in does not wipe the data.
        _observedAccountGeneration = _auth.CaptureAccount().Generation;
        TeamSpeak = new VoiceLobbyViewModel(localizer, teamSpeak);
        Chat = new ChatHubViewModel(localizer, auth, nativeChatApi);
        // Manual refresh is disabled while any other action holds IsBusy, since RunAsync would
        // drop it anyway.
        RefreshCommand = new AsyncRelayCommand(_ => RefreshAsync(), _ => CanUseSocial && !IsBusy);
        UploadAvatarCommand = new AsyncRelayCommand(_ => UploadProfileImageAsync("avatar"), _ => CanEditOwnProfile);
        UploadCoverCommand = new AsyncRelayCommand(_ => UploadProfileImageAsync("cover"), _ => CanEditOwnProfile);
        // Forced refresh ignores the 60-second throttle but is still disabled while a profile
        // fetch is loading.
        RefreshOwnProfileCommand = new AsyncRelayCommand(_ => RefreshOwnProfileAsync(true), _ => CanUseSocial && !OwnProfileImagesLoading);
        OpenChatCommand = new RelayCommand(_ => RequestChat(), _ => CanOpenChat);
        // Accepts either a raw member id or a user row; any other parameter type makes CanExecute
        // false, so the null branch is only reached if Execute is called directly.
        OpenDirectChatCommand = new RelayCommand(parameter =>
            RequestChat(parameter switch
            {
                Guid id => id,
                SocialUserItemViewModel user => user.PublicId,
                _ => null
            }),
            parameter => CanOpenChat
                && parameter is Guid or SocialUserItemViewModel);
        SendFriendRequestCommand = new AsyncRelayCommand(_ => SendFriendRequestAsync(), _ => CanSendFriendRequest);
        // Search needs between 2 and 64 characters after trimming; a search already running
        // disables the command instead of queueing another.
        SearchFriendsCommand = new AsyncRelayCommand(_ => SearchFriendsAsync(), _ => CanUseSocial && FriendTarget.Trim().Length is >= 2 and <= 64 && !FriendSearchBusy);
        SelectFriendSearchResultCommand = new RelayCommand(parameter =>
        {
            if (parameter is SocialUserItemViewModel user)
            {
                // Setting FriendTarget cancels any search and clears the result list through its
                // setter, before the chosen member's profile is loaded.
                FriendTarget = user.Username;
                _ = OpenProfileAsync(user.PublicId);
            }
        });
        RemoveFriendCommand = new AsyncRelayCommand(_ => RemoveFriendAsync(), _ => CanRemoveFriend);
        BlockCommand = new AsyncRelayCommand(_ => BlockAsync(), _ => CanBlock);
        UnblockCommand = new AsyncRelayCommand(_ => UnblockAsync(), _ => CanUnblock);
        ReportCommand = new AsyncRelayCommand(_ => ReportAsync(), _ => CanReport);
        SendVoiceInviteCommand = new AsyncRelayCommand(_ => SendVoiceInviteAsync(), _ => CanSendVoiceInvite);
        SendGameInviteCommand = new AsyncRelayCommand(_ => SendGameInviteAsync(), _ => CanSendGameInvite);
        LeaveEmbeddedVoiceCommand = new RelayCommand(_ => RequestEmbeddedReset(), _ => EmbeddedVoiceConnected);
        // Both handlers are removed again in DisposeAsync; without that, the long-lived services
        // would keep this instance alive.
        _auth.SessionChanged += SessionChanged;
        _localizer.PropertyChanged += LocalizationChanged;
        // Fills the three option lists and their selections from the default quality, category and
        // context before any view binds to them.
        BuildLocalizedOptions();

        var friendsDispatcher = Application.Current?.Dispatcher;
        if (friendsDispatcher is not null)
        {
            // Background priority lets the poll tick yield to input and rendering on the UI
            // thread.
            _friendsTimer = new DispatcherTimer(DispatcherPriority.Background, friendsDispatcher)
            { Interval = TimeSpan.FromSeconds(15) };
            _friendsTimer.Tick += FriendsTimerTick;
            _friendsTimer.Start();
        }
    }

    public event EventHandler<VoiceTicketIssuedEventArgs>? VoiceTicketIssued;
    public event EventHandler? VoiceSessionResetRequested;
    public event EventHandler<VoiceSettingsChangedEventArgs>? VoiceSettingsChanged;
    public event EventHandler<ManagedGameInviteAcceptedEventArgs>? ManagedGameInviteAccepted;
    public event EventHandler<ChatOpenRequestedEventArgs>? ChatOpenRequested;
    public AsyncRelayCommand UploadAvatarCommand { get; }
    public AsyncRelayCommand UploadCoverCommand { get; }
    public AsyncRelayCommand RefreshOwnProfileCommand { get; }
    /// <summary>
    /// Only APIs that also implement the profile media interface support uploads, so the avatar and
    /// cover commands stay disabled otherwise.
    /// </summary>
    public bool CanEditOwnProfile => IsSignedIn && !IsBusy && _api is ILauncherSocialProfileMediaApi;
    public Uri? OwnAvatarUri => _ownProfile?.AvatarUri;
    public Uri? OwnCoverUri => _ownProfile?.CoverUri;
    public IReadOnlyList<SocialBadge> OwnBadges => _ownProfile?.Badges ?? Array.Empty<SocialBadge>();
    public bool OwnProfileImagesLoading => _ownProfileImagesLoading;
    /// <summary>
    /// Checks run in order: signed out, loading, last refresh failed, profile present; if none
    /// applies the status is empty.
    /// </summary>
    public string OwnProfileImageStatus => !IsSignedIn ? string.Empty
        : _ownProfileImagesLoading ? (_localizer.IsPersian ? "در حال همگام‌سازی پروفایل…" : "Syncing profile…")
        : _ownProfileRefreshFailed ? (_localizer.IsPersian ? "پروفایل به‌روز نشد؛ دوباره تلاش کنید." : "Profile could not refresh. Try again.")
        : _ownProfile is not null ? (_localizer.IsPersian ? "پروفایل با سایت همگام است." : "Profile synced with website.") : string.Empty;

    public LocalizationService L => _localizer;
    public VoiceLobbyViewModel TeamSpeak { get; }
    public ChatHubViewModel Chat { get; }
    public AsyncRelayCommand SearchFriendsCommand { get; }
    public RelayCommand SelectFriendSearchResultCommand { get; }

    public bool FriendSearchBusy
    {
        get => _friendSearchBusy;
        // Raises CanExecuteChanged only on a real change, because the search command's rule reads
        // this flag.
        private set { if (SetProperty(ref _friendSearchBusy, value)) SearchFriendsCommand.RaiseCanExecuteChanged(); }
    }

    public string FriendSearchStatus
    {
        get => _friendSearchStatus;
        private set => SetProperty(ref _friendSearchStatus, value);
    }

    public string FriendSearchLabel => _localizer.IsPersian ? "پیدا کردن بازیکن" : "Find player";
    public AsyncRelayCommand RefreshCommand { get; }
    public RelayCommand OpenChatCommand { get; }
    public RelayCommand OpenDirectChatCommand { get; }
    public AsyncRelayCommand SendFriendRequestCommand { get; }
    public AsyncRelayCommand RemoveFriendCommand { get; }
    public AsyncRelayCommand BlockCommand { get; }
    public AsyncRelayCommand UnblockCommand { get; }
    public AsyncRelayCommand ReportCommand { get; }
    public AsyncRelayCommand SendVoiceInviteCommand { get; }
    public AsyncRelayCommand SendGameInviteCommand { get; }
    public RelayCommand LeaveEmbeddedVoiceCommand { get; }
    public bool IsSignedIn => _auth.IsSignedIn;
    public bool CanUseSocial => IsSignedIn && !_disposed;
    public bool CanOpenChat => CanUseSocial && ChatCapabilityAvailable;
    public bool IsBusy
    {
        get => _isBusy;
        private set { if (SetProperty(ref _isBusy, value)) RaiseCommands(); }
    }

    public bool HasError
    {
        get => _hasError;
        private set => SetProperty(ref _hasError, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set { if (SetProperty(ref _statusMessage, value)) OnPropertyChanged(nameof(HasStatus)); }
    }

    /// <summary>
    /// Reads StatusMessage, which raises HasStatus itself, so no separate notification is needed
    /// here.
    /// </summary>
    public bool HasStatus => StatusMessage.Length > 0;
    public bool HasFriends => Friends.Count > 0;
    public bool HasIncomingRequests => IncomingRequests.Count > 0;
    public bool HasOutgoingRequests => OutgoingRequests.Count > 0;
    public bool HasBlocked => Blocked.Count > 0;
    public bool HasVoiceInvites => VoiceInvites.Count > 0;
    public bool HasGameInvites => GameInvites.Count > 0;
    public bool HasSelectedProfile => SelectedProfile is not null;
    /// <summary>
    /// A profile can be reported only when it is not the signed-in member's own; IsOwnProfile is
    /// false while signed out.
    /// </summary>
    public bool HasReportTarget => SelectedProfile is not null && !IsOwnProfile(SelectedProfile.PublicId);
    public string ReportTargetLabel => !HasReportTarget ? string.Empty
        : (_localizer.IsPersian ? "گزارش دربارهٔ " : "Reporting ") + SelectedProfile!.DisplayName + " (@" + SelectedProfile.Username + ")";
    public bool HasCommunity => Community.Count > 0;
    public bool HasDetectedVoiceDevices => Microphones.Count > 0 || Outputs.Count > 0;

    public string VoiceDeviceStatusLabel => _localizer.IsPersian
        ? $"{Microphones.Count:N0} میکروفون · {Outputs.Count:N0} خروجی صدا"
        : $"{Microphones.Count:N0} microphones · {Outputs.Count:N0} outputs";

    /// <summary>
    /// The profile shown in the detail panel; every change rebuilds the game list and clears the
    /// report confirmation tied to the old target.
    /// </summary>
    public SocialProfile? SelectedProfile
    {
        get => _selectedProfile;
        private set
        {
            if (!SetProperty(ref _selectedProfile, value)) return;
            // A confirmation given for one member must not carry over to a report against another.
            IsReportConfirmed = false;
            // Clears the idempotency id, so a report against the new target gets a fresh request
            // id.
            InvalidatePendingReportIfChanged();
            ProfileGames.Clear();
            foreach (var game in value?.Games ?? [])
                ProfileGames.Add(new SocialProfileGameItemViewModel(game, _localizer));
            // These computed properties all read SelectedProfile and raise no notifications of
            // their own.
            foreach (var name in new[] { nameof(HasSelectedProfile), nameof(SelectedProfileJoinedLabel), nameof(CanRemoveFriend), nameof(CanBlock), nameof(CanUnblock), nameof(CanReport), nameof(HasReportTarget), nameof(ReportTargetLabel) })
                OnPropertyChanged(name);
            RaiseCommands();
        }
    }

    /// <summary>
    /// A profile with no JoinedAt shows the hidden-date text instead of a formatted date.
    /// </summary>
    public string SelectedProfileJoinedLabel => SelectedProfile is null ? string.Empty
        : SelectedProfile.JoinedAt is { } joinedAt
            ? string.Format(System.Globalization.CultureInfo.CurrentCulture, _localizer["SocialJoinedAt"], FormatProfileDate(joinedAt, _localizer.IsPersian))
            : _localizer["SocialJoinedAtHidden"];

    /// <summary>
    /// Turns the value to local time first, then prints year/month/day with slashes: the invariant
    /// Gregorian form, or the same layout from PersianCalendar when persian is true.
    /// </summary>
    internal static string FormatProfileDate(DateTimeOffset value, bool persian)
    {
        var local = value.ToLocalTime().DateTime;
        if (!persian)
            return local.ToString("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture);
        // PersianCalendar gives year, month and day numbers, padded here to four and two digits,
        // for example year 0987 and month 03.
        var calendar = new System.Globalization.PersianCalendar();
        return $"{calendar.GetYear(local):0000}/{calendar.GetMonth(local):00}/{calendar.GetDayOfMonth(local):00}";
    }

    /// <summary>
    /// Search and friend-request input; any edit makes earlier search results stale.
    /// </summary>
    public string FriendTarget
    {
        get => _friendTarget;
        set
        {
            // Null is stored as empty, so Trim in the CanExecute rules never sees null.
            if (!SetProperty(ref _friendTarget, value ?? string.Empty)) return;
            // Cancels the search in flight; SearchFriendsAsync then drops its result on the
            // cancelled token.
            _friendSearchCancellation?.Cancel();
            FriendSearchResults.Clear();
            FriendSearchStatus = string.Empty;
            SearchFriendsCommand.RaiseCanExecuteChanged();
            RaiseCommands();
        }
    }

    /// <summary>
    /// Friend requests allow up to 80 trimmed characters, while search stops at 64.
    /// </summary>
    public bool CanSendFriendRequest => CanUseSocial && !IsBusy && FriendTarget.Trim().Length is >= 2 and <= 80;
    public bool CanRemoveFriend => CanUseSocial && !IsBusy && SelectedProfile?.Relationship.IsFriend == true;
    public bool CanBlock => CanUseSocial && !IsBusy && SelectedProfile is not null
        && !SelectedProfile.Relationship.IsBlocked && !IsOwnProfile(SelectedProfile.PublicId);
    public bool CanUnblock => CanUseSocial && !IsBusy && SelectedProfile?.Relationship.IsBlocked == true;
    /// <summary>
    /// Every part must hold: signed in, idle, not self, confirmed, a note of 3 to 1000 trimmed
    /// characters, and a selected server when the context is Game.
    /// </summary>
    public bool CanReport => CanUseSocial && !IsBusy && SelectedProfile is not null
        && !IsOwnProfile(SelectedProfile.PublicId) && IsReportConfirmed
        && ReportNote.Trim().Length is >= 3 and <= 1000
        && (ReportContext != SocialReportContext.Game || SelectedInviteServer is not null);

    /// <summary>
    /// Has to be set again after each target change or successful submission, since both clear it.
    /// </summary>
    public bool IsReportConfirmed
    {
        get => _isReportConfirmed;
        set { if (SetProperty(ref _isReportConfirmed, value)) RaiseCommands(); }
    }

    /// <summary>
    /// Null is stored as empty; any edit drops the pending idempotency id, so a changed report is
    /// not sent under an old request id.
    /// </summary>
    public string ReportNote
    {
        get => _reportNote;
        set { if (SetProperty(ref _reportNote, value ?? string.Empty)) { InvalidatePendingReportIfChanged(); RaiseCommands(); } }
    }

    public SocialReportCategory ReportCategory
    {
        get => _reportCategory;
        // A category change also invalidates the pending report id, because the category is part
        // of the fingerprint.
        set { if (SetProperty(ref _reportCategory, value)) InvalidatePendingReportIfChanged(); }
    }

    public SocialReportContext ReportContext
    {
        get => _reportContext;
        set { if (SetProperty(ref _reportContext, value)) { InvalidatePendingReportIfChanged(); RaiseCommands(); } }
    }

    public SocialUserItemViewModel? SelectedInviteFriend
    {
        get => _selectedInviteFriend;
        set { if (SetProperty(ref _selectedInviteFriend, value)) RaiseCommands(); }
    }

    public SocialInviteServerItem? SelectedInviteServer
    {
        get => _selectedInviteServer;
        // The server is part of a Game-context report and of the send-game-invite rule, so both
        // the pending report and command states are refreshed.
        set { if (SetProperty(ref _selectedInviteServer, value)) { InvalidatePendingReportIfChanged(); RaiseCommands(); } }
    }

    /// <summary>
    /// A voice invite needs a connected embedded room, which ApplyVoiceWebState supplies, plus a
    /// selected friend.
    /// </summary>
    public bool CanSendVoiceInvite => CanUseSocial && !IsBusy && CurrentVoiceRoomId.HasValue
        && SelectedInviteFriend is not null;
    /// <summary>
    /// Freshness is checked against the clock each time this is read, so a server can become
    /// ineligible without any property change.
    /// </summary>
    public bool CanSendGameInvite => CanUseSocial && !IsBusy && SelectedInviteFriend is not null
        && IsSelectedGameInviteServerFresh();

    public bool VoiceCapabilityAvailable
    {
        get => _voiceCapabilityAvailable;
        // CanStartEmbeddedVoice reads this flag and does not notify by itself.
        private set { if (SetProperty(ref _voiceCapabilityAvailable, value)) OnPropertyChanged(nameof(CanStartEmbeddedVoice)); }
    }

    public bool ChatCapabilityAvailable
    {
        get => _chatCapabilityAvailable;
        private set
        {
            // Stops on no change; otherwise updates the status text and both chat commands, which
            // read this flag.
            if (!SetProperty(ref _chatCapabilityAvailable, value)) return;
            OnPropertyChanged(nameof(ChatLauncherStatus));
            OnPropertyChanged(nameof(CanOpenChat));
            OpenChatCommand.RaiseCanExecuteChanged();
            OpenDirectChatCommand.RaiseCanExecuteChanged();
        }
    }

    public string ChatLauncherStatus => _localizer[ChatCapabilityAvailable ? "SocialChatNativeReady" : "SocialChatUnavailable"];

    public bool BrowserRuntimeReady
    {
        get => _browserRuntimeReady;
        private set { if (SetProperty(ref _browserRuntimeReady, value)) OnPropertyChanged(nameof(CanStartEmbeddedVoice)); }
    }

    public string BrowserRuntimeReason
    {
        get => _browserRuntimeReason;
        private set => SetProperty(ref _browserRuntimeReason, value);
    }

    /// <summary>
    /// Browser runtime readiness is not part of this rule, only the voice capability, sign-in and
    /// idle state.
    /// </summary>
    public bool CanStartEmbeddedVoice => CanUseSocial && VoiceCapabilityAvailable && !IsBusy;

    public bool EmbeddedVoiceConnected
    {
        get => _embeddedVoiceConnected;
        private set
        {
            if (!SetProperty(ref _embeddedVoiceConnected, value)) return;
            // Mirrors the connection into the shared presence controller when one was passed to
            // the constructor.
            _presenceState?.SetVoiceConnected(value);
            LeaveEmbeddedVoiceCommand.RaiseCanExecuteChanged();
        }
    }

    public Guid? CurrentVoiceRoomId
    {
        get => _currentVoiceRoomId;
        private set { if (SetProperty(ref _currentVoiceRoomId, value)) RaiseCommands(); }
    }

    public VoiceQualityPreset SelectedQuality
    {
        get => _selectedQuality;
        set
        {
            if (!SetProperty(ref _selectedQuality, value)) return;
            // Sends the whole settings set to the voice client, not just the changed quality.
            PublishVoiceSettings();
        }
    }

    public SocialLocalizedOption<VoiceQualityPreset>? SelectedQualityOption
    {
        get => _selectedQualityOption;
        set
        {
            // A null option is stored but leaves SelectedQuality unchanged, so the previous preset
            // stays in force.
            if (SetProperty(ref _selectedQualityOption, value) && value is not null)
                SelectedQuality = value.Value;
        }
    }

    public bool NoiseSuppression
    {
        get => _noiseSuppression;
        set { if (SetProperty(ref _noiseSuppression, value)) PublishVoiceSettings(); }
    }

    public bool EchoCancellation
    {
        get => _echoCancellation;
        set { if (SetProperty(ref _echoCancellation, value)) PublishVoiceSettings(); }
    }

    public bool Muted
    {
        get => _muted;
        set { if (SetProperty(ref _muted, value)) PublishVoiceSettings(); }
    }

    public bool Deafened
    {
        get => _deafened;
        set { if (SetProperty(ref _deafened, value)) PublishVoiceSettings(); }
    }

    /// <summary>
    /// Read from the presence service each time; no change notification is raised when that
    /// capability changes.
    /// </summary>
    public bool DiscordPresenceAvailable => _discord.Capability.Available;

    /// <summary>
    /// Only the ready code and the missing-application-id code have their own text; any other
    /// reason code falls back to the runtime-missing message.
    /// </summary>
    public string DiscordPresenceStatus => _localizer[_discord.Capability.ReasonCode switch
    {
        "ready" => "SocialDiscordPresenceReady",
        "discord_application_id_missing" => "SocialDiscordApplicationMissing",
        _ => "SocialDiscordRuntimeMissing"
    }];

    public VoiceDeviceOption? SelectedMicrophone
    {
        get => _selectedMicrophone;
        set { if (SetProperty(ref _selectedMicrophone, value)) PublishVoiceSettings(); }
    }

    public VoiceDeviceOption? SelectedOutput
    {
        get => _selectedOutput;
        set { if (SetProperty(ref _selectedOutput, value)) PublishVoiceSettings(); }
    }

    public SocialLocalizedOption<SocialReportCategory>? SelectedReportCategoryOption
    {
        get => _selectedReportCategoryOption;
        set { if (SetProperty(ref _selectedReportCategoryOption, value) && value is not null) ReportCategory = value.Value; }
    }

    public SocialLocalizedOption<SocialReportContext>? SelectedReportContextOption
    {
        get => _selectedReportContextOption;
        set { if (SetProperty(ref _selectedReportContextOption, value) && value is not null) ReportContext = value.Value; }
    }

    /// <summary>
    /// Derives a per-identity key: the public id, else the session id, else a fixed signed-out
    /// marker, is prefixed, UTF-8 encoded and hashed with SHA-256.
    /// </summary>
    public string BrowserProfileKey
    {
        get
        {
            var session = _auth.CurrentSession;
            // Session id is printed in "D" form so the same session gives the same text each time.
            var identity = session?.Identity?.PublicId ?? session?.SessionId.ToString("D") ?? "signed-out";
            var input = Encoding.UTF8.GetBytes("landeria-voice-profile:" + identity);
            var digest = SHA256.HashData(input);
            try
            {
                // A SHA-256 digest is 32 bytes, 64 hex characters; the key is the first 32
                // lowercase characters.
                return Convert.ToHexString(digest).ToLowerInvariant()[..32];
            }
            finally
            {
                // The finally block clears the digest buffer even when formatting throws.
                Array.Clear(digest);
            }
        }
    }

    /// <summary>
    /// Starts the voice lobby initialisation first so it overlaps with the social refresh, then
    /// waits for both before publishing presence.
    /// </summary>
    public async Task InitializeAsync()
    {
        var teamSpeakInitialization = TeamSpeak.InitializeAsync();
        await RefreshAsync().ConfigureAwait(true);
        await teamSpeakInitialization.ConfigureAwait(true);
        await UpdateDiscordPresenceAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Replaces community links, capability flags and the invite server catalog from a host
    /// snapshot; a null snapshot turns the capabilities off and empties the lists.
    /// </summary>
    public void ApplySnapshot(LauncherCompositionSnapshot snapshot)
    {
        // Taken before the lists are cleared, so the member's server choice survives the rebuild
        // when that server is still listed.
        var selectedServerId = SelectedInviteServer?.Id;
        VoiceCapabilityAvailable = snapshot?.Capabilities.VoiceAvailable ?? false;
        ChatCapabilityAvailable = snapshot?.Capabilities.ChatAvailable ?? false;
        Community.Clear();
        foreach (var item in snapshot?.Community ?? [])
        {
            // Only community items of the two supported types whose link passes the URI policy
            // become rows; others are dropped.
            if ((item.Type is "discord" or "telegram")
                && SocialUriPolicy.IsAllowedCommunityLink(item.Type, item.Uri))
                Community.Add(new SocialCommunityItemViewModel(item, _localizer, _communityLauncher));
        }

        _allowedServers.Clear();
        InviteServers.Clear();
        // Stored with the servers because freshness is judged relative to this fetch time, both
        // here and later when an invite is sent or accepted.
        _gameServerSnapshotFetchedAt = snapshot?.FetchedAt ?? default;
        var now = _clock();
        foreach (var server in snapshot?.GameServers ?? [])
        {
            // Servers that cannot be launched at this moment are left out of the catalog
            // altogether.
            if (!IsGameInviteServerFresh(server, _gameServerSnapshotFetchedAt, now)) continue;
            // Ids must be a Guid in exact "D" form; any other form is skipped rather than guessed.
            if (!Guid.TryParseExact(server.Id, "D", out var serverId)) continue;
            _allowedServers[serverId] = server;
            InviteServers.Add(new SocialInviteServerItem(serverId, server.GameSlug, server.Name));
        }
        // Falls back to the first listed server, or null when none passed the filters.
        SelectedInviteServer = InviteServers.FirstOrDefault(server => server.Id == selectedServerId) ?? InviteServers.FirstOrDefault();

        OnPropertyChanged(nameof(HasCommunity));
        // Fire-and-forget; the presence method catches its own failures.
        _ = UpdateDiscordPresenceAsync();
    }

    /// <summary>
    /// Called by the host when the browser runtime has been probed; the reason code is kept for the
    /// view as given.
    /// </summary>
    public void SetBrowserRuntimeState(bool ready, string reasonCode)
    {
        BrowserRuntimeReady = ready;
        BrowserRuntimeReason = reasonCode;
        OnPropertyChanged(nameof(CanStartEmbeddedVoice));
    }

    /// <summary>
    /// Returns true only when a ticket was issued and handed to listeners; a failure, a
    /// cancellation or a busy state all yield false, since RunAsync swallows those.
    /// </summary>
    public async Task<bool> StartEmbeddedVoiceAsync(string userAgent)
    {
        // The same rule the view binds to is checked again here, because the method can be called
        // without the command.
        if (!CanStartEmbeddedVoice) return false;
        var issued = false;
        await RunAsync(async cancellationToken =>
        {
            var ticket = await _auth.ExecuteAuthorizedAsync(
                (accessToken, token) => _api.CreateVoiceLauncherTicketAsync(userAgent, accessToken, token),
                cancellationToken).ConfigureAwait(true);
            VoiceTicketIssued?.Invoke(this, new VoiceTicketIssuedEventArgs(ticket));
            issued = true;
            StatusMessage = _localizer["SocialVoiceTicketReady"];
        }).ConfigureAwait(true);
        // Stays false when RunAsync skipped the action because another one was running.
        return issued;
    }

    /// <summary>
    /// Uses the same ticket event as voice but shows no status message, and requires only sign-in
    /// and an idle state, not the voice capability.
    /// </summary>
    public async Task<bool> StartEmbeddedCommunityAsync(string userAgent)
    {
        if (!CanUseSocial || IsBusy) return false;
        // A ticket that arrives after an account switch belongs to the old account and is not
        // passed on.
        var generation = _auth.CaptureAccount().Generation;
        var issued = false;
        await RunAsync(async cancellationToken =>
        {
            var ticket = await _auth.ExecuteAuthorizedAsync(
                (accessToken, token) => _api.CreateCommunityLauncherTicketAsync(userAgent, accessToken, token),
                cancellationToken).ConfigureAwait(true);
            if (CanUseSocial && _auth.CaptureAccount().Generation == generation)
            {
                VoiceTicketIssued?.Invoke(this, new VoiceTicketIssuedEventArgs(ticket));
                issued = true;
            }
        }).ConfigureAwait(true);
        return issued;
    }

    /// <summary>
    /// Mirrors the embedded client's state into bindable properties and reconciles the member list
    /// with it; ignored after disposal.
    /// </summary>
    public void ApplyVoiceWebState(VoiceWebState state)
    {
        if (_disposed) return;
        // A room id is kept only while connected, which also disables voice invites once the
        // client leaves.
        EmbeddedVoiceConnected = state.Connected;
        CurrentVoiceRoomId = state.Connected ? state.RoomId : null;
        // Assign the backing fields directly so that reflecting the embedded media controller's
        // current state does not re-post voice settings.
        _selectedQuality = state.Quality;
        _muted = state.Muted;
        _deafened = state.Deafened;
        OnPropertyChanged(nameof(SelectedQuality));
        // Matched by value against the current options; FirstOrDefault leaves the option null if
        // no entry matches.
        _selectedQualityOption = QualityOptions.FirstOrDefault(option => option.Value == state.Quality);
        OnPropertyChanged(nameof(SelectedQualityOption));
        OnPropertyChanged(nameof(Muted));
        OnPropertyChanged(nameof(Deafened));

        // Indexes the current rows by member id, so rows of members still present are reused and
        // keep their view state.
        var existing = VoiceMembers.ToDictionary(item => item.PublicId);
        foreach (var member in state.Members)
        {
            // New members get a row wired to republish settings on volume change and to open their
            // profile, seeded with any summary already known from the social lists.
            if (!existing.TryGetValue(member.PublicId, out var item))
            {
                item = new VoiceMemberItemViewModel(
                    member.PublicId,
                    member.Volume,
                    PublishVoiceSettings,
                    OpenProfileAsync,
                    FindProfileSummary(member.PublicId));
                VoiceMembers.Add(item);
            }
            // Runs for reused and new rows alike, so each carries the latest web state.
            item.ApplyWebState(member);
            existing.Remove(member.PublicId);
        }
        // Whatever is still in the index was not in the new state, meaning that member left the
        // room.
        foreach (var stale in existing.Values)
            VoiceMembers.Remove(stale);
        // Presence text differs between in-voice and browsing, so it is refreshed after each state
        // update.
        _ = UpdateDiscordPresenceAsync();
    }

    /// <summary>
    /// Replaces both device lists and keeps each selection by device id when that device is still
    /// present, else picks the first device or null.
    /// </summary>
    public void ApplyVoiceDevices(
        IReadOnlyList<VoiceDeviceOption> microphones,
        IReadOnlyList<VoiceDeviceOption> outputs)
    {
        // Ids are read before the lists are cleared, since clearing does not reset the selected
        // objects themselves.
        var selectedMicrophone = SelectedMicrophone?.Id;
        var selectedOutput = SelectedOutput?.Id;
        Microphones.Clear();
        foreach (var microphone in microphones) Microphones.Add(microphone);
        Outputs.Clear();
        foreach (var output in outputs) Outputs.Add(output);
        // Assigning a different device publishes voice settings through the setter, so the client
        // switches to the new selection.
        SelectedMicrophone = Microphones.FirstOrDefault(device => device.Id == selectedMicrophone) ?? Microphones.FirstOrDefault();
        SelectedOutput = Outputs.FirstOrDefault(device => device.Id == selectedOutput) ?? Outputs.FirstOrDefault();
        OnPropertyChanged(nameof(HasDetectedVoiceDevices));
        OnPropertyChanged(nameof(VoiceDeviceStatusLabel));
    }

    /// <summary>
    /// A failed discovery is shown as an error in the shared status line.
    /// </summary>
    public void ReportVoiceDeviceDiscovery(bool success)
    {
        HasError = !success;
        StatusMessage = _localizer[success ? "SocialVoiceDevicesDetected" : "SocialVoiceDevicesFailed"];
    }

    /// <summary>
    /// Clears the local voice state after the embedded session has been torn down;
    /// RequestEmbeddedReset also calls it right after raising its event.
    /// </summary>
    public void NotifyEmbeddedVoiceResetComplete()
    {
        EmbeddedVoiceConnected = false;
        CurrentVoiceRoomId = null;
        VoiceMembers.Clear();
        _ = UpdateDiscordPresenceAsync();
    }

    /// <summary>
    /// Starts a full reload, unless disposed; while another action is running it only marks a
    /// refresh as wanted and returns.
    /// </summary>
    private async Task RefreshAsync()
    {
        if (_disposed) return;
        // RunAsync would reject the call while busy, so the flag is set instead and RunAsync
        // starts the refresh in its finally block.
        if (IsBusy)
        {
            _refreshRequested = true;
            return;
        }
        _refreshRequested = false;
        // A newer refresh supersedes an older one; the old source is cancelled and disposed before
        // a new one is linked to the lifetime token.
        _refreshCancellation?.Cancel();
        _refreshCancellation?.Dispose();
        _refreshCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        var cancellationToken = _refreshCancellation.Token;
        // Signed out, the lists are emptied locally and no server call is made.
        if (!IsSignedIn)
        {
            ClearSocialData();
            StatusMessage = _localizer["SocialSignInRequired"];
            return;
        }
        await RunAsync(RefreshCoreAsync, cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// Reloads own profile, friends, voice invites and game invites in that order, checking after
    /// each await that the same account is still signed in.
    /// </summary>
    private async Task RefreshCoreAsync(CancellationToken token)
    {
        var expectedAccountGeneration = _auth.CaptureAccount().Generation;
        // Throws auth_required when the token is cancelled or the account changed, stopping the
        // sequence before stale data reaches the lists; RunAsync turns that code into the sign-in
        // message.
        void EnsureCurrentSession()
        {
            token.ThrowIfCancellationRequested();
            if (!IsSignedIn || _auth.CaptureAccount().Generation != expectedAccountGeneration)
                throw new LauncherApiException("auth_required", null, null, null, null);
        }

        // Forced, so the 60-second throttle does not skip it; this call handles its own errors and
        // does not stop the rest of the refresh.
        await RefreshOwnProfileAsync(true).ConfigureAwait(true);
        EnsureCurrentSession();
        var friends = await _auth.ExecuteAuthorizedAsync(
            (accessToken, inner) => _api.GetFriendsAsync(accessToken, inner), token).ConfigureAwait(true);
        EnsureCurrentSession();
        ApplyFriends(friends);
        var voice = await _auth.ExecuteAuthorizedAsync(
            (accessToken, inner) => _api.GetVoiceInvitesAsync(accessToken, inner), token).ConfigureAwait(true);
        EnsureCurrentSession();
        ReplaceVoiceInvites(voice);
        var games = await _auth.ExecuteAuthorizedAsync(
            (accessToken, inner) => _api.GetGameInvitesAsync(accessToken, inner), token).ConfigureAwait(true);
        EnsureCurrentSession();
        ReplaceGameInvites(games);
        StatusMessage = _localizer["SocialReady"];
    }

    /// <summary>
    /// Background poll every 15 seconds; a tick is skipped while signed out or while any action is
    /// running.
    /// </summary>
    private async void FriendsTimerTick(object? sender, EventArgs e)
    {
        if (_disposed || !IsSignedIn || IsBusy) return;
        // Unforced, so the own profile is fetched at most once per 60 seconds from the poll.
        await RefreshOwnProfileAsync(false).ConfigureAwait(true);
        await RefreshFriendsAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Loads the signed-in member's profile with a 12-second timeout and applies it only if the
    /// account and revision are unchanged when the reply arrives.
    /// </summary>
    internal async Task RefreshOwnProfileAsync(bool force)
    {
        var ownId = CurrentPublicId();
        // Returns at once while another fetch is loading, and, unless forced, when the last
        // attempt was under 60 seconds ago, for example 45 seconds.
        if (_disposed || !IsSignedIn || ownId is null || _ownProfileImagesLoading || (!force && _clock() - _ownProfileCheckedAt < TimeSpan.FromSeconds(60))) return;
        // Generation and revision are captured before the call; a switch of account or an upload
        // during the wait makes the reply stale.
        var generation = _auth.CaptureAccount().Generation;
        var revision = _ownProfileRevision;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        // The timeout source is linked to the lifetime token, so disposal also ends the fetch.
        timeout.CancelAfter(TimeSpan.FromSeconds(12));
        _ownProfileCancellation = timeout;
        _ownProfileImagesLoading = true;
        // Set before the request, so a failed attempt also starts the 60-second throttle window.
        _ownProfileCheckedAt = _clock();
        NotifyOwnProfileStatus();
        try
        {
            var profile = await _auth.ExecuteAuthorizedAsync((access, token) => _api.GetProfileAsync(ownId.Value, access, token), timeout.Token).ConfigureAwait(true);
            timeout.Token.ThrowIfCancellationRequested();
            // A stale reply is dropped without marking failure; the finally block still clears the
            // loading flag.
            if (_disposed || !IsSignedIn || generation != _auth.CaptureAccount().Generation || revision != _ownProfileRevision) return;
            // A reply for another member is treated as an error and marks the refresh as failed
            // instead of replacing the own profile.
            if (profile.PublicId != ownId.Value)
                throw new LauncherApiException("social_profile_identity_mismatch", null, null, null, null);
            ApplyOwnProfile(profile);
            // The detail panel follows the own profile only when it is empty or already showing
            // it, so a profile the member opened stays in place.
            if (SelectedProfile is null || IsOwnProfile(SelectedProfile.PublicId)) SelectedProfile = profile;
            _ownProfileRefreshFailed = false;
        }
        catch (Exception)
        {
            // A failure counts only if it concerns the current account and revision; errors of a
            // superseded fetch leave the status alone.
            if (!_disposed && generation == _auth.CaptureAccount().Generation && revision == _ownProfileRevision && IsSignedIn)
                _ownProfileRefreshFailed = true;
        }
        finally
        {
            // ClearSocialData may already have reset these fields and a newer fetch may own them,
            // so only the fetch whose source is still stored clears the loading state.
            if (ReferenceEquals(_ownProfileCancellation, timeout))
            {
                _ownProfileCancellation = null;
                _ownProfileImagesLoading = false;
                NotifyOwnProfileStatus();
            }
        }
    }

    private void NotifyOwnProfileStatus()
    {
        OnPropertyChanged(nameof(OwnProfileImagesLoading));
        OnPropertyChanged(nameof(OwnProfileImageStatus));
        RefreshOwnProfileCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Reloads only the friend lists with a 12-second timeout; a timeout ends quietly because
    /// RunAsync ignores cancellation of its own token.
    /// </summary>
    internal async Task RefreshFriendsAsync()
    {
        if (_disposed || !IsSignedIn || IsBusy) return;
        var generation = _auth.CaptureAccount().Generation;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(12));
        await RunAsync(async token =>
        {
            var snapshot = await _auth.ExecuteAuthorizedAsync(
                (accessToken, inner) => _api.GetFriendsAsync(accessToken, inner), token).ConfigureAwait(true);
            token.ThrowIfCancellationRequested();
            // Friends from a previous account are not applied after a switch.
            if (_disposed || !IsSignedIn || _auth.CaptureAccount().Generation != generation) return;
            ApplyFriends(snapshot);
        }, timeout.Token).ConfigureAwait(true);
    }

    /// <summary>
    /// Fetches one member's profile into the detail panel; a reply for the wrong member or a
    /// changed account throws, which RunAsync shows as a failed action.
    /// </summary>
    private async Task LoadProfileCoreAsync(Guid publicId, CancellationToken cancellationToken)
    {
        var generation = _auth.CaptureAccount().Generation;
        var profile = await _auth.ExecuteAuthorizedAsync(
            (accessToken, token) => _api.GetProfileAsync(publicId, accessToken, token),
            cancellationToken).ConfigureAwait(true);
        cancellationToken.ThrowIfCancellationRequested();
        if (_disposed || !_auth.IsSignedIn || generation != _auth.CaptureAccount().Generation || profile.PublicId != publicId)
            throw new LauncherApiException("auth_session_changed", null, null, null, null);
        SelectedProfile = profile;
        // Opening one's own profile also updates the avatar, cover and badges.
        if (IsOwnProfile(profile.PublicId)) ApplyOwnProfile(profile);
        // Keeps the matching voice member row, if any, in line with the freshly loaded profile.
        VoiceMembers.FirstOrDefault(member => member.PublicId == publicId)?.ApplyProfile(SelectedProfile);
    }

    /// <summary>
    /// Looks for the member in friends, blocked users, request senders and invite senders, in that
    /// order, and returns the first summary found or null.
    /// </summary>
    private SocialProfileSummary? FindProfileSummary(Guid publicId)
    {
        var user = Friends.Concat(Blocked)
            .Concat(IncomingRequests.Select(request => request.User))
            .Concat(OutgoingRequests.Select(request => request.User))
            .Concat(VoiceInvites.Select(invite => invite.Sender))
            .Concat(GameInvites.Select(invite => invite.Sender))
            .FirstOrDefault(user => user.PublicId == publicId);
        return user?.Summary;
    }

    /// <summary>
    /// Rebuilds friends, blocked users and both request lists from the snapshot, keeping the
    /// selected invite friend by id when still a friend.
    /// </summary>
    private void ApplyFriends(SocialFriendsSnapshot snapshot)
    {
        var selectedFriendId = SelectedInviteFriend?.PublicId;
        ReplaceUsers(Friends, snapshot.Friends, blocked: false);
        ReplaceUsers(Blocked, snapshot.Blocked, blocked: true);
        IncomingRequests.Clear();
        foreach (var request in snapshot.Incoming) IncomingRequests.Add(CreateRequest(request));
        OutgoingRequests.Clear();
        foreach (var request in snapshot.Outgoing) OutgoingRequests.Add(CreateRequest(request));
        // Falls back to the first friend, or null with an empty list, which disables both invite
        // commands.
        SelectedInviteFriend = Friends.FirstOrDefault(friend => friend.PublicId == selectedFriendId) ?? Friends.FirstOrDefault();
        OnPropertyChanged(nameof(HasFriends));
        OnPropertyChanged(nameof(HasIncomingRequests));
        OnPropertyChanged(nameof(HasOutgoingRequests));
        OnPropertyChanged(nameof(HasBlocked));
    }

    /// <summary>
    /// Rebuilds a user list; only rows of blocked users get an unblock action, which runs as a
    /// mutation followed by a full refresh.
    /// </summary>
    private void ReplaceUsers(
        ObservableCollection<SocialUserItemViewModel> destination,
        IReadOnlyList<SocialProfileSummary> source,
        bool blocked)
    {
        destination.Clear();
        foreach (var user in source)
        {
            destination.Add(new SocialUserItemViewModel(
                user,
                _localizer,
                OpenProfileAsync,
                blocked ? publicId => MutateAndRefreshAsync((access, token) => _api.UnblockUserAsync(publicId, access, token)) : null));
        }
    }

    /// <summary>
    /// Each request row gets accept, decline and cancel actions, each run through
    /// MutateAndRefreshAsync, so the lists reload after the server applies the change.
    /// </summary>
    private FriendRequestItemViewModel CreateRequest(FriendRequest request) => new(
        request,
        _localizer,
        id => MutateAndRefreshAsync((access, token) => _api.AcceptFriendRequestAsync(id, access, token)),
        id => MutateAndRefreshAsync((access, token) => _api.DeclineFriendRequestAsync(id, access, token)),
        id => MutateAndRefreshAsync((access, token) => _api.CancelFriendRequestAsync(id, access, token)),
        OpenProfileAsync);

    /// <summary>
    /// Invite rows accept through AcceptVoiceInviteAsync, which also reloads the lists afterwards.
    /// </summary>
    private void ReplaceVoiceInvites(IReadOnlyList<VoiceInviteSummary> voice)
    {
        VoiceInvites.Clear();
        foreach (var invite in voice)
            VoiceInvites.Add(new VoiceInviteItemViewModel(invite, _localizer, AcceptVoiceInviteAsync, OpenProfileAsync));
        OnPropertyChanged(nameof(HasVoiceInvites));
    }

    private void ReplaceGameInvites(IReadOnlyList<GameInviteSummary> games)
    {
        GameInvites.Clear();
        foreach (var invite in games)
            GameInvites.Add(new GameInviteItemViewModel(
                invite,
                _localizer,
                AcceptGameInviteAsync,
                DeclineGameInviteAsync,
                OpenProfileAsync));
        OnPropertyChanged(nameof(HasGameInvites));
    }

    /// <summary>
    /// Shared "open profile" callback of every row type; an empty id or a signed-out state does
    /// nothing.
    /// </summary>
    private async Task OpenProfileAsync(Guid publicId)
    {
        if (!CanUseSocial || publicId == Guid.Empty) return;
        await RunAsync(cancellationToken => LoadProfileCoreAsync(publicId, cancellationToken)).ConfigureAwait(true);
    }

    /// <summary>
    /// The OwnProfileChanged event also fires with null when the session is cleared, so listeners
    /// can drop the old images.
    /// </summary>
    private void ApplyOwnProfile(SocialProfile? profile)
    {
        _ownProfile = profile;
        OwnProfileChanged?.Invoke(profile);
        OnPropertyChanged(nameof(OwnAvatarUri));
        OnPropertyChanged(nameof(OwnCoverUri));
        OnPropertyChanged(nameof(OwnBadges));
    }

    public event Action<SocialProfile?>? OwnProfileChanged;

    /// <summary>
    /// Lets the member pick and crop an image, then uploads it as avatar or cover and applies the
    /// returned profile; the prepared file is deleted afterwards.
    /// </summary>
    private async Task UploadProfileImageAsync(string kind)
    {
        // Needs the media upload interface; without it no dialog opens.
        if (!CanEditOwnProfile || _api is not ILauncherSocialProfileMediaApi uploads) return;
        // Captured before the dialogs, so an account switch while they are open stops the upload.
        var generation = _auth.CaptureAccount().Generation;
        string? path = null;
        try
        {
            // The dialog accepts only JPEG and PNG, and its title states the size limit: 5 MB for
            // the avatar, 8 MB for the cover.
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "JPEG / PNG|*.jpg;*.jpeg;*.png",
                CheckFileExists = true,
                Multiselect = false,
                Title = _localizer.IsPersian
                    ? (kind == "avatar" ? "انتخاب عکس پروفایل · حداکثر ۵ مگابایت" : "انتخاب بنر پروفایل · حداکثر ۸ مگابایت")
                    : (kind == "avatar" ? "Profile photo · up to 5 MB" : "Profile cover · up to 8 MB")
            };
            // Cancelling the dialog leaves path null and the method ends without any error.
            if (dialog.ShowDialog() == true) path = dialog.FileName;
        }
        catch
        {
            StatusMessage = _localizer["SocialActionFailed"];
            HasError = true;
        }
        if (path is null) return;
        // The crop step returns the file to upload, or null when the member cancels; failure shows
        // the invalid-crop message.
        try { path = BelneDor.Views.ProfileImageCropDialog.ChooseAndPrepare(_localizer, path, kind); }
        catch { StatusMessage = _localizer["ProfileCropInvalid"]; HasError = true; return; }
        if (path is null) return;
        try
        {
            if (!IsSignedIn || _auth.CaptureAccount().Generation != generation) return;
            // Bumping the revision before the upload makes any own-profile fetch already in flight
            // drop its older reply.
            _ownProfileRevision++;
            await RunAsync(async token =>
            {
                var profile = await _auth.ExecuteAuthorizedAsync((access, inner) => uploads.UploadProfileImageAsync(kind, path, access, inner), token).ConfigureAwait(true);
                token.ThrowIfCancellationRequested();
                // The reply must be for the signed-in member and the same account; otherwise it is
                // ignored.
                if (_disposed || !IsSignedIn || generation != _auth.CaptureAccount().Generation || !IsOwnProfile(profile.PublicId)) return;
                ApplyOwnProfile(profile);
                // Bumped again after applying, so a fetch that started during the upload cannot
                // overwrite the new image with older data.
                _ownProfileRevision++; _ownProfileRefreshFailed = false; NotifyOwnProfileStatus();
                if (SelectedProfile is null || IsOwnProfile(SelectedProfile.PublicId)) SelectedProfile = profile;
                StatusMessage = _localizer.IsPersian ? "تصویر پروفایل به‌روز شد." : "Profile image updated.";
            }).ConfigureAwait(true);
        }
        finally
        {
            // Runs on every exit from the upload step, including the early return after an account
            // switch; delete errors are ignored.
            try { if (System.IO.File.Exists(path)) System.IO.File.Delete(path); }
            catch { }
        }
    }

    /// <summary>
    /// The success callback clears FriendTarget, which also clears the search results through its
    /// setter.
    /// </summary>
    private Task SendFriendRequestAsync() => MutateAndRefreshAsync(
        (access, token) => _api.SendFriendRequestAsync(FriendTarget.Trim(), access, token),
        () => FriendTarget = string.Empty);

    /// <summary>
    /// Searches members by the trimmed text; a newer search or an edit of the text cancels this
    /// one, and results for old text or another account are dropped.
    /// </summary>
    private async Task SearchFriendsAsync()
    {
        // Needs the discovery interface; without it, or while a search is running, the call
        // returns silently.
        if (_api is not ILauncherSocialDiscoveryApi discovery || !CanUseSocial || FriendSearchBusy) return;
        var query = FriendTarget.Trim();
        var account = _auth.CaptureAccount();
        // The previous search source is cancelled and disposed before a fresh one is linked to the
        // lifetime token.
        _friendSearchCancellation?.Cancel();
        _friendSearchCancellation?.Dispose();
        _friendSearchCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        var token = _friendSearchCancellation.Token;
        FriendSearchBusy = true;
        FriendSearchStatus = _localizer.IsPersian ? "در حال جستجو…" : "Searching…";
        try
        {
            var users = await _auth.ExecuteAuthorizedAsync(
                (accessToken, cancellation) => discovery.SearchMembersAsync(query, accessToken, cancellation),
                token).ConfigureAwait(true);
            token.ThrowIfCancellationRequested();
            // Comparing against the trimmed current text drops results when the member edited the
            // box during the call.
            if (_auth.CaptureAccount().Generation != account.Generation || FriendTarget.Trim() != query) return;
            FriendSearchResults.Clear();
            foreach (var user in users)
            {
                // The signed-in member is filtered out of their own search results.
                if (!IsOwnProfile(user.PublicId))
                    FriendSearchResults.Add(new SocialUserItemViewModel(user, _localizer, OpenProfileAsync, null));
            }
            FriendSearchStatus = FriendSearchResults.Count == 0
                ? (_localizer.IsPersian ? "بازیکنی با این شناسه پیدا نشد." : "No matching player found.")
                : (_localizer.IsPersian ? "نزدیک‌ترین نتیجه اول است؛ بازیکن را انتخاب کنید." : "Best match first. Select a player.");
        }
        catch (OperationCanceledException) { }
        catch
        {
            // A failure after cancellation is not shown, since the search was already superseded.
            if (!token.IsCancellationRequested)
                FriendSearchStatus = _localizer.IsPersian ? "جستجو انجام نشد؛ دوباره تلاش کنید." : "Search failed. Please retry.";
        }
        finally { FriendSearchBusy = false; }
    }
    /// <summary>
    /// These pass the API method group; MutateSelectedProfileAsync supplies the target id.
    /// </summary>
    private Task RemoveFriendAsync() => MutateSelectedProfileAsync(_api.RemoveFriendAsync);
    /// <summary>
    /// Blocking hides the profile panel instead of reloading it.
    /// </summary>
    private Task BlockAsync() => MutateSelectedProfileAsync(_api.BlockUserAsync, hidesProfile: true);
    private Task UnblockAsync() => MutateSelectedProfileAsync(_api.UnblockUserAsync);

    /// <summary>
    /// Applies a per-member action to the selected profile; with no selection it returns a
    /// completed task and does nothing.
    /// </summary>
    private Task MutateSelectedProfileAsync(
        Func<Guid, string, CancellationToken, Task> mutation,
        bool hidesProfile = false)
    {
        if (SelectedProfile is { } profile)
        {
            // Captured now, so the action targets this member even if the selection changes while
            // it runs.
            var target = profile.PublicId;
            return MutateAndRefreshAsync((access, token) => mutation(target, access, token),
                hidesProfile ? () =>
                {
                    // Only cleared if the panel still shows the blocked member, so a profile
                    // opened meanwhile is kept.
                    if (SelectedProfile?.PublicId == target) SelectedProfile = null;
                } : null,
                hidesProfile ? null : target);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Submits a report with an idempotency id that is reused while the report content stays the
    /// same, so a retried submission carries the same request id.
    /// </summary>
    private async Task ReportAsync()
    {
        if (SelectedProfile is null) return;
        // Fingerprint joins target id, category, context and trimmed note; for example changing
        // only the note gives a different string and thus a new id.
        var fingerprint = $"{SelectedProfile.PublicId:D}|{ReportCategory}|{ReportContext}|{ReportNote.Trim()}";
        // A setter may have cleared the id without clearing the fingerprint check, so a missing id
        // also triggers a new one.
        if (_pendingReportFingerprint != fingerprint || _pendingReportRequestId is null)
        {
            _pendingReportRequestId = Guid.NewGuid();
            _pendingReportFingerprint = fingerprint;
        }
        await RunAsync(async cancellationToken =>
        {
            var receipt = await _auth.ExecuteAuthorizedAsync((accessToken, token) => _api.ReportAsync(
                new SocialReportDraft(
                    _pendingReportRequestId.Value, SelectedProfile.PublicId,
                    ReportCategory, ReportContext,
                    ReportContext == SocialReportContext.Game ? SelectedInviteServer?.GameSlug : null,
                    CurrentVoiceRoomId, null, DateTimeOffset.UtcNow, ReportNote.Trim()),
                accessToken, token), cancellationToken).ConfigureAwait(true);
            // Cleared only after a receipt arrives; after a failure the same id is kept for the
            // next attempt.
            _pendingReportRequestId = null;
            _pendingReportFingerprint = null;
            ReportNote = string.Empty;
            IsReportConfirmed = false;
            StatusMessage = string.Format(System.Globalization.CultureInfo.CurrentCulture, _localizer["SocialReportReceived"], receipt.Id);
        }).ConfigureAwait(true);
    }

    /// <summary>
    /// Accepting a voice invite is a plain mutation followed by a full refresh.
    /// </summary>
    private Task AcceptVoiceInviteAsync(Guid inviteId) => MutateAndRefreshAsync((access, token) => _api.AcceptVoiceInviteAsync(inviteId, access, token));
    /// <summary>
    /// Accepts a game invite and hands the server-approved action to the host, but only after
    /// checking it against the current server catalog.
    /// </summary>
    private async Task AcceptGameInviteAsync(Guid inviteId)
    {
        await RunAsync(async cancellationToken =>
        {
            var action = await _auth.ExecuteAuthorizedAsync((accessToken, token) => _api.AcceptGameInviteAsync(inviteId, accessToken, token), cancellationToken).ConfigureAwait(true);
            action.Validate();
            // The invited server has to exist in the latest catalog, still be launchable and
            // belong to the invite's game.
            if (!_allowedServers.TryGetValue(action.ServerId, out var server)
                || !IsGameInviteServerFresh(server, _gameServerSnapshotFetchedAt, _clock())
                || !string.Equals(server.GameSlug, action.GameId, StringComparison.Ordinal))
                throw new LauncherApiException("game_invite_catalog_mismatch", null, null, null, null);
            ManagedGameInviteAccepted?.Invoke(this, new ManagedGameInviteAcceptedEventArgs(action));
            // An accepted invite already succeeded. Refreshing only its removed row must not make a
            // stale client skip the server-approved Native game handoff.
            await RefreshCoreAsync(cancellationToken).ConfigureAwait(true);
        }).ConfigureAwait(true);
    }
    /// <summary>
    /// Declining needs no catalog check, only the mutation and refresh.
    /// </summary>
    private Task DeclineGameInviteAsync(Guid inviteId) => MutateAndRefreshAsync((access, token) => _api.DeclineGameInviteAsync(inviteId, access, token));
    /// <summary>
    /// The room id is read again inside the lambda with CurrentVoiceRoomId!.Value, not the roomId
    /// captured in the pattern.
    /// </summary>
    private Task SendVoiceInviteAsync() => CurrentVoiceRoomId is Guid roomId && SelectedInviteFriend is not null
        ? MutateAndRefreshAsync((access, token) => _api.SendVoiceInviteAsync(CurrentVoiceRoomId!.Value, SelectedInviteFriend.PublicId, access, token))
        : Task.CompletedTask;
    /// <summary>
    /// Checks the server's freshness again here, because the catalog can age between enabling the
    /// command and the click.
    /// </summary>
    private Task SendGameInviteAsync()
    {
        if (SelectedInviteFriend is null || SelectedInviteServer is null
            || !IsSelectedGameInviteServerFresh()) return Task.CompletedTask;
        return MutateAndRefreshAsync((access, token) => _api.SendGameInviteAsync(
            SelectedInviteFriend.PublicId, SelectedInviteServer.Id, access, token));
    }

    /// <summary>
    /// True only when the selected server is still in the allowed map with the same game slug and
    /// can still be launched now.
    /// </summary>
    private bool IsSelectedGameInviteServerFresh()
    {
        var selected = SelectedInviteServer;
        return selected is not null
            && _allowedServers.TryGetValue(selected.Id, out var server)
            && string.Equals(server.GameSlug, selected.GameSlug, StringComparison.Ordinal)
            && IsGameInviteServerFresh(server, _gameServerSnapshotFetchedAt, _clock());
    }

    /// <summary>
    /// Freshness is decided by the server summary itself, from the snapshot fetch time and the
    /// current time.
    /// </summary>
    internal static bool IsGameInviteServerFresh(
        LauncherGameServerSummary server, DateTimeOffset snapshotFetchedAt, DateTimeOffset now)
        => server.CanAttemptLaunchAt(snapshotFetchedAt, now);

    /// <summary>
    /// Runs one write under RunAsync, then optionally runs a success action, reloads a given
    /// profile and performs a full refresh, all inside the same busy period.
    /// </summary>
    private async Task MutateAndRefreshAsync(
        Func<string, CancellationToken, Task> mutation,
        Action? succeeded = null,
        Guid? refreshProfile = null)
    {
        await RunAsync(async cancellationToken =>
        {
            try
            {
                // The wrapper returns true only to give the call a result value; the mutation
                // itself returns none.
                await _auth.ExecuteAuthorizedAsync(async (accessToken, token) =>
                {
                    await mutation(accessToken, token).ConfigureAwait(false);
                    return true;
                }, cancellationToken).ConfigureAwait(true);
            }
            catch (LauncherApiException exception) when (exception.ServerCode is
                "FRIEND_REQUEST_ALREADY_HANDLED" or "FRIEND_REQUEST_EXPIRED" or "FRIEND_REQUEST_NOT_FOUND")
            {
                // The member may race this client across tabs/devices. The server already supplied
                // the authoritative new state, so simply reload it instead of reporting failure.
                await RefreshCoreAsync(cancellationToken).ConfigureAwait(true);
                return;
            }

            // Runs before the reloads, for example clearing the input after a friend request or
            // hiding a blocked profile.
            succeeded?.Invoke();
            // The mutation above is already committed. Profile detail is contextual
            // and may be removed concurrently (for example, by an inbound block), so a 404 must not
            // undo or hide the successful mutation.
            if (refreshProfile is Guid profileId && SelectedProfile?.PublicId == profileId)
            {
                // Reloaded only if the panel still shows the target; a 404 means the profile is
                // gone and the panel is cleared.
                try { await LoadProfileCoreAsync(profileId, cancellationToken).ConfigureAwait(true); }
                catch (LauncherApiException exception) when (exception.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    if (SelectedProfile?.PublicId == profileId) SelectedProfile = null;
                }
            }
            // Called directly rather than through RefreshAsync, which would only set
            // _refreshRequested because IsBusy is still true here.
            await RefreshCoreAsync(cancellationToken).ConfigureAwait(true);
        }).ConfigureAwait(true);
    }

    /// <summary>
    /// Single-flight runner: while another action holds IsBusy the new one is dropped, not queued,
    /// and no error is shown.
    /// </summary>
    private async Task RunAsync(Func<CancellationToken, Task> action, CancellationToken cancellationToken = default)
    {
        if (_disposed || IsBusy) return;
        // Callers that pass no cancelable token get the lifetime token, so disposal still cancels
        // their work.
        var effectiveToken = cancellationToken.CanBeCanceled ? cancellationToken : _lifetime.Token;
        IsBusy = true;
        HasError = false;
        // Cancellations of this token or of the lifetime token end silently; any other
        // OperationCanceledException reaches the generic catch and is shown as a failed action.
        try { await action(effectiveToken).ConfigureAwait(true); }
        catch (OperationCanceledException) when (effectiveToken.IsCancellationRequested || _lifetime.IsCancellationRequested) { }
        catch (LauncherApiException exception)
        {
            // API errors choose the message by code: media size or format errors list the allowed
            // formats and limits, auth_required asks to sign in, others show a generic failure.
            HasError = true;
            StatusMessage = exception.Code is "profile_media_size_invalid" or "profile_media_format_invalid"
                ? (_localizer.IsPersian ? "عکس JPEG، PNG یا WebP انتخاب کنید: پروفایل حداکثر ۵ و بنر حداکثر ۸ مگابایت." : "Choose JPEG, PNG or WebP: photo up to 5 MB; cover up to 8 MB.")
                : _localizer[exception.Code == "auth_required" ? "SocialSignInRequired" : "SocialActionFailed"];
        }
        catch
        {
            // Any other exception shows the generic failure text.
            HasError = true;
            StatusMessage = _localizer["SocialActionFailed"];
        }
        finally
        {
            // After disposal the busy flag is left set, which keeps the commands disabled.
            if (!_disposed)
            {
                IsBusy = false;
                // Replays a refresh that was asked for during this action, fire-and-forget.
                if (_refreshRequested) _ = RefreshAsync();
            }
        }
    }

    /// <summary>
    /// Builds a complete settings snapshot, including each voice member's volume by id, and sends
    /// the validated result to the voice client.
    /// </summary>
    private void PublishVoiceSettings()
    {
        if (_disposed) return;
        var settings = new VoiceClientSettings(
            SelectedQuality,
            SelectedMicrophone?.Id,
            SelectedOutput?.Id,
            NoiseSuppression,
            EchoCancellation,
            Muted,
            Deafened,
            VoiceMembers.ToDictionary(item => item.PublicId, item => item.Volume));
        // Validate is applied before the event is raised, so listeners get the validated settings
        // object.
        VoiceSettingsChanged?.Invoke(this, new VoiceSettingsChangedEventArgs(settings.Validate()));
    }

    /// <summary>
    /// Asks the host to tear down the embedded session, then clears the local state at once instead
    /// of waiting for a callback.
    /// </summary>
    private void RequestEmbeddedReset()
    {
        VoiceSessionResetRequested?.Invoke(this, EventArgs.Empty);
        NotifyEmbeddedVoiceResetComplete();
    }

    /// <summary>
    /// Publishes the product name and an in-voice or browsing state to the external presence
    /// service; failures are ignored so presence never affects the social screen.
    /// </summary>
    private async Task UpdateDiscordPresenceAsync()
    {
        // Skipped when the presence capability reports itself unavailable.
        if (_disposed || !_discord.Capability.Available) return;
        try
        {
            await _discord.SetPresenceAsync(new DiscordPresenceActivity(
                    _localizer["ProductName"],
                    EmbeddedVoiceConnected ? _localizer["SocialDiscordInVoice"] : _localizer["SocialDiscordBrowsing"],
                    "ps-play", "play.example", SocialUriPolicy.Origin),
                _lifetime.Token).ConfigureAwait(false);
        }
        catch { }
    }

    /// <summary>
    /// Parses the session's public id in "D" form; an unparsable or empty Guid yields null, which
    /// IsOwnProfile treats as matching nobody.
    /// </summary>
    private Guid? CurrentPublicId()
        => Guid.TryParseExact(_auth.CurrentSession?.Identity?.PublicId, "D", out var id) && id != Guid.Empty ? id : null;
    private bool IsOwnProfile(Guid publicId) => CurrentPublicId() == publicId;

    /// <summary>
    /// A null member id asks for the chat hub without a target; an empty id, the member's own id,
    /// or chat being unavailable makes this a no-op.
    /// </summary>
    private void RequestChat(Guid? memberPublicId = null)
    {
        if (!CanOpenChat || memberPublicId == Guid.Empty || (memberPublicId is Guid memberId && IsOwnProfile(memberId))) return;
        ChatOpenRequested?.Invoke(this, new ChatOpenRequestedEventArgs(memberPublicId));
    }


    /// <summary>
    /// Clears unconditionally; the setters that call it do so only after SetProperty reports a
    /// change.
    /// </summary>
    private void InvalidatePendingReportIfChanged()
    {
        _pendingReportRequestId = null;
        _pendingReportFingerprint = null;
    }

    /// <summary>
    /// Re-raises every computed permission property and every command's CanExecute, since they
    /// share IsBusy, sign-in and selection state.
    /// </summary>
    private void RaiseCommands()
    {
        foreach (var name in new[] { nameof(CanSendFriendRequest), nameof(CanRemoveFriend), nameof(CanBlock), nameof(CanUnblock), nameof(CanReport), nameof(CanSendVoiceInvite), nameof(CanSendGameInvite), nameof(CanStartEmbeddedVoice), nameof(CanOpenChat) })
            OnPropertyChanged(name);
        RefreshCommand.RaiseCanExecuteChanged();
        SearchFriendsCommand.RaiseCanExecuteChanged();
        SendFriendRequestCommand.RaiseCanExecuteChanged();
        RemoveFriendCommand.RaiseCanExecuteChanged();
        BlockCommand.RaiseCanExecuteChanged();
        UnblockCommand.RaiseCanExecuteChanged();
        ReportCommand.RaiseCanExecuteChanged();
        SendVoiceInviteCommand.RaiseCanExecuteChanged();
        SendGameInviteCommand.RaiseCanExecuteChanged();
        OpenChatCommand.RaiseCanExecuteChanged();
        OpenDirectChatCommand.RaiseCanExecuteChanged();
        OnPropertyChanged(nameof(CanEditOwnProfile));
        UploadAvatarCommand.RaiseCanExecuteChanged();
        UploadCoverCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Drops all account-bound state; the revision bump first makes any own-profile fetch in flight
    /// discard its reply.
    /// </summary>
    private void ClearSocialData()
    {
        _ownProfileRevision++;
        // Cancelling and forgetting the source lets the finally block of that fetch see it no
        // longer owns the loading state.
        _ownProfileCancellation?.Cancel();
        _ownProfileCancellation = null;
        _ownProfileCheckedAt = default;
        _ownProfileImagesLoading = false;
        _ownProfileRefreshFailed = false;
        NotifyOwnProfileStatus();
        ApplyOwnProfile(null);
        Friends.Clear();
        _friendSearchCancellation?.Cancel();
        FriendSearchResults.Clear();
        FriendSearchStatus = string.Empty;
        Blocked.Clear();
        IncomingRequests.Clear();
        OutgoingRequests.Clear();
        VoiceInvites.Clear();
        GameInvites.Clear();
        VoiceMembers.Clear();
        Microphones.Clear();
        Outputs.Clear();
        // Device selections are set to null after the lists are emptied, which publishes settings
        // without a device.
        SelectedMicrophone = null;
        SelectedOutput = null;
        SelectedProfile = null;
        SelectedInviteFriend = null;
        // Cleared before InviteServers so the selection does not point at a removed row.
        SelectedInviteServer = null;
        InviteServers.Clear();
        _allowedServers.Clear();
        _gameServerSnapshotFetchedAt = default;
        NotifyCollectionFlags();
    }

    /// <summary>
    /// Collection counts have no notifications of their own, so the Has flags are raised after bulk
    /// clears.
    /// </summary>
    private void NotifyCollectionFlags()
    {
        foreach (var name in new[] { nameof(HasFriends), nameof(HasIncomingRequests), nameof(HasOutgoingRequests), nameof(HasBlocked), nameof(HasVoiceInvites), nameof(HasGameInvites) })
            OnPropertyChanged(name);
    }

    /// <summary>
    /// Resets everything when the signed-in account changes, running the reset on the UI thread
    /// because the collections are bound there.
    /// </summary>
    private void SessionChanged(object? sender, EventArgs eventArgs)
    {
        // Compares generations so repeated events for the same account, such as token renewals, do
        // not wipe the lists.
        void Reset()
        {
            var generation = _auth.CaptureAccount().Generation;
            if (generation == _observedAccountGeneration) return;
            _observedAccountGeneration = generation;
            // Cancels the running refresh before clearing, so its later results fail the
            // generation check instead of refilling the lists.
            _refreshCancellation?.Cancel();
            // The embedded voice session belongs to the old account and is torn down before the
            // new refresh starts.
            RequestEmbeddedReset();
            ClearSocialData();
            OnPropertyChanged(nameof(IsSignedIn));
            OnPropertyChanged(nameof(CanUseSocial));
            RaiseCommands();
            _ = RefreshAsync();
        }
        // Events raised off the UI thread are posted to the dispatcher without waiting; with no
        // dispatcher the reset runs inline.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess()) _ = dispatcher.InvokeAsync(Reset);
        else Reset();
    }

    /// <summary>
    /// Rebuilds option labels and re-raises the text properties after a language change; friend,
    /// blocked and request rows refresh their own text.
    /// </summary>
    private void LocalizationChanged(object? sender, PropertyChangedEventArgs eventArgs)
    {
        BuildLocalizedOptions();
        foreach (var user in Friends.Concat(Blocked)) user.RefreshLocalization();
        foreach (var request in IncomingRequests.Concat(OutgoingRequests)) request.RefreshLocalization();
        foreach (var name in new[] { nameof(SelectedProfileJoinedLabel), nameof(DiscordPresenceStatus), nameof(ChatLauncherStatus), nameof(VoiceDeviceStatusLabel), nameof(OwnProfileImageStatus) })
            OnPropertyChanged(name);
        _ = UpdateDiscordPresenceAsync();
    }

    /// <summary>
    /// Recreates the option lists in the current language and reselects the entries matching the
    /// current values.
    /// </summary>
    private void BuildLocalizedOptions()
    {
        // The current values are read before the lists are cleared, since the selected option
        // objects are about to be replaced.
        var quality = SelectedQuality;
        var category = ReportCategory;
        var context = ReportContext;
        QualityOptions.Clear();
        QualityOptions.Add(new(VoiceQualityPreset.Low, _localizer["SocialQualityLow"]));
        QualityOptions.Add(new(VoiceQualityPreset.Balanced, _localizer["SocialQualityBalanced"]));
        QualityOptions.Add(new(VoiceQualityPreset.High, _localizer["SocialQualityHigh"]));
        ReportCategoryOptions.Clear();
        ReportCategoryOptions.Add(new(SocialReportCategory.Cheating, _localizer["SocialReportCheating"]));
        ReportCategoryOptions.Add(new(SocialReportCategory.Toxic, _localizer["SocialReportToxic"]));
        ReportCategoryOptions.Add(new(SocialReportCategory.Abuse, _localizer["SocialReportAbuse"]));
        ReportContextOptions.Clear();
        ReportContextOptions.Add(new(SocialReportContext.Voice, _localizer["SocialContextVoice"]));
        ReportContextOptions.Add(new(SocialReportContext.Chat, _localizer["SocialContextChat"]));
        ReportContextOptions.Add(new(SocialReportContext.Game, _localizer["SocialContextGame"]));
        // Backing fields are set directly so the option setters do not republish voice settings or
        // invalidate a pending report; Single throws if a value is missing from its list.
        _selectedQualityOption = QualityOptions.Single(option => option.Value == quality);
        _selectedReportCategoryOption = ReportCategoryOptions.Single(option => option.Value == category);
        _selectedReportContextOption = ReportContextOptions.Single(option => option.Value == context);
        // Notifies the view of the new option objects, since the fields were set without the
        // setters.
        OnPropertyChanged(nameof(SelectedQualityOption));
        OnPropertyChanged(nameof(SelectedReportCategoryOption));
        OnPropertyChanged(nameof(SelectedReportContextOption));
    }

    /// <summary>
    /// Idempotent teardown: a second call returns at once.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        // Set first, so callbacks and running actions that check _disposed stop touching state
        // during teardown.
        _disposed = true;
        // Stops the poll and detaches its handler so no tick fires on a disposed instance.
        if (_friendsTimer is not null) { _friendsTimer.Stop(); _friendsTimer.Tick -= FriendsTimerTick; }
        // Clears the shared voice-connected flag directly, because the EmbeddedVoiceConnected
        // setter is not used here.
        _presenceState?.SetVoiceConnected(false);
        _auth.SessionChanged -= SessionChanged;
        _localizer.PropertyChanged -= LocalizationChanged;
        _refreshCancellation?.Cancel();
        _ownProfileCancellation?.Cancel();
        _refreshCancellation?.Dispose();
        _friendSearchCancellation?.Cancel();
        _friendSearchCancellation?.Dispose();
        // Cancels every linked token and any call still running on the lifetime token.
        _lifetime.Cancel();
        // Uses CancellationToken.None because the lifetime token is already cancelled; failures
        // clearing presence are ignored.
        try { await _discord.ClearAsync(CancellationToken.None).ConfigureAwait(false); }
        catch { }
        await _discord.DisposeAsync().ConfigureAwait(false);
        await Chat.DisposeAsync().ConfigureAwait(false);
        // The child view models are disposed after presence is cleared, and the lifetime source
        // last, once nothing uses its token.
        TeamSpeak.Dispose();
        _lifetime.Dispose();
    }
}
