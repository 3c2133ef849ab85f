/*
 * Backs one signed-in session row with a confirm-then-revoke flow. IsConfirmed only enables the
 * command while the model allows revocation, the session has not been revoked here and nothing is
 * running. RevokeCommand then passes the session id to the injected delegate. The labels combine
 * the model's current-session flag, the server's revocation permission and eligibility date, and a
 * local revoked flag that overrides the model after success. Errors are stored as codes and
 * translated by AccountStateDisplay.
 */
using BelneDor.Services;
using BelneDor.Services.Api;

namespace BelneDor.ViewModels;

public sealed class AccountSessionItemViewModel : ObservableObject
{
    private readonly LocalizationService _localizer;
    private readonly Func<Guid, CancellationToken, Task> _revoke;
    private bool _confirmed;
    private bool _busy;
    private bool _revoked;
    private string _errorCode = string.Empty;

    public AccountSessionItemViewModel(
        LauncherApiSessionDescriptor model,
        LocalizationService localizer,
        Func<Guid, CancellationToken, Task> revoke)
    {
        Model = model;
        _localizer = localizer;
        _revoke = revoke;
        RevokeCommand = new(_ => RevokeAsync(), _ => CanRevoke);
    }

    public LauncherApiSessionDescriptor Model { get; }

    /// <summary>
    /// A blank device name falls back to a resource string, and browser sessions get a localized
    /// prefix; e.g. a name "X" with Kind "browser" reads "Browser · X" in English.
    /// </summary>
    public string DeviceName => !string.IsNullOrWhiteSpace(Model.DeviceName)
        ? Model.Kind == "browser"
            ? (_localizer.IsPersian ? "مرورگر · " : "Browser · ") + Model.DeviceName
            : Model.DeviceName
        : _localizer["AccountUnknownDevice"];

    /// <summary>
    /// The cases are checked in order: a local revoke, then the current session, then an active
    /// session the server will not let be revoked, which gets a fixed age notice. Only the
    /// remaining sessions go through AccountStateDisplay.State.
    /// </summary>
    public string StatusLabel => _revoked
        ? _localizer["AccountStateRevoked"]
        : Model.IsCurrent
            ? _localizer["AccountCurrentSession"]
            : Model.Status == "active" && !Model.ServerCanRevoke
                ? (_localizer.IsPersian
                    ? "فعال · بستن سایر نشست‌ها پس از ۱۴ روز از ورود این دستگاه"
                    : "Active · other sessions can be ended after 14 days on this device")
                : AccountStateDisplay.State(_localizer, Model.Status);

    /// <summary>
    /// Falls back to CreatedAt when no activity time is known. The same value supplies both the
    /// date part and the local HH:mm part.
    /// </summary>
    public string LastActivityLabel =>
        SocialVoiceViewModel.FormatProfileDate(Model.LastActivityAt ?? Model.CreatedAt, _localizer.IsPersian)
        + " " + (Model.LastActivityAt ?? Model.CreatedAt).ToLocalTime().ToString("HH:mm");

    /// <summary>
    /// Empty unless the session is not current, the server does not yet allow revoking it and an
    /// eligibility date exists. In that case it reads "Available from" followed by that date.
    /// </summary>
    public string RevocationEligibilityLabel => Model.IsCurrent || Model.ServerCanRevoke || Model.RevokeEligibleAt is not { } eligible
        ? string.Empty
        : (_localizer.IsPersian ? "فعال از " : "Available from ") +
          SocialVoiceViewModel.FormatProfileDate(eligible, _localizer.IsPersian);
    public string ErrorMessage => AccountStateDisplay.Error(_localizer, ErrorCode);
    /// <summary>
    /// Uses Model.CanRevoke, which is a separate property from the ServerCanRevoke that the labels
    /// above read.
    /// </summary>
    public bool CanConfirm => Model.CanRevoke && !_revoked && !IsBusy;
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
        OnPropertyChanged(nameof(DeviceName));
        OnPropertyChanged(nameof(StatusLabel));
        OnPropertyChanged(nameof(LastActivityLabel));
        OnPropertyChanged(nameof(RevocationEligibilityLabel));
        OnPropertyChanged(nameof(ErrorMessage));
    }

    private async Task RevokeAsync()
    {
        IsBusy = true;
        ErrorCode = string.Empty;
        try
        {
            await _revoke(Model.Id, CancellationToken.None).ConfigureAwait(true);
            // The flag is set before IsConfirmed is cleared, so the events that setter raises
            // already report CanConfirm and CanRevoke as false.
            _revoked = true;
            OnPropertyChanged(nameof(StatusLabel));
            IsConfirmed = false;
        }
        catch (LauncherApiException ex)
        {
            // The server code is used first and the exception's Code when it is null. Unrecognised
            // codes get the generic failure message.
            ErrorCode = ex.ServerCode ?? ex.Code;
        }
        catch
        {
            ErrorCode = "session_revoke_failed";
        }
        finally
        {
            IsBusy = false;
        }
    }
}
