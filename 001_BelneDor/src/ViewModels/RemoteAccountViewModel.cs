using System.Collections.ObjectModel;
using System.ComponentModel;
using BelneDor.Services;
using BelneDor.Services.Api;
using BelneDor.Services.Portal;

namespace BelneDor.ViewModels;

/// <summary>
/// The Account section: device-code sign-in, account synchronization through the composition
/// service, sign-out, sessions and device keys, the inbox, news, community links, downloads and
/// managed services. Every snapshot it applies is handed on through SnapshotChanged, and every
/// synchronization result through SynchronizationCompleted.
/// </summary>
public sealed class RemoteAccountViewModel : ObservableObject, IDisposable
{
    private readonly LocalizationService _localizer;
    private readonly LauncherAuthService _auth;
    private readonly LauncherCompositionService _composition;
    private readonly ILauncherAccountApi _accountApi;
    private readonly ILauncherManagedCredentialApi _credentialApi;
    private readonly DnsProviderCatalog _dnsCatalog;
    private readonly Action _reloadDnsCatalog;
    private readonly Func<LauncherServiceInstanceSummary, LauncherManagedCredentialReference, CancellationToken, Task> _importCredential;
    private readonly Func<CancellationToken, Task> _beforeLogout;
    private readonly IExternalPortalLauncher _browser;
    private readonly LauncherPortalService _portal;
    /// <summary>
    /// The UI context the view model was made on; session changes raised elsewhere are posted to it.
    /// </summary>
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    /// <summary>
    /// Dispose cancels this token. Every service call made here is tied to it.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private CancellationTokenSource? _connect;
    private bool _isSignedIn;
    private bool _isProfileRequired;
    private bool _isPortalReachable;
    private bool _isBusy;
    private bool _isConnecting;
    private string? _accountLocale;
    private string _displayName = string.Empty;
    private string _userCode = string.Empty;
    private Uri? _verificationUri;
    private int _unreadNotifications;
    private string _errorCode = string.Empty;
    private bool _disposed;

    internal RemoteAccountViewModel(
        LocalizationService localizer,
        LauncherAuthService auth,
        LauncherCompositionService composition,
        ILauncherAccountApi accountApi,
        ILauncherManagedCredentialApi credentialApi,
        DnsProviderCatalog dnsCatalog,
        Action reloadDnsCatalog,
        Func<LauncherServiceInstanceSummary, LauncherManagedCredentialReference, CancellationToken, Task> importCredential,
        Func<CancellationToken, Task> beforeLogout,
        IExternalPortalLauncher? browser = null)
    {
        _localizer = localizer;
        _auth = auth;
        _composition = composition;
        _accountApi = accountApi;
        _credentialApi = credentialApi;
        _dnsCatalog = dnsCatalog;
        _reloadDnsCatalog = reloadDnsCatalog;
        _importCredential = importCredential;
        _beforeLogout = beforeLogout;
        _browser = browser ?? new SystemExternalPortalLauncher();
        _portal = new LauncherPortalService(LauncherPortalUriPolicy.CreateProduction(), _browser);
        // The initial state comes from the stored session, before the first synchronization.
        _isSignedIn = auth.IsSignedIn;
        _accountLocale = auth.CurrentSession?.Identity?.Locale;
        // Connecting is offered only while signed out and while no attempt is running.
        ConnectCommand = new AsyncRelayCommand(_ => ConnectAsync(), _ => !IsSignedIn && !IsConnecting);
        CancelConnectCommand = new RelayCommand(_ => _connect?.Cancel(), _ => IsConnecting);
        SignOutCommand = new AsyncRelayCommand(_ => SignOutAsync(), _ => IsSignedIn && !IsBusy);
        RefreshCommand = new AsyncRelayCommand(_ => SynchronizeAsync(), _ => !IsBusy);
        CompleteProfileCommand = new RelayCommand(_ => _portal.Open(LauncherPortalDestination.Dashboard));
        // Both handlers are removed in Dispose.
        _auth.SessionChanged += SessionChanged;
        _localizer.PropertyChanged += LocalizationChanged;
    }

    public event EventHandler<NativeNotificationNavigationEventArgs>? NotificationNavigationRequested;
    public event Action<LauncherCompositionSnapshot?>? SnapshotChanged;
    public event Action<LauncherCompositionResult>? SynchronizationCompleted;

