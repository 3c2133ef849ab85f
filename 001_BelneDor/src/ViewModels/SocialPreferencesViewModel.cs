using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using BelneDor.Services;
using BelneDor.Services.Api;
using BelneDor.Services.Social;

namespace BelneDor.ViewModels;

/// <summary>
/// Privacy and notification settings of the signed-in member: edited locally, sent by Save. The
/// edits are dropped when the preferences change underneath (another session, a save elsewhere).
/// </summary>
public sealed class SocialPreferencesViewModel : ObservableObject, IDisposable
{
    private readonly ISocialPreferenceState _state;
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Captured on the constructing thread. When that is the UI thread, change events raised
    /// elsewhere are posted back to it; when it is null they run on the raising thread.
    /// </summary>
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    private SocialPreferences? _saved;
    private SocialPreferences? _draft;
    private bool _isBusy;
    private bool _hasError;
    private string _statusMessage = string.Empty;
    private bool _disposed;

    public SocialPreferencesViewModel(LocalizationService localizer, ISocialPreferenceState state)
    {
        L = localizer ?? throw new ArgumentNullException(nameof(localizer));
        _state = state ?? throw new ArgumentNullException(nameof(state));
        // Can-execute reads HasChanges and IsBusy, so every change to either must raise
        // CanExecuteChanged.
        SaveCommand = new AsyncRelayCommand(_ => SaveAsync(), _ => HasChanges && !IsBusy);
        BuildVisibilityOptions();
        L.PropertyChanged += LocalizationChanged;
        _state.PreferencesChanged += PreferencesChanged;
    }

    public LocalizationService L { get; }
    public AsyncRelayCommand SaveCommand { get; }
    public ObservableCollection<SocialLocalizedOption<SocialVisibility>> VisibilityOptions { get; } = [];
    public bool IsLoaded => _draft is not null;
    /// <summary>
    /// Uses the record equality of SocialPreferences, so setting a value back to the saved one
    /// clears HasChanges.
    /// </summary>
    public bool HasChanges => _draft is not null && _draft != _saved;

    public bool IsBusy
    {
        get => _isBusy;
        private set { if (SetProperty(ref _isBusy, value)) SaveCommand.RaiseCanExecuteChanged(); }
    }

