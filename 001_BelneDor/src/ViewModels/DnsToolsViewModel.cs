using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Sockets;
using BelneDor.Services;

namespace BelneDor.ViewModels;

/// <summary>
/// Represents an active Windows network adapter in the DNS tool.
/// </summary>
public sealed class DnsAdapterItemViewModel
{
    /// <summary>
    /// Creates an adapter item.
    /// </summary>
    public DnsAdapterItemViewModel(DnsNetworkAdapter adapter)
    {
        // The adapter's name and description build DisplayName: the name alone when both match
        // ignoring case, otherwise "Name — Description".
        Adapter = adapter;
    }

    /// <summary>
    /// Gets the wrapped adapter.
    /// </summary>
    public DnsNetworkAdapter Adapter { get; }

    /// <summary>
    /// Gets the display name shown in the adapter list.
    /// </summary>
    public string DisplayName => string.Equals(Adapter.Name, Adapter.Description, StringComparison.OrdinalIgnoreCase)
        ? Adapter.Name
        : $"{Adapter.Name} — {Adapter.Description}";

    /// <summary>
    /// Returns the display name.
    /// </summary>
    public override string ToString() => DisplayName;
}

/// <summary>
/// Represents a DNS provider and its latest benchmark result.
/// </summary>
public sealed class DnsProviderItemViewModel : ObservableObject
{
    private readonly LocalizationService _localizer;
    private readonly Action<DnsProviderItemViewModel> _select;
    /// <summary>
    /// Null before any result and after SetTesting. Then the latency and reliability labels show a
    /// dash, and Rank is int.MaxValue so the item sorts after every ranked one. Latency shows at
    /// most one decimal (12.34 gives "12.3", 12.0 gives "12"), and reliability shows a whole
    /// percent (99.6 gives "100%").
    /// </summary>
    private DnsBenchmarkResult? _result;
    private DnsProviderTestState _state;
    private bool _isSelected;
    private bool _isFastest;

    /// <summary>
    /// Creates a provider result item.
    /// </summary>
    public DnsProviderItemViewModel(DnsProvider provider, LocalizationService localizer, Action<DnsProviderItemViewModel> select)
    {
        Provider = provider;
        _localizer = localizer;
        _select = select;
        // The item only reports the click. The owner decides the selection and pushes it back
        // through Select.
        SelectCommand = new RelayCommand(_ => _select(this));
    }

    /// <summary>
    /// Gets the provider metadata.
    /// </summary>
    public DnsProvider Provider { get; }

    /// <summary>
    /// Gets the provider name.
    /// </summary>
    public string Name => Provider.DisplayName;

    /// <summary>
    /// Gets the configured server addresses.
    /// </summary>
    public string AddressLabel => string.Join("  ·  ", Provider.Servers
        .Where(server => server.AddressFamily == AddressFamily.InterNetwork)
        .Select(server => server.Value));

    /// <summary>
    /// Gets the IPv4 network coverage label.
    /// </summary>
    public string CoverageLabel => _localizer["DnsIpv4Only"];

    /// <summary>
    /// Gets the median latency label.
    /// </summary>
    public string LatencyLabel => _result?.MedianLatencyMilliseconds is { } latency
        ? $"{latency:0.#} {_localizer["MillisecondsShort"]}"
        : "—";

    /// <summary>
    /// Gets the reliability label.
    /// </summary>
    public string ReliabilityLabel => _result is null
        ? "—"
        : $"{_result.ReliabilityScore:0}%";

    /// <summary>
    /// Gets the user-visible status.
    /// </summary>
    public string StatusLabel => _localizer[_state switch
    {
        DnsProviderTestState.Testing => "DnsTesting",
        DnsProviderTestState.Available => "DnsAvailable",
        DnsProviderTestState.Unavailable => "DnsUnavailable",
        _ => "DnsUntested"
    }];

    /// <summary>
    /// Gets the fastest-provider badge.
    /// </summary>
    public string FastestLabel => _localizer["DnsFastest"];

    /// <summary>
    /// Gets the screen-reader title.
    /// </summary>
    public string AutomationName => $"{Name}, {StatusLabel}, {LatencyLabel}, {ReliabilityLabel}";

    /// <summary>
    /// Gets the command for choosing this provider.
    /// </summary>
    public RelayCommand SelectCommand { get; }

