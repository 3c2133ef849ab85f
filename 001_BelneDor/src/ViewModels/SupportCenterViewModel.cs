/*
 * Backs a support screen that loads the signed-in user's tickets, shows the messages of the
 * selected ticket, and lets the user open, reply to and close tickets with at most two file
 * attachments per draft. It also saves downloaded attachments to disk. Each remote call runs
 * through RunAsync, which sets IsBusy, clears feedback, maps known failures to localized error
 * keys and passes the operation a cancellation token and a session generation number.
 * ClearPrivateState raises the generation and cancels the session token source, so work started
 * earlier sees itself as stale in EnsureSessionCurrent and stops before it changes any collection.
 * Status and error texts keep their resource keys, so LocalizationChanged can render them again in
 * the new language.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using BelneDor.Services;
using BelneDor.Services.Api;
using BelneDor.Services.Support;

namespace BelneDor.ViewModels;

public sealed class SupportCenterViewModel : ObservableObject, IAsyncDisposable
{
    private readonly LauncherAuthService _auth;
    private readonly ILauncherSupportApi _api;
    private readonly ISupportFileDialog _fileDialog;
    /// <summary>
    /// Cancelled only in DisposeAsync. Every operation token is linked to it, so disposal stops all
    /// pending work.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Guards _sessionLifetime and _sessionGeneration together, so a captured token source and its
    /// generation always belong to the same session.
    /// </summary>
    private readonly object _sessionGate = new();
    /// <summary>
    /// ClearPrivateState replaces this source instead of reusing it, then cancels and disposes the
    /// old one.
    /// </summary>
    private CancellationTokenSource _sessionLifetime = new();
    /// <summary>
    /// Incremented by each ClearPrivateState. An operation compares the value it captured with this
    /// one to learn whether its results still belong to the current session.
    /// </summary>
    private long _sessionGeneration;
    private SupportTicketItemViewModel? _selectedTicket;
    private string _subject = string.Empty;
    private string _body = string.Empty;
    private string _replyBody = string.Empty;
    private SupportDepartment _department;
    private SupportPriority _priority = SupportPriority.Normal;
    private string _statusMessage = string.Empty;
    private string _errorMessage = string.Empty;
    private bool _isBusy;
    /// <summary>
    /// Starts true, becomes false only after a successful refresh, and returns to true when private
    /// state is cleared.
    /// </summary>
    private bool _requiresRefresh = true;
    private bool _closeConfirmed;
    private SupportChoiceViewModel<SupportDepartment>? _selectedDepartment;
    private SupportChoiceViewModel<SupportPriority>? _selectedPriority;
    /// <summary>
    /// The resource key behind the rendered text is kept so a language change can look it up again.
    /// Null means no message is shown.
    /// </summary>
    private string? _statusMessageKey;
    private string? _errorMessageKey;

    public SupportCenterViewModel(
        LocalizationService localizer,
        LauncherAuthService auth,
        ILauncherSupportApi api,
        ISupportFileDialog fileDialog)
    {
        L = localizer ?? throw new ArgumentNullException(nameof(localizer));
        _auth = auth ?? throw new ArgumentNullException(nameof(auth));
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _fileDialog = fileDialog ?? throw new ArgumentNullException(nameof(fileDialog));
        // Order matters: index 0 is the default department and index 1 of the priority list is the
        // default priority, both here and in ClearPrivateState.
        DepartmentOptions = new ObservableCollection<SupportChoiceViewModel<SupportDepartment>>
        {
            new(SupportDepartment.Technical, "SupportDepartmentTechnical", L),
            new(SupportDepartment.Sales, "SupportDepartmentSales", L),
            new(SupportDepartment.Finance, "SupportDepartmentFinance", L),
        };
        PriorityOptions = new ObservableCollection<SupportChoiceViewModel<SupportPriority>>
        {
            new(SupportPriority.Low, "SupportPriorityLow", L),
            new(SupportPriority.Normal, "SupportPriorityNormal", L),
            new(SupportPriority.High, "SupportPriorityHigh", L),
        };
        // The backing fields are set directly, so the setters that copy the choice into Department
        // and Priority do not run here.
        _selectedDepartment = DepartmentOptions[0];
        _selectedPriority = PriorityOptions[1];

        // CanExecute predicates are checked again only when RaiseCanExecuteChanged runs, so any
        // state change they read must end in RaiseCommands.
        RefreshCommand = new AsyncRelayCommand(_ => RefreshAsync(), _ => !IsBusy);
        SelectTicketCommand = new AsyncRelayCommand(parameter => SelectTicketAsync(parameter as SupportTicketItemViewModel), _ => !IsBusy);
        // Each draft may hold at most two attachments, the same limit AddAttachmentsAsync
        // enforces. Replies also need a selected ticket whose model allows replies.
        AddCreateAttachmentCommand = new AsyncRelayCommand(_ => AddAttachmentsAsync(CreateAttachments), _ => !IsBusy && CreateAttachments.Count < 2);
        AddReplyAttachmentCommand = new AsyncRelayCommand(_ => AddAttachmentsAsync(ReplyAttachments), _ => !IsBusy && ReplyAttachments.Count < 2 && SelectedTicket?.Model.CanReply == true);
        // The remove commands have no CanExecute predicate, so they stay available while an
        // operation is busy.
        RemoveCreateAttachmentCommand = new RelayCommand(parameter => RemoveAttachment(CreateAttachments, parameter));
        RemoveReplyAttachmentCommand = new RelayCommand(parameter => RemoveAttachment(ReplyAttachments, parameter));
        CreateCommand = new AsyncRelayCommand(_ => CreateAsync(), _ => CanCreate);
        ReplyCommand = new AsyncRelayCommand(_ => ReplyAsync(), _ => CanReply);
        CloseCommand = new AsyncRelayCommand(_ => CloseAsync(), _ => CanClose);
        // Unsubscribed in DisposeAsync.
        L.PropertyChanged += LocalizationChanged;
    }

    public LocalizationService L { get; }
    public ObservableCollection<SupportTicketItemViewModel> Tickets { get; } = [];
    public ObservableCollection<SupportMessageItemViewModel> Messages { get; } = [];
    public ObservableCollection<SupportAttachmentDraftViewModel> CreateAttachments { get; } = [];
    public ObservableCollection<SupportAttachmentDraftViewModel> ReplyAttachments { get; } = [];
    public ObservableCollection<SupportChoiceViewModel<SupportDepartment>> DepartmentOptions { get; }
    public ObservableCollection<SupportChoiceViewModel<SupportPriority>> PriorityOptions { get; }
    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand SelectTicketCommand { get; }
    public AsyncRelayCommand AddCreateAttachmentCommand { get; }
    public AsyncRelayCommand AddReplyAttachmentCommand { get; }
    public RelayCommand RemoveCreateAttachmentCommand { get; }
    public RelayCommand RemoveReplyAttachmentCommand { get; }
    public AsyncRelayCommand CreateCommand { get; }
    public AsyncRelayCommand ReplyCommand { get; }
    public AsyncRelayCommand CloseCommand { get; }

    public SupportTicketItemViewModel? SelectedTicket
    {
        get => _selectedTicket;
        private set
        {
            var previousId = _selectedTicket?.Id;
            if (SetProperty(ref _selectedTicket, value))
            {
                // Messages and the reply draft are discarded only when the ticket Id changes. When
                // RefreshAsync selects a new item with the previous Id, the typed reply survives.
                if (previousId != value?.Id)
                {
                    Messages.Clear();
                    ReplyBody = string.Empty;
                    ReplyAttachments.Clear();
                }
                // Any selection change means the close must be confirmed again.
                CloseConfirmed = false;
                OnPropertyChanged(nameof(HasSelectedTicket));
                OnPropertyChanged(nameof(IsMessagesEmpty));
                OnPropertyChanged(nameof(CanReply));
                OnPropertyChanged(nameof(CanClose));
                RaiseCommands();
            }
        }
    }

    public bool HasSelectedTicket => SelectedTicket is not null;
    public bool IsTicketsEmpty => Tickets.Count == 0;
    public bool IsMessagesEmpty => Messages.Count == 0;

    public string Subject
    {
        get => _subject;
        set
        {
            if (SetProperty(ref _subject, value)) RaiseCommands();
        }
    }

    public string Body
    {
        get => _body;
        set
        {
            if (SetProperty(ref _body, value)) RaiseCommands();
        }
    }

    public string ReplyBody
    {
        get => _replyBody;
        set
        {
            if (SetProperty(ref _replyBody, value)) RaiseCommands();
        }
    }

    /// <summary>
    /// CreateAsync sends these two values. The SelectedDepartment and SelectedPriority setters keep
    /// them in sync with the chosen option.
    /// </summary>
    public SupportDepartment Department { get => _department; set => SetProperty(ref _department, value); }
    public SupportPriority Priority { get => _priority; set => SetProperty(ref _priority, value); }

    public SupportChoiceViewModel<SupportDepartment>? SelectedDepartment
    {
        get => _selectedDepartment;
        set
        {
            // A null selection leaves Department at its last value.
            if (SetProperty(ref _selectedDepartment, value) && value is not null)
            {
                Department = value.Value;
            }
        }
    }

    public SupportChoiceViewModel<SupportPriority>? SelectedPriority
    {
        get => _selectedPriority;
        set
        {
            if (SetProperty(ref _selectedPriority, value) && value is not null)
            {
                Priority = value.Value;
            }
        }
    }

    public string StatusMessage { get => _statusMessage; private set { if (SetProperty(ref _statusMessage, value)) OnPropertyChanged(nameof(HasStatus)); } }
    public string ErrorMessage { get => _errorMessage; private set { if (SetProperty(ref _errorMessage, value)) OnPropertyChanged(nameof(HasError)); } }
    public bool HasStatus => StatusMessage.Length > 0;
    public bool HasError => ErrorMessage.Length > 0;
    /// <summary>
    /// Most CanExecute predicates read IsBusy, so a change here raises the state of every command.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set { if (SetProperty(ref _isBusy, value)) RaiseCommands(); }
    }

    public bool RequiresRefresh { get => _requiresRefresh; private set => SetProperty(ref _requiresRefresh, value); }
    /// <summary>
    /// Must be true before CloseCommand can run. A selection change, a successful close and
    /// ClearPrivateState reset it.
    /// </summary>
    public bool CloseConfirmed
    {
        get => _closeConfirmed;
        set
        {
            if (SetProperty(ref _closeConfirmed, value))
            {
                OnPropertyChanged(nameof(CanClose));
                CloseCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Lengths are measured after Trim, and the same trimmed text is sent. For example, the subject
    /// "  ab  " trims to 2 characters and fails the 3-character minimum.
    /// </summary>
    public bool CanCreate =>
        !IsBusy &&
        Subject.Trim().Length is >= 3 and <= 200 &&
        Body.Trim().Length is >= 2 and <= 5000;
    public bool CanReply => !IsBusy && SelectedTicket?.Model.CanReply == true && ReplyBody.Trim().Length is >= 2 and <= 5000;
    /// <summary>
    /// Model.CanReply also decides whether a ticket can be closed, and the user must have confirmed
    /// the close.
    /// </summary>
    public bool CanClose => !IsBusy && SelectedTicket?.Model.CanReply == true && CloseConfirmed;

    public Task InitializeAsync() => RefreshAsync();

    /// <summary>
    /// Swaps the session source and raises the generation under the lock, then cancels the old
    /// source outside it. The new generation makes every in-flight operation stale, even one that
    /// is not awaiting anything, and the cancellation makes pending awaits throw. IsBusy is forced
    /// to false here because the finally block of a stale RunAsync will not reset it. RunAsync also
    /// calls this method when the server answers auth_required.
    /// </summary>
    public void ClearPrivateState()
    {
        CancellationTokenSource oldSessionLifetime;
        lock (_sessionGate)
        {
            oldSessionLifetime = _sessionLifetime;
            _sessionLifetime = new CancellationTokenSource();
            _sessionGeneration++;
        }
        oldSessionLifetime.Cancel();
        oldSessionLifetime.Dispose();
        Tickets.Clear();
        // Clearing the selection already empties the messages and reply draft when a ticket was
        // selected. The explicit clears below cover the case where nothing was selected.
        SelectedTicket = null;
        Messages.Clear();
        CreateAttachments.Clear();
        ReplyAttachments.Clear();
        Subject = string.Empty;
        Body = string.Empty;
        ReplyBody = string.Empty;
        // Goes through the setters so Department and Priority are reset as well.
        SelectedDepartment = DepartmentOptions[0];
        SelectedPriority = PriorityOptions[1];
        CloseConfirmed = false;
        ClearFeedback();
        IsBusy = false;
        RequiresRefresh = true;
        OnPropertyChanged(nameof(IsTicketsEmpty));
        OnPropertyChanged(nameof(IsMessagesEmpty));
        RaiseCommands();
    }

    /// <summary>
    /// Fetches the list, checks that the session is still current, rebuilds Tickets and restores
    /// the selection by Id. If the previous ticket is gone, FirstOrDefault yields null and the
    /// selection and messages are cleared. A ticket that is selected again has its messages
    /// reloaded inside the same busy operation.
    /// </summary>
    private async Task RefreshAsync()
    {
        await RunAsync(async (token, generation) =>
        {
            var tickets = await _auth.ExecuteAuthorizedAsync(
                (accessToken, operationToken) => _api.GetTicketsAsync(accessToken, operationToken),
                token);
            // Checked before Tickets is touched, so a list fetched for a session that has since
            // been cleared is dropped as a cancellation.
            EnsureSessionCurrent(generation, token);
            var previousId = SelectedTicket?.Id;
            Tickets.Clear();
            foreach (var ticket in tickets) Tickets.Add(new SupportTicketItemViewModel(ticket, L));
            OnPropertyChanged(nameof(IsTicketsEmpty));

            if (previousId is { } id) SelectedTicket = Tickets.FirstOrDefault(ticket => ticket.Id == id);
            else SelectedTicket = null;
            if (SelectedTicket is not null) await LoadSelectedAsync(token, generation);
            EnsureSessionCurrent(generation, token);
            RequiresRefresh = false;
            ShowStatus("SupportLoaded");
        });
    }

    /// <summary>
    /// The selection changes before the load, so the view switches at once and the messages arrive
    /// afterwards.
    /// </summary>
    private async Task SelectTicketAsync(SupportTicketItemViewModel? ticket)
    {
        if (ticket is null) return;
        SelectedTicket = ticket;
        await RunAsync((token, generation) => LoadSelectedAsync(token, generation));
    }

    /// <summary>
    /// Captures the selection at the start. After the await, the result is discarded if another
    /// ticket has been selected in the meantime. The existing item is updated in place, so the list
    /// keeps the same instance.
    /// </summary>
    private async Task LoadSelectedAsync(CancellationToken token, long generation)
    {
        var selected = SelectedTicket;
        if (selected is null) return;
        var ticket = await _auth.ExecuteAuthorizedAsync(
            (accessToken, operationToken) => _api.GetTicketAsync(selected.Id, accessToken, operationToken),
            token);
        EnsureSessionCurrent(generation, token);
        if (SelectedTicket?.Id != ticket.Id) return;
        selected.Update(ticket);
        Messages.Clear();
        // Each message receives DownloadAsync as its callback, so attachment downloads also run
        // through RunAsync and its busy and session checks.
        foreach (var message in ticket.Messages) Messages.Add(new SupportMessageItemViewModel(message, L, DownloadAsync));
        OnPropertyChanged(nameof(IsMessagesEmpty));
        OnPropertyChanged(nameof(CanReply));
        OnPropertyChanged(nameof(CanClose));
        RaiseCommands();
    }

    /// <summary>
    /// Does not use RunAsync: IsBusy is not set, and the method owns its linked token source and
    /// handles its own errors. The dialog is asked for at most 2 minus the current count. For
    /// example, with one attachment already added it may pick one more.
    /// </summary>
    private async Task AddAttachmentsAsync(ObservableCollection<SupportAttachmentDraftViewModel> target)
    {
        ClearFeedback();
        var (operationLifetime, generation) = CaptureSession();
        using (operationLifetime)
        try
        {
            var token = operationLifetime.Token;
            var paths = await _fileDialog.PickAttachmentsAsync(
                2 - target.Count,
                token);
            EnsureSessionCurrent(generation, token);
            foreach (var path in paths)
            {
                // The count is checked again on each path, so extra paths returned by the dialog
                // are ignored. A path already in the list, compared without regard to case, is
                // skipped silently.
                if (target.Count >= 2) break;
                var selection = SupportAttachmentSelection.FromPath(path);
                EnsureSessionCurrent(generation, token);
                if (!target.Any(item => string.Equals(item.Model.Path, selection.Path, StringComparison.OrdinalIgnoreCase)))
                {
                    target.Add(new SupportAttachmentDraftViewModel(selection));
                }
            }
            RaiseCommands();
        }
        catch (Exception exception) when (exception is SupportDraftException or IOException or UnauthorizedAccessException)
        {
            ShowError(exception);
        }
        catch (OperationCanceledException) when (operationLifetime.IsCancellationRequested || !IsSessionCurrent(generation))
        {
        }
    }

    private void RemoveAttachment(ObservableCollection<SupportAttachmentDraftViewModel> target, object? parameter)
    {
        // Parameters of other types are ignored. Commands are raised anyway because the add
        // commands depend on the attachment count.
        if (parameter is SupportAttachmentDraftViewModel attachment) target.Remove(attachment);
        RaiseCommands();
    }

    /// <summary>
    /// The inputs are cleared only after the server accepts the ticket, so a failure keeps the
    /// draft. The new ticket goes to the top of the list and is selected, and then its messages are
    /// loaded.
    /// </summary>
    private async Task CreateAsync()
    {
        await RunAsync(async (token, generation) =>
        {
            var ticket = await _auth.ExecuteAuthorizedAsync(
                (accessToken, operationToken) => _api.CreateTicketAsync(new SupportTicketDraft(
                    Subject.Trim(),
                    Department,
                    Priority,
                    Body.Trim(),
                    CreateAttachments.Select(item => item.Model).ToArray()), accessToken, operationToken),
                token);
            EnsureSessionCurrent(generation, token);
            Subject = string.Empty;
            Body = string.Empty;
            CreateAttachments.Clear();
            var viewModel = new SupportTicketItemViewModel(ticket, L);
            Tickets.Insert(0, viewModel);
            OnPropertyChanged(nameof(IsTicketsEmpty));
            SelectedTicket = viewModel;
            await LoadSelectedAsync(token, generation);
            EnsureSessionCurrent(generation, token);
            ShowStatus("SupportCreated");
        });
    }

    private async Task ReplyAsync()
    {
        // Captured before RunAsync, so the reply goes to this ticket even if the selection changes
        // while the request is pending. The reload that follows skips itself if the selection has
        // changed.
        var selected = SelectedTicket;
        if (selected is null) return;
        await RunAsync(async (token, generation) =>
        {
            _ = await _auth.ExecuteAuthorizedAsync(
                (accessToken, operationToken) => _api.ReplyAsync(new SupportReplyDraft(
                    selected.Id,
                    ReplyBody.Trim(),
                    ReplyAttachments.Select(item => item.Model).ToArray()), accessToken, operationToken),
                token);
            EnsureSessionCurrent(generation, token);
            ReplyBody = string.Empty;
            ReplyAttachments.Clear();
            await LoadSelectedAsync(token, generation);
            EnsureSessionCurrent(generation, token);
            ShowStatus("SupportReplied");
        });
    }

    /// <summary>
    /// Updates the selected item in place with the ticket returned by the server. The message list
    /// is not reloaded. CanReply and CanClose are raised again when RunAsync resets IsBusy.
    /// </summary>
    private async Task CloseAsync()
    {
        var selected = SelectedTicket;
        if (selected is null) return;
        await RunAsync(async (token, generation) =>
        {
            var ticket = await _auth.ExecuteAuthorizedAsync(
                (accessToken, operationToken) => _api.CloseAsync(selected.Id, accessToken, operationToken),
                token);
            EnsureSessionCurrent(generation, token);
            selected.Update(ticket);
            CloseConfirmed = false;
            ShowStatus("SupportClosed");
        });
    }

    /// <summary>
    /// Asks for the save path before downloading. A null path means the dialog produced no path,
    /// and the method returns without a status message. The status appears only after the file is
    /// written.
    /// </summary>
    private async Task DownloadAsync(SupportAttachmentItemViewModel attachment)
    {
        await RunAsync(async (token, generation) =>
        {
            var savePath = await _fileDialog.PickSavePathAsync(attachment.Name, token);
            EnsureSessionCurrent(generation, token);
            if (savePath is null) return;
            var bytes = await _auth.ExecuteAuthorizedAsync(
                (accessToken, operationToken) => _api.DownloadAttachmentAsync(attachment.Model, accessToken, operationToken),
                token);
            try
            {
                EnsureSessionCurrent(generation, token);
                await _fileDialog.SaveAtomicAsync(savePath, bytes, token);
                EnsureSessionCurrent(generation, token);
            }
            finally
            {
                // Zeroes the downloaded buffer after the save attempt, whether it succeeded or
                // threw, so the content does not stay in this array.
                Array.Clear(bytes);
            }
            ShowStatus("SupportAttachmentSaved");
        });
    }

    /// <summary>
    /// Runs one operation at a time and returns at once if one is already busy, with no queue. A
    /// cancellation caused by this token or by a stale session ends quietly. auth_required clears
    /// the whole session before showing the sign-in message. Other listed types only show an error,
    /// and unlisted exceptions propagate.
    /// </summary>
    private async Task RunAsync(Func<CancellationToken, long, Task> operation)
    {
        if (IsBusy) return;
        var (operationLifetime, generation) = CaptureSession();
        using (operationLifetime)
        {
            var token = operationLifetime.Token;
            ClearFeedback();
            IsBusy = true;
            try
            {
                await operation(token, generation);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested || !IsSessionCurrent(generation))
            {
            }
            catch (LauncherApiException exception) when (exception.Code == "auth_required")
            {
                // ClearPrivateState wipes feedback, so the error is shown after it.
                // ClearPrivateState also raises the generation, so the finally block below leaves
                // IsBusy alone.
                ClearPrivateState();
                ShowError(exception);
            }
            catch (Exception exception) when (exception is LauncherApiException or SupportDraftException or IOException or UnauthorizedAccessException)
            {
                ShowError(exception);
            }
            finally
            {
                // A stale operation must not reset IsBusy, because ClearPrivateState already did
                // and a newer operation may have set it since.
                if (IsSessionCurrent(generation)) IsBusy = false;
            }
        }
    }

    /// <summary>
    /// The linked source is cancelled by disposal or by a session reset. The caller owns it and
    /// must dispose it. The lock keeps the token and the generation from two different sessions.
    /// </summary>
    private (CancellationTokenSource Lifetime, long Generation) CaptureSession()
    {
        lock (_sessionGate)
        {
            return (
                CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token, _sessionLifetime.Token),
                _sessionGeneration);
        }
    }

    private bool IsSessionCurrent(long generation)
    {
        lock (_sessionGate) return generation == _sessionGeneration;
    }

    /// <summary>
    /// Throws with the operation's token so the cancellation filters in RunAsync and
    /// AddAttachmentsAsync swallow it. It is called after each await, before any state change.
    /// </summary>
    private void EnsureSessionCurrent(long generation, CancellationToken token)
    {
        if (token.IsCancellationRequested || !IsSessionCurrent(generation))
        {
            throw new OperationCanceledException(token);
        }
    }

    private void ShowError(Exception exception)
    {
        // The first matching pattern wins, so auth_required takes precedence over IsOffline.
        // Anything unmatched shows the generic failure text.
        var key = exception switch
        {
            LauncherApiException { Code: "auth_required" } => "SupportSignInRequired",
            LauncherApiException { IsOffline: true } => "SupportOffline",
            SupportDraftException { Code: "support_attachment_size" } => "SupportAttachmentTooLarge",
            SupportDraftException { Code: "support_attachment_type" } => "SupportAttachmentTypeInvalid",
            SupportDraftException { Code: "support_attachment_count" } => "SupportAttachmentCountInvalid",
            _ => "SupportOperationFailed",
        };
        _errorMessageKey = key;
        ErrorMessage = L[key];
        // Raised explicitly as well, so listeners are notified even when the setter saw no change
        // in text.
        OnPropertyChanged(nameof(HasError));
    }

    private void ShowStatus(string key)
    {
        _statusMessageKey = key;
        StatusMessage = L[key];
        OnPropertyChanged(nameof(HasStatus));
    }

    private void ClearFeedback()
    {
        _statusMessageKey = null;
        _errorMessageKey = null;
        StatusMessage = string.Empty;
        ErrorMessage = string.Empty;
        OnPropertyChanged(nameof(HasStatus));
        OnPropertyChanged(nameof(HasError));
    }

    /// <summary>
    /// The remove commands are not raised because they have no predicate.
    /// </summary>
    private void RaiseCommands()
    {
        RefreshCommand.RaiseCanExecuteChanged();
        SelectTicketCommand.RaiseCanExecuteChanged();
        AddCreateAttachmentCommand.RaiseCanExecuteChanged();
        AddReplyAttachmentCommand.RaiseCanExecuteChanged();
        CreateCommand.RaiseCanExecuteChanged();
        ReplyCommand.RaiseCanExecuteChanged();
        CloseCommand.RaiseCanExecuteChanged();
        OnPropertyChanged(nameof(CanCreate));
        OnPropertyChanged(nameof(CanReply));
        OnPropertyChanged(nameof(CanClose));
    }

    /// <summary>
    /// Runs on any property change of the localizer. Items re-render themselves, and the stored
    /// keys are looked up again for the status and error texts.
    /// </summary>
    private void LocalizationChanged(object? sender, PropertyChangedEventArgs e)
    {
        foreach (var ticket in Tickets) ticket.RefreshLocalization();
        foreach (var message in Messages) message.RefreshLocalization();
        foreach (var option in DepartmentOptions) option.RefreshLocalization();
        foreach (var option in PriorityOptions) option.RefreshLocalization();
        if (_statusMessageKey is not null) StatusMessage = L[_statusMessageKey];
        if (_errorMessageKey is not null) ErrorMessage = L[_errorMessageKey];
    }

    /// <summary>
    /// Unsubscribes first so no re-render runs during teardown, then cancels the global lifetime
    /// and the current session source. The session source is read under the lock because
    /// ClearPrivateState may swap it. The work is synchronous, so a completed task is returned.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        L.PropertyChanged -= LocalizationChanged;
        _lifetime.Cancel();
        CancellationTokenSource sessionLifetime;
        lock (_sessionGate) sessionLifetime = _sessionLifetime;
        sessionLifetime.Cancel();
        sessionLifetime.Dispose();
        _lifetime.Dispose();
        return ValueTask.CompletedTask;
    }
}
