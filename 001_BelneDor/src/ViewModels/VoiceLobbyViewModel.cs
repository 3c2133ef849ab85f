/*
 * View model of the voice lobby: it keeps the list of detected TeamSpeak clients, always headed by
 * an automatic entry, and runs refresh, connect and open-download one at a time. Each of these
 * calls TryBeginOperation, which clears the error and status and sets IsBusy, then awaits the
 * service on the lifetime token, checks CanApplyResult before touching any state, and clears
 * IsBusy in EndOperation. Awaits resume on the captured context, so the collection and properties
 * are changed there. Dispose sets the flag, cancels the token and unsubscribes; after that the
 * setters and handlers ignore further changes.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using BelneDor.Services;

namespace BelneDor.ViewModels;

/// <summary>
/// ViewModel for the voice lobby and its TeamSpeak clients.
/// </summary>
public sealed class VoiceLobbyViewModel : ObservableObject, IDisposable
{
    private readonly LocalizationService _localizer;
    private readonly TeamSpeakLauncherService _service;
    /// <summary>
    /// The token is copied once because reading Token from a disposed CancellationTokenSource
    /// throws; operations still running after Dispose can then read IsCancellationRequested.
    /// </summary>
    private readonly CancellationToken _lifetimeToken;
    private readonly CancellationTokenSource _lifetimeCancellation = new();
    private TeamSpeakClientItemViewModel? _selectedClient;
    private bool _isBusy;
    private string _statusMessage = string.Empty;
    private bool _hasError;
    private bool _isProtocolReady;
    private volatile bool _disposed;

    public ObservableCollection<TeamSpeakClientItemViewModel> Clients { get; } = [];

    public VoiceLobbyViewModel(LocalizationService localizer, TeamSpeakLauncherService service)
    {
        _localizer = localizer;
        _service = service;
        _lifetimeToken = _lifetimeCancellation.Token;
        RefreshCommand = new AsyncRelayCommand(_ => RefreshAsync(), _ => CanStartOperation);
        ConnectCommand = new AsyncRelayCommand(_ => ConnectAsync(), _ => CanStartOperation && IsProtocolReady);
        // Copying needs neither a finished operation nor a ready protocol, so it stays available
        // while another operation runs.
        CopyCommand = new RelayCommand(_ => CopyAddress(), _ => !_disposed);
        OpenDownloadCommand = new AsyncRelayCommand(_ => OpenDownloadAsync(), _ => CanStartOperation);
        // The automatic entry is always first; a fresh lobby selects it until discovery finds
        // something else.
        var automaticChoice = CreateClientItem(null);
        Clients.Add(automaticChoice);
        _selectedClient = automaticChoice;
        _localizer.PropertyChanged += LocalizationChanged;
    }

    public string ServerAddress => "ts.example";
    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand ConnectCommand { get; }
    public RelayCommand CopyCommand { get; }
    public AsyncRelayCommand OpenDownloadCommand { get; }

    public TeamSpeakClientItemViewModel? SelectedClient
    {
        get => _selectedClient;
        set
        {
            if (_disposed)
            {
                return;
            }

            if (SetProperty(ref _selectedClient, value))
            {
                ConnectCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (_disposed)
            {
                return;
            }

            if (!SetProperty(ref _isBusy, value))
            {
                return;
            }

            RefreshCommand.RaiseCanExecuteChanged();
            ConnectCommand.RaiseCanExecuteChanged();
            OpenDownloadCommand.RaiseCanExecuteChanged();
            OnPropertyChanged(nameof(CanEditClients));
        }
    }

    private bool CanStartOperation => !_disposed && !IsBusy;

    /// <summary>
    /// The automatic entry does not count, so a list holding only it reports no clients. These
    /// values are computed, so NotifyAvailability must be called after the list changes.
    /// </summary>
    public bool IsClientAvailable => Clients.Any(client => !client.IsAutomatic);
    public bool HasNoClients => !IsClientAvailable;
    public bool IsProtocolReady => _isProtocolReady;
    public bool CanEditClients => CanStartOperation && IsClientAvailable;

    public string ProtocolStateLabel => _localizer[
        IsProtocolReady ? "VoiceProtocolReady" : "VoiceProtocolMissing"];

    public string StatusMessage
    {
        get => _statusMessage;
        private set
        {
            if (_disposed)
            {
                return;
            }

            if (SetProperty(ref _statusMessage, value))
            {
                OnPropertyChanged(nameof(HasMessage));
            }
        }
    }

    public bool HasMessage => StatusMessage.Length > 0;

    public bool HasError
    {
        get => _hasError;
        private set
        {
            if (!_disposed)
            {
                SetProperty(ref _hasError, value);
            }
        }
    }

    public async Task InitializeAsync()
    {
        if (_disposed)
        {
            return;
        }

        // If an operation is already running, the refresh returns at once and no second discovery
        // starts.
        await RefreshAsync().ConfigureAwait(true);
    }

    private async Task RefreshAsync()
    {
        if (!TryBeginOperation())
        {
            return;
        }

        var cancellationToken = _lifetimeToken;
        try
        {
            var result = await _service.DiscoverAsync(cancellationToken).ConfigureAwait(true);
            // Nothing is applied once the lobby is disposed or the token cancelled while discovery
            // was awaited.
            if (!CanApplyResult(cancellationToken))
            {
                return;
            }

            var capability = _service.GetLaunchCapability(result.Installations);
            if (!CanApplyResult(cancellationToken))
            {
                return;
            }

            // The list and readiness are applied before the result code is checked, so even a
            // cancelled or failed result still updates them.
            ReplaceClients(result.Installations);
            _isProtocolReady = capability.IsReady;
            NotifyAvailability();

            if (result.Code == TeamSpeakOperationCode.Cancelled)
            {
                // Cancelled leaves the status empty, because TryBeginOperation already cleared it.
                return;
            }

            // A missing installation is not an error: with Success false and Code NotInstalled,
            // HasError stays false and the protocol-missing message appears when the protocol is
            // not ready.
            if (!result.Success && result.Code != TeamSpeakOperationCode.NotInstalled)
            {
                HasError = true;
                StatusMessage = _localizer["VoiceConnectFailed"];
            }
            else if (!IsProtocolReady)
            {
                StatusMessage = _localizer["VoiceProtocolMissing"];
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Lifetime shutdown deliberately discards pending UI work.
        }
        catch
        {
            if (!CanApplyResult(cancellationToken))
            {
                return;
            }

            // On any other exception only the automatic entry remains, and readiness is asked
            // again with no installations.
            ReplaceClients([]);
            _isProtocolReady = _service.GetLaunchCapability(null).IsReady;
            NotifyAvailability();
            HasError = true;
            StatusMessage = _localizer["VoiceConnectFailed"];
        }
        finally
        {
            // IsBusy is cleared only while results may still be applied; after disposal the setter
            // would ignore it anyway.
            EndOperation(cancellationToken);
        }
    }

    private async Task ConnectAsync()
    {
        if (!TryBeginOperation())
        {
            return;
        }

        var cancellationToken = _lifetimeToken;
        try
        {
            // Null is passed when the automatic entry or nothing is selected.
            var result = await _service.ConnectAsync(SelectedClient?.Installation, cancellationToken).ConfigureAwait(true);
            if (!CanApplyResult(cancellationToken) || result.Code == TeamSpeakOperationCode.Cancelled)
            {
                return;
            }

            // Both success and failure overwrite the status; only a cancelled result leaves it
            // empty.
            HasError = !result.Success;
            StatusMessage = _localizer[result.Success ? "VoiceConnectStarted" : "VoiceConnectFailed"];
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Lifetime shutdown deliberately discards pending UI work.
        }
        catch
        {
            if (!CanApplyResult(cancellationToken))
            {
                return;
            }

            HasError = true;
            StatusMessage = _localizer["VoiceConnectFailed"];
        }
        finally
        {
            EndOperation(cancellationToken);
        }
    }

    /// <summary>
    /// Runs without TryBeginOperation, so IsBusy is unchanged and it may replace the status of an
    /// operation still in progress.
    /// </summary>
    private void CopyAddress()
    {
        if (_disposed)
        {
            return;
        }

        try
        {
            System.Windows.Clipboard.SetText(ServerAddress);
            HasError = false;
            StatusMessage = _localizer["VoiceCopied"];
        }
        catch
        {
            // The explicit address remains available when clipboard access fails.
            HasError = true;
            StatusMessage = _localizer["VoiceConnectFailed"];
        }
    }

    private async Task OpenDownloadAsync()
    {
        if (!TryBeginOperation())
        {
            return;
        }

        var cancellationToken = _lifetimeToken;
        try
        {
            // A failed result sets the error and stops; on success HasError keeps the false value
            // set by TryBeginOperation.
            var result = await _service.OpenOfficialDownloadPageAsync(cancellationToken).ConfigureAwait(true);
            if (!CanApplyResult(cancellationToken) || result.Code == TeamSpeakOperationCode.Cancelled)
            {
                return;
            }

            if (!result.Success)
            {
                HasError = true;
                StatusMessage = _localizer["VoiceConnectFailed"];
                return;
            }

            StatusMessage = _localizer["VoiceDownloadOpened"];
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Lifetime shutdown deliberately discards pending UI work.
        }
        catch
        {
            if (!CanApplyResult(cancellationToken))
            {
                return;
            }

            HasError = true;
            StatusMessage = _localizer["VoiceConnectFailed"];
        }
        finally
        {
            EndOperation(cancellationToken);
        }
    }

    /// <summary>
    /// The check and IsBusy = true run with no await between them, so a second command started on
    /// the same thread sees the lobby busy and returns false.
    /// </summary>
    private bool TryBeginOperation()
    {
        if (!CanStartOperation)
        {
            return false;
        }

        IsBusy = true;
        HasError = false;
        StatusMessage = string.Empty;
        return true;
    }

    private bool CanApplyResult(CancellationToken cancellationToken) =>
        !_disposed && !cancellationToken.IsCancellationRequested;

    private void EndOperation(CancellationToken cancellationToken)
    {
        if (!CanApplyResult(cancellationToken))
        {
            return;
        }

        IsBusy = false;
    }

    /// <summary>
    /// Replaces the list of detected TeamSpeak clients.
    /// </summary>
    private void ReplaceClients(IReadOnlyList<TeamSpeakClientInstallation> installations)
    {
        // The previous choice is remembered by executable path, because every item is replaced by
        // a new instance.
        var selectedPath = SelectedClient?.Installation?.ExecutablePath;
        Clients.Clear();

        var automaticChoice = CreateClientItem(null);
        Clients.Add(automaticChoice);
        foreach (var installation in installations)
        {
            Clients.Add(CreateClientItem(installation));
        }

        // The choice is found again by comparing paths ignoring case; if the path is gone, or the
        // automatic entry was selected, the automatic entry is selected.
        SelectedClient = selectedPath is null
            ? automaticChoice
            : Clients.FirstOrDefault(client => string.Equals(
                client.Installation?.ExecutablePath,
                selectedPath,
                StringComparison.OrdinalIgnoreCase)) ?? automaticChoice;
    }

    /// <summary>
    /// Raises every property derived from the list or readiness, and re-evaluates ConnectCommand
    /// because it depends on IsProtocolReady.
    /// </summary>
    private void NotifyAvailability()
    {
        if (_disposed)
        {
            return;
        }

        OnPropertyChanged(nameof(IsClientAvailable));
        OnPropertyChanged(nameof(HasNoClients));
        OnPropertyChanged(nameof(IsProtocolReady));
        OnPropertyChanged(nameof(CanEditClients));
        OnPropertyChanged(nameof(ProtocolStateLabel));
        ConnectCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Client items do not subscribe to the localizer, so this handler asks each one to refresh its
    /// label.
    /// </summary>
    private void LocalizationChanged(object? sender, PropertyChangedEventArgs eventArgs)
    {
        if (_disposed)
        {
            return;
        }

        foreach (var item in Clients)
        {
            item.RefreshLocalization();
        }

        OnPropertyChanged(nameof(ProtocolStateLabel));
    }

    private TeamSpeakClientItemViewModel CreateClientItem(TeamSpeakClientInstallation? installation) =>
        new(_localizer, installation);

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set first, so handlers and setters running during the steps below already
        // ignore updates.
        _disposed = true;
        _localizer.PropertyChanged -= LocalizationChanged;
        // Cancelling lets pending service calls see the token, and their follow-up code then
        // discards results through CanApplyResult.
        _lifetimeCancellation.Cancel();
        _lifetimeCancellation.Dispose();
    }
}
