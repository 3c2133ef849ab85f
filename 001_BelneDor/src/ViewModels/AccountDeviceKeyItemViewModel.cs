/*
 * Backs one device-key row with a two-step revoke. The user first sets IsConfirmed, which only
 * takes effect while the key is active, not yet revoked here and no call is running. RevokeCommand
 * then passes the key id to the injected revoke delegate. A successful revoke is kept in a local
 * flag rather than in the model, and a failure becomes an error code that AccountStateDisplay
 * turns into text. Each setter re-raises the flags that depend on it and the command's CanExecute,
 * so bound controls stay in step.
 */
using BelneDor.Services;
using BelneDor.Services.Api;

namespace BelneDor.ViewModels;

public sealed class AccountDeviceKeyItemViewModel : ObservableObject
{
    private readonly LocalizationService _localizer;
    private readonly Func<Guid, CancellationToken, Task> _revoke;
    private bool _confirmed;
    private bool _busy;
    /// <summary>
    /// Set only after a successful revoke. It overrides Model.Status in Status and blocks
    /// CanConfirm, because the model itself is never changed.
    /// </summary>
    private bool _revoked;
    private string _errorCode = string.Empty;

    public AccountDeviceKeyItemViewModel(
        LauncherDeviceKeyDescriptor model,
        LocalizationService localizer,
        Func<Guid, CancellationToken, Task> revoke)
    {
        Model = model;
        _localizer = localizer;
        _revoke = revoke;
        RevokeCommand = new(_ => RevokeAsync(), _ => CanRevoke);
    }

    public LauncherDeviceKeyDescriptor Model { get; }
    public string Label => Model.Label;
    public string Status => AccountStateDisplay.State(_localizer, _revoked ? "revoked" : Model.Status);
    /// <summary>
    /// The shared profile date formatter supplies the date, and hours and minutes in local time are
    /// appended after a space.
    /// </summary>
    public string CreatedLabel => SocialVoiceViewModel.FormatProfileDate(Model.CreatedAt, _localizer.IsPersian)
        + " " + Model.CreatedAt.ToLocalTime().ToString("HH:mm");
    public string ErrorMessage => AccountStateDisplay.Error(_localizer, ErrorCode);
    public bool CanConfirm => Model.Status == "active" && !_revoked && !IsBusy;
    public bool HasError => ErrorCode.Length > 0;
    public AsyncRelayCommand RevokeCommand { get; }

    public bool IsConfirmed
    {
        get => _confirmed;
        set
        {
            if (!SetProperty(ref _confirmed, value)) return;
            OnPropertyChanged(nameof(CanRevoke));
            OnPropertyChanged(nameof(CanConfirm));
            RevokeCommand.RaiseCanExecuteChanged();
        }
    }

    public bool IsBusy
    {
        get => _busy;
        private set
        {
            if (!SetProperty(ref _busy, value)) return;
            OnPropertyChanged(nameof(CanRevoke));
            OnPropertyChanged(nameof(CanConfirm));
            RevokeCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Both parts are required; e.g. an active key with IsConfirmed still false keeps the command
    /// disabled.
    /// </summary>
    public bool CanRevoke => CanConfirm && IsConfirmed;

    public string ErrorCode
    {
        get => _errorCode;
        private set
        {
            if (SetProperty(ref _errorCode, value))
            {
                OnPropertyChanged(nameof(HasError));
                OnPropertyChanged(nameof(ErrorMessage));
            }
        }
    }

    public void RefreshLocalization()
    {
        OnPropertyChanged(nameof(Status));
        OnPropertyChanged(nameof(CreatedLabel));
        OnPropertyChanged(nameof(ErrorMessage));
    }

    private async Task RevokeAsync()
    {
        IsBusy = true;
        ErrorCode = string.Empty;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the property-change events
            // below are raised there.
            await _revoke(Model.Id, CancellationToken.None).ConfigureAwait(true);
            // This flag is set before IsConfirmed is cleared, so the events that setter raises
            // already report CanConfirm and CanRevoke as false.
            _revoked = true;
            OnPropertyChanged(nameof(Status));
            IsConfirmed = false;
        }
        catch (LauncherApiException ex)
        {
            // The server code is preferred and the exception's own Code is used when it is null.
            // Unrecognised codes map to the generic failure text.
            ErrorCode = ex.ServerCode ?? ex.Code;
        }
        catch
        {
            ErrorCode = "device_key_revoke_failed";
        }
        finally
        {
            // Runs after success and failure alike. On failure the item can be confirmed and
            // revoked again.
            IsBusy = false;
        }
    }
}
