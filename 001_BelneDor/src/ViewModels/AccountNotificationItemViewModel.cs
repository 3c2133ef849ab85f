/*
 * Backs one notification row. It shows a localized title, body and date, and tracks read state
 * locally, starting from the model's IsRead. The user can mark the notification read through the
 * injected delegate. MarkReadCommand is enabled only while the item is unread and no call is
 * running, and the IsRead and IsBusy setters re-query it whenever they change. A failure is kept
 * as a code that drives HasError, and OpenCommand simply runs the inbox callback.
 */
using BelneDor.Services;
using BelneDor.Services.Api;
using BelneDor.Services.Commerce;

namespace BelneDor.ViewModels;

public sealed class AccountNotificationItemViewModel : ObservableObject
{
    private readonly LauncherNotificationSummary _model;
    private readonly LocalizationService _localizer;
    private readonly Func<Guid, CancellationToken, Task> _markRead;
    private bool _isRead;
    private bool _isBusy;
    private string _errorCode = string.Empty;

    internal AccountNotificationItemViewModel(
        LauncherNotificationSummary model,
        LocalizationService localizer,
        Func<Guid, CancellationToken, Task> markRead,
        Action openSafeInbox)
    {
        _model = model;
        _localizer = localizer;
        _markRead = markRead;
        // Copied once. Later changes come only from a successful MarkReadAsync, never from the
        // model.
        _isRead = model.IsRead;
        MarkReadCommand = new(_ => MarkReadAsync(), _ => !IsRead && !IsBusy);
        OpenCommand = new(_ => openSafeInbox());
    }

    public Guid Id => _model.Id;
    public string Type => _model.Type;
    public string Title => Localized(_model.TitleFa, _model.TitleEn);
    public string Body => Localized(_model.BodyFa, _model.BodyEn);
    public string PublishedLabel => CommerceUiDisplay.FormatDate(_model.PublishedAt, _localizer.IsPersian);
    /// <summary>
    /// The resource key is chosen from the current read state, which is why the IsRead setter also
    /// raises this label.
    /// </summary>
    public string ReadStatusLabel => _localizer[IsRead ? "AccountNotificationRead" : "AccountNotificationUnread"];
    public string SafeActionLabel => _localizer["AccountNotificationSafeAction"];
    public bool HasError => ErrorCode.Length > 0;

    public bool IsRead
    {
        get => _isRead;
        private set
        {
            if (!SetProperty(ref _isRead, value)) return;
            OnPropertyChanged(nameof(ReadStatusLabel));
            MarkReadCommand.RaiseCanExecuteChanged();
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value)) MarkReadCommand.RaiseCanExecuteChanged();
        }
    }

    public string ErrorCode
    {
        get => _errorCode;
        private set
        {
            if (SetProperty(ref _errorCode, value)) OnPropertyChanged(nameof(HasError));
        }
    }

    public AsyncRelayCommand MarkReadCommand { get; }
    public RelayCommand OpenCommand { get; }

    private async Task MarkReadAsync()
    {
        IsBusy = true;
        ErrorCode = string.Empty;
        try
        {
            // Resumes on the captured context, so IsRead and the command state change there.
            await _markRead(Id, CancellationToken.None).ConfigureAwait(true);
            // Reached only when the delegate completes. A failed call leaves the item unread, and
            // the command becomes enabled again once IsBusy clears.
            IsRead = true;
        }
        catch (LauncherApiException ex)
        {
            // The server code is used first, falling back to the exception's Code. Any other
            // exception yields a fixed code.
            ErrorCode = ex.ServerCode ?? ex.Code;
        }
        catch
        {
            ErrorCode = "notification_read_failed";
        }
        finally
        {
            IsBusy = false;
        }
    }

    internal void RefreshLocalization()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Body));
        OnPropertyChanged(nameof(PublishedLabel));
        OnPropertyChanged(nameof(ReadStatusLabel));
        OnPropertyChanged(nameof(SafeActionLabel));
    }

    /// <summary>
    /// English is used only when the UI is not Persian and the English text is non-blank; e.g. an
    /// English UI with a blank BodyEn shows BodyFa.
    /// </summary>
    private string Localized(string persian, string english) =>
        !_localizer.IsPersian && !string.IsNullOrWhiteSpace(english) ? english : persian;
}
