/*
 * Represents one device credential of a managed service and offers to import it through a delegate
 * supplied by the parent item. Availability is computed on each read from the service status, the
 * service expiry and the credential's own IsAvailableAt check. Together with the busy flag it
 * gates the import command. Each attempt clears the previous error, shows progress, and then
 * leaves a success message or a failure message with an error code.
 */
using BelneDor.Services;
using BelneDor.Services.Api;

namespace BelneDor.ViewModels;

public sealed class ManagedCredentialItemViewModel : ObservableObject
{
    private readonly LauncherServiceInstanceSummary _service;
    private readonly LauncherManagedCredentialReference _reference;
    private readonly LocalizationService _localizer;
    private readonly Func<LauncherServiceInstanceSummary, LauncherManagedCredentialReference, CancellationToken, Task> _import;
    private bool _isBusy;
    private string _statusMessage = string.Empty;
    private string _errorCode = string.Empty;

    public ManagedCredentialItemViewModel(
        LauncherServiceInstanceSummary service,
        LauncherManagedCredentialReference reference,
        LocalizationService localizer,
        Func<LauncherServiceInstanceSummary, LauncherManagedCredentialReference, CancellationToken, Task> import)
    {
        _service = service;
        _reference = reference;
        _localizer = localizer;
        _import = import;
        ImportCommand = new AsyncRelayCommand(_ => ImportAsync(), _ => CanImport);
    }

    public Guid CredentialId => _reference.Id;
    public string DisplayName => _localizer["ManagedCredentialDeviceAccess"];
    public string ExpirationLabel => _reference.ExpiresAt is { } expiresAt
        ? $"{_localizer["ManagedCredentialExpires"]} {expiresAt.ToLocalTime():yyyy/MM/dd HH:mm}"
        : _localizer["ManagedCredentialNoExpiry"];
    public string AvailabilityLabel => IsAvailable
        ? _localizer["ManagedCredentialReady"]
        : _localizer["ManagedCredentialUnavailable"];
    /// <summary>
    /// Needs a service status of exactly "active" (ordinal, so case-sensitive), a service expiry
    /// that is null or still in the future, and the credential usable at the same instant. Nothing
    /// here raises CanImport when the passing of time alone changes the result.
    /// </summary>
    public bool IsAvailable
    {
        get
        {
            var now = DateTimeOffset.UtcNow;
            return string.Equals(_service.Status, "active", StringComparison.Ordinal) &&
                   (_service.ExpiresAt is not { } expiry || expiry > now) &&
                   _reference.IsAvailableAt(now);
        }
    }
    public bool CanImport => IsAvailable && !IsBusy;
    public bool HasMessage => StatusMessage.Length > 0;
    public bool HasError => ErrorCode.Length > 0;
    public AsyncRelayCommand ImportCommand { get; }

    public string StatusMessage
    {
        get => _statusMessage;
        private set
        {
            if (SetProperty(ref _statusMessage, value))
            {
                OnPropertyChanged(nameof(HasMessage));
            }
        }
    }

    public string ErrorCode
    {
        get => _errorCode;
        private set
        {
            if (SetProperty(ref _errorCode, value))
            {
                OnPropertyChanged(nameof(HasError));
            }
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
            {
                OnPropertyChanged(nameof(CanImport));
                ImportCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public void RefreshLocalization()
    {
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(ExpirationLabel));
        OnPropertyChanged(nameof(AvailabilityLabel));
        // Skipped while busy, so the importing text is not overwritten by a final outcome.
        // Otherwise the failed or imported text is chosen by whether an error code is present.
        if (!IsBusy && HasMessage)
        {
            StatusMessage = HasError
                ? _localizer["ManagedCredentialImportFailed"]
                : _localizer["ManagedCredentialImported"];
        }
    }

    private async Task ImportAsync()
    {
        IsBusy = true;
        // The error is cleared before the status is set, so HasError is already false when the
        // progress message appears.
        ErrorCode = string.Empty;
        StatusMessage = _localizer["ManagedCredentialImporting"];
        try
        {
            await _import(_service, _reference, CancellationToken.None);
            StatusMessage = _localizer["ManagedCredentialImported"];
        }
        catch (LauncherApiException error)
        {
            // The server code is preferred. Any other exception gets a fixed code, so a failure
            // always leaves HasError true.
            ErrorCode = error.ServerCode ?? error.Code;
            StatusMessage = _localizer["ManagedCredentialImportFailed"];
        }
        catch
        {
            ErrorCode = "managed_credential_import_failed";
            StatusMessage = _localizer["ManagedCredentialImportFailed"];
        }
        finally
        {
            IsBusy = false;
        }
    }
}