    public ObservableCollection<AccountNotificationItemViewModel> Notifications { get; } = [];
    public ObservableCollection<AccountNewsItemViewModel> News { get; } = [];
    public ObservableCollection<AccountCommunityItemViewModel> Community { get; } = [];
    public ObservableCollection<AccountDownloadItemViewModel> Downloads { get; } = [];
    public ObservableCollection<LauncherServiceInstanceItemViewModel> ServiceInstances { get; } = [];
    public ObservableCollection<AccountSessionItemViewModel> Sessions { get; } = [];
    public ObservableCollection<AccountDeviceKeyItemViewModel> DeviceKeys { get; } = [];
    public AsyncRelayCommand ConnectCommand { get; }
    public RelayCommand CancelConnectCommand { get; }
    public AsyncRelayCommand SignOutCommand { get; }
    public AsyncRelayCommand RefreshCommand { get; }
    public RelayCommand CompleteProfileCommand { get; }

    public bool IsSignedIn
    {
        get => _isSignedIn;
        private set
        {
            if (!SetProperty(ref _isSignedIn, value)) return;
            ConnectCommand.RaiseCanExecuteChanged();
            SignOutCommand.RaiseCanExecuteChanged();
        }
    }

    public bool IsProfileRequired
    {
        get => _isProfileRequired;
        private set => SetProperty(ref _isProfileRequired, value);
    }

    /// <summary>True once the last synchronization reached the service.</summary>
    public bool IsPortalReachable
    {
        get => _isPortalReachable;
        private set => SetProperty(ref _isPortalReachable, value);
    }

    /// <summary>The two-letter language the service keeps for the account.</summary>
    public string? AccountLocale
    {
        get => _accountLocale;
        private set => SetProperty(ref _accountLocale, value);
    }

