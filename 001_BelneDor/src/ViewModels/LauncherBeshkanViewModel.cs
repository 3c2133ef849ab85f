/*
 * Lists the signed-in account's Beshkan plans, lets the user pick a location by hand or by a
 * latency probe, and then drives a tunnel host for whichever applications the user toggles on.
 * Connecting only marks the route ready. The first toggle gets a grant from the API and starts the
 * host, later toggles update it, and turning the last app off stops it. Connect, toggle,
 * disconnect and each report tick queue on one single-slot semaphore. An account generation check
 * discards results that arrive after a sign-out or account switch. Stopping runs host stop, final
 * usage report, session end, then state reset; a failed host stop leaves the route pending so
 * Disconnect can retry.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using BelneDor.Services;
using BelneDor.Services.Api;
using BelneDor.Services.Beshkan;
using BelneDor.Services.Games;
using Microsoft.Win32;

namespace BelneDor.ViewModels;

/// <summary>
/// DisposeAsync disconnects while the view model is still live and only then disposes the tunnel
/// host.
/// </summary>
public sealed class LauncherBeshkanViewModel : ObservableObject, IAsyncDisposable
{
    public static Uri ProductIconUri { get; } = new("https://assets.launcher.example/media/games/catalog-icons-v1/beshkan.png");
    private readonly LauncherAuthService _auth;
    private readonly ILauncherBeshkanApi _api;
    private readonly IGameLibraryOperations _games;
    private readonly IBeshkanTunnelHost _host;
    /// <summary>
    /// Cancelled only in DisposeAsync. It is the parent of every _connection source, so disposal
    /// also cancels route work.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Single-slot gate held by ConnectAsync, ToggleApplicationAsync, DisconnectAsync and every
    /// report tick. Only one of them touches host or session state at a time.
    /// </summary>
    private readonly SemaphoreSlim _transition = new(1, 1);
    /// <summary>
    /// Per-route cancellation source linked to _lifetime. It is cancelled by disconnect, stop and
    /// account changes, and recreated by ConnectAsync and when the last app is turned off.
    /// </summary>
    private CancellationTokenSource? _connection;
    /// <summary>
    /// The running report loop. Its result tells whether that loop managed to stop the route when
    /// it ended.
    /// </summary>
    private Task<bool>? _reportTask;
    /// <summary>
    /// Server session id from the latest grant. It is passed back to StartManyAsync, reported
    /// before each change, and cleared by EndSessionBestEffortAsync.
    /// </summary>
    private Guid? _session;
    /// <summary>
    /// Account generation captured by ConnectAsync. Current compares it with the live account to
    /// detect sign-outs and switches.
    /// </summary>
    private long _sessionGeneration;
    private BeshkanInstance? _selectedInstance;
    private BeshkanService? _selectedService;
    private BeshkanApplication? _selectedApplication;
    private bool _busy, _connected, _acceptedTcp, _disposed;
    /// <summary>
    /// Null means the plan has no data limit, which RemainingLabel shows as text instead of a size.
    /// </summary>
    private long? _remaining;
    private long _traffic;
    /// <summary>
    /// _reportStopping is true while the report loop's finally block stops the route.
    /// _routeStopPending is true after a host stop threw, and it blocks toggles until a stop
    /// succeeds.
    /// </summary>
    private bool _routeReady, _reportStopping, _routeStopPending;
    /// <summary>
    /// Number of callers waiting for or holding _transition, changed with Interlocked. Any non-zero
    /// value makes IsBusy true, so controls lock while a call is only queued.
    /// </summary>
    private int _pendingTransitions;
    private BeshkanLocationOption? _selectedLocation;
    /// <summary>
    /// Configuration the host was started with. A later grant that carries a different
    /// configuration is rejected instead of being applied to the running host.
    /// </summary>
    private string? _activeConfiguration;
    private string _status = string.Empty;
    private bool _automatic = true;
    /// <summary>
    /// Icon cache keyed by application slug, compared case-insensitively. It is filled by
    /// SetApplicationArtwork and read when tiles are built.
    /// </summary>
    private readonly Dictionary<string, Uri> _applicationArtwork = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starts at 1, is sent with StartManyAsync, and is replaced by each grant's SelectionRevision.
    /// </summary>
    private int _selectionRevision = 1;
    /// <summary>
    /// Applications currently routed, with their resolved executable paths. It is replaced only
    /// after a toggle fully succeeds and cleared when the route stops.
    /// </summary>
    private readonly Dictionary<Guid, (BeshkanApplication Application, IReadOnlyList<string> Paths)> _activeApplications = [];

    public ObservableCollection<BeshkanInstance> Instances { get; } = [];
    public ObservableCollection<BeshkanService> Services { get; } = [];
    public ObservableCollection<BeshkanLocationOption> LocationOptions { get; } = [];
    public ObservableCollection<BeshkanApplication> Applications { get; } = [];
    public ObservableCollection<BeshkanApplicationItem> ApplicationTiles { get; } = [];
    /// <summary>
    /// Each command's can-execute predicate reads properties that Changed() re-raises, so the
    /// buttons refresh together. Both event subscriptions are removed in DisposeAsync.
    /// </summary>
    public LauncherBeshkanViewModel(LocalizationService localizer, LauncherAuthService auth, ILauncherBeshkanApi api, IGameLibraryOperations games, IBeshkanTunnelHost host)
    {
        L = localizer; _auth = auth; _api = api; _games = games; _host = host;
        RefreshCommand = new AsyncRelayCommand(_ => RefreshAsync(), _ => CanSelect && _auth.IsSignedIn);
        ConnectCommand = new AsyncRelayCommand(_ => ConnectAsync(), _ => CanConnect);
        DisconnectCommand = new AsyncRelayCommand(_ => DisconnectAsync(), _ => IsRouteReady && !IsBusy);
        // The parameter must be a tile still present in ApplicationTiles, so a tile left over from
        // a previous service cannot be toggled.
        ToggleApplicationCommand = new AsyncRelayCommand(value => ToggleApplicationAsync(value as BeshkanApplicationItem), value => CanToggleApplications && value is BeshkanApplicationItem item && ApplicationTiles.Contains(item));
        _auth.SessionChanged += AccountChanged;
        L.PropertyChanged += LanguageChanged;
    }
    public LocalizationService L { get; }
    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand ConnectCommand { get; }
    public AsyncRelayCommand DisconnectCommand { get; }
    public AsyncRelayCommand ToggleApplicationCommand { get; }
    /// <summary>
    /// Busy also covers a report loop that is stopping the route and any queued transition,
    /// although the setter only changes _busy.
    /// </summary>
    public bool IsBusy { get => _busy || _reportStopping || _pendingTransitions > 0; private set { if (SetProperty(ref _busy, value)) Changed(); } }
    public bool IsConnected { get => _connected; private set { if (SetProperty(ref _connected, value)) Changed(); } }
    public bool IsRouteReady { get => _routeReady; private set { if (SetProperty(ref _routeReady, value)) Changed(); } }
    /// <summary>
    /// Ignored when selection is locked. Switching to manual selects the option whose service
    /// matches the current service, or null when none matches.
    /// </summary>
    public bool UseAutomaticLocation { get => _automatic; set { if (!CanSelect || !SetProperty(ref _automatic, value)) return; _selectedLocation = value ? LocationOptions.FirstOrDefault(x => x.IsAutomatic) : LocationOptions.FirstOrDefault(x => x.Service?.Id == SelectedService?.Id); OnPropertyChanged(nameof(SelectedLocation)); Changed(); } }
    /// <summary>
    /// Rejects null and options not in the list. An option with a service applies that service,
    /// while the automatic option keeps the current service until ConnectAsync probes.
    /// </summary>
    public BeshkanLocationOption? SelectedLocation { get => _selectedLocation; set { if (!CanSelect || value is null || !LocationOptions.Contains(value) || !SetProperty(ref _selectedLocation, value)) return; _automatic = value.IsAutomatic; if (value.Service is { } service) ApplySelectedService(service); OnPropertyChanged(nameof(UseAutomaticLocation)); Changed(); } }
    public bool CanSelectLocation => CanSelect;
    /// <summary>
    /// Toggles also require that no failed stop is pending and that the account is still the one
    /// captured at connect.
    /// </summary>
    public bool CanToggleApplications => !_disposed && _auth.IsSignedIn && IsRouteReady && !_routeStopPending && !IsBusy && Current(_sessionGeneration);
    public bool CanSelect => !IsBusy && !IsRouteReady;
    public bool HasInstances => Instances.Count > 0;
    /// <summary>
    /// For an "http" service in manual mode, CanConnect needs AcceptedTcpOnly. In automatic mode
    /// such services are only probed when it is accepted.
    /// </summary>
    public bool IsTcpOnly => SelectedService?.Protocol == "http";
    public bool HasLocationNotice => SelectedService?.Protocol == "wireguard";
    public string LocationNotice => SelectedService?.Protocol == "wireguard" ? T("این لوکیشن ظرفیت یک اتصال همزمان دارد؛ اگر اشغال باشد، لوکیشن دیگری را انتخاب کن.", "This shared-peer location supports one connection at a time. Choose another location when busy.") : string.Empty;
    public bool AcceptedTcpOnly { get => _acceptedTcp; set { if (SetProperty(ref _acceptedTcp, value)) Changed(); } }
    /// <summary>
    /// Example: signed in, plan selected, two services, manual mode, and an "http" service selected
    /// with AcceptedTcpOnly false gives false. Accepting the limitation or switching to automatic
    /// gives true.
    /// </summary>
    public bool CanConnect => !_disposed && CanSelect && _auth.IsSignedIn && SelectedInstance is not null && Services.Count > 0 && (UseAutomaticLocation || SelectedService is not null) && (UseAutomaticLocation || !IsTcpOnly || AcceptedTcpOnly);
    public string Status { get => _status; private set => SetProperty(ref _status, value); }
    /// <summary>
    /// 1_048_576 bytes per MB, so 5_242_880 bytes shows "5.0 MB". The Unicode isolate marks keep
    /// the number left-to-right inside Persian text.
    /// </summary>
    public string TrafficLabel => $"\u2066{_traffic / 1_048_576.0:0.0} MB\u2069";
    /// <summary>
    /// 1_073_741_824 bytes per GB, so 1_610_612_736 remaining shows "1.5 GB".
    /// </summary>
    public string RemainingLabel => _remaining is { } remaining ? $"\u2066{remaining / 1_073_741_824.0:0.##} GB\u2069" : T("بدون سقف حجمی", "No data limit");
    public string Endpoint => SelectedService is { } service ? $"{service.Host}:{service.Port}" : string.Empty;
    public string Title => T("بشکن؛ مسیر مخصوص بازی", "Beshkan · game-specific routes");
    public string Description => T("مسیر را آماده کن؛ سپس آیکون هر بازی یا برنامه را برای اتصال یا قطع آن بزن. چند برنامه هم‌زمان پشتیبانی می‌شود.", "Prepare a route, then toggle the games and apps you want. Multiple apps can share one connection.");
    public string AutomaticLabel => T("انتخاب خودکار · بهترین پینگ", "Automatic · best latency");
    public string ApplicationsHint => _routeStopPending ? string.Empty : !IsRouteReady ? T("ابتدا اتصال مسیر بازی را بزن؛ سپس برنامه‌ها را روشن کن.", "Prepare the game route first, then turn on your apps.") : T("برای اتصال یا قطع هر برنامه روی آیکونش بزن. تغییر انتخاب ممکن است اتصال‌های باز همان برنامه‌ها را کوتاه قطع کند.", "Toggle each app. Selection changes may briefly interrupt those apps' existing connections.");
    public string SelectedCountLabel => T($"{_activeApplications.Count} برنامه متصل", $"{_activeApplications.Count} apps connected");
    public string Limitation => T("فقط برنامه‌های انتخاب‌شده از این مسیر استفاده می‌کنند؛ بقیهٔ اینترنت بدون تغییر می‌ماند.", "Only selected apps use this route. Your other internet traffic stays unchanged.");
    public string TcpWarning => T("این لوکیشن برای بعضی بازی‌ها مناسب نیست؛ اگر بازی متصل نشد، لوکیشن دیگری انتخاب کن.", "This location cannot support every game. Choose another location if your game cannot connect.");
    public string TcpAccept => T("با محدودیت این لوکیشن ادامه می‌دهم", "Continue with this location's limitation");
    public string ConnectLabel => T("اتصال مسیر بازی", "Connect game route");
    public string DisconnectLabel => T("قطع اتصال", "Disconnect");
    public string PlanLabel => T("بستهٔ من", "My plan");
    public string LocationLabel => T("لوکیشن", "Location");
    public string ApplicationLabel => T("بازی / برنامهٔ مجاز", "Approved game / application");
    /// <summary>
    /// Binding path that picks which name property the application list displays in the current
    /// language.
    /// </summary>
    public string ApplicationNamePath => L.IsPersian ? nameof(BeshkanApplication.NameFa) : nameof(BeshkanApplication.NameEn);
    public string UsageLabel => T("مصرف این اتصال", "This connection's usage");
    public string QuotaLabel => T("حجم باقی‌مانده", "Remaining quota");
    public string EmptyLabel => T("بستهٔ فعال یا مسیر مجاز پیدا نشد. بسته و دسترسی لوکیشن را در حساب بررسی کن.", "No active plan or eligible route was found. Check your plan and location access in your account.");
    public BeshkanInstance? SelectedInstance
    {
        get => _selectedInstance;
        set
        {
            // The setter is ignored while busy or while a route is ready, so the plan cannot
            // change under a live route.
            if (!CanSelect || !SetProperty(ref _selectedInstance, value)) return;
            Services.Clear(); foreach (var service in value?.Services ?? []) Services.Add(service);
            // The automatic option, built with a null service, is always index 0, followed by one
            // option per service.
            LocationOptions.Clear(); LocationOptions.Add(new(null, L)); foreach (var service in Services) LocationOptions.Add(new(service, L));
            // Each new plan starts in automatic mode on the first service, with the previous
            // remaining quota replaced.
            _automatic = true; _selectedLocation = LocationOptions[0];
            ApplySelectedService(Services.FirstOrDefault());
            _remaining = value?.RemainingBytes;
            OnPropertyChanged(nameof(UseAutomaticLocation));
            OnPropertyChanged(nameof(SelectedLocation));
            Changed();
        }
    }
    /// <summary>
    /// Outside automatic mode the location option follows the chosen service.
    /// </summary>
    public BeshkanService? SelectedService { get => _selectedService; set { if (!CanSelect) return; ApplySelectedService(value); if (!UseAutomaticLocation) { _selectedLocation = LocationOptions.FirstOrDefault(x => x.Service?.Id == value?.Id); OnPropertyChanged(nameof(SelectedLocation)); } } }
    /// <summary>
    /// Does nothing when the service is unchanged. Otherwise it rebuilds the app lists and clears
    /// the TCP acceptance, so a newly selected "http" location must be accepted again.
    /// </summary>
    private void ApplySelectedService(BeshkanService? value)
    {
        if (!SetProperty(ref _selectedService, value)) return;
        Applications.Clear(); ApplicationTiles.Clear();
        foreach (var app in value?.Applications ?? [])
        {
            Applications.Add(app);
            // Icon comes from the slug cache and is null when no artwork is known.
            ApplicationTiles.Add(new(app, L) { IconUri = _applicationArtwork.GetValueOrDefault(app.Slug) });
        }
        _selectedApplication = Applications.FirstOrDefault();
        _acceptedTcp = false;
        OnPropertyChanged(nameof(SelectedApplication));
        OnPropertyChanged(nameof(AcceptedTcpOnly));
        OnPropertyChanged(nameof(IsTcpOnly));
        OnPropertyChanged(nameof(Endpoint));
        Changed();
        OnPropertyChanged(nameof(HasLocationNotice));
        OnPropertyChanged(nameof(LocationNotice));
    }
    /// <summary>
    /// Replaces the icon cache. Relative URIs are skipped and file URIs are kept as given. Other
    /// URIs go through GameCatalogCardViewModel.SafeArtworkUri and are dropped when it returns
    /// null. Existing tiles are then updated in place.
    /// </summary>
    internal void SetApplicationArtwork(IReadOnlyDictionary<string, Uri> artwork)
    {
        _applicationArtwork.Clear();
        foreach (var pair in artwork)
        {
            if (!pair.Value.IsAbsoluteUri)
                continue;
            var trusted = pair.Value.IsFile ? pair.Value : GameCatalogCardViewModel.SafeArtworkUri(pair.Value.AbsoluteUri);
            if (trusted is not null)
                _applicationArtwork[pair.Key] = trusted;
        }
        foreach (var tile in ApplicationTiles)
            tile.IconUri = _applicationArtwork.GetValueOrDefault(tile.Application.Slug);
    }
    public BeshkanApplication? SelectedApplication { get => _selectedApplication; set { if (CanSelect && SetProperty(ref _selectedApplication, value)) Changed(); } }
    public async Task RefreshAsync()
    {
        if (!CanSelect || !_auth.IsSignedIn || _disposed) return;
        // The account generation is captured before the request so a reply for an account that has
        // since changed is discarded.
        var generation = _auth.CaptureAccount().Generation;
        IsBusy = true;
        try
        {
            var rows = await _auth.ExecuteAuthorizedAsync((token, ct) => _api.GetConnectionsAsync(token, ct), _lifetime.Token);
            if (!Current(generation)) return;
            // Busy is cleared before assigning SelectedInstance because its setter returns early
            // while CanSelect is false.
            IsBusy = false;
            Instances.Clear(); foreach (var row in rows) Instances.Add(row);
            SelectedInstance = Instances.FirstOrDefault();
            Status = rows.Count == 0 ? EmptyLabel : T("بسته را انتخاب کن و اتصال مسیر بازی را بزن.", "Choose your plan and connect the game route.");
        }
        catch (OperationCanceledException) { }
        catch (Exception) { if (Current(generation)) Status = T("فهرست مسیرها دریافت نشد؛ دوباره تلاش کن.", "Could not load routes; please retry."); }
        finally { IsBusy = false; OnPropertyChanged(nameof(HasInstances)); }
    }
    private async Task ConnectAsync()
    {
        // Enters the transition gate, captures the generation and a fresh linked token, then only
        // chooses a service. No host starts until an app is toggled on.
        if (!CanConnect || SelectedInstance is null) return;
        await EnterTransitionAsync();
        // Captured after the gate is entered, so queued work from an older route has already
        // finished with the old value.
        _sessionGeneration = _auth.CaptureAccount().Generation;
        var generation = _sessionGeneration;
        _connection?.Dispose();
        _connection = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        // A report loop that ended on its own has already stopped the previous route; its result
        // must not stand for this route's stop.
        _reportTask = null;
        var ct = _connection.Token;
        try
        {
            if (UseAutomaticLocation)
            {
                Status = T("در حال سنجش تأخیر لوکیشن‌های مجاز…", "Measuring eligible locations…");
                // "http" services join the probe only when the user accepted their limitation.
                var candidates = Services.Where(s => s.Protocol != "http" || AcceptedTcpOnly).ToArray();
                // A probe with no responder throws a code that FriendlyError turns into its own
                // message.
                var best = await BeshkanRouteProbe.SelectAsync(candidates, ct) ?? throw new InvalidOperationException("beshkan_no_responding_route");
                if (!Current(generation)) return;
                ApplySelectedService(best.Service);
                // Every probed service came from Services, so a matching location option exists
                // for the label.
                var group = LocationOptions.First(x => x.Service?.Id == best.Service.Id).Label;
                Status = T($"{group} · تأخیر {best.Milliseconds:0} ms. یک برنامه را روشن کن.", $"{group} · {best.Milliseconds:0} ms. Turn on an app.");
            }
            else Status = T("مسیر آماده است؛ برای شروع یک برنامه را روشن کن.", "Route is ready. Turn on an app to connect.");
            // Reached only on success. Any exception leaves the route not ready, with its message
            // in Status.
            IsRouteReady = true;
        }
        catch (Exception ex) { Status = ex is OperationCanceledException ? T("اتصال لغو شد.", "Connection cancelled.") : FriendlyError(ex); }
        finally { ExitTransition(); }
    }
    private async Task ToggleApplicationAsync(BeshkanApplicationItem? tile)
    {
        // Turns the tile's app on or off by computing the target app set, getting a grant for it,
        // and then starting, updating or stopping the host.
        if (tile is null || !CanToggleApplications || !ApplicationTiles.Contains(tile) || SelectedInstance is not { } instance || SelectedService is not { } service) return;
        await EnterTransitionAsync();
        // Re-checked after waiting on the gate, because a disconnect or account change may have
        // run while this call was queued.
        if (!IsRouteReady || _routeStopPending || !Current(_sessionGeneration))
        {
            ExitTransition();
            return;
        }
        tile.BeginTransition();
        var generation = _sessionGeneration;
        // Falls back to the lifetime token when no connection source exists.
        var ct = _connection?.Token ?? _lifetime.Token;
        // Set once a server call that can change session state has been attempted. A failure after
        // that point stops the whole connection instead of leaving it half applied.
        var authorizationChanged = false;
        try
        {
            // Works on a copy. _activeApplications is only replaced on success, so any failure
            // keeps the previous set.
            var target = new Dictionary<Guid, (BeshkanApplication Application, IReadOnlyList<string> Paths)>(_activeApplications);
            // A successful Remove means the tile was on and is being turned off. Otherwise the app
            // is added after its paths are found.
            if (!target.Remove(tile.Application.Id))
            {
                // Example: with MaximumApplications 2 and two apps already on, turning on a third
                // throws the limit code.
                if (target.Count >= instance.MaximumApplications) throw new InvalidOperationException("beshkan_application_limit");
                Status = T("در حال شناسایی برنامه…", "Locating the application…");
                target.Add(tile.Application.Id, (tile.Application, await ResolvePathsAsync(tile.Application, ct)));
            }
            if (!Current(generation)) throw new OperationCanceledException(ct);
            // Turning off the last app stops the whole connection. The route then stays ready with
            // a fresh token source, provided the account is unchanged.
            if (target.Count == 0)
            {
                if (!await StopConnectionAsync(generation)) return;
                _connection?.Dispose();
                _connection = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                IsRouteReady = Current(generation);
                Status = T("همهٔ برنامه‌ها قطع‌اند؛ مسیر برای انتخاب بعدی آماده است.", "All apps are off. The route is ready for your next selection.");
                return;
            }
            // The union of all target apps' paths, with duplicates removed case-insensitively.
            var paths = BeshkanCoreConfiguration.ValidatePaths(
                target.Values.SelectMany(value => value.Paths).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(), true);
            // Plans without multi-app sessions allow only one app at a time.
            if (!instance.MultiApplicationSessions && target.Count > 1)
                throw new InvalidOperationException("MULTI_APPLICATION_UNAVAILABLE");

            // Counters are only read when a session exists; a first start reports zeros.
            var counters = _session is null ? new BeshkanTraffic(0, 0) : await _host.ReadCountersAsync(ct);
            if (_session is { } active)
            {
                authorizationChanged = true;
                // Usage so far is reported before a new grant is requested. A refusal to continue
                // is treated as exhausted quota.
                var report = await _auth.ExecuteAuthorizedAsync((token, tokenCt) => _api.ReportAsync(active, counters.UploadedBytes, counters.DownloadedBytes, token, tokenCt), ct);
                if (!report.Continue) throw new InvalidOperationException("beshkan_quota_exhausted");
            }
            var ids = target.Keys.ToArray();
            authorizationChanged = true;
            // Multi-app plans send every id with the current session and revision, while
            // single-app plans start with the only id.
            var grant = await _auth.ExecuteAuthorizedAsync((token, tokenCt) => instance.MultiApplicationSessions
                ? _api.StartManyAsync(instance.Id, service.Id, ids, _session, _selectionRevision, token, tokenCt)
                : _api.StartAsync(instance.Id, service.Id, ids[0], token, tokenCt), ct);
            // Stored before the checks below, so a stop caused by a failed check ends the session
            // this grant opened.
            _session = grant.Id;
            _selectionRevision = grant.SelectionRevision;
            if (!Current(generation) || !grant.Continue || grant.Configuration is null) throw new OperationCanceledException(ct);
            foreach (var pair in target)
            {
                // Each app's approved executables come from the grant's per-app list.
                // grant.Executables is used only when exactly one app is targeted.
                var approved = grant.Applications.FirstOrDefault(row => row.Id == pair.Key)?.Executables ?? (target.Count == 1 ? grant.Executables : null);
                if (approved is null) throw new InvalidOperationException("beshkan_executable_policy_changed");
                // Every resolved file name must still be approved, and the primary and required
                // child executables must still be present.
                if (pair.Value.Paths.Any(path => !approved.Any(e => string.Equals(e.FileName, Path.GetFileName(path), StringComparison.OrdinalIgnoreCase))) || !HasRequired(pair.Value.Paths, approved)) throw new InvalidOperationException("beshkan_executable_policy_changed");
            }
            Status = IsConnected ? T("در حال اعمال برنامه‌ها…", "Applying application routes…") : T("در حال اتصال؛ پیام دسترسی ویندوز را تأیید کن…", "Connecting; approve the Windows permission prompt…");
            // A running host is updated in place, but only if the grant's configuration equals the
            // one it was started with.
            if (IsConnected)
            {
                if (!string.Equals(_activeConfiguration, grant.Configuration, StringComparison.Ordinal)) throw new InvalidOperationException("beshkan_executable_policy_changed");
                await _host.UpdateApplicationsAsync(paths, grant.ExpiresAt, grant.RemainingBytes ?? long.MaxValue, counters, ct);
            }
            else
            {
                // A null RemainingBytes is passed as long.MaxValue, the same as RemainingLabel's
                // "no data limit".
                await _host.StartAsync(grant.Configuration, paths, grant.ExpiresAt, grant.RemainingBytes ?? long.MaxValue, ct, grant.AllowUnencryptedVless);
                _activeConfiguration = grant.Configuration;
                _traffic = 0;
                // Not awaited. The task is stored so StopConnectionAsync can await it and learn
                // whether it stopped the route.
                _reportTask = ReportLoopAsync(grant.Id, generation, ct);
            }
            if (!Current(generation)) throw new OperationCanceledException(ct);
            if (!_host.IsRunning) throw new InvalidOperationException("beshkan_route_not_running");
            // Commits the new app set only after the host is confirmed running.
            _activeApplications.Clear(); foreach (var pair in target) _activeApplications.Add(pair.Key, pair.Value);
            _remaining = grant.RemainingBytes;
            IsConnected = _host.IsRunning;
            Status = T("فقط برنامه‌های روشن از مسیر انتخاب‌شده عبور می‌کنند.", "Only enabled apps use the selected route.");
        }
        catch (Exception ex)
        {
            // Cancellation ends the tile's transition without the failure indicator used for real
            // errors.
            tile.ShowFailure(ex is not OperationCanceledException);
            // When StopConnectionAsync fails, StopRouteAsync has already set the pending-stop
            // status, so that message is kept.
            if (authorizationChanged && !await StopConnectionAsync(generation)) return;
            Status = ex is OperationCanceledException ? T("انتخاب لغو شد.", "Selection cancelled.") : FriendlyError(ex);
        }
        finally { RefreshTiles(); tile.EndTransition(); ExitTransition(); }
    }
    /// <summary>
    /// Every second, takes the gate, reads counters and updates the traffic figure. It reports
    /// usage every 25 seconds, or at once when the host has stopped, then renews the host's limits.
    /// Ending for any reason stops the route, and it returns whether that stop succeeded.
    /// </summary>
    private async Task<bool> ReportLoopAsync(Guid session, long generation, CancellationToken ct)
    {
        var stopped = false;
        // True while a tick holds the semaphore. A tick that ends the loop keeps it until the route
        // has stopped below, so a toggle queued behind that tick finds the route already stopped.
        var holding = false;
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
            var lastReported = DateTimeOffset.UtcNow;
            while (await timer.WaitForNextTickAsync(ct))
            {
                // If cancellation occurs while waiting here, the throw comes before holding is
                // set, so nothing is released.
                await _transition.WaitAsync(ct);
                holding = true;
                try
                {
                    // Breaking with holding still true keeps the gate until StopRouteAsync below
                    // has finished.
                    if (!Current(generation)) break;
                    var counters = await _host.ReadCountersAsync(ct);
                    if (_traffic != counters.TotalBytes) { _traffic = counters.TotalBytes; OnPropertyChanged(nameof(TrafficLabel)); }
                    var coreStopped = !_host.IsRunning;
                    // Example: ticks at 1 to 24 seconds only refresh traffic and release the gate,
                    // and the tick at 25 seconds reports.
                    if (!coreStopped && DateTimeOffset.UtcNow - lastReported < TimeSpan.FromSeconds(25)) { holding = false; continue; }
                    var response = await _auth.ExecuteAuthorizedAsync((token, tokenCt) =>
                        _api.ReportAsync(session, counters.UploadedBytes, counters.DownloadedBytes, token, tokenCt), ct);
                    if (!Current(generation)) break;
                    _traffic = counters.TotalBytes;
                    _remaining = response.RemainingBytes;
                    Changed();
                    if (!response.Continue) { Status = T("دسترسی یا حجم این اتصال پایان یافت.", "This connection's quota or access has ended."); break; }
                    if (coreStopped) { Status = T("مسیر متوقف شد؛ برای ادامه دوباره متصل شو.", "The route stopped; reconnect to continue."); break; }
                    // Extends the host's expiry and quota using the server's latest values and the
                    // counters just reported.
                    _host.Renew(response.ExpiresAt, response.RemainingBytes ?? long.MaxValue, counters);
                    lastReported = DateTimeOffset.UtcNow;
                    holding = false;
                }
                finally { if (!holding) _transition.Release(); }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception) { Status = T("ارتباط با کنترل مصرف قطع شد؛ مسیر برای حفظ سهمیه متوقف شد.", "Usage reporting disconnected; the route has stopped to protect your quota."); }
        finally
        {
            // Keeps IsBusy true while the route stops, even when this loop does not hold the gate.
            _reportStopping = true;
            OnPropertyChanged(nameof(IsBusy));
            Changed();
            try
            {
                stopped = await StopRouteAsync(generation);
            }
            finally
            {
                // Released only if a tick held the gate when the loop ended.
                if (holding) _transition.Release();
                _reportStopping = false;
                OnPropertyChanged(nameof(IsBusy));
                Changed();
            }
        }
        return stopped;
    }
    public async Task DisconnectAsync()
    {
        // Captured before anything runs. If an earlier stop failed, this call also retries the
        // host stop itself.
        var retryPendingStop = _routeStopPending;
        Status = T("در حال قطع مسیر…", "Disconnecting the route…");
        // Cancel before queueing on the semaphore so a toggle or report tick in progress aborts
        // and releases it (a report tick once its route has stopped).
        _connection?.Cancel();
        await EnterTransitionAsync();
        // On failure StopRouteAsync has already written the pending-stop message, so Status is
        // left as it is.
        try { if (await StopConnectionAsync(_sessionGeneration, retryPendingStop)) Status = T("مسیر قطع شد.", "Route disconnected."); }
        finally { ExitTransition(); }
    }
    private async Task<bool> StopConnectionAsync(long generation, bool retryPendingStop = false)
    {
        // Cancelling makes the report loop end and stop the route itself, so the loop's result is
        // used first.
        _connection?.Cancel();
        var reporting = _reportTask;
        if (reporting is not null)
        {
            var stopped = await reporting;
            _reportTask = null;
            // Example: the loop ended on its own and its host stop threw, so _routeStopPending is
            // set. A later Disconnect passes retryPendingStop and calls StopRouteAsync again
            // instead of returning the loop's false.
            if (stopped || !retryPendingStop) return stopped;
        }
        return await StopRouteAsync(generation);
    }
    private async Task<bool> StopRouteAsync(long generation)
    {
        // On failure the route stays marked ready so DisconnectCommand, which needs IsRouteReady,
        // remains available for a retry.
        try { await _host.StopAsync(); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _routeStopPending = true;
            IsConnected = _host.IsRunning;
            IsRouteReady = true;
            Status = T("قطع مسیر هنوز کامل نشده است. کمی صبر کن و دوباره قطع اتصال را بزن.", "The route has not finished stopping. Wait a moment and choose Disconnect again.");
            Changed();
            return false;
        }
        // Final usage is reported before the session ends, while the session id is still set.
        if (_session is { } session) await FlushFinalUsageAsync(session, generation);
        await EndSessionBestEffortAsync(generation);
        _routeStopPending = false;
        _activeApplications.Clear(); _activeConfiguration = null; RefreshTiles();
        IsConnected = false;
        IsRouteReady = false;
        return true;
    }
    private async Task FlushFinalUsageAsync(Guid session, long generation)
    {
        // Skipped for a changed account. Counter read and report share one 4-second budget, and
        // errors are ignored so stopping continues.
        if (!Current(generation)) return;
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(4));
            var final = await _host.ReadCountersAsync(timeout.Token);
            await _auth.ExecuteAuthorizedAsync((token, ct) => _api.ReportAsync(session, final.UploadedBytes, final.DownloadedBytes, token, ct), timeout.Token);
            _traffic = final.TotalBytes;
            Changed();
        }
        catch (Exception) { }
    }
    private async Task EndSessionBestEffortAsync(long generation)
    {
        // The id is cleared even when the account changed, so the next grant starts without a
        // session.
        var id = _session;
        _session = null;
        if (id is not { } session || !Current(generation)) return;
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(4));
            // The delegate returns true only to give the authorized call a result.
            await _auth.ExecuteAuthorizedAsync(async (token, ct) =>
            {
                await _api.StopAsync(session, token, ct);
                return true;
            }, timeout.Token);
        }
        catch (Exception) { }
    }
    private async Task<IReadOnlyList<string>> ResolvePathsAsync(BeshkanApplication app, CancellationToken ct)
    {
        // Looks for install roots in order: the library install if ready, then the server
        // installation, then Discord or Steam discovery, and finally a file picker. A candidate is
        // used only when HasRequired passes.
        GameInstallationInspection? inspection = null;
        // Inspection errors are ignored so the next source is tried.
        try { inspection = _games.Inspect(app.Slug); } catch (Exception) { }
        var root = inspection?.IsReady == true ? inspection.InstallPath : null;
        if (root is null) try { root = _games.InspectServerInstallation(app.Slug).InstallPath; } catch (Exception) { }
        // Directory scans run on the thread pool to keep the UI responsive.
        var paths = root is null ? [] : await Task.Run(() => FindApprovedPaths(root, app.Executables, ct), ct);
        if (HasRequired(paths, app.Executables)) return paths;
        if (app.Slug == "discord" && app.Executables.Any(executable =>
                executable.Role == "primary"
                && string.Equals(executable.FileName, "Discord.exe", StringComparison.OrdinalIgnoreCase)))
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            paths = await Task.Run(() => BeshkanApplicationPathDiscovery.FindDiscord(localAppData), ct);
            if (HasRequired(paths, app.Executables)) return paths;
        }

        if (app.Slug == "steam")
        {
            paths = await Task.Run(() => BeshkanApplicationPathDiscovery.FindSteam(app.Executables), ct);
            if (HasRequired(paths, app.Executables)) return paths;
        }

        var picker = new OpenFileDialog { Title = T("فایل اجرایی بازی یا برنامهٔ انتخاب‌شده را مشخص کن", "Select the chosen game or application's executable"), Filter = "Executable (*.exe)|*.exe", CheckFileExists = true, Multiselect = false };
        // Closing the dialog cancels the toggle, which shows "Selection cancelled".
        if (picker.ShowDialog(System.Windows.Application.Current?.MainWindow) != true) throw new OperationCanceledException(ct);
        // The picked file must be an approved primary executable. Its folder is then scanned for
        // the rest.
        if (!app.Executables.Any(e => e.Role == "primary" && string.Equals(e.FileName, Path.GetFileName(picker.FileName), StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("beshkan_executable_not_approved");
        paths = await Task.Run(() => FindApprovedPaths(Path.GetDirectoryName(picker.FileName)!, app.Executables, ct), ct);
        if (!HasRequired(paths, app.Executables)) throw new InvalidOperationException("beshkan_executable_missing");
        return paths;
    }
    internal static IReadOnlyList<string> FindApprovedPaths(string root, IReadOnlyList<BeshkanExecutable> approved, CancellationToken ct)
    {
        // The root is normalised with a trailing separator so the prefix check cannot match a
        // sibling folder, for example "C:\Games\X2" against "C:\Games\X\".
        var trusted = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var results = new List<string>();
        if (!Directory.Exists(trusted)) return results;
        // Recurses at most 8 levels, skipping inaccessible folders and reparse points.
        var options = new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 8, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
        var scanned = 0;
        foreach (var path in Directory.EnumerateFiles(trusted, "*.exe", options))
        {
            ct.ThrowIfCancellationRequested();
            // Stops after 5,000 executables and keeps at most 32 matches.
            if (++scanned > 5_000) break;
            if (approved.Any(e => string.Equals(e.FileName, Path.GetFileName(path), StringComparison.OrdinalIgnoreCase)) && Path.GetFullPath(path).StartsWith(trusted, StringComparison.OrdinalIgnoreCase)) results.Add(Path.GetFullPath(path));
        }
        return results.Take(32).ToArray();
    }
    /// <summary>
    /// Example: approved primary Game.exe and required child Helper.exe. Paths with only Game.exe
    /// fail, while paths with both pass. Non-required children are never needed, and an empty list
    /// always fails.
    /// </summary>
    internal static bool HasRequired(IReadOnlyList<string> paths, IReadOnlyList<BeshkanExecutable> approved) => paths.Count > 0 && approved.Any(e => e.Role == "primary" && paths.Any(path => string.Equals(e.FileName, Path.GetFileName(path), StringComparison.OrdinalIgnoreCase))) && approved.Where(e => e.Required && e.Role == "child").All(e => paths.Any(path => string.Equals(e.FileName, Path.GetFileName(path), StringComparison.OrdinalIgnoreCase)));
    /// <summary>
    /// False after disposal, after sign-out, or once the account generation differs from the one
    /// captured.
    /// </summary>
    private bool Current(long generation) => !_disposed && _auth.IsSignedIn && _auth.CaptureAccount().Generation == generation;
    private void AccountChanged(object? sender, EventArgs e)
    {
        // Ignored when the account is still the one captured at connect and still signed in.
        if (_sessionGeneration == _auth.CaptureAccount().Generation && _auth.IsSignedIn) return;
        // Cancelled immediately on the raising thread, while the reset itself is sent to the UI
        // dispatcher when needed.
        _connection?.Cancel();
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            void Reset() => _ = ResetAccountAsync();
            dispatcher.BeginInvoke(Reset);
            return;
        }
        _ = ResetAccountAsync();
    }
    /// <summary>
    /// Disconnects, clears the plans, and reloads them if someone is still signed in. Errors are
    /// swallowed because callers discard the task.
    /// </summary>
    private async Task ResetAccountAsync()
    {
        try
        {
            await DisconnectAsync();
            Instances.Clear();
            // The setter ignores this while busy or while a route is still ready, for example
            // after a stop left the route pending.
            SelectedInstance = null;
            Changed();
            if (_auth.IsSignedIn) await RefreshAsync();
        }
        catch (Exception) { }
    }
    /// <summary>
    /// Uses the API error code when present, otherwise the exception message, which carries this
    /// class's own codes. Unknown codes get the generic message.
    /// </summary>
    private string FriendlyError(Exception ex) => (ex is LauncherApiException { Code: var code } ? code : ex.Message) switch
    {
        "SHARED_PEER_BUSY" => T("ظرفیت لوکیشن ترکیه اکنون پر است؛ لوکیشن دیگری انتخاب کن یا کمی بعد دوباره تلاش کن.", "This shared location is currently busy. Choose another location or retry shortly."),
        "DEVICE_LIMIT_REACHED" => T("تعداد دستگاه‌های بسته پر است؛ اتصال دستگاه قبلی را قطع کن.", "Your plan's device limit was reached. Disconnect the other device first."),
        "MULTI_APPLICATION_UNAVAILABLE" => T("این سرور هنوز اتصال چندبرنامه‌ای را ارائه نمی‌کند؛ فهرست را پس از به‌روزرسانی سرویس تازه کن.", "This server has not enabled multi-app sessions yet. Refresh after the service update."),
        "beshkan_application_limit" => T("تعداد برنامه‌های انتخاب‌شده به سقف این بسته رسیده است.", "This plan's selected-app limit has been reached."),
        "beshkan_no_responding_route" => T("هیچ لوکیشن مجازی پاسخ نداد؛ اتصال دستی را امتحان کن. پاسخ پینگ تضمین اتصال VPN نیست.", "No eligible location responded. Try manual selection. Endpoint latency is not proof of VPN availability."),
        "beshkan_permission_cancelled" => T("مجوز ویندوز تأیید نشد؛ اتصال برقرار نشد.", "Windows permission was declined. No route was started."),
        "beshkan_core_missing" => T("فایل هسته موجود نیست؛ لانچر را به‌روزرسانی کن.", "The network component is missing. Update the launcher."),
        "beshkan_executable_missing" or "beshkan_executable_not_approved" or "beshkan_executable_policy_changed" => T("فایل‌های اجرایی با بازی مجاز مطابقت ندارند؛ مسیر نصب را بررسی کن.", "The executable files do not match the approved game. Check its installation path."),
        _ => T("اتصال برقرار نشد. دسترسی بسته، حجم و اینترنت را بررسی کن.", "Connection failed. Check your plan, quota and internet connection.")
    };
    /// <summary>
    /// Returns the Persian text when the localizer is set to Persian, otherwise the English text.
    /// </summary>
    private string T(string fa, string en) => L.IsPersian ? fa : en;
    private void LanguageChanged(object? sender, PropertyChangedEventArgs e)
    {
        foreach (var tile in ApplicationTiles) tile.RefreshLanguage();
        foreach (var option in LocationOptions) option.RefreshLanguage();
        // An empty property name tells bindings that every property may have changed, so all
        // localized labels re-read.
        OnPropertyChanged(string.Empty);
    }
    private async Task EnterTransitionAsync()
    {
        // Counted before waiting so controls lock while the call is only queued. The count is
        // undone if the wait throws.
        Interlocked.Increment(ref _pendingTransitions);
        OnPropertyChanged(nameof(IsBusy));
        Changed();
        try { await _transition.WaitAsync(); } catch { Interlocked.Decrement(ref _pendingTransitions); OnPropertyChanged(nameof(IsBusy)); Changed(); throw; }
    }
    /// <summary>
    /// Each successful EnterTransitionAsync must be paired with exactly one call here.
    /// </summary>
    private void ExitTransition()
    {
        _transition.Release();
        Interlocked.Decrement(ref _pendingTransitions);
        OnPropertyChanged(nameof(IsBusy));
        Changed();
    }
    private void RefreshTiles()
    {
        // A tile is shown active exactly when its application id is in the committed set.
        foreach (var tile in ApplicationTiles) tile.IsActive = _activeApplications.ContainsKey(tile.Application.Id);
        OnPropertyChanged(nameof(SelectedCountLabel));
    }
    private void Changed()
    {
        // Re-raises every derived flag and label, plus each command's can-execute, after any state
        // change.
        OnPropertyChanged(nameof(CanSelect)); OnPropertyChanged(nameof(CanConnect)); OnPropertyChanged(nameof(HasInstances)); OnPropertyChanged(nameof(RemainingLabel)); OnPropertyChanged(nameof(TrafficLabel)); OnPropertyChanged(nameof(CanSelectLocation));
        OnPropertyChanged(nameof(CanToggleApplications));
        OnPropertyChanged(nameof(ApplicationsHint));
        OnPropertyChanged(nameof(SelectedCountLabel));
        ConnectCommand.RaiseCanExecuteChanged(); DisconnectCommand.RaiseCanExecuteChanged(); RefreshCommand.RaiseCanExecuteChanged(); ToggleApplicationCommand.RaiseCanExecuteChanged();
    }
    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        // Unsubscribing first keeps an account change from starting a reset during disposal.
        _auth.SessionChanged -= AccountChanged;
        L.PropertyChanged -= LanguageChanged;
        // Runs before _disposed is set, because Current is false afterwards, which would skip the
        // final usage report and session end.
        await DisconnectAsync();
        _disposed = true; _lifetime.Cancel(); _connection?.Dispose(); _lifetime.Dispose(); await _host.DisposeAsync();
    }
}
