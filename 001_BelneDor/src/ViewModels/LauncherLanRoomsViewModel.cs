using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using BelneDor.Services;
using BelneDor.Services.Api;
using BelneDor.Services.Games;

namespace BelneDor.ViewModels;

/// <summary>
/// The LAN room directory: list, create, join (a private room takes the password), and while in a
/// room its heartbeat, handing the host role on, leaving, the managed join of its game and its
/// chat page. Every call runs under one account through ILauncherLanRoomSession.
/// </summary>
public sealed class LauncherLanRoomsViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Inside the 10–120 second window the server accepts between heartbeats.
    /// </summary>
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(30);
    private readonly ILauncherLanRoomSession _session;
    private readonly ILauncherLanRoomsApi _api;
    private readonly IGameLibraryOperations _games;
    private readonly Action<string> _openManagedJoin;
    private readonly Action<Guid> _openConversation;
    /// <summary>
    /// This is captured on the constructing thread. SessionChanged posts account resets back to it.
    /// </summary>
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    private readonly CancellationTokenSource _lifetime = new();
    private CancellationTokenSource? _heartbeat;
    private LauncherLanRoom? _selectedRoom;
    private LauncherLanRoom? _currentRoom;
    private LanGameChoice? _selectedGame;
    private string _password = string.Empty;
    private string _roomName = string.Empty;
    private string _status = string.Empty;
    private bool _isPrivate;
    private bool _busy;
    private bool _disposed;
    private int _maxMembers = 8;

    public LauncherLanRoomsViewModel(
        LocalizationService localizer,
        LauncherAuthService auth,
        ILauncherLanRoomsApi api,
        IGameLibraryOperations games,
        Action<string> openManagedJoin,
        Action<Guid> openConversation)
    {
        L = localizer;
        _session = new LauncherLanRoomSession(auth);
        _api = api;
        _games = games;
        _openManagedJoin = openManagedJoin;
        _openConversation = openConversation;
        // Every CanExecute depends on busy, disposal, sign-in, room or selection; Changed()
        // re-evaluates them whenever one of these changes.
        RefreshCommand = new AsyncRelayCommand(_ => RefreshAsync(), _ => CanAct);
        CreateCommand = new AsyncRelayCommand(_ => CreateAsync(), _ => CanAct && !IsInRoom && SelectedGame is not null);
        JoinCommand = new AsyncRelayCommand(_ => JoinAsync(), _ => CanAct && !IsInRoom && SelectedRoom is not null);
        LeaveCommand = new AsyncRelayCommand(_ => LeaveAsync(), _ => CanAct && IsInRoom);
        TransferHostCommand = new AsyncRelayCommand(
            member => TransferHostAsync((LauncherLanMember)member!),
            member => CanAct && CurrentRoom is { IsHost: true } && member is LauncherLanMember { Role: not "host" });
        ManagedJoinCommand = new RelayCommand(
            _ => _openManagedJoin((CurrentRoom ?? SelectedRoom)!.GameSlug!),
            _ => !_disposed && (CurrentRoom ?? SelectedRoom)?.GameSlug is not null);
        OpenChatCommand = new RelayCommand(
            _ => _openConversation(CurrentRoom!.ConversationId!.Value),
            _ => !_disposed && CurrentRoom?.ConversationId is not null);
        _session.SessionChanged += SessionChanged;
        L.PropertyChanged += LanguageChanged;
    }

    public LocalizationService L { get; }
    public FlowDirection FlowDirection => L.FlowDirection;
    public ObservableCollection<LauncherLanRoom> Rooms { get; } = [];
    public ObservableCollection<LanGameChoice> Games { get; } = [];
    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand CreateCommand { get; }
    public AsyncRelayCommand JoinCommand { get; }
    public AsyncRelayCommand LeaveCommand { get; }
    public AsyncRelayCommand TransferHostCommand { get; }
    public RelayCommand ManagedJoinCommand { get; }
    public RelayCommand OpenChatCommand { get; }

    public LauncherLanRoom? SelectedRoom { get => _selectedRoom; set { if (SetProperty(ref _selectedRoom, value)) Changed(); } }
    public LauncherLanRoom? CurrentRoom
    {
        get => _currentRoom;
        private set
        {
            if (!SetProperty(ref _currentRoom, value)) return;
            OnPropertyChanged(nameof(IsInRoom));
            Changed();
        }
    }
    public bool IsInRoom => CurrentRoom is not null;
    public LanGameChoice? SelectedGame { get => _selectedGame; set { if (SetProperty(ref _selectedGame, value)) Changed(); } }
    public string RoomName { get => _roomName; set => SetProperty(ref _roomName, value ?? string.Empty); }
    public bool IsPrivate { get => _isPrivate; set => SetProperty(ref _isPrivate, value); }
    public int MaxMembers { get => _maxMembers; set => SetProperty(ref _maxMembers, value); }
    public IReadOnlyList<int> MaxMemberOptions { get; } = [2, 4, 8, 16, 32];

    /// <summary>
    /// Filled from the view's password boxes; emptied after each create or join, which also clears
    /// the boxes.
    /// </summary>
    public string Password { get => _password; set => SetProperty(ref _password, value ?? string.Empty); }
    public string Status { get => _status; private set => SetProperty(ref _status, value); }
    public bool IsBusy { get => _busy; private set { if (SetProperty(ref _busy, value)) Changed(); } }
    private bool CanAct => !_disposed && !IsBusy && _session.IsSignedIn;

    /// <summary>
    /// The account's games become the choices for a new room; installed ones are marked. The
    /// chosen game stays chosen while it is still offered.
    /// </summary>
    public void ApplyGames(IEnumerable<LauncherGameSummary> games)
    {
        var selected = SelectedGame?.Slug;
        Games.Clear();
        foreach (var game in games)
            Games.Add(new LanGameChoice(game.Slug, L.IsPersian ? game.NameFa : game.NameEn, IsInstalled(game.Slug)));
        // The first game is chosen when the earlier one is gone; with no games the choice is null.
        SelectedGame = Games.FirstOrDefault(game => game.Slug == selected) ?? Games.FirstOrDefault();
    }

    public Task RefreshAsync() => RunAsync(async ct =>
    {
        var rooms = await _session.ExecuteAsync((token, call) => _api.GetLanRoomsAsync(token, call), ct);
        var selected = SelectedRoom?.Id;
        Rooms.Clear();
        foreach (var room in rooms) Rooms.Add(room);
        // The selection survives a refresh by id and becomes null if that room is gone.
        SelectedRoom = Rooms.FirstOrDefault(room => room.Id == selected);
        // A room the account is already in (after a restart, say) is taken up again.
        if (CurrentRoom is null && Rooms.FirstOrDefault(room => room.IsMember) is { } joined) Enter(joined);
        // A non-empty list clears the status, including an earlier failure message.
        Status = rooms.Count == 0 ? T("اتاقی باز نیست؛ یکی بساز.", "No rooms are open. Create one.") : string.Empty;
    }, T("فهرست اتاق‌ها دریافت نشد.", "Could not load the rooms."));

    public Task CreateAsync() => RunAsync(async ct =>
    {
        // The request captures the password before the field is cleared, so a failed attempt needs
        // it typed again.
        var request = new LauncherLanCreate(SelectedGame!.Slug, RoomName, IsPrivate, Password, MaxMembers);
        // The password serves one attempt only.
        Password = string.Empty;
        var room = await _session.ExecuteAsync((token, call) => _api.CreateLanRoomAsync(request, token, call), ct);
        // Enter clears SelectedRoom, so the new room is inserted into the list but not selected.
        Enter(room);
        Rooms.Insert(0, room);
        RoomName = string.Empty;
        Status = T("اتاق ساخته شد.", "Room created.");
    }, T("اتاق ساخته نشد؛ نام ۳ تا ۸۰ نویسه و رمز اتاق خصوصی ۶ تا ۷۲ نویسه است.", "The room was not created. Names take 3 to 80 characters, a private room's password 6 to 72."));

    public Task JoinAsync() => RunAsync(async ct =>
    {
        var id = SelectedRoom!.Id;
        // The lambda uses this copy; the field is cleared before the call.
        var password = Password;
        Password = string.Empty;
        var room = await _session.ExecuteAsync((token, call) => _api.JoinLanRoomAsync(id, password, token, call), ct);
        Enter(room);
        Status = T("به اتاق پیوستی.", "You joined the room.");
    }, T("پیوستن به اتاق نشد؛ رمز را بررسی کن.", "Could not join the room. Check the password."));

    public Task LeaveAsync() => RunAsync(async ct =>
    {
        var id = CurrentRoom!.Id;
        await _session.ExecuteAsync(async (token, call) => { await _api.LeaveLanRoomAsync(id, token, call); return true; }, ct);
        // Leaving locally happens only after the server confirms; on failure the room and its
        // heartbeat stay.
        Exit();
        Status = T("از اتاق خارج شدی.", "You left the room.");
    }, T("خروج از اتاق انجام نشد.", "Could not leave the room."));

    private Task TransferHostAsync(LauncherLanMember member) => RunAsync(async ct =>
    {
        var room = CurrentRoom!;
        // The room's StateVersion goes with the request, so a stale view fails and asks for a
        // refresh.
        CurrentRoom = await _session.ExecuteAsync((token, call) => _api.TransferLanHostAsync(room.Id, member.PublicId, room.StateVersion, token, call), ct);
        Status = T($"میزبانی به {member.Username} رسید.", $"{member.Username} is now the host.");
    }, T("میزبانی منتقل نشد؛ اتاق را تازه کن.", "The host role was not handed on. Refresh the room."));

    /// <summary>
    /// One operation at a time; a failure leaves the state as it was and shows the message.
    /// </summary>
    private async Task RunAsync(Func<CancellationToken, Task> operation, string failure)
    {
        // A call while busy, signed out or disposed is dropped, not queued.
        if (!CanAct) return;
        IsBusy = true;
        // Cancellation through _lifetime ends quietly without a status message.
        try { await operation(_lifetime.Token); }
        catch (OperationCanceledException) { }
        catch (Exception) { if (!_disposed) Status = failure; }
        finally { IsBusy = false; }
    }

    private void Enter(LauncherLanRoom room)
    {
        CurrentRoom = room;
        SelectedRoom = null;
        // Any earlier room's heartbeat loop is stopped before the new one starts.
        _heartbeat?.Cancel();
        // Linked to _lifetime so disposal also stops the loop.
        _heartbeat = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        // The task is not awaited; HeartbeatAsync catches every exception itself.
        _ = HeartbeatAsync(room.Id, _heartbeat.Token);
    }

    private void Exit()
    {
        _heartbeat?.Cancel();
        _heartbeat = null;
        CurrentRoom = null;
    }

    /// <summary>
    /// Keeps the membership alive and the room's members and host current. A failed beat means
    /// the room is gone for this account.
    /// </summary>
    private async Task HeartbeatAsync(Guid id, CancellationToken ct)
    {
        try
        {
            // The first beat comes one interval after entering, not at once.
            using var timer = new PeriodicTimer(HeartbeatInterval);
            while (await timer.WaitForNextTickAsync(ct))
            {
                var room = await _session.ExecuteAsync(async (token, call) =>
                {
                    await _api.HeartbeatLanRoomAsync(id, token, call);
                    return await _api.GetLanRoomAsync(id, token, call);
                }, ct);
                // A beat finishing after leave or a room switch must not put the old room back.
                if (!ct.IsCancellationRequested) CurrentRoom = room;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception)
        {
            // A failure is ignored once the loop was cancelled or another room is current.
            if (ct.IsCancellationRequested || CurrentRoom?.Id != id) return;
            Exit();
            Status = T("ارتباط با اتاق قطع شد.", "The connection to the room was lost.");
        }
    }

    private bool IsInstalled(string slug)
    {
        // Any inspection failure counts as not installed.
        try { return _games.Inspect(slug).IsReady; }
        catch (Exception) { return false; }
    }

    private void SessionChanged(object? sender, EventArgs e)
    {
        // The event may come from any thread; the reset touches bound collections.
        if (_context is not null && SynchronizationContext.Current != _context) _context.Post(_ => ResetAccount(), null);
        else ResetAccount();
    }

    private void ResetAccount()
    {
        if (_disposed) return;
        Exit();
        Rooms.Clear();
        SelectedRoom = null;
        Password = string.Empty;
        Status = string.Empty;
        Changed();
        // The new account's rooms load only when CanAct allows, so a reset while busy loads none.
        if (RefreshCommand.CanExecute(null)) RefreshCommand.Execute(null);
    }

    private void LanguageChanged(object? sender, PropertyChangedEventArgs e) => OnPropertyChanged(nameof(FlowDirection));

    private void Changed()
    {
        RefreshCommand.RaiseCanExecuteChanged();
        CreateCommand.RaiseCanExecuteChanged();
        JoinCommand.RaiseCanExecuteChanged();
        LeaveCommand.RaiseCanExecuteChanged();
        TransferHostCommand.RaiseCanExecuteChanged();
        ManagedJoinCommand.RaiseCanExecuteChanged();
        OpenChatCommand.RaiseCanExecuteChanged();
    }

    private string T(string fa, string en) => L.IsPersian ? fa : en;

    /// <summary>
    /// Leaves the current room on the way out, within four seconds.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // A second call does nothing.
        if (_disposed) return;
        _session.SessionChanged -= SessionChanged;
        L.PropertyChanged -= LanguageChanged;
        // The room is read before Exit clears CurrentRoom.
        var room = CurrentRoom;
        // Setting _disposed before Exit makes the CanExecute re-evaluation inside Exit disable
        // every command.
        _disposed = true;
        Exit();
        if (room is not null && _session.IsSignedIn)
        {
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(4));
                // This uses its own four-second token, since _lifetime is still live and is
                // cancelled only afterwards.
                await _session.ExecuteAsync(async (token, call) => { await _api.LeaveLanRoomAsync(room.Id, token, call); return true; }, timeout.Token);
            }
            catch (Exception) { }
        }
        // _lifetime is cancelled last, ending any operation still running.
        _lifetime.Cancel();
        _lifetime.Dispose();
    }
}
