/*
 * Loads one page of managed applications and shows, as gallery view models, only entries whose
 * Beshkan product surface is available, network-only and has no content delivery, along with
 * loading, error and empty state for binding. A refresh starts at construction when an API is
 * given, and again whenever the session or the localization changes. Each refresh replaces the
 * shared cancellation source, and only the run that holds the newest source may change the list,
 * the error or the loading flag. Signed-in users get the member page through the auth service, and
 * everyone else gets the public page. Dispose unsubscribes from both events and cancels any
 * running refresh.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BelneDor.Services;
using BelneDor.Services.Api;

namespace BelneDor.ViewModels;

public sealed class BeshkanCatalogViewModel : ObservableObject, IDisposable
{
    private readonly LocalizationService _localizer;
    private readonly LauncherAuthService? _auth;
    private readonly ILauncherManagedApplicationCatalogApi? _api;
    private readonly IManagedApplicationMediaAssetResolver _assets;
    private readonly Action? _openManagedRoutes;
    /// <summary>
    /// This is the source of the newest refresh; a run compares it by reference to tell whether it
    /// is still current and may update state.
    /// </summary>
    private CancellationTokenSource? _refreshCancellation;
    private bool _isLoading;
    private bool _disposed;
    private string _errorMessage = string.Empty;

    public ObservableCollection<ManagedApplicationGalleryViewModel> Applications { get; } =
        new ObservableCollection<ManagedApplicationGalleryViewModel>();

    public BeshkanCatalogViewModel(
        LocalizationService localizer,
        LauncherAuthService? auth,
        ILauncherManagedApplicationCatalogApi? api,
        IManagedApplicationMediaAssetResolver assets,
        Action? openManagedRoutes = null)
    {
        _localizer = localizer;
        _auth = auth;
        _api = api;
        _assets = assets;
        _openManagedRoutes = openManagedRoutes;
        RefreshCommand = new AsyncRelayCommand(_ => RefreshAsync(), _ => CanRefresh);
        _localizer.PropertyChanged += LocalizationChanged;
        if (_auth is not null)
        {
            _auth.SessionChanged += SessionChanged;
        }
        if (_api is not null)
        {
            // This starts without being awaited, so the constructor returns while the first page
            // is still loading.
            _ = RefreshAsync();
        }
    }

    public event EventHandler? ArtworkChanged;

    public AsyncRelayCommand RefreshCommand { get; }

    public bool HasApplications => Applications.Count > 0;

    /// <summary>
    /// This is true only after a finished, error-free load produced no entries; with no API the
    /// view shows neither the empty state nor a loading state.
    /// </summary>
    public bool IsEmpty => _api is not null && !IsLoading && !HasError && !HasApplications;

    public bool HasError => ErrorMessage.Length > 0;

    public bool CanRefresh => _api is not null && !IsLoading;

    public string EmptyMessage => _localizer["BeshkanCatalogEmpty"];

    public string ErrorMessage
    {
        get { return _errorMessage; }

        private set
        {
            if (SetProperty(ref _errorMessage, value))
            {
                OnPropertyChanged(nameof(HasError));
                OnPropertyChanged(nameof(IsEmpty));
            }
        }
    }

    public bool IsLoading
    {
        get { return _isLoading; }

        private set
        {
            if (!SetProperty(ref _isLoading, value))
            {
                return;
            }
            OnPropertyChanged(nameof(CanRefresh));
            OnPropertyChanged(nameof(IsEmpty));
            RefreshCommand.RaiseCanExecuteChanged();
        }
    }

    internal async Task RefreshAsync()
    {
        if (_api is null || _disposed)
        {
            return;
        }
        var cancellation = new CancellationTokenSource();
        // The old source is swapped out atomically and then cancelled, so an older run that
        // overlaps this one stops at its next check and leaves state alone.
        var previous = Interlocked.Exchange(ref _refreshCancellation, cancellation);
        previous?.Cancel();
        previous?.Dispose();
        ErrorMessage = string.Empty;
        IsLoading = true;
        try
        {
            // Both branches ask only for page 1.
            var page = _auth?.IsSignedIn == true
                ? await _auth.ExecuteAuthorizedAsync((token, cancellationToken) => _api.GetMemberPageAsync(1, token, cancellationToken), cancellation.Token)
                : await _api.GetPublicPageAsync(1, cancellation.Token);
            // A newer refresh may have replaced the source during the await; if this run went on,
            // its results would overwrite newer data.
            if (!ReferenceEquals(_refreshCancellation, cancellation) || cancellation.IsCancellationRequested)
            {
                return;
            }
            Applications.Clear();
            // For example, an item that is available and network-only but has ContentDelivery set
            // is skipped, and so is an item with no ProductSurfaces.
            foreach (var item in page.Applications.Where(item =>
            {
                var surface = item.ProductSurfaces?.Beshkan;
                return surface is not null && surface.Available && surface.NetworkOnly && !surface.ContentDelivery;
            }))
            {
                Applications.Add(new ManagedApplicationGalleryViewModel(
                    item,
                    _localizer.IsPersian,
                    _assets,
                    _openManagedRoutes));
            }
            OnPropertyChanged(nameof(HasApplications));
            OnPropertyChanged(nameof(IsEmpty));
            ArtworkChanged?.Invoke(this, EventArgs.Empty);
            // Card assets load one after another once the list is already shown, and each load
            // observes this run's token.
            foreach (var application in Applications)
            {
                await application.LoadCardAssetsAsync(cancellation.Token);
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (LauncherApiException)
        {
            // A superseded run fails silently, so an old error cannot overwrite the state of a
            // newer run.
            if (ReferenceEquals(_refreshCancellation, cancellation))
            {
                ErrorMessage = _localizer["BeshkanCatalogError"];
            }
        }
        finally
        {
            // Only the current run clears the loading flag; a superseded run leaves that to the
            // newer run.
            if (ReferenceEquals(_refreshCancellation, cancellation))
            {
                IsLoading = false;
                ArtworkChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// The source is cancelled but kept in place, so the running refresh still counts as current;
    /// its finally block then clears IsLoading and raises ArtworkChanged.
    /// </summary>
    public void ClearPrivateState()
    {
        _refreshCancellation?.Cancel();
        Applications.Clear();
        ErrorMessage = string.Empty;
        OnPropertyChanged(nameof(HasApplications));
        OnPropertyChanged(nameof(IsEmpty));
        ArtworkChanged?.Invoke(this, EventArgs.Empty);
    }

    private void SessionChanged(object? sender, EventArgs eventArgs)
    {
        _ = RefreshAsync();
    }

    private void LocalizationChanged(object? sender, PropertyChangedEventArgs eventArgs)
    {
        OnPropertyChanged(nameof(EmptyMessage));
        // The refetch rebuilds the item view models with the new IsPersian value.
        _ = RefreshAsync();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _localizer.PropertyChanged -= LocalizationChanged;
        if (_auth is not null)
        {
            _auth.SessionChanged -= SessionChanged;
        }
        // _disposed is already set, so any later RefreshAsync call returns at once and cannot
        // create a new source.
        _refreshCancellation?.Cancel();
        _refreshCancellation?.Dispose();
    }
}
