/*
 * Holds one chat tab's state: a time-sorted message list, pending outgoing messages, the draft,
 * the older-history cursor and who is typing. Sending, paging and attachment loading go through
 * callbacks supplied by the owner. History replies are checked against a request sequence from
 * BeginHistoryRequest and an epoch that rises whenever the server's history generation changes. A
 * generation change wipes messages and the cursor, and stale replies return false. Derived flags
 * such as CanSend and CanLoadOlder are re-announced, and both commands requeried, when the state
 * they read changes.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using BelneDor.Services;
using BelneDor.Services.Social;

namespace BelneDor.ViewModels;

public sealed class ChatConversationTabViewModel : ObservableObject
{
    private readonly LocalizationService _localizer;
    private readonly Func<ChatConversationTabViewModel, Task> _send;
    private readonly Func<ChatConversationTabViewModel, Task> _loadOlder;
    private readonly Func<LauncherChatAttachment, Task<Uri>> _loadAttachment;
    private readonly Action<ChatConversationTabViewModel>? _draftChanged;
    private readonly Action<ChatConversationTabViewModel>? _historyInvalidated;
    /// <summary>
    /// Incremented each time the history generation changes; it is stamped into requests and
    /// checked by AppendMessage, so results begun before a reset are dropped.
    /// </summary>
    private long _historyEpoch;
    /// <summary>
    /// Counts history requests issued; only the reply to the most recent one is accepted.
    /// </summary>
    private long _historyRequestSequence;
    private bool _isBusy;
    private string _draft = string.Empty;
    private string? _nextBefore;
    private bool _hasMore;
    private IReadOnlyList<LauncherChatTyper> _typers = Array.Empty<LauncherChatTyper>();

    public ObservableCollection<ChatMessageItemViewModel> Messages { get; } = [];
    public ObservableCollection<ChatPendingMessageViewModel> PendingMessages { get; } = [];
    internal LauncherChatConversation Conversation { get; private set; }

    internal ChatConversationTabViewModel(
        LauncherChatConversation conversation,
        LocalizationService localizer,
        Func<ChatConversationTabViewModel, Task> send,
        Func<ChatConversationTabViewModel, Task> loadOlder,
        Func<LauncherChatAttachment, Task<Uri>> loadAttachment,
        Action<ChatConversationTabViewModel>? draftChanged = null,
        Action<ChatConversationTabViewModel>? historyInvalidated = null)
    {
        Conversation = conversation; _localizer = localizer; _send = send;
        _loadOlder = loadOlder; _loadAttachment = loadAttachment; _draftChanged = draftChanged;
        _historyInvalidated = historyInvalidated;
        // Both commands gate on the computed flags below, so each state change that affects those
        // flags must also call RaiseCanExecuteChanged.
        SendCommand = new AsyncRelayCommand(_ => _send(this), _ => CanSend);
        LoadOlderCommand = new AsyncRelayCommand(_ => _loadOlder(this), _ => CanLoadOlder);
        PendingMessages.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasPendingMessages));
            OnPropertyChanged(nameof(PendingCountLabel));
        };
    }

    public Guid Id => Conversation.Id;
    public string Name => Conversation.Name;
    public FlowDirection FlowDirection => _localizer.FlowDirection;
    public bool HasPendingMessages => PendingMessages.Count > 0;
    public string PendingCountLabel => string.Format(CultureInfo.CurrentCulture, _localizer["ChatPendingCount"], PendingMessages.Count);
    public AsyncRelayCommand SendCommand { get; }
    public AsyncRelayCommand LoadOlderCommand { get; }
    public string LoadOlderLabel => _localizer.IsPersian ? "نمایش پیام‌های قدیمی‌تر" : "Load older messages";
    /// <summary>
    /// Older history can be requested only when idle and the last page reported more messages along
    /// with a cursor to continue from.
    /// </summary>
    public bool CanLoadOlder => !IsBusy && _hasMore && _nextBefore is not null;
    internal string? NextBefore => _nextBefore;
    public string Draft
    {
        get => _draft;
        set
        {
            if (SetProperty(ref _draft, value ?? string.Empty))
            {
                OnPropertyChanged(nameof(CanSend));
                OnPropertyChanged(nameof(CanLoadOlder));
                SendCommand.RaiseCanExecuteChanged();
                LoadOlderCommand.RaiseCanExecuteChanged();
                _draftChanged?.Invoke(this);
            }
        }
    }
    public bool IsBusy
    {
        get => _isBusy;
        internal set
        {
            if (SetProperty(ref _isBusy, value))
            {
                OnPropertyChanged(nameof(CanSend));
                OnPropertyChanged(nameof(CanLoadOlder));
                SendCommand.RaiseCanExecuteChanged();
                LoadOlderCommand.RaiseCanExecuteChanged();
            }
        }
    }
    /// <summary>
    /// Posting is blocked when the conversation disallows sending or when the viewer's own member
    /// entry is silenced.
    /// </summary>
    public bool CanPost => Conversation.CanSend && !Conversation.Members.Any(member => member.ViewerIsSelf && member.Silenced);
    public bool IsSendingSilenced => !CanPost;
    public bool CanSend
    {
        // The trimmed draft must be 1 to 2000 characters: "  hi " counts 2 and passes, while a
        // whitespace-only draft counts 0 and fails.
        get { var length = Draft.Trim().Length; return CanPost && length is >= 1 and <= 2000 && !IsBusy; }
    }
    public bool CanManage => Conversation.CanManage && Conversation.Kind != "direct";
    public int UnreadCount => Conversation.UnreadCount;
    public bool HasUnread => UnreadCount > 0;
    public string ComposeHint => _localizer[CanPost ? "ChatMessagePlaceholder" : "ChatSendingSilenced"];
    /// <summary>
    /// At most three typer names are joined into the localized template; further typers are left
    /// out of the text.
    /// </summary>
    public string TypingLabel => _typers.Count == 0 ? string.Empty : string.Format(CultureInfo.CurrentCulture, _localizer["ChatTypingNames"], string.Join(", ", _typers.Take(3).Select(item => item.DisplayName)));
    public bool HasTypers => _typers.Count > 0;
    internal DateTimeOffset TypersFetchedAt { get; private set; }
    public string PresenceLabel
    {
        get
        {
            // For a direct chat, the other member is shown with their game when they are in-game
            // and visible. Otherwise, and for every other conversation kind, the label counts
            // online members other than the viewer.
            var direct = Conversation.Kind == "direct" ? Conversation.Members.FirstOrDefault(member => !member.ViewerIsSelf) : null;
            if (direct is { PresenceHidden: false, Presence: "in_game" } && direct.CurrentGameSlug is not null)
                return SocialPresenceDisplay.Label(_localizer, direct.Presence, false, direct.CurrentGameSlug, direct.CurrentGameName)!;
            var count = Conversation.Members.Count(member => member.IsOnline && !member.ViewerIsSelf);
            return string.Format(CultureInfo.CurrentCulture, _localizer["ChatTabOnlineCount"], count);
        }
    }

    internal long HistoryEpoch => _historyEpoch;

    /// <summary>
    /// Pre-increment gives each request a unique sequence and supersedes every earlier request,
    /// whatever its kind.
    /// </summary>
    internal ChatHistoryRequest BeginHistoryRequest()
        => new(++_historyRequestSequence, _historyEpoch);

    /// <summary>
    /// A null request always counts as current. Example: requests 1 then 2 are started; a reply
    /// carrying 1 is rejected because the sequence is now 2, and a reply carrying 2 is rejected if
    /// the epoch moved meanwhile.
    /// </summary>
    private bool IsCurrent(ChatHistoryRequest? request) => request is null
        || (request.Value.Sequence == _historyRequestSequence && request.Value.Epoch == _historyEpoch);

    /// <summary>
    /// Returns true only when the generation differs from the stored one. Everything derived from
    /// the old history is then discarded, the owner is notified, and the stored generation is
    /// updated, so a repeat call with the same value does nothing.
    /// </summary>
    private bool ApplyHistoryGeneration(long generation)
    {
        if (generation == Conversation.HistoryGeneration) return false;
        _historyEpoch++;
        foreach (var message in Messages) message.InvalidateHistory();
        Messages.Clear();
        _nextBefore = null;
        _hasMore = false;
        ApplyTypers([]);
        Conversation = Conversation with { HistoryGeneration = generation, LastMessage = null };
        OnPropertyChanged(nameof(CanLoadOlder));
        LoadOlderCommand.RaiseCanExecuteChanged();
        _historyInvalidated?.Invoke(this);
        return true;
    }

    internal bool ApplyConversation(LauncherChatConversation conversation, ChatHistoryRequest? request = null)
    {
        if (!IsCurrent(request)) return false;
        // Runs before Conversation is replaced so the generation is compared with the old value;
        // after the swap the reset could never fire.
        ApplyHistoryGeneration(conversation.HistoryGeneration);
        Conversation = conversation;
        OnPropertyChanged(nameof(Name)); OnPropertyChanged(nameof(PresenceLabel)); OnPropertyChanged(nameof(CanManage)); OnPropertyChanged(nameof(UnreadCount)); OnPropertyChanged(nameof(HasUnread));
        OnPropertyChanged(nameof(CanPost)); OnPropertyChanged(nameof(IsSendingSilenced)); OnPropertyChanged(nameof(CanSend)); OnPropertyChanged(nameof(ComposeHint));
        SendCommand.RaiseCanExecuteChanged();
        return true;
    }

    internal bool ApplyInitialPage(LauncherChatMessagePage page, ChatHistoryRequest? request = null)
    {
        if (!IsCurrent(request)) return false;
        ApplyHistoryGeneration(page.HistoryGeneration);
        // Cleared again because an unchanged generation leaves the old list in place, while an
        // initial page replaces it entirely.
        foreach (var message in Messages) message.InvalidateHistory();
        Messages.Clear();
        foreach (var message in page.Messages) Upsert(message);
        ApplyHistoryCursor(page);
        ApplyTypers(page.Typers);
        return true;
    }

    internal bool MergeLatestPage(LauncherChatMessagePage page, ChatHistoryRequest? request = null)
    {
        if (!IsCurrent(request)) return false;
        // A changed generation has already emptied the list, so the page then acts as a fresh
        // first page.
        var generationChanged = ApplyHistoryGeneration(page.HistoryGeneration);
        foreach (var message in page.Messages) Upsert(message);
        // Never replace an established cursor merely because the merge succeeded.
        if (generationChanged || _nextBefore is null) ApplyHistoryCursor(page);
        ApplyTypers(page.Typers);
        return true;
    }

    internal void ApplyTypers(IReadOnlyList<LauncherChatTyper> typers) { _typers = typers ?? Array.Empty<LauncherChatTyper>(); TypersFetchedAt = DateTimeOffset.UtcNow; OnPropertyChanged(nameof(TypingLabel)); OnPropertyChanged(nameof(HasTypers)); }
    /// <summary>
    /// Typers stop showing once their last fetch is at least 8 seconds old, for example when
    /// fetched at t and checked at t plus 8 seconds.
    /// </summary>
    internal void ExpireTypers() { if (_typers.Count > 0 && DateTimeOffset.UtcNow - TypersFetchedAt >= TimeSpan.FromSeconds(8)) ApplyTypers(Array.Empty<LauncherChatTyper>()); }

    internal bool MergeOlderPage(LauncherChatMessagePage page, ChatHistoryRequest? request = null)
    {
        if (!IsCurrent(request)) return false;
        // If the generation changed, the reset has already wiped the list and cursor, so this
        // older page belongs to discarded history and is not merged.
        if (ApplyHistoryGeneration(page.HistoryGeneration)) return false;
        foreach (var message in page.Messages) Upsert(message);
        ApplyHistoryCursor(page);
        return true;
    }

    internal void AppendMessage(LauncherChatMessage message, long? expectedHistoryEpoch = null)
    {
        // A message tied to an earlier epoch is ignored; without an expected epoch the message is
        // always merged.
        if (expectedHistoryEpoch is { } epoch && epoch != _historyEpoch) return;
        Upsert(message);
    }

    private void ApplyHistoryCursor(LauncherChatMessagePage page)
    {
        _nextBefore = page.NextBefore;
        _hasMore = page.HasMore;
        OnPropertyChanged(nameof(CanLoadOlder));
        LoadOlderCommand.RaiseCanExecuteChanged();
    }

    private void Upsert(LauncherChatMessage message)
    {
        // A message already present by Id is updated in place and keeps its position. A new one is
        // inserted by a linear scan to the first item not ordered before it, keeping the list
        // ascending.
        var existing = Messages.FirstOrDefault(item => item.Id == message.Id);
        if (existing is not null) { existing.Apply(message); return; }
        var item = new ChatMessageItemViewModel(message, _localizer, _loadAttachment);
        var index = 0;
        while (index < Messages.Count && Compare(Messages[index], message) < 0) index++;
        Messages.Insert(index, item);
    }

    /// <summary>
    /// Orders by creation time and breaks ties by the ordinal text of the Ids, so equal timestamps
    /// sort the same way every time.
    /// </summary>
    private static int Compare(ChatMessageItemViewModel left, LauncherChatMessage right)
    {
        var time = left.CreatedAt.CompareTo(right.CreatedAt);
        return time != 0 ? time : string.Compare(left.Id.ToString("D"), right.Id.ToString("D"), StringComparison.Ordinal);
    }
}