    public string DisplayName
    {
        get => _displayName;
        private set => SetProperty(ref _displayName, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (!SetProperty(ref _isBusy, value)) return;
            SignOutCommand.RaiseCanExecuteChanged();
            RefreshCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>While true, UserCode and VerificationUri show what to confirm in the browser.</summary>
    public bool IsConnecting
    {
        get => _isConnecting;
        private set
        {
            if (!SetProperty(ref _isConnecting, value)) return;
            ConnectCommand.RaiseCanExecuteChanged();
            CancelConnectCommand.RaiseCanExecuteChanged();
        }
    }

    public string UserCode
    {
        get => _userCode;
        private set => SetProperty(ref _userCode, value);
    }

    public Uri? VerificationUri
    {
        get => _verificationUri;
        private set => SetProperty(ref _verificationUri, value);
    }

    public int UnreadNotifications
    {
        get => _unreadNotifications;
        private set => SetProperty(ref _unreadNotifications, value);
    }

    public string ErrorCode
    {
        get => _errorCode;
        private set
        {
            if (!SetProperty(ref _errorCode, value)) return;
            OnPropertyChanged(nameof(ErrorMessage));
            OnPropertyChanged(nameof(HasError));
        }
    }

    public string ErrorMessage => AccountStateDisplay.Error(_localizer, ErrorCode);
    /// <summary>
    /// An empty code means there is no error.
    /// </summary>
    public bool HasError => ErrorCode.Length > 0;

    /// <summary>
    /// Shows the cached snapshot at once, then synchronizes with the service.
    /// </summary>
    public async Task InitializeAsync()
    {
        // With no cached snapshot, the lists stay empty until synchronization returns.
        if (_composition.LoadCached() is { Snapshot: { } cached })
        {
            ApplySnapshot(cached);
        }

        await SynchronizeAsync();
    }

    /// <summary>Stores the UI language ("fa" or "en") on the signed-in account.</summary>
    public async Task SynchronizeLocaleAsync(string locale)
    {
        // While signed out the locale is not sent, and AccountLocale stays unchanged.
        if (!_auth.IsSignedIn) return;
        try
        {
            await _auth.ExecuteAuthorizedAsync(async (accessToken, token) =>
            {
                await _accountApi.UpdateLocaleAsync(locale, accessToken, token).ConfigureAwait(false);
                return true;
            }, _lifetime.Token);
            // The local value changes only after the service accepted the new locale.
            AccountLocale = locale;
        }
        catch (LauncherApiException exception)
        {
            // The server's own code is preferred over the client-side code.
            ErrorCode = exception.ServerCode ?? exception.Code;
        }
        catch (OperationCanceledException) when (_disposed)
        {
        }
    }

    public void Dispose()
    {
        // Repeated calls do nothing.
        if (_disposed) return;
        _disposed = true;
        _auth.SessionChanged -= SessionChanged;
        _localizer.PropertyChanged -= LocalizationChanged;
        _connect?.Cancel();
        _lifetime.Cancel();
    }

    /// <summary>
    /// Device-code sign-in: the verification page opens in the browser (the code stays shown if it
    /// cannot), then the service is polled at the interval it asks for until the user confirms,
    /// the code expires or the attempt is cancelled. Transient poll failures back off.
    /// </summary>
    private async Task ConnectAsync()
    {
        // Linking means both Dispose and the cancel command stop the attempt. _connect is cleared
        // in finally, before the using disposes the source at method end.
        using var connect = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _connect = connect;
        IsConnecting = true;
        ErrorCode = string.Empty;
        try
        {
            var challenge = await _auth.BeginDeviceAuthorizationAsync(connect.Token);
            UserCode = challenge.UserCode;
            VerificationUri = challenge.VerificationUriComplete;
            try
            {
                _browser.Open(challenge.VerificationUriComplete);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // The user can still open the shown address and enter the code.
            }

            var interval = challenge.PollingInterval;
            var expiresAt = challenge.ExpiresAt;
            var delay = interval;
            var failures = 0;
            while (true)
            {
                // The wait comes before every poll, so the first poll is made one full interval
                // after the code is issued.
                await Task.Delay(delay, connect.Token);
                // Expiry is checked after each wait. On expiry the method returns without a
                // sign-in or a synchronization.
                if (DateTimeOffset.UtcNow >= expiresAt)
                {
                    ErrorCode = "device_authorization_expired";
                    return;
                }

                try
                {
                    var result = await _auth.PollDeviceAuthorizationAsync(challenge.DeviceCode, connect.Token);
                    // Any other status keeps polling. The service may change the interval, and a
                    // null ExpiresAt keeps the previous deadline.
                    if (result.Status == LauncherDevicePollStatus.Authorized) break;
                    // A successful poll resets the backoff count.
                    failures = 0;
                    interval = result.PollingInterval;
                    expiresAt = result.ExpiresAt ?? expiresAt;
                    delay = interval;
                }
                catch (LauncherApiException exception) when (LauncherDevicePollRecovery.CanRetry(exception))
                {
                    failures++;
                    // The retry delay depends on the failure count, the interval, any Retry-After,
                    // the time left and a random jitter. Errors that cannot be retried fall
                    // through to the outer catch.
                    delay = LauncherDevicePollRecovery.Delay(
                        failures, interval, exception.RetryAfter, expiresAt - DateTimeOffset.UtcNow, Random.Shared.NextDouble());
                }
            }
        }
        catch (LauncherApiException exception)
        {
            ErrorCode = exception.ServerCode ?? exception.Code;
            return;
        }
        catch (OperationCanceledException)
        {
            // Cancellation ends the attempt without setting an error.
            return;
        }
        finally
        {
            _connect = null;
            UserCode = string.Empty;
            VerificationUri = null;
            IsConnecting = false;
        }

        // This point is reached only after an Authorized poll result.
        IsSignedIn = _auth.IsSignedIn;
        await SynchronizeAsync();
    }

    /// <summary>
    /// The shell clears its private state first; the session is then ended on the service and
    /// removed locally even when the service cannot be told. The account's lists and cached
    /// documents go with it, and the signed-out documents are loaded.
    /// </summary>
    private async Task SignOutAsync()
    {
        IsBusy = true;
        ErrorCode = string.Empty;
        try
        {
            try
            {
                await _beforeLogout(_lifetime.Token);
            }
            finally
            {
                // Logout runs even when the shell's cleanup throws. That exception still reaches
                // the catches below unless LogoutAsync throws one of its own.
                await _auth.LogoutAsync(_lifetime.Token);
            }
        }
        catch (LauncherApiException exception)
        {
            ErrorCode = exception.ServerCode ?? exception.Code;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            ErrorCode = "sign_out_failed";
        }
        finally
        {
            // The signed-in state is always re-read from the auth service, whatever the outcome.
            IsSignedIn = _auth.IsSignedIn;
            Sessions.Clear();
            DeviceKeys.Clear();
            try
            {
                _composition.ClearCache();
            }
            catch (IOException)
            {
                // The next synchronization overwrites the cached documents.
            }

            IsBusy = false;
        }

        // After Dispose no new synchronization is started.
        if (!_disposed) await SynchronizeAsync();
    }

    private async Task SynchronizeAsync()
    {
        IsBusy = true;
        try
        {
            var result = await _composition.SynchronizeAsync(_lifetime.Token);
            IsSignedIn = _auth.IsSignedIn;
            // Any other state counts as the service being unreachable.
            IsPortalReachable = result.State is LauncherRemoteState.Fresh or LauncherRemoteState.ProfileRequired
                or LauncherRemoteState.SignedOut;
            // A null code clears an earlier error.
            ErrorCode = result.ErrorCode ?? string.Empty;
            if (result.Snapshot is { } snapshot)
            {
                ApplySnapshot(snapshot);
            }

            // This is raised after the snapshot is applied, but before sessions and keys are
            // loaded.
            SynchronizationCompleted?.Invoke(result);
            // Sessions and device keys are fetched only for a signed-in, fresh result.
            if (IsSignedIn && result.State == LauncherRemoteState.Fresh)
            {
                await LoadSessionsAsync();
            }
        }
        catch (OperationCanceledException) when (_disposed)
        {
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task LoadSessionsAsync()
    {
        try
        {
            // The calls run one after the other. Both lists are replaced only when both calls
            // succeed.
            var sessions = await _auth.ExecuteAuthorizedAsync(_accountApi.GetSessionsAsync, _lifetime.Token);
            var keys = await _auth.ExecuteAuthorizedAsync(_credentialApi.GetDeviceKeysAsync, _lifetime.Token);
            Sessions.Clear();
            foreach (var session in sessions)
            {
                Sessions.Add(new AccountSessionItemViewModel(session, _localizer, RevokeSessionAsync));
            }

            DeviceKeys.Clear();
            foreach (var key in keys)
            {
                DeviceKeys.Add(new AccountDeviceKeyItemViewModel(key, _localizer, RevokeDeviceKeyAsync));
            }
        }
        catch (LauncherApiException exception)
        {
            ErrorCode = exception.ServerCode ?? exception.Code;
        }
    }

    private void ApplySnapshot(LauncherCompositionSnapshot snapshot)
    {
        // The user's data is used only when the snapshot is authenticated. Otherwise the name is
        // cleared and no profile is required.
        var user = snapshot.Authenticated ? snapshot.User : null;
        AccountLocale = user?.Locale;
        // The display name falls back to the username, then to empty.
        DisplayName = user?.DisplayName ?? user?.Username ?? string.Empty;
        IsProfileRequired = user?.RequiresProfileCompletion == true;
        UnreadNotifications = snapshot.UnreadNotifications;
        Notifications.Clear();
        foreach (var notification in snapshot.Notifications)
        {
            Notifications.Add(new AccountNotificationItemViewModel(
                notification, _localizer, MarkNotificationReadAsync, () => OpenNotification(notification)));
        }

        News.Clear();
        foreach (var news in snapshot.News)
        {
            News.Add(new AccountNewsItemViewModel(
                news, _localizer, () => _portal.Open(LauncherPortalDestination.News)));
        }

        Community.Clear();
        foreach (var community in snapshot.Community)
        {
            Community.Add(new AccountCommunityItemViewModel(
                community, _localizer, () => _portal.Open(LauncherPortalDestination.Community)));
        }

        Downloads.Clear();
        foreach (var download in snapshot.Downloads)
        {
            Downloads.Add(new AccountDownloadItemViewModel(download, _localizer));
        }

        ServiceInstances.Clear();
        foreach (var service in snapshot.ServiceInstances)
        {
            ServiceInstances.Add(new LauncherServiceInstanceItemViewModel(
                service, _localizer, _importCredential, AddServiceMemberAsync, RemoveServiceMemberAsync));
        }

        // The catalog is updated before the reload callback reads it.
        _dnsCatalog.Apply(snapshot.DnsCatalog);
        _reloadDnsCatalog();
        // Raised last, so listeners see every list already updated.
        SnapshotChanged?.Invoke(snapshot);
    }

    /// <summary>
    /// A notification opens its place in the launcher, or the website inbox; its own link is never
    /// followed.
    /// </summary>
    private void OpenNotification(LauncherNotificationSummary notification)
    {
        var destination = NativeNotificationCenterViewModel.DestinationFor(notification.Type);
        if (destination == NativeNotificationDestination.Notifications)
        {
            _portal.Open(LauncherPortalDestination.Notifications);
            return;
        }

        NotificationNavigationRequested?.Invoke(this, new NativeNotificationNavigationEventArgs(destination));
    }

    private Task MarkNotificationReadAsync(Guid notificationId, CancellationToken cancellationToken) =>
        RunAuthorizedAsync(
            (accessToken, token) => _accountApi.MarkNotificationReadAsync(notificationId, accessToken, token),
            cancellationToken);

    private Task RevokeSessionAsync(Guid sessionId, CancellationToken cancellationToken) =>
        RunAuthorizedAsync(
            (accessToken, token) => _accountApi.RevokeSessionAsync(sessionId, accessToken, token),
            cancellationToken);

    private Task RevokeDeviceKeyAsync(Guid keyId, CancellationToken cancellationToken) =>
        RunAuthorizedAsync(
            (accessToken, token) => _credentialApi.RevokeDeviceKeyAsync(keyId, accessToken, token),
            cancellationToken);

    private Task AddServiceMemberAsync(Guid serviceId, long friendId, CancellationToken cancellationToken) =>
        RunAuthorizedAsync(
            (accessToken, token) => _accountApi.AddServiceMemberAsync(serviceId, friendId, accessToken, token),
            cancellationToken);

    private Task RemoveServiceMemberAsync(Guid serviceId, long friendId, CancellationToken cancellationToken) =>
        RunAuthorizedAsync(
            (accessToken, token) => _accountApi.RemoveServiceMemberAsync(serviceId, friendId, accessToken, token),
            cancellationToken);

    private Task RunAuthorizedAsync(Func<string, CancellationToken, Task> operation, CancellationToken cancellationToken) =>
        _auth.ExecuteAuthorizedAsync(async (accessToken, token) =>
        {
            // The bool return only adapts a void operation to ExecuteAuthorizedAsync.
            await operation(accessToken, token).ConfigureAwait(false);
            return true;
        }, cancellationToken);

    /// <summary>
    /// A session can end outside this view (a refresh the service refused, another launcher
    /// process signing out); the account's own lists go with it.
    /// </summary>
    private void SessionChanged(object? sender, EventArgs e)
    {
        // Changes raised off the UI thread are posted to the captured context. Without a context
        // they are handled inline.
        if (_context is not null && SynchronizationContext.Current != _context)
        {
            _context.Post(_ => SessionChanged(sender, e), null);
            return;
        }

        // A posted callback can run after Dispose.
        if (_disposed) return;
        IsSignedIn = _auth.IsSignedIn;
        // Only account-owned lists are cleared. News, community, downloads and the display name
        // stay until the next snapshot.
        if (!IsSignedIn)
        {
            IsProfileRequired = false;
            Sessions.Clear();
            DeviceKeys.Clear();
            ServiceInstances.Clear();
            Notifications.Clear();
            UnreadNotifications = 0;
        }
    }

    private void LocalizationChanged(object? sender, PropertyChangedEventArgs e)
    {
        // ErrorMessage is localized, so it is raised again on any localizer change.
        OnPropertyChanged(nameof(ErrorMessage));
        foreach (var item in Notifications) item.RefreshLocalization();
        foreach (var item in News) item.RefreshLocalization();
        foreach (var item in Community) item.RefreshLocalization();
        foreach (var item in Downloads) item.RefreshLocalization();
        foreach (var item in ServiceInstances) item.RefreshLocalization();
        foreach (var item in Sessions) item.RefreshLocalization();
        foreach (var item in DeviceKeys) item.RefreshLocalization();
    }
}