    public bool HasError
    {
        get => _hasError;
        private set => SetProperty(ref _hasError, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public SocialVisibility PresenceVisibility
    {
        // Before loading, the getter shows Friends and the setter is ignored by Edit.
        get => _draft?.Privacy.PresenceVisibility ?? SocialVisibility.Friends;
        set => Edit(p => p with { Privacy = p.Privacy with { PresenceVisibility = value } });
    }

    public SocialVisibility GameActivityVisibility
    {
        get => _draft?.Privacy.GameActivityVisibility ?? SocialVisibility.Friends;
        set => Edit(p => p with { Privacy = p.Privacy with { GameActivityVisibility = value } });
    }

    /// <summary>
    /// Every flag reads false before loading.
    /// </summary>
    public bool FriendOnline { get => Flag(n => n.FriendOnline); set => EditFlag(n => n with { FriendOnline = value }); }
    public bool FriendRequests { get => Flag(n => n.FriendRequests); set => EditFlag(n => n with { FriendRequests = value }); }
    public bool FriendGameStarted { get => Flag(n => n.FriendGameStarted); set => EditFlag(n => n with { FriendGameStarted = value }); }
    public bool GameInvites { get => Flag(n => n.GameInvites); set => EditFlag(n => n with { GameInvites = value }); }
    public bool VoiceInvites { get => Flag(n => n.VoiceInvites); set => EditFlag(n => n with { VoiceInvites = value }); }
    public bool DirectMessages { get => Flag(n => n.DirectMessages); set => EditFlag(n => n with { DirectMessages = value }); }
    public bool TicketUpdates { get => Flag(n => n.TicketUpdates); set => EditFlag(n => n with { TicketUpdates = value }); }
    public bool WebsiteEnabled { get => Flag(n => n.WebsiteEnabled); set => EditFlag(n => n with { WebsiteEnabled = value }); }
    public bool LauncherEnabled { get => Flag(n => n.LauncherEnabled); set => EditFlag(n => n with { LauncherEnabled = value }); }
    public bool WindowsToasts { get => Flag(n => n.WindowsToasts); set => EditFlag(n => n with { WindowsToasts = value }); }
    public bool DndWhilePlaying { get => Flag(n => n.DndWhilePlaying); set => EditFlag(n => n with { DndWhilePlaying = value }); }
    public bool DndAllowDirectInvites { get => Flag(n => n.DndAllowDirectInvites); set => EditFlag(n => n with { DndAllowDirectInvites = value }); }

    /// <summary>Loads the preferences of the current session; signed out shows the sign-in hint.</summary>
    public async Task InitializeAsync()
    {
        if (_disposed) return;
        try
        {
            // ConfigureAwait(true) resumes on the view's context, so the change notifications from
            // Apply are raised there.
            Apply(await _state.EnsureCurrentAsync(_lifetime.Token).ConfigureAwait(true));
            HasError = false;
            StatusMessage = string.Empty;
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception exception)
        {
            if (_disposed) return;
            // Clearing both copies makes IsLoaded false and turns later edits into no-ops.
            Apply(null);
            HasError = true;
            StatusMessage = L[exception is LauncherApiException { Code: "auth_required" } ? "SocialSignInRequired" : "SocialActionFailed"];
        }
    }

    /// <summary>Sends the edited preferences; the server's reply becomes both the saved and edited state.</summary>
    public async Task SaveAsync()
    {
        // The IsBusy check stops a second save while one is in flight. Edits made during the await
        // are overwritten when the reply is applied.
        if (_disposed || IsBusy || _draft is not { } draft) return;
        IsBusy = true;
        try
        {
            Apply(await _state.UpdateAsync(draft, _lifetime.Token).ConfigureAwait(true));
            HasError = false;
            StatusMessage = L["SocialReady"];
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception exception)
        {
            // On failure the draft is kept, so HasChanges stays true and Save can be retried.
            HasError = true;
            StatusMessage = L[exception is LauncherApiException { Code: "auth_required" } ? "SocialSignInRequired" : "SocialActionFailed"];
        }
        finally
        {
            // After Dispose, no property change is raised on a torn-down view model.
            if (!_disposed) IsBusy = false;
        }
    }

    private bool Flag(Func<SocialNotificationPreferences, bool> read) => _draft is not null && read(_draft.Notifications);

    /// <summary>
    /// The caller's property name is passed on explicitly; otherwise Edit would receive "EditFlag"
    /// as the changed property.
    /// </summary>
    private void EditFlag(Func<SocialNotificationPreferences, SocialNotificationPreferences> change, [CallerMemberName] string? propertyName = null) =>
        Edit(p => p with { Notifications = change(p.Notifications) }, propertyName);

    /// <summary>Edits before anything is loaded are ignored.</summary>
    private void Edit(Func<SocialPreferences, SocialPreferences> change, [CallerMemberName] string? propertyName = null)
    {
        if (_draft is null || _disposed) return;
        var edited = change(_draft);
        // An edit that leaves the draft equal raises no notifications.
        if (edited == _draft) return;
        _draft = edited;
        OnPropertyChanged(propertyName);
        OnPropertyChanged(nameof(HasChanges));
        SaveCommand.RaiseCanExecuteChanged();
    }

    private void Apply(SocialPreferences? preferences)
    {
        _saved = preferences;
        _draft = preferences;
        // An empty name refreshes every binding of this view model.
        OnPropertyChanged(string.Empty);
        SaveCommand.RaiseCanExecuteChanged();
    }

    /// <summary>Sign-in and token refresh raise the change off the UI thread; the reload runs on the view's own.</summary>
    private void PreferencesChanged(object? sender, EventArgs eventArgs)
    {
        // The posted call re-enters this method, and on the captured context the check then falls
        // through.
        if (_context is not null && SynchronizationContext.Current != _context)
        {
            _context.Post(_ => PreferencesChanged(sender, eventArgs), null);
            return;
        }

        // InitializeAsync handles its own failures, so the task is not awaited. The reload drops
        // any unsaved edits.
        _ = InitializeAsync();
    }

    private void LocalizationChanged(object? sender, PropertyChangedEventArgs eventArgs) => BuildVisibilityOptions();

    /// <summary>
    /// The labels depend on IsPersian, so the list is rebuilt on every localization change.
    /// </summary>
    private void BuildVisibilityOptions()
    {
        var fa = L.IsPersian;
        VisibilityOptions.Clear();
        VisibilityOptions.Add(new(SocialVisibility.Public, fa ? "همه" : "Everyone"));
        VisibilityOptions.Add(new(SocialVisibility.Members, fa ? "اعضای سایت" : "Members"));
        VisibilityOptions.Add(new(SocialVisibility.Friends, fa ? "دوستان" : "Friends"));
        VisibilityOptions.Add(new(SocialVisibility.Private, fa ? "فقط خودم" : "Only me"));
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set first, so callbacks that arrive during teardown return early.
        _disposed = true;
        L.PropertyChanged -= LocalizationChanged;
        _state.PreferencesChanged -= PreferencesChanged;
        // Cancelling before disposing ends pending awaits with a cancellation that the filters in
        // InitializeAsync and SaveAsync swallow.
        _lifetime.Cancel();
        _lifetime.Dispose();
    }
}
