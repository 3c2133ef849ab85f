/*
 * Drives a managed-route screen: it loads the signed-in user's destinations, picks one, fetches a
 * route recommendation for it, and can start a probe measurement that it polls until the plan
 * leaves the pending status or passes its deadline. All displayed state goes through
 * SetTruthState, which stores a state and reason string, raises the derived flags and re-runs
 * ManagedRouteSelectionPolicy to choose the selected route. Each async operation captures
 * _sessionGeneration before awaiting and drops its result if a session change has bumped the
 * counter meanwhile. IsBusy keeps the refresh, reload and measure operations from overlapping. A
 * separate network-access snapshot, fed by synchronization results and cleared on session changes,
 * decides whether a package purchase is offered.
 */
using System.Collections.ObjectModel;
using System.Windows;
using BelneDor.Services;
using BelneDor.Services.Api;

namespace BelneDor.ViewModels;

public sealed class ManagedRouteRecommendationViewModel
    : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Every API call goes through ExecuteAuthorizedAsync on this service; its IsSignedIn and
    /// CurrentSession are also checked after each await.
    /// </summary>
    private readonly LauncherAuthService _auth;
    private readonly ILauncherManagedRouteApi _api;
    /// <summary>
    /// Passed to every awaited call; DisposeAsync cancels it, and the catch filters swallow
    /// OperationCanceledException only when this source was the one cancelled.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();

    /// <summary>
    /// Changed only through SetTruthState; these defaults match what a fresh session or an
    /// available destination shows before any recommendation loads.
    /// </summary>
    private string _state = "unavailable";
    private string _reason = "no_trusted_measurement";
    private string _statusMessage = string.Empty;
    private string _errorMessage = string.Empty;
    private ManagedRouteDestinationItemViewModel? _selectedDestination;
    private bool _isBusy;
    /// <summary>
    /// Set by InitializeAsync and RefreshAfterSessionChangeAsync and cleared on session change;
    /// SelectionChangedAsync does nothing until it is set.
    /// </summary>
    private bool _initialized;
    private DateTimeOffset? _generatedAt;
    /// <summary>
    /// Copied from the latest probe plan; a total of zero means there is no progress to display.
    /// </summary>
    private int _probeFinished;
    private int _probeTotal;
    /// <summary>
    /// Incremented on each session change; async methods compare their captured copy after every
    /// await so results from a previous session are discarded.
    /// </summary>
    private int _sessionGeneration;
    private bool _disposed;
    /// <summary>
    /// The setter accepts only "automatic" or "manual".
    /// </summary>
    private string _selectionMode = "automatic";
    /// <summary>
    /// The user's manual choice, stored by id so it can be found again after Routes is rebuilt;
    /// cleared when the destination id changes, on session change and on dispose.
    /// </summary>
    private Guid? _manualRouteId;
    /// <summary>
    /// Holds the policy's result rather than the raw user choice; only UpdateSelectedRoute and
    /// DisposeAsync write it.
    /// </summary>
    private ManagedRouteOptionItemViewModel? _selectedRoute;
    /// <summary>
    /// Valid only while _networkAccessSession equals the current session id, so a snapshot taken
    /// under another session is never used.
    /// </summary>
    private LauncherNetworkAccessSummary? _networkAccess;
    private Guid? _networkAccessSession;

    public ManagedRouteRecommendationViewModel(
        LocalizationService localizer,
        LauncherAuthService auth,
        ILauncherManagedRouteApi api)
    {
        L = localizer ?? throw new ArgumentNullException(nameof(localizer));
        _auth = auth ?? throw new ArgumentNullException(nameof(auth));
        _api = api ?? throw new ArgumentNullException(nameof(api));

        // RefreshCommand is disabled while busy and MeasureCommand follows CanMeasure, so
        // RaiseCommands must run whenever IsBusy or the selected destination changes.
        RefreshCommand = new AsyncRelayCommand(
            _ => RefreshAllAsync(), _ => !IsBusy);
        MeasureCommand = new AsyncRelayCommand(
            _ => MeasureAsync(), _ => CanMeasure);
        SelectAutomaticRouteCommand = new RelayCommand(
            _ => SelectionMode = "automatic");
        SelectManualRouteCommand = new RelayCommand(
            _ => SelectionMode = "manual");
        // A fixed roadmap list that is independent of Destinations; it is only re-localized, never
        // loaded from the API.
        SuggestedRegions = new[]
        {
            new PlannedRouteRegionItemViewModel(
                localizer, "AE", "🇦🇪", "دبی", "Dubai"),
            new PlannedRouteRegionItemViewModel(
                localizer, "TR", "🇹🇷", "ترکیه · استانبول", "Turkey · Istanbul"),
            new PlannedRouteRegionItemViewModel(
                localizer, "DE", "🇩🇪", "آلمان · دوسلدورف", "Germany · Düsseldorf"),
            new PlannedRouteRegionItemViewModel(
                localizer, "DE", "🇩🇪", "آلمان · نورنبرگ", "Germany · Nuremberg"),
            new PlannedRouteRegionItemViewModel(
                localizer, "DE", "🇩🇪", "آلمان · فالکن‌اشتاین", "Germany · Falkenstein"),
            new PlannedRouteRegionItemViewModel(
                localizer, "RU", "🇷🇺", "روسیه · مسکو", "Russia · Moscow")
        };
        // Both handlers are detached in DisposeAsync.
        L.PropertyChanged += LocalizationChanged;
        _auth.SessionChanged += SessionChanged;
    }

    public LocalizationService L { get; }
    public ObservableCollection<ManagedRouteDestinationItemViewModel>
        Destinations { get; } = [];
    public ObservableCollection<ManagedRouteOptionItemViewModel>
        Routes { get; } = [];
    public IReadOnlyList<PlannedRouteRegionItemViewModel> SuggestedRegions { get; }
    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand MeasureCommand { get; }
    public RelayCommand SelectAutomaticRouteCommand { get; }
    public RelayCommand SelectManualRouteCommand { get; }
    public string SelectionMode
    {
        get => _selectionMode;
        set
        {
            // Other strings and unchanged values are ignored; a real change re-runs the selection
            // policy because the chosen route depends on the mode.
            if (!_disposed &&
                value is "automatic" or "manual" &&
                SetProperty(ref _selectionMode, value))
            {
                OnPropertyChanged(nameof(IsAutomaticRouteSelected));
                OnPropertyChanged(nameof(IsManualRouteSelected));
                UpdateSelectedRoute();
            }
        }
    }
    public bool IsAutomaticRouteSelected => SelectionMode == "automatic";
    public bool IsManualRouteSelected => SelectionMode == "manual";
    public ManagedRouteOptionItemViewModel? SelectedRoute
    {
        get => _selectedRoute;
        set
        {
            // Rejected silently when disposed, in automatic mode, or when a non-null value is not
            // in Routes or cannot be selected; null is accepted and clears the manual choice.
            if (_disposed ||
                !IsManualRouteSelected ||
                value is not null && (!Routes.Contains(value) || !value.CanSelect))
                return;
            // Only the id is kept; UpdateSelectedRoute then asks the policy, so _selectedRoute
            // ends up as whatever route the policy returns, or null.
            _manualRouteId = value?.Id;
            UpdateSelectedRoute();
        }
    }
    public bool HasSelectedRoute => _selectedRoute is not null;
    public bool ShouldOfferPackagePurchase
    {
        get
        {
            // Requires a signed-in user and a snapshot recorded under the current session id, so a
            // snapshot from before a sign-out and sign-in is ignored.
            if (_disposed ||
                !_auth.IsSignedIn ||
                _networkAccessSession != _auth.CurrentSession?.SessionId)
            {
                return false;
            }

            // Offered only when access is known, the user is not entitled and a purchase is
            // required; for example Known true, Entitled false, PurchaseRequired true gives true,
            // and changing any one of them gives false.
            var summary = _networkAccess;
            return summary is not null &&
                   summary.Known &&
                   !summary.Entitled &&
                   summary.PurchaseRequired;
        }
    }

    public void ApplySynchronizationResult(
        LauncherCompositionResult result)
    {
        if (_disposed)
            return;

        var snapshot = result.Snapshot;
        // The snapshot is accepted only from a Fresh, authenticated result whose user public id
        // equals the current session identity's, compared without regard to case.
        var freshSameUser = result.State == LauncherRemoteState.Fresh &&
                            snapshot is { Authenticated: true } &&
                            _auth.IsSignedIn &&
                            snapshot.User?.PublicId is not null &&
                            string.Equals(
                                snapshot.User?.PublicId,
                                _auth.CurrentSession?.Identity?.PublicId,
                                StringComparison.OrdinalIgnoreCase);
        // Any other result clears the snapshot instead of keeping an older one.
        _networkAccess = freshSameUser ? snapshot!.NetworkAccess : null;
        _networkAccessSession = freshSameUser
            ? _auth.CurrentSession?.SessionId
            : null;
        OnPropertyChanged(nameof(ShouldOfferPackagePurchase));
    }

    private void UpdateSelectedRoute()
    {
        // The policy receives the raw route models; selection is reported unavailable when
        // disposed, signed out or when the destination is not available.
        var models = Routes.Select(route => route.Model).ToArray();
        var selectionAvailable = !_disposed &&
                                 _auth.IsSignedIn &&
                                 SelectedDestination?.IsAvailable == true;
        var selectedId = ManagedRouteSelectionPolicy.Select(
            models, selectionAvailable, _state, SelectionMode, _manualRouteId);
        // Matched by Id, so a null or unknown id from the policy leaves no selected route.
        _selectedRoute = Routes.FirstOrDefault(route => route.Id == selectedId);
        OnPropertyChanged(nameof(SelectedRoute));
        OnPropertyChanged(nameof(HasSelectedRoute));
    }

    public ManagedRouteDestinationItemViewModel? SelectedDestination
    {
        get => _selectedDestination;
        set
        {
            if (_disposed)
                return;
            // Compared before SetProperty: after RefreshAllAsync rebuilds Destinations, the same
            // destination returns as a new instance with the same Id, so the manual choice
            // survives while routes are cleared and reloaded.
            if (_selectedDestination?.Id != value?.Id)
                _manualRouteId = null;
            // Returns early when the same instance is set again, leaving routes and state
            // untouched.
            if (!SetProperty(ref _selectedDestination, value))
                return;
            Routes.Clear();
            // Provisional state until a recommendation loads: available gives
            // unavailable/no_trusted_measurement, anything else, including null, gives
            // locked/entitlement_required, which SessionChanged and RefreshAllAsync overwrite when
            // they set null.
            SetTruthState(
                value?.IsAvailable == true
                    ? "unavailable"
                    : "locked",
                value?.IsAvailable == true
                    ? "no_trusted_measurement"
                    : "entitlement_required");
            OnPropertyChanged(nameof(HasSelection));
            OnPropertyChanged(nameof(HasRoutes));
            OnPropertyChanged(nameof(IsRoutesEmpty));
            RaiseCommands();
        }
    }
    public bool HasSelection => SelectedDestination is not null;
    public bool HasRoutes => Routes.Count > 0;
    /// <summary>
    /// True only when a destination is selected, no routes are listed and no load is running, so
    /// the empty message does not flash during a load.
    /// </summary>
    public bool IsRoutesEmpty => HasSelection && Routes.Count == 0 && !IsBusy;
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (!SetProperty(ref _isBusy, value))
                return;
            OnPropertyChanged(nameof(IsRoutesEmpty));
            RaiseCommands();
        }
    }
    /// <summary>
    /// Measuring needs an available destination and no running operation.
    /// </summary>
    public bool CanMeasure => !IsBusy && SelectedDestination?.IsAvailable == true;
    public bool IsReady => _state == "ready";
    public bool IsMeasuring => _state == "measuring";
    public bool IsUnavailable => _state == "unavailable";
    public bool IsLocked => _state == "locked";
    public bool HasStatus => StatusMessage.Length > 0;
    public bool HasError => ErrorMessage.Length > 0;
    public bool HasProbeProgress => _probeTotal > 0;
    /// <summary>
    /// Percent complete; for example 3 finished of 8 gives 37.5, and a zero total gives 0 instead
    /// of dividing by zero.
    /// </summary>
    public double ProbeProgress => _probeTotal == 0
        ? 0
        : _probeFinished * 100d / _probeTotal;
    public string ProbeProgressLabel => _probeTotal == 0
        ? string.Empty
        : string.Format(System.Globalization.CultureInfo.CurrentCulture,
            L["ManagedRouteProbeProgressFormat"], _probeFinished, _probeTotal);
    /// <summary>
    /// Any state outside the three known ones, including server states, shows the unavailable
    /// title.
    /// </summary>
    public string StateTitle => _state switch
    {
        "ready" => L["ManagedRouteStateReady"],
        "measuring" => L["ManagedRouteStateMeasuring"],
        "locked" => L["ManagedRouteAccessLocked"],
        _ => L["ManagedRouteStateUnavailable"]
    };
    public string StateDescription => ReasonText(L, _reason);
    public string SuggestedRegionsTitle => L.IsPersian
        ? "مسیرهای پیشنهادی برای توسعه"
        : "Suggested coverage roadmap";
    public string SuggestedRegionsSubtitle => L.IsPersian
        ? "این شهرها فقط نقشهٔ پوشش پیشنهادی‌اند. تا وقتی نود، ظرفیت و اندازه‌گیری معتبر از پنل منتشر نشود، لانچر آن‌ها را فعال نشان نمی‌دهد."
        : "These locations are a coverage roadmap only. The launcher never marks one active until admin publishes a node, capacity and a trusted measurement.";
    /// <summary>
    /// Empty until a recommendation provides a timestamp; shown in local time with the current
    /// culture's short date and time pattern.
    /// </summary>
    public string GeneratedAt => _generatedAt is null
        ? string.Empty
        : string.Format(System.Globalization.CultureInfo.CurrentCulture,
            L["ManagedRouteGeneratedAtFormat"],
            _generatedAt.Value.ToLocalTime().ToString(
                "g", System.Globalization.CultureInfo.CurrentCulture));
    public string StatusMessage
    {
        get => _statusMessage;
        private set
        {
            if (SetProperty(ref _statusMessage, value))
                OnPropertyChanged(nameof(HasStatus));
        }
    }
    public string ErrorMessage
    {
        get => _errorMessage;
        private set
        {
            if (SetProperty(ref _errorMessage, value))
                OnPropertyChanged(nameof(HasError));
        }
    }

    /// <summary>
    /// The flag is set before awaiting, so a second call during the first load returns at once.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (_initialized || _disposed)
            return;
        _initialized = true;
        await RefreshAllAsync();
    }

    /// <summary>
    /// Skipped before initialization, after dispose or while busy, so a selection change made
    /// during a running load does not start a second request.
    /// </summary>
    public Task SelectionChangedAsync()
    {
        return _initialized && !_disposed && !IsBusy
            ? RefreshSelectedAsync()
            : Task.CompletedTask;
    }

    private async Task RefreshAllAsync()
    {
        if (IsBusy || _disposed)
            return;
        // Clears old messages and progress before the busy flag is raised.
        ClearFeedback();
        IsBusy = true;
        var generation = _sessionGeneration;
        try
        {
            var previousId = SelectedDestination?.Id;
            var destinations = await _auth.ExecuteAuthorizedAsync(
                (accessToken, token) => _api.GetManagedRouteDestinationsAsync(
                    accessToken, token),
                _lifetime.Token);
            // After the await, results are dropped if disposed, if a session change happened, or
            // if the user signed out.
            if (_disposed ||
                generation != _sessionGeneration ||
                !_auth.IsSignedIn)
                return;
            Destinations.Clear();
            foreach (var destination in destinations)
                Destinations.Add(new ManagedRouteDestinationItemViewModel(
                    destination, L));
            // Reselection order: the previously selected id, then the first available destination,
            // then the first of any kind; for example, if the old id is gone and none is
            // available, the first locked destination is chosen.
            var selected = Destinations.FirstOrDefault(
                item => item.Id == previousId) ??
                Destinations.FirstOrDefault(item => item.IsAvailable) ??
                Destinations.FirstOrDefault();
            SelectedDestination = selected;
            // Raised again because the setter returns early when the value is unchanged, such as
            // null to null.
            OnPropertyChanged(nameof(HasSelection));
            // Only an available destination loads a recommendation; a locked one keeps the state
            // the setter gave it.
            if (SelectedDestination?.IsAvailable == true)
            {
                await LoadRecommendationCoreAsync(
                    SelectedDestination, _lifetime.Token);
            }
            else if (SelectedDestination is null)
            {
                SetTruthState(
                    "unavailable",
                    "no_destinations");
            }
        }
        catch (OperationCanceledException)
            when (_lifetime.IsCancellationRequested)
        {
        }
        catch (LauncherApiException exception)
        {
            // Errors are shown only for the current session; any exception other than these two
            // propagates after the finally block.
            if (generation == _sessionGeneration)
                ShowError(exception);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task RefreshSelectedAsync()
    {
        // Captured once so the availability check and the request use the same destination.
        var selected = SelectedDestination;
        if (selected is null || IsBusy || _disposed)
            return;
        ClearFeedback();
        // A locked destination is shown as locked without any API call.
        if (!selected.IsAvailable)
        {
            SetTruthState(
                "locked",
                "entitlement_required");
            return;
        }

        IsBusy = true;
        var generation = _sessionGeneration;
        try
        {
            await LoadRecommendationCoreAsync(selected, _lifetime.Token);
        }
        catch (OperationCanceledException)
            when (_lifetime.IsCancellationRequested)
        {
        }
        catch (LauncherApiException exception)
        {
            if (generation == _sessionGeneration)
                ShowError(exception);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task MeasureAsync()
    {
        var selected = SelectedDestination;
        // Measuring needs a service instance id on the destination's access data as well as the
        // usual availability and busy checks.
        if (selected?.Model.Access.ServiceInstanceId is not { } instanceId ||
            selected is null || !selected.IsAvailable || IsBusy || _disposed)
            return;
        ClearFeedback();
        // Old routes are removed so they are not shown next to a measurement in progress.
        Routes.Clear();
        OnPropertyChanged(nameof(HasRoutes));
        IsBusy = true;
        SetTruthState(
            "measuring",
            "measurement_in_progress");
        var generation = _sessionGeneration;
        try
        {
            // A fresh key for each press, in the 32-hex-digit "N" format without hyphens.
            var idempotencyKey = "launcher-route:" + Guid.NewGuid().ToString("N");
            var plan = await _auth.ExecuteAuthorizedAsync(
                (accessToken, token) => _api.CreateManagedRouteProbePlanAsync(
                    selected.Id, instanceId, idempotencyKey,
                    accessToken, token),
                _lifetime.Token);
            if (generation != _sessionGeneration)
                return;
            UpdateProgress(plan);
            // Polling stops five seconds after the plan's expiry; for example, a plan expiring 60
            // seconds ahead gives a 65-second window, at most about 32 polls with 2-second waits.
            var deadline = plan.ExpiresAt.AddSeconds(5);
            while (generation == _sessionGeneration &&
                   plan.Status == "pending" &&
                   DateTimeOffset.UtcNow < deadline)
            {
                await Task.Delay(TimeSpan.FromSeconds(2), _lifetime.Token);
                plan = await _auth.ExecuteAuthorizedAsync(
                    (accessToken, token) => _api.GetManagedRouteProbePlanAsync(
                        plan.Id, accessToken, token),
                    _lifetime.Token);
                if (generation != _sessionGeneration)
                    return;
                UpdateProgress(plan);
            }

            // The recommendation is reloaded whatever the final status, so a timed-out plan still
            // refreshes the route list.
            await LoadRecommendationCoreAsync(selected, _lifetime.Token);
            if (generation != _sessionGeneration)
                return;
            // Any status other than completed, including a plan still pending at the deadline,
            // shows the unavailable message.
            StatusMessage = plan.Status == "completed"
                ? L["ManagedRouteProbeCompleted"]
                : L["ManagedRouteProbeUnavailable"];
        }
        catch (OperationCanceledException)
            when (_lifetime.IsCancellationRequested)
        {
        }
        catch (LauncherApiException exception)
        {
            if (generation == _sessionGeneration)
            {
                // The truth state is set from the server reason; ShowError then clears routes and
                // sets the same state again.
                SetTruthState(
                    "unavailable",
                    ServerReason(exception));
                ShowError(exception);
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Does not touch IsBusy; callers own the busy flag and the exception handling.
    /// </summary>
    private async Task LoadRecommendationCoreAsync(
        ManagedRouteDestinationItemViewModel selected,
        CancellationToken cancellationToken)
    {
        var generation = _sessionGeneration;
        if (selected.Model.Access.ServiceInstanceId is not { } instanceId)
            throw new LauncherApiException("invalid_managed_route_request");
        var recommendation = await _auth.ExecuteAuthorizedAsync(
            (accessToken, token) => _api.GetManagedRouteRecommendationAsync(
                selected.Id, instanceId, accessToken, token),
            cancellationToken);
        // Also dropped when the user picked another destination during the await, so a slow
        // response cannot fill Routes for the wrong one.
        if (_disposed ||
            generation != _sessionGeneration ||
            !_auth.IsSignedIn ||
            SelectedDestination?.Id != selected.Id)
            return;
        Routes.Clear();
        // Recommended routes come first, then higher quality; a route without metrics counts as -1
        // and sorts after any non-negative quality.
        foreach (var option in recommendation.Routes
                     .OrderByDescending(route => route.Recommended)
                     .ThenByDescending(route => route.Metrics?.Quality ?? -1))
            Routes.Add(new ManagedRouteOptionItemViewModel(option, L));
        _generatedAt = recommendation.GeneratedAt;
        // The server's state and reason are stored as received; unknown values fall back to the
        // unavailable title and the generic reason text.
        SetTruthState(recommendation.State, recommendation.Reason);
        OnPropertyChanged(nameof(GeneratedAt));
        OnPropertyChanged(nameof(HasRoutes));
        OnPropertyChanged(nameof(IsRoutesEmpty));
    }

    private void UpdateProgress(LauncherManagedRouteProbePlan plan)
    {
        // Finished and total come straight from the plan; no check is made that finished stays
        // within total.
        _probeFinished = plan.Progress.Finished;
        _probeTotal = plan.Progress.Total;
        OnPropertyChanged(nameof(HasProbeProgress));
        OnPropertyChanged(nameof(ProbeProgress));
        OnPropertyChanged(nameof(ProbeProgressLabel));
    }

    /// <summary>
    /// Every state change re-runs route selection because the policy takes _state as input.
    /// </summary>
    private void SetTruthState(string state, string reason)
    {
        _state = state;
        _reason = reason;
        OnPropertyChanged(nameof(IsReady));
        OnPropertyChanged(nameof(IsMeasuring));
        OnPropertyChanged(nameof(IsUnavailable));
        OnPropertyChanged(nameof(IsLocked));
        OnPropertyChanged(nameof(StateTitle));
        OnPropertyChanged(nameof(StateDescription));
        UpdateSelectedRoute();
    }

    private void ShowError(LauncherApiException exception)
    {
        // Routes and the timestamp are cleared so nothing from before the failure stays visible.
        Routes.Clear();
        _generatedAt = null;
        var reason = ServerReason(exception);
        // Auth and entitlement reasons lock the view; every other reason marks it unavailable.
        SetTruthState(reason is "auth_required" or
                          "entitlement_required"
                ? "locked"
                : "unavailable", reason);
        OnPropertyChanged(nameof(GeneratedAt));
        OnPropertyChanged(nameof(HasRoutes));
        OnPropertyChanged(nameof(IsRoutesEmpty));
        // Arms are tried in order, so an auth_required code wins over being offline, and an
        // offline exception whose server code is quota exhaustion shows the offline message while
        // its reason stays quota_exhausted.
        ErrorMessage = L[exception.Code switch
        {
            "auth_required" => "ManagedRouteSignInRequired",
            _ when exception.IsOffline => "ManagedRouteOffline",
            "invalid_managed_route_contract" => "ManagedRouteUnsafeResponse",
            _ when exception.ServerCode == "SERVICE_QUOTA_EXHAUSTED" =>
                "ManagedRouteQuotaExhausted",
            _ when exception.ServerCode == "MANAGED_ROUTE_ENTITLEMENT_REQUIRED" =>
                "ManagedRouteEntitlementRequired",
            _ when exception.ServerCode == "TRUSTED_PROBE_AGENT_UNAVAILABLE" =>
                "ManagedRouteAgentUnavailable",
            _ => "ManagedRouteOperationFailed"
        }];
    }

    /// <summary>
    /// The client-side auth code is checked before the server code; a null exception or an unlisted
    /// server code maps to no_trusted_measurement.
    /// </summary>
    private static string ServerReason(LauncherApiException? exception) =>
        exception?.Code == "auth_required"
            ? "auth_required"
            : exception?.ServerCode switch
            {
                "SERVICE_QUOTA_EXHAUSTED" => "quota_exhausted",
                "MANAGED_ROUTE_ENTITLEMENT_REQUIRED" =>
                    "entitlement_required",
                "TRUSTED_PROBE_AGENT_UNAVAILABLE" =>
                    "trusted_agent_not_configured",
                _ => "no_trusted_measurement"
            };

    /// <summary>
    /// Shared with other code through internal access; two reasons share one text, an unknown
    /// non-null reason gets a generic text, and null gives an empty string.
    /// </summary>
    internal static string ReasonText(
        LocalizationService localizer, string? reason) => reason switch
        {
            "measurement_in_progress" =>
                localizer["ManagedRouteReasonMeasuring"],
            "trusted_agent_not_configured" or
            "no_trusted_measurement" =>
                localizer["ManagedRouteReasonNoTrustedMeasurement"],
            "measurement_stale" =>
                localizer["ManagedRouteReasonStale"],
            "last_probe_failed" =>
                localizer["ManagedRouteReasonFailed"],
            "confidence_too_low" =>
                localizer["ManagedRouteReasonLowConfidence"],
            "capacity_full" =>
                localizer["ManagedRouteReasonCapacityFull"],
            "capacity_unknown" =>
                localizer["ManagedRouteReasonCapacityUnknown"],
            "quota_exhausted" =>
                localizer["ManagedRouteQuotaExhausted"],
            "auth_required" =>
                localizer["ManagedRouteSignInRequired"],
            "entitlement_required" =>
                localizer["ManagedRouteEntitlementRequired"],
            "no_destinations" =>
                localizer["ManagedRouteNoDestinations"],
            _ => reason is null
                ? string.Empty
                : localizer["ManagedRouteReasonUnavailable"]
        };

    /// <summary>
    /// Progress is reset together with the messages so the bar does not carry over from the
    /// previous measurement.
    /// </summary>
    private void ClearFeedback()
    {
        StatusMessage = string.Empty;
        ErrorMessage = string.Empty;
        _probeFinished = 0;
        _probeTotal = 0;
        OnPropertyChanged(nameof(HasProbeProgress));
        OnPropertyChanged(nameof(ProbeProgress));
        OnPropertyChanged(nameof(ProbeProgressLabel));
    }

    /// <summary>
    /// CanMeasure is raised here too because it depends on both IsBusy and the selected
    /// destination.
    /// </summary>
    private void RaiseCommands()
    {
        RefreshCommand.RaiseCanExecuteChanged();
        MeasureCommand.RaiseCanExecuteChanged();
        OnPropertyChanged(nameof(CanMeasure));
    }

    /// <summary>
    /// Runs on any property change of the localizer, re-localizing child items and every derived
    /// text.
    /// </summary>
    private void LocalizationChanged(
        object? sender,
        System.ComponentModel.PropertyChangedEventArgs e)
    {
        foreach (var destination in Destinations)
            destination.RefreshLocalization();
        foreach (var route in Routes)
            route.RefreshLocalization();
        foreach (var region in SuggestedRegions)
            region.RefreshLocalization();
        OnPropertyChanged(nameof(StateTitle));
        OnPropertyChanged(nameof(StateDescription));
        OnPropertyChanged(nameof(SuggestedRegionsTitle));
        OnPropertyChanged(nameof(SuggestedRegionsSubtitle));
        OnPropertyChanged(nameof(GeneratedAt));
        OnPropertyChanged(nameof(ProbeProgressLabel));
    }

    private void SessionChanged(object? sender, EventArgs e)
    {
        if (_disposed)
            return;
        // The event may arrive off the UI thread; it is posted to the dispatcher, and runs inline
        // when there is no application dispatcher.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            _ = dispatcher.InvokeAsync(() => SessionChanged(sender, e));
            return;
        }

        // The generation is bumped first so in-flight operations discard their results when they
        // resume.
        var generation = ++_sessionGeneration;
        _networkAccess = null;
        _networkAccessSession = null;
        OnPropertyChanged(nameof(ShouldOfferPackagePurchase));
        _manualRouteId = null;
        // Cleared so SelectionChangedAsync is ignored until the reload below finishes
        // initializing.
        _initialized = false;
        Destinations.Clear();
        Routes.Clear();
        SelectedDestination = null;
        SetTruthState(
            "unavailable",
            "no_trusted_measurement");
        // Reloading is started without awaiting and only when someone is signed in.
        if (_auth.IsSignedIn)
            _ = RefreshAfterSessionChangeAsync(generation);
    }

    private async Task RefreshAfterSessionChangeAsync(int generation)
    {
        try
        {
            // RefreshAllAsync returns at once while busy, so this waits in 50 ms steps for the
            // previous operation to finish, giving up on another session change or on dispose.
            while (IsBusy && generation == _sessionGeneration && !_disposed)
                await Task.Delay(50, _lifetime.Token).ConfigureAwait(true);
            // Checked again after waiting because the session or sign-in state may have changed.
            if (generation != _sessionGeneration ||
                _disposed ||
                !_auth.IsSignedIn)
                return;
            _initialized = true;
            // ConfigureAwait(true) resumes on the captured context, so the collections are updated
            // there.
            await RefreshAllAsync().ConfigureAwait(true);
        }
        catch (OperationCanceledException)
            when (_lifetime.IsCancellationRequested)
        {
        }
    }

    public ValueTask DisposeAsync()
    {
        // Idempotent; later calls return at once.
        if (_disposed)
            return ValueTask.CompletedTask;
        _disposed = true;
        _manualRouteId = null;
        _selectedRoute = null;
        _networkAccess = null;
        _networkAccessSession = null;
        L.PropertyChanged -= LocalizationChanged;
        _auth.SessionChanged -= SessionChanged;
        // Cancelling ends pending delays and API calls; their handlers then find _disposed set and
        // leave state alone.
        _lifetime.Cancel();
        _lifetime.Dispose();
        return ValueTask.CompletedTask;
    }
}