    /// <summary>
    /// Gets the benchmark rank used for stable sorting.
    /// </summary>
    public int Rank => _result?.Rank ?? int.MaxValue;

    /// <summary>
    /// Gets whether a test is currently running.
    /// </summary>
    public bool IsTesting => _state == DnsProviderTestState.Testing;

    /// <summary>
    /// Gets whether the provider completed benchmarking successfully.
    /// </summary>
    public bool IsAvailable => _state == DnsProviderTestState.Available;

    /// <summary>
    /// Gets whether the provider failed the benchmark.
    /// </summary>
    public bool IsUnavailable => _state == DnsProviderTestState.Unavailable;

    /// <summary>
    /// Gets whether this provider is the current selection.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        private set => SetProperty(ref _isSelected, value);
    }

    /// <summary>
    /// Gets whether this provider had the fastest reliable result.
    /// </summary>
    public bool IsFastest
    {
        get => _isFastest;
        private set => SetProperty(ref _isFastest, value);
    }

    /// <summary>
    /// Updates selection state.
    /// </summary>
    public void Select(bool selected)
    {
        IsSelected = selected;
    }

    /// <summary>
    /// Marks this provider as waiting for benchmark results.
    /// </summary>
    public void SetTesting()
    {
        // Clearing the old result first keeps stale latency and rank from showing while the new
        // test runs.
        _result = null;
        IsFastest = false;
        SetState(DnsProviderTestState.Testing);
        RefreshResultLabels();
    }

    /// <summary>
    /// Applies a completed benchmark result.
    /// </summary>
    public void SetResult(DnsBenchmarkResult? result)
    {
        _result = result;
        // A result counts as available only with at least one success and a median latency. A null
        // result, used for providers missing from the report or for a cancelled or failed test,
        // marks the item unavailable.
        SetState(result is { SuccessRate: > 0, MedianLatencyMilliseconds: not null }
            ? DnsProviderTestState.Available
            : DnsProviderTestState.Unavailable);
        RefreshResultLabels();
    }

    /// <summary>
    /// Updates the fastest badge.
    /// </summary>
    public void SetFastest(bool fastest)
    {
        IsFastest = fastest;
    }

    /// <summary>
    /// Refreshes language-dependent labels.
    /// </summary>
    public void RefreshLocalization()
    {
        // Reliability is not raised here because its text holds no localized words. Latency is,
        // because of its unit.
        OnPropertyChanged(nameof(CoverageLabel));
        OnPropertyChanged(nameof(LatencyLabel));
        OnPropertyChanged(nameof(StatusLabel));
        OnPropertyChanged(nameof(FastestLabel));
        OnPropertyChanged(nameof(AutomationName));
    }

    /// <summary>
    /// Every property derived from the state is raised together, so bindings never mix an old
    /// status with a new flag.
    /// </summary>
    private void SetState(DnsProviderTestState state)
    {
        _state = state;
        OnPropertyChanged(nameof(StatusLabel));
        OnPropertyChanged(nameof(IsTesting));
        OnPropertyChanged(nameof(IsAvailable));
        OnPropertyChanged(nameof(IsUnavailable));
        OnPropertyChanged(nameof(AutomationName));
    }

    /// <summary>
    /// Rank is raised too, so anything sorting on it sees the new order.
    /// </summary>
    private void RefreshResultLabels()
    {
        OnPropertyChanged(nameof(LatencyLabel));
        OnPropertyChanged(nameof(ReliabilityLabel));
        OnPropertyChanged(nameof(Rank));
        OnPropertyChanged(nameof(AutomationName));
    }
}

/// <summary>
/// Coordinates DNS benchmarking and Windows DNS configuration.
/// </summary>
public sealed partial class DnsToolsViewModel : ObservableObject, IDisposable
{
    private readonly LocalizationService _localizer;
    private readonly IDnsProviderCatalogSource _catalog;
    private readonly DnsBenchmarkService _benchmark;
    private readonly WindowsDnsConfigurationService _configuration;
    /// <summary>
    /// Non-null only while a test runs. It is cleared in TestAsync's finally, so a later cancel
    /// does nothing.
    /// </summary>
    private CancellationTokenSource? _testCancellation;
    private DnsAdapterItemViewModel? _selectedAdapter;
    private DnsProviderItemViewModel? _selectedProvider;
    private string _statusMessage = string.Empty;
    private string _catalogRevision = string.Empty;
    private bool _isTesting;
    /// <summary>
    /// Kept apart from IsTesting. IsBusy combines both, so tests and configuration changes never
    /// run at the same time through the commands.
    /// </summary>
    private bool _isConfiguring;
    private bool _hasError;
    private double _progressPercent;
    private bool _canRestorePrevious;
    private bool _disposed;

