/*
 * Represents one member of a managed service with a confirm-then-remove action. Removal goes
 * through a delegate from the parent item that already binds the service, so this class supplies
 * only the member's friend ID. It tracks a busy flag, a status message and an error code, and
 * recomputes CanExecuteRemove whenever confirmation or busy state changes.
 */
using System.Globalization;
using BelneDor.Services;
using BelneDor.Services.Api;

namespace BelneDor.ViewModels;

public sealed class LauncherServiceMemberItemViewModel : ObservableObject
{
    private readonly LocalizationService _localizer;
    private readonly Func<long, CancellationToken, Task> _remove;
    private bool _isRemovalConfirmed;
    private bool _isBusy;
    private string _statusMessage = string.Empty;
    private string _errorCode = string.Empty;

    public LauncherServiceMemberItemViewModel(
        LauncherServiceMemberSummary model,
        LocalizationService localizer,
        Func<long, CancellationToken, Task> remove,
        bool canRemove)
    {
        Model = model;
        _localizer = localizer;
        _remove = remove;
        CanRemove = canRemove;
        RemoveCommand = new AsyncRelayCommand(_ => RemoveAsync(), _ => CanExecuteRemove);
    }

    public LauncherServiceMemberSummary Model { get; }
    /// <summary>
    /// Set once by the parent; when false the remove command cannot execute, whatever the
    /// confirmation says.
    /// </summary>
    public bool CanRemove { get; }
    public string DisplayName => string.IsNullOrWhiteSpace(Model.Name)
        ? _localizer["ManagedServiceMemberFallback"]
        : Model.Name;
    public string FriendId => Model.FriendId.ToString(CultureInfo.InvariantCulture);
    public string RoleStatus => $"{AccountStateDisplay.Role(_localizer, Model.Role)} · {AccountStateDisplay.State(_localizer, Model.Status)}";
    /// <summary>
    /// Bytes are shown as binary gigabytes, e.g. 536,870,912 bytes displays as "0.50 GB".
    /// </summary>
    public string UsageLabel => $"{Model.UsageBytes / 1024d / 1024 / 1024:N2} GB";
    public bool HasStatus => StatusMessage.Length > 0;
    public bool HasError => ErrorCode.Length > 0;
    public AsyncRelayCommand RemoveCommand { get; }

    public bool IsRemovalConfirmed
    {
        get => _isRemovalConfirmed;
        set
        {
            if (SetProperty(ref _isRemovalConfirmed, value))
            {
                OnPropertyChanged(nameof(CanExecuteRemove));
                RemoveCommand.RaiseCanExecuteChanged();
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
                OnPropertyChanged(nameof(CanExecuteRemove));
                RemoveCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool CanExecuteRemove => CanRemove && IsRemovalConfirmed && !IsBusy;

    public string StatusMessage
    {
        get => _statusMessage;
        private set
        {
            if (SetProperty(ref _statusMessage, value))
            {
                OnPropertyChanged(nameof(HasStatus));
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

    public void RefreshLocalization()
    {
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(RoleStatus));
        // Any shown status is replaced by the failed text when an error code is present, and by
        // the removed text otherwise.
        if (HasStatus)
        {
            StatusMessage = HasError ? _localizer["ManagedServiceMemberFailed"] : _localizer["ManagedServiceMemberRemoved"];
        }
    }

    private async Task RemoveAsync()
    {
        IsBusy = true;
        StatusMessage = _localizer["ManagedServiceMemberRemoving"];
        // The old error is cleared at the start, so a retry does not keep showing the previous
        // failure.
        ErrorCode = string.Empty;
        try
        {
            await _remove(Model.FriendId, CancellationToken.None);
            StatusMessage = _localizer["ManagedServiceMemberRemoved"];
            // Confirmation is reset only on success, so after a failure the user can retry without
            // confirming again.
            IsRemovalConfirmed = false;
        }
        catch (LauncherApiException error)
        {
            // The server code wins over the client code. Other exceptions map to a fixed code, so
            // HasError is true after every failure.
            ErrorCode = error.ServerCode ?? error.Code;
            StatusMessage = _localizer["ManagedServiceMemberFailed"];
        }
        catch
        {
            ErrorCode = "membership_change_failed";
            StatusMessage = _localizer["ManagedServiceMemberFailed"];
        }
        finally
        {
            IsBusy = false;
        }
    }
}