    /// <summary>
    /// Creates the DNS tools view model.
    /// </summary>
    public DnsToolsViewModel(
        LocalizationService localizer,
        IDnsProviderCatalogSource catalog,
        DnsBenchmarkService benchmark,
        WindowsDnsConfigurationService configuration)
    {
        _localizer = localizer;
        _catalog = catalog;
        _benchmark = benchmark;
        _configuration = configuration;
        Adapters = [];
        var snapshot = catalog.GetSnapshot();
        _catalogRevision = snapshot.Revision;
        // Only IPv4 providers are listed, which matches the fixed IPv4-only coverage label.
        Providers = new ObservableCollection<DnsProviderItemViewModel>(
            DnsProviderCatalog.SelectIpv4Providers(snapshot.Providers)
                .Select(provider => new DnsProviderItemViewModel(provider, localizer, SelectProvider)));

        // Commands are built before RefreshAdapters and the first SelectedProvider assignment,
        // because those setters raise CanExecuteChanged on them.
        QuickTestCommand = new AsyncRelayCommand(_ => TestAsync(DnsBenchmarkMode.Quick), _ => !IsBusy);
        DeepTestCommand = new AsyncRelayCommand(_ => TestAsync(DnsBenchmarkMode.Deep), _ => !IsBusy);
        CancelTestCommand = new RelayCommand(_ => CancelTest(), _ => IsTesting);
        ApplyCommand = new AsyncRelayCommand(_ => ApplyAsync(), _ => !IsBusy && SelectedAdapter is not null && SelectedProvider is not null);
        RestoreCommand = new AsyncRelayCommand(_ => RestoreAsync(), _ => !IsBusy && SelectedAdapter is not null && CanRestorePrevious);
        FlushCommand = new AsyncRelayCommand(_ => FlushAsync(), _ => !IsBusy);

        RefreshAdapters();
        SelectedProvider = Providers.FirstOrDefault();
        _localizer.PropertyChanged += LocalizationChanged;
        // Shown last and only here, so a recovery result from startup is the first message on the
        // screen.
        ShowStartupRecoveryStatus();
    }

    /// <summary>
    /// Gets active network adapters.
    /// </summary>
    public ObservableCollection<DnsAdapterItemViewModel> Adapters { get; }

    /// <summary>
    /// Gets displayed providers.
    /// </summary>
    public ObservableCollection<DnsProviderItemViewModel> Providers { get; }

    /// <summary>
    /// Gets the catalog revision of the displayed data.
    /// </summary>
    public string CatalogRevision
    {
        get => _catalogRevision;
        private set => SetProperty(ref _catalogRevision, value);
    }

    /// <summary>
    /// Gets the quick test command.
    /// </summary>
    public AsyncRelayCommand QuickTestCommand { get; }

    /// <summary>
    /// Gets the deep test command.
    /// </summary>
    public AsyncRelayCommand DeepTestCommand { get; }

    /// <summary>
    /// Gets the cancellation command.
    /// </summary>
    public RelayCommand CancelTestCommand { get; }

    /// <summary>
    /// Gets the apply command.
    /// </summary>
    public AsyncRelayCommand ApplyCommand { get; }

    /// <summary>
    /// Gets the DHCP restoration command.
    /// </summary>
    public AsyncRelayCommand RestoreCommand { get; }

    /// <summary>
    /// Gets the DNS-cache flush command.
    /// </summary>
    public AsyncRelayCommand FlushCommand { get; }

    /// <summary>
    /// Gets or sets the selected network adapter.
    /// </summary>
    public DnsAdapterItemViewModel? SelectedAdapter
    {
        get => _selectedAdapter;
        set
        {
            // SetProperty returns false for the same instance, so no command or restore refresh
            // happens then.
            if (!SetProperty(ref _selectedAdapter, value)) return;
            ApplyCommand.RaiseCanExecuteChanged();
            RefreshRestoreAvailability();
        }
    }

    /// <summary>
    /// Gets the selected DNS provider.
    /// </summary>
    public DnsProviderItemViewModel? SelectedProvider
    {
        get => _selectedProvider;
        private set
        {
            if (!SetProperty(ref _selectedProvider, value)) return;
            // Flags are set by reference, so at most one item is marked selected, and none when
            // the value is null.
            foreach (var provider in Providers)
                provider.Select(ReferenceEquals(provider, value));
            ApplyCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Gets whether benchmarking is running.
    /// </summary>
    public bool IsTesting
    {
        get => _isTesting;
        private set
        {
            if (!SetProperty(ref _isTesting, value)) return;
            OnPropertyChanged(nameof(IsBusy));
            RaiseCommandStates();
        }
    }

    /// <summary>
    /// Gets whether either benchmarking or Windows DNS configuration is active.
    /// </summary>
    public bool IsBusy => IsTesting || _isConfiguring;

    /// <summary>
    /// Gets whether the selected adapter has a tool-owned DHCP-to-static snapshot.
    /// </summary>
    public bool CanRestorePrevious
    {
        get => _canRestorePrevious;
        private set
        {
            if (SetProperty(ref _canRestorePrevious, value))
                RestoreCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Gets benchmark progress from 0 to 100.
    /// </summary>
    public double ProgressPercent
    {
        get => _progressPercent;
        private set => SetProperty(ref _progressPercent, value);
    }

    /// <summary>
    /// Gets the current status message.
    /// </summary>
    public string StatusMessage
    {
        get => _statusMessage;
        private set
        {
            if (SetProperty(ref _statusMessage, value))
                OnPropertyChanged(nameof(HasMessage));
        }
    }

    /// <summary>
    /// Gets whether the status message is visible.
    /// </summary>
    public bool HasMessage => StatusMessage.Length > 0;

    /// <summary>
    /// Gets whether the status is an error.
    /// </summary>
    public bool HasError
    {
        get => _hasError;
        private set => SetProperty(ref _hasError, value);
    }

    /// <summary>
    /// Reloads the provider catalog and keeps the current selection when possible.
    /// </summary>
    public void ReloadCatalog()
    {
        // Skipped while busy, so the list is not swapped under a running test or configuration
        // change. Reloaded items start untested.
        if (_disposed || IsBusy) return;
        var selectedId = SelectedProvider?.Provider.Id;
        var snapshot = _catalog.GetSnapshot();
        Providers.Clear();
        foreach (var provider in DnsProviderCatalog.SelectIpv4Providers(snapshot.Providers))
            Providers.Add(new DnsProviderItemViewModel(provider, _localizer, SelectProvider));
        CatalogRevision = snapshot.Revision;
        // The previous selection is matched by Id ignoring case. Otherwise the first provider is
        // picked, or none for an empty catalog.
        SelectedProvider = Providers.FirstOrDefault(provider => string.Equals(provider.Provider.Id, selectedId, StringComparison.OrdinalIgnoreCase))
            ?? Providers.FirstOrDefault();
    }

    private async Task TestAsync(DnsBenchmarkMode mode)
    {
        _testCancellation?.Dispose();
        _testCancellation = new CancellationTokenSource();
        var cancellationToken = _testCancellation.Token;
        HasError = false;
        StatusMessage = _localizer["DnsTesting"];
        ProgressPercent = 0;
        foreach (var provider in Providers)
            provider.SetTesting();
        IsTesting = true;

        try
        {
            // Created here on the UI thread, so updates are posted back to it. A TotalProbes of
            // zero reports 0 instead of dividing by zero; 15 of 60 probes gives 25.
            var progress = new Progress<DnsBenchmarkProgress>(update =>
                ProgressPercent = update.TotalProbes == 0 ? 0 : update.CompletedProbes * 100d / update.TotalProbes);
            var report = await _benchmark.BenchmarkAsync(Providers.Select(provider => provider.Provider), mode, progress, cancellationToken)
                .ConfigureAwait(true);
            // ToDictionary throws on a repeated Id, which ends in the general failure branch.
            var byId = report.Results.ToDictionary(result => result.Provider.Id, StringComparer.Ordinal);
            foreach (var provider in Providers)
                provider.SetResult(byId.GetValueOrDefault(provider.Provider.Id));

            // The fastest badge goes to the lowest-ranked result that passes IsReliableResult,
            // mapped back to its item by Id. No item gets it when no result qualifies.
            var fastest = report.Results
                .Where(IsReliableResult)
                .OrderBy(result => result.Rank)
                .Select(result => Providers.First(provider => provider.Provider.Id == result.Provider.Id))
                .FirstOrDefault();
            foreach (var provider in Providers)
                provider.SetFastest(ReferenceEquals(provider, fastest));
            // Materialized before Clear, because the query reads Providers lazily and would
            // otherwise see an empty list. Items without a rank (int.MaxValue) go last, and ties
            // sort by name ignoring case.
            var sortedProviders = Providers
                .OrderBy(provider => provider.Rank)
                .ThenBy(provider => provider.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
            Providers.Clear();
            foreach (var provider in sortedProviders)
                Providers.Add(provider);
            // Selection falls back from the fastest item to the first available one, then to the
            // first item.
            SelectedProvider = fastest ?? Providers.FirstOrDefault(provider => provider.IsAvailable) ?? Providers.FirstOrDefault();
            ProgressPercent = 100;
            StatusMessage = _localizer["DnsTestComplete"];
        }
        catch (OperationCanceledException)
        {
            // Only items still waiting are marked unavailable. Cancelling is not shown as an
            // error.
            foreach (var provider in Providers.Where(provider => provider.IsTesting))
                provider.SetResult(null);
            HasError = false;
            StatusMessage = _localizer["DnsTestCancelled"];
        }
        catch
        {
            foreach (var provider in Providers.Where(provider => provider.IsTesting))
                provider.SetResult(null);
            HasError = true;
            StatusMessage = _localizer["DnsOperationFailed"];
        }
        finally
        {
            // Turning IsTesting off re-enables the commands. The token source is disposed and
            // cleared so it is never cancelled after disposal.
            IsTesting = false;
            _testCancellation?.Dispose();
            _testCancellation = null;
        }
    }

    private async Task ApplyAsync()
    {
        if (SelectedProvider is null)
        {
            SetError("DnsNoSelection");
            return;
        }

        if (SelectedAdapter is null)
        {
            SetError("DnsNoAdapter");
            return;
        }

        await RunConfigurationAsync(
                () => _configuration.ApplyAsync(SelectedProvider.Provider, SelectedAdapter.Adapter.InterfaceIndex),
                "DnsApplySuccess")
            .ConfigureAwait(true);
    }

    private async Task RestoreAsync()
    {
        if (SelectedAdapter is null)
        {
            SetError("DnsNoAdapter");
            return;
        }

        await RunConfigurationAsync(
                () => _configuration.RestorePreviousAsync(SelectedAdapter.Adapter.InterfaceIndex),
                "DnsRestorePreviousSuccess")
            .ConfigureAwait(true);
    }

    private Task FlushAsync() => RunConfigurationAsync(() => _configuration.FlushCacheAsync(), "DnsFlushSuccess");

    /// <summary>
    /// Runs one configuration operation with IsBusy set. The success text is shown whenever the
    /// task completes without throwing.
    /// </summary>
    private async Task RunConfigurationAsync(Func<Task<DnsConfigurationResult>> operation, string successKey)
    {
        SetConfiguring(true);
        HasError = false;
        StatusMessage = string.Empty;
        try
        {
            await operation().ConfigureAwait(true);
            // Adapters are reloaded after a change so the list and restore availability reflect
            // the new Windows state.
            RefreshAdapters();
            StatusMessage = _localizer[successKey];
        }
        catch (DnsConfigurationException exception)
        {
            HasError = true;
            // Known error codes map to specific texts. Any other code falls back to the general
            // failure text.
            StatusMessage = _localizer[exception.Code switch
            {
                "elevation_cancelled" => "DnsAdminCancelled",
                "no_active_adapter" or "invalid_adapter" => "DnsNoAdapter",
                "dns_restore_conflict" => "DnsRestoreConflict",
                "dns_adapter_stale" => "DnsAdapterStale",
                "dns_previous_unavailable" => "DnsPreviousUnavailable",
                "dns_apply_rollback_failed" or "dns_restore_rollback_failed" or "dns_recovery_required" => "DnsRecoveryFailed",
                _ => "DnsOperationFailed"
            }];
        }
        catch
        {
            HasError = true;
            StatusMessage = _localizer["DnsOperationFailed"];
        }
        finally
        {
            SetConfiguring(false);
        }
    }

    /// <summary>
    /// Lists only active adapters that can be configured and keeps the selection by InterfaceIndex,
    /// falling back to the first adapter or none.
    /// </summary>
    private void RefreshAdapters()
    {
        var selectedIndex = SelectedAdapter?.Adapter.InterfaceIndex;
        var adapters = _configuration.GetAdapters()
            .Where(adapter => adapter.IsActive && adapter.CanConfigure)
            .Select(adapter => new DnsAdapterItemViewModel(adapter))
            .ToArray();
        Adapters.Clear();
        foreach (var adapter in adapters)
            Adapters.Add(adapter);
        SelectedAdapter = Adapters.FirstOrDefault(adapter => adapter.Adapter.InterfaceIndex == selectedIndex)
            ?? Adapters.FirstOrDefault();
        // Called explicitly because the SelectedAdapter setter skips its refresh when the value
        // stays null, and the snapshot may have changed for the same adapter.
        RefreshRestoreAvailability();
    }

    private void SelectProvider(DnsProviderItemViewModel provider)
    {
        SelectedProvider = provider;
    }

    /// <summary>
    /// Any failure while checking for a snapshot turns Restore off instead of reaching the caller.
    /// </summary>
    private void RefreshRestoreAvailability()
    {
        try
        {
            CanRestorePrevious = SelectedAdapter is not null
                && _configuration.HasPreviousConfiguration(SelectedAdapter.Adapter.InterfaceIndex);
        }
        catch
        {
            CanRestorePrevious = false;
        }
    }

    /// <summary>
    /// Nothing is shown when no recovery was needed. Only a full restore counts as success, and
    /// unlisted statuses show the recovery-failed text.
    /// </summary>
    private void ShowStartupRecoveryStatus()
    {
        var result = _configuration.LastRecoveryResult;
        if (result is null || result.Status == DnsRecoveryStatus.NoPendingTransaction)
            return;
        HasError = result.Status != DnsRecoveryStatus.Restored;
        StatusMessage = _localizer[result.Status switch
        {
            DnsRecoveryStatus.Restored => "DnsCrashRecoverySuccess",
            DnsRecoveryStatus.Conflict => "DnsRestoreConflict",
            DnsRecoveryStatus.StaleAdapter => "DnsAdapterStale",
            DnsRecoveryStatus.PartiallyRestored => "DnsCrashRecoveryPartial",
            _ => "DnsRecoveryFailed"
        }];
    }

    /// <summary>
    /// Reliable means a measured median and at least 90% of the probes answered.
    /// </summary>
    private static bool IsReliableResult(DnsBenchmarkResult result)
        => result is { SuccessRate: >= 90, MedianLatencyMilliseconds: not null };

    private void CancelTest()
    {
        _testCancellation?.Cancel();
    }

    private void SetConfiguring(bool value)
    {
        // Unchanged values return early, so busy notifications and command refreshes fire only on
        // a real change.
        if (_isConfiguring == value) return;
        _isConfiguring = value;
        OnPropertyChanged(nameof(IsBusy));
        RaiseCommandStates();
    }

    private void SetError(string key)
    {
        HasError = true;
        StatusMessage = _localizer[key];
    }

    private void RaiseCommandStates()
    {
        QuickTestCommand.RaiseCanExecuteChanged();
        DeepTestCommand.RaiseCanExecuteChanged();
        CancelTestCommand.RaiseCanExecuteChanged();
        ApplyCommand.RaiseCanExecuteChanged();
        RestoreCommand.RaiseCanExecuteChanged();
        FlushCommand.RaiseCanExecuteChanged();
    }

    private void LocalizationChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs eventArgs)
    {
        // Every localizer change refreshes all items, whatever property name it reports.
        foreach (var provider in Providers)
            provider.RefreshLocalization();
    }

    /// <summary>
    /// Releases event handlers and cancels an active benchmark.
    /// </summary>
    public void Dispose()
    {
        // Repeated calls do nothing. Unsubscribing stops the localizer from keeping this instance
        // alive. A running test is cancelled, and the configuration service passed in is disposed
        // here as well.
        if (_disposed) return;
        _disposed = true;
        _localizer.PropertyChanged -= LocalizationChanged;
        _testCancellation?.Cancel();
        _testCancellation?.Dispose();
        _configuration.Dispose();
    }
}
