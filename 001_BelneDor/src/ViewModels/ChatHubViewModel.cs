/*
 * Drives a chat pane. It loads a member directory and a conversation list, keeps open conversation
 * tabs with paged history, sends text, stickers and media, and downloads attachments for preview
 * or saving. Every server call goes through AuthorizedAsync, which discards the result if the
 * signed-in account generation changes mid-call. SessionChanged bumps _sessionGeneration and wipes
 * all state, so async continuations compare their captured generations before touching
 * collections. Refreshes and conversation opens share one single-slot gate that drops overlapping
 * calls. When the API also supports delivery and the server reports idempotent requests, sends are
 * first saved to an outbox and shown as pending items until a matching receipt removes them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using BelneDor.Services;
using BelneDor.Services.Api;
using BelneDor.Services.Social;
using BelneDor.Services.Downloads;
using BelneDor.Views;

namespace BelneDor.ViewModels;

public sealed class ChatHubViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Starts as Legacy and falls back to Legacy on any fetch failure, so durable sending and
    /// documents stay off until the server reports them.
    /// </summary>
    private LauncherChatCapabilities _capabilities = LauncherChatCapabilities.Legacy;
    private ILauncherChatDeliveryApi? _deliveryApi;
    private ChatSendOutbox? _outbox;
    /// <summary>
    /// Time of the last capability fetch. The default value lets the next RefreshDeliveryAsync
    /// fetch at once, which ResetDelivery relies on.
    /// </summary>
    private DateTimeOffset _capabilitiesFetchedAt;
    /// <summary>
    /// Pending items for the loaded owner across all conversations. Each tab's PendingMessages
    /// holds the subset whose ConversationId matches the tab.
    /// </summary>
    private readonly List<ChatPendingMessageViewModel> _pending = [];
    /// <summary>
    /// Account whose outbox rows are in _pending. Null forces a reload on the next refresh.
    /// </summary>
    private Guid? _loadedOutboxOwner;
    private bool _paneVisible;
    private bool _composerFocused;
    /// <summary>
    /// Per conversation, the last message id confirmed as read, so the same read mark is not sent
    /// twice.
    /// </summary>
    private readonly Dictionary<Guid, Guid> _acknowledgedReads = [];
    /// <summary>
    /// Conversations with a read-mark call outstanding, which allows one call per conversation at a
    /// time.
    /// </summary>
    private readonly HashSet<Guid> _readInFlight = [];
    /// <summary>
    /// Time of the last typing call per conversation, used for the 3-second throttle on typing
    /// signals.
    /// </summary>
    private readonly Dictionary<Guid, DateTimeOffset> _typingSent = [];
    /// <summary>
    /// Holds conversations with a typing call in flight, so only one call per conversation runs at
    /// once.
    /// </summary>
    private readonly HashSet<Guid> _typingInFlight = [];
    /// <summary>
    /// Conversations where a typing=true call last succeeded. StopTyping sends a stop only for
    /// these.
    /// </summary>
    private readonly HashSet<Guid> _typingActive = [];
    private readonly LocalizationService _localizer;
    private readonly LauncherAuthService _auth;
    private readonly ILauncherNativeChatApi _api;
    private readonly ILauncherChatAttachmentApi? _attachmentApi;
    /// <summary>
    /// Single-slot gate for RunExclusiveAsync.
    /// </summary>
    private readonly SemaphoreSlim _operationGate = new(1, 1);
    private readonly CancellationTokenSource _lifetime = new();
    private ChatConversationTabViewModel? _selectedTab;
    private string _searchText = string.Empty;
    private string _statusMessage = string.Empty;
    private bool _isBusy;
    private int? _onlineCount;
    private bool _disposed;
    private long _mediaCacheGeneration;
    /// <summary>
    /// Incremented on each account change. Async methods capture it and skip writing back results
    /// once it has moved.
    /// </summary>
    private int _sessionGeneration;
    /// <summary>
    /// Account generation that SessionChanged last handled, so repeated events for the same account
    /// are ignored.
    /// </summary>
    private long _observedAccountGeneration;
    /// <summary>
    /// A random subdirectory under the temp folder for each instance, so instances never share
    /// cached media files.
    /// </summary>
    private readonly string _mediaCacheDirectory =
        Path.Combine(Path.GetTempPath(), "PSPlay", "ChatMedia", Guid.NewGuid().ToString("N"));
    private readonly Dictionary<Guid, Uri> _cachedAttachments = [];

    /// <summary>
    /// Documents require signed-in chat plus both server flags, because documents are only sent
    /// through the durable outbox path.
    /// </summary>
    public bool CanSendDocuments => CanUseChat && _capabilities.DocumentsEnabled && _capabilities.IdempotentRequests;

    internal void ReportDocumentFailure() => StatusMessage = _localizer["ChatDocumentFailed"];

    /// <summary>
    /// Throws auth_required when the public id is missing, unparsable or Guid.Empty, so callers can
    /// compare owners as plain Guids.
    /// </summary>
    private Guid CurrentChatOwner()
    {
        if (!Guid.TryParse(_auth.CurrentSession?.Identity?.PublicId, out Guid owner) || owner == Guid.Empty)
            throw new LauncherApiException("auth_required");
        return owner;
    }

    /// <summary>
    /// Durable delivery exists only when the API object also implements the delivery interface.
    /// Otherwise _outbox stays null and every send uses the direct calls.
    /// </summary>
    private void InitializeDelivery(ILauncherNativeChatApi api)
    {
        _deliveryApi = api as ILauncherChatDeliveryApi;
        if (_deliveryApi is not null)
            _outbox = new ChatSendOutbox();
    }

    /// <summary>
    /// Replaces the outbox that InitializeDelivery created.
    /// </summary>
    internal void UseTestOutbox(ChatSendOutbox outbox) => _outbox = outbox;

    private async Task RefreshDeliveryAsync(CancellationToken token)
    {
        // Skips the fetch when delivery is unsupported or capabilities were fetched less than 60
        // seconds ago. For example, after a fetch at t=0, a refresh at t=45s returns here, and one
        // at t=65s fetches again.
        if (_deliveryApi is null || _capabilitiesFetchedAt > DateTimeOffset.UtcNow.AddSeconds(-60)) return;
        try
        {
            // Caller cancellation propagates. Any other failure downgrades to Legacy, so a failing
            // capability call disables durable sends instead of failing the whole refresh.
            _capabilities = await AuthorizedAsync((access, inner) => _deliveryApi.GetCapabilitiesAsync(access, inner), token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch { _capabilities = LauncherChatCapabilities.Legacy; }
        // Set even after a failure, so a failing endpoint is retried at most once per 60 seconds.
        _capabilitiesFetchedAt = DateTimeOffset.UtcNow;
        OnPropertyChanged(nameof(CanSendDocuments));
        if (!CanUseChat || _outbox is null) return;
        Guid owner = CurrentChatOwner();
        // Rows are loaded once per owner. Later refreshes keep the existing pending items and
        // their statuses.
        if (_loadedOutboxOwner != owner)
            try
            {
                // Loads the rows off the UI thread. The following check drops the result if the
                // account signed out or changed in the meantime, so another account's rows are
                // never shown.
                IReadOnlyList<ChatOutgoingRequest> loaded = await Task.Run(() => _outbox.Load(owner), token);
                if (!CanUseChat || CurrentChatOwner() != owner) return;
                // Replaces the list instead of appending to it, so loading again does not
                // duplicate items. Each open tab then re-filters its own pending list.
                _pending.Clear();
                foreach (ChatOutgoingRequest request in loaded) _pending.Add(NewPending(request));
                // Set only after a successful load. On failure the catch shows
                // ChatPendingUnavailable and the owner stays unloaded, so a later refresh tries
                // again.
                _loadedOutboxOwner = owner;
                foreach (ChatConversationTabViewModel tab in Tabs) AttachPending(tab);
            }
            catch { StatusMessage = _localizer["ChatPendingUnavailable"]; }
    }

    /// <summary>
    /// Rebuilds the tab's pending list from _pending. It runs when a tab is created and after an
    /// outbox load, so pending items reappear when a tab is reopened.
    /// </summary>
    private void AttachPending(ChatConversationTabViewModel tab)
    {
        tab.PendingMessages.Clear();
        foreach (ChatPendingMessageViewModel item in _pending.Where(p => p.Request.ConversationId == tab.Id))
            tab.PendingMessages.Add(item);
    }

    /// <summary>
    /// Pending items call back into RetryPendingAsync and DiscardPending, so retry and discard go
    /// through the owner and busy checks here.
    /// </summary>
    private ChatPendingMessageViewModel NewPending(ChatOutgoingRequest request)
        => new(request, _localizer, item => RetryPendingAsync(item), DiscardPending);

    /// <summary>
    /// Returns false when the caller must fall back to a direct API call. Returns true once the
    /// request is saved and one send attempt has run, even if that attempt failed. In that case the
    /// failure shows on the pending item and the row stays for retry.
    /// </summary>
    private async Task<bool> TryDurableSendAsync(
        ChatConversationTabViewModel tab, string kind, string body, string? path = null, string? pack = null, string? sticker = null, int? duration = null)
    {
        // Without an outbox or idempotent requests, text, media and stickers fall back to direct
        // sends. Documents have no fallback and fail with chat_documents_unavailable.
        if (_deliveryApi is null || _outbox is null || !_capabilities.IdempotentRequests)
        {
            if (kind == "document") throw new LauncherApiException("chat_documents_unavailable");
            return false;
        }
        if (kind == "document" && !CanSendDocuments)
            throw new LauncherApiException("chat_documents_unavailable");
        Guid owner = CurrentChatOwner();
        // Captured before the save and compared after it, so a row saved while the account
        // switched is never shown or sent in the new session.
        long generation = _auth.CaptureAccount().Generation;
        // Persists the request before any network call, so a failed attempt still leaves a
        // retryable row. Callers map a chat_outbox_full code to ChatPendingFull.
        ChatOutgoingRequest request = await _outbox.SaveAsync(
            owner, tab.Id, kind, body, path, pack, sticker, duration,
            kind == "voice" ? Enumerable.Repeat(36, 24).ToArray() : null, _lifetime.Token);
        if (generation != _auth.CaptureAccount().Generation || !CanUseChat || CurrentChatOwner() != owner)
            throw new LauncherApiException("auth_session_changed");
        ChatPendingMessageViewModel item = NewPending(request);
        _pending.Add(item);
        tab.PendingMessages.Add(item);
        // A sticker send leaves the typed draft in place. Every other kind clears the draft once
        // the request is saved.
        if (kind != "sticker") tab.Draft = string.Empty;
        // Awaited while the caller holds tab.IsBusy, so the tab stays busy for the whole first
        // attempt.
        await SendPendingAsync(item, tab);
        return true;
    }

    private async Task RetryPendingAsync(ChatPendingMessageViewModel item)
    {
        // Does nothing while the item is busy or when it belongs to another account. It also does
        // nothing when the tab is closed, busy or read-only, leaving the item unchanged.
        if (item.Busy || !CanUseChat || item.Request.OwnerId != CurrentChatOwner()) return;
        ChatConversationTabViewModel? tab = Tabs.FirstOrDefault(t => t.Id == item.Request.ConversationId);
        if (tab is null || tab.IsBusy || !tab.CanPost) return;
        // Retrying needs the idempotent-request capability, and documents also need document
        // support. Otherwise the item stays queued with an unavailable status.
        if (!_capabilities.IdempotentRequests || (item.Request.Kind == "document" && !CanSendDocuments))
        {
            item.Status = _localizer["ChatPendingUnavailable"];
            return;
        }
        // Marks the tab busy so a manual send or a history load cannot interleave with the retry.
        tab.IsBusy = true;
        try { await SendPendingAsync(item, tab); }
        finally { tab.IsBusy = false; }
    }

    /// <summary>
    /// Makes one delivery attempt. The item leaves the outbox, _pending and the tab only after a
    /// matching receipt. Every failure keeps the row and its request id, so a retry reuses the same
    /// id.
    /// </summary>
    private async Task SendPendingAsync(ChatPendingMessageViewModel item, ChatConversationTabViewModel tab)
    {
        if (_deliveryApi is null || _outbox is null || item.Request.OwnerId != CurrentChatOwner() || !tab.CanPost) return;
        long generation = _auth.CaptureAccount().Generation;
        // Both values are captured before any await, so the later checks and AppendMessage can
        // detect an account switch or a history reset that happens during the send.
        long historyEpoch = tab.HistoryEpoch;
        item.Busy = true;
        item.Status = _localizer["ChatPendingSending"];
        try
        {
            // Turns the stored request into an upload file path. The using declaration disposes
            // the lease when the try block exits.
            OutboxPayloadLease payloadLease = await _outbox.MaterializeAsync(item.Request, _lifetime.Token);
            using OutboxPayloadLease payload = payloadLease;
            if (generation != _auth.CaptureAccount().Generation || !CanUseChat || item.Request.OwnerId != CurrentChatOwner())
                throw new LauncherApiException("auth_session_changed");
            LauncherChatMessage message = await AuthorizedAsync(
                (access, inner) =>
                {
                    // Rechecked inside the callback because ExecuteAuthorizedAsync may retry with
                    // a refreshed token, and each attempt must still be for the same account.
                    if (generation != _auth.CaptureAccount().Generation || !CanUseChat
                        || item.Request.OwnerId != CurrentChatOwner())
                        throw new LauncherApiException("auth_session_changed");
                    return _deliveryApi.SendOutgoingAsync(item.Request, payload.Path, access, inner);
                }, _lifetime.Token);
            // A generic authenticated response must prove it belongs to this exact logical request and
            // account before the history-free outbox row is removed.
            if (generation != _auth.CaptureAccount().Generation || !CanUseChat
                || item.Request.OwnerId != CurrentChatOwner())
                throw new LauncherApiException("auth_session_changed");
            // The receipt must echo this request id, be owned by the viewer, and name the outbox
            // owner as sender. Otherwise invalid_chat_delivery_receipt keeps the row for retry.
            if (message.ClientRequestId != item.Request.RequestId || !message.ViewerOwns
                || message.SenderPublicId != item.Request.OwnerId)
                throw new LauncherApiException("invalid_chat_delivery_receipt");
            tab.AppendMessage(message, historyEpoch);
            // The outbox row is removed before the in-memory lists. If that removal throws, the
            // generic catch keeps the item visible with a retry hint.
            _outbox.Remove(item.Request.OwnerId, item.Request.RequestId);
            _pending.Remove(item);
            tab.PendingMessages.Remove(item);
            StatusMessage = _localizer["ChatMessageDelivered"];
        }
        catch (OperationCanceledException)
        {
            // Cancellation, including disposal, leaves the item queued with a retry hint.
            item.Status = _localizer["ChatPendingRetryHint"];
            StatusMessage = item.Status;
        }
        catch (LauncherApiException ex)
        {
            // Server code CHAT_REQUEST_REUSED maps to the conflict text and client code
            // chat_outbox_expired to the expired text. Anything else gets the retry hint.
            item.Status = _localizer[ex.ServerCode == "CHAT_REQUEST_REUSED"
                ? "ChatPendingConflict"
                : ex.Code == "chat_outbox_expired" ? "ChatPendingExpired" : "ChatPendingRetryHint"];
            // The pane status changes only when the account is unchanged, so one account's failure
            // never appears under another.
            if (generation == _auth.CaptureAccount().Generation) StatusMessage = item.Status;
        }
        catch
        {
            // Status/receipt recovery is intentionally conservative: preserve the same request id.
            item.Status = _localizer["ChatPendingRetryHint"];
            if (generation == _auth.CaptureAccount().Generation) StatusMessage = item.Status;
        }
        finally { item.Busy = false; }
    }

    /// <summary>
    /// Discards only an idle item owned by the current account. The outbox row goes first, then the
    /// in-memory entry, then the item in every tab.
    /// </summary>
    private void DiscardPending(ChatPendingMessageViewModel item)
    {
        if (item.Busy || !CanUseChat || item.Request.OwnerId != CurrentChatOwner() || _outbox is null) return;
        try
        {
            _outbox.Remove(item.Request.OwnerId, item.Request.RequestId);
            _pending.Remove(item);
            foreach (ChatConversationTabViewModel tab in Tabs) tab.PendingMessages.Remove(item);
        }
        catch { item.Status = _localizer["ChatPendingUnavailable"]; }
    }

    /// <summary>
    /// Clears in-memory pending items and forces a fresh capability fetch and outbox load on the
    /// next refresh. The outbox rows themselves are not touched here.
    /// </summary>
    private void ResetDelivery()
    {
        _pending.Clear();
        _loadedOutboxOwner = null;
        _capabilitiesFetchedAt = default;
        _capabilities = LauncherChatCapabilities.Legacy;
        OnPropertyChanged(nameof(CanSendDocuments));
    }

    /// <summary>
    /// Downloads to a temporary file beside the destination and then moves it into place. The
    /// destination is replaced only after a complete download, and only when overwriting was
    /// approved.
    /// </summary>
    public async Task SaveDocumentAsync(LauncherChatAttachment attachment, string destination, bool overwriteApproved)
    {
        if (_attachmentApi is null || !CanUseChat || attachment.Kind != "document") return;
        Guid owner = CurrentChatOwner();
        long generation = _auth.CaptureAccount().Generation;
        // Normalizes the path first, so the name check, the reparse checks and the directory
        // lookup all see the same absolute path.
        string full = Path.GetFullPath(destination);
        ChatDocumentPolicy.ValidateName(Path.GetFileName(full), attachment.MimeType);
        LibraryPathPolicy.RejectExistingReparsePoints(full);
        string directory = Path.GetDirectoryName(full)!;
        // The directory must exist and must not be a reparse point. An existing file is accepted
        // only when overwrite was approved and the file is not a reparse point itself.
        if (!Directory.Exists(directory) || (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0
            || (File.Exists(full) && (!overwriteApproved || (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0)))
            throw new LauncherApiException("invalid_chat_document_destination");
        // Uses a random name in the same directory with the destination's extension, so the final
        // File.Move stays within one folder.
        string temporary = Path.Combine(directory,
            ".psplay-document-" + Guid.NewGuid().ToString("N") + Path.GetExtension(full));
        try
        {
            await AuthorizedAsync<object?>(async (access, token) =>
            {
                // Checked inside the callback, so a retry after a token refresh under another
                // account never downloads.
                if (generation != _auth.CaptureAccount().Generation || !CanUseChat || CurrentChatOwner() != owner)
                    throw new LauncherApiException("auth_session_changed");
                await _attachmentApi.DownloadAttachmentAsync(attachment, temporary, access, token).ConfigureAwait(false);
                return null;
            }, _lifetime.Token);
            if (generation != _auth.CaptureAccount().Generation || !CanUseChat || CurrentChatOwner() != owner)
                throw new LauncherApiException("auth_session_changed");
            // Repeats the destination checks after the download, because the target may have
            // changed while the download ran.
            LibraryPathPolicy.RejectExistingReparsePoints(full);
            if (File.Exists(full) && (!overwriteApproved || (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0))
                throw new LauncherApiException("invalid_chat_document_destination");
            // Overwrites only when approved. The finally then deletes the temp file, which is
            // already gone after a successful move.
            File.Move(temporary, full, overwriteApproved);
            StatusMessage = _localizer["ChatDocumentSaved"];
        }
        finally { try { File.Delete(temporary); } catch { } }
    }

    internal void SetManagementUnavailable() => StatusMessage = _localizer["ChatUnavailable"];

    /// <summary>
    /// Focus counts only while the pane is visible. Losing focus sends a stop for each tab marked
    /// as typing, and every tab prunes its expired typers.
    /// </summary>
    public void UpdateVisiblePane(bool visible, bool composerFocused)
    {
        _paneVisible = visible;
        _composerFocused = visible && composerFocused;
        if (!_composerFocused) foreach (ChatConversationTabViewModel tab in Tabs) StopTyping(tab);
        foreach (ChatConversationTabViewModel tab in Tabs) tab.ExpireTypers();
    }

    public async Task AcknowledgeVisibleLatestAsync(Guid conversationId, Guid messageId, bool paneVisible, bool atBottom)
    {
        ChatConversationTabViewModel? selected = SelectedTab;
        // A read mark needs a visible pane, a list scrolled to the bottom, and the selected
        // conversation. The next line also requires messageId to be that tab's last loaded message
        // and not yet acknowledged.
        if (!CanUseChat || !_paneVisible || !paneVisible || !atBottom || selected?.Id != conversationId) return;
        ChatMessageItemViewModel? lastMessage = selected.Messages.LastOrDefault();
        if (lastMessage?.Id != messageId || _acknowledgedReads.GetValueOrDefault(conversationId) == messageId) return;
        // HashSet.Add returns false when a mark for this conversation is already in flight, so
        // concurrent calls stop here.
        if (!_readInFlight.Add(conversationId)) return;
        // The finally frees the in-flight slot only in the same session, because SessionChanged
        // has already cleared the set in a new one.
        int generation = _sessionGeneration;
        long historyEpoch = selected.HistoryEpoch;
        try
        {
            LauncherChatReadReceipt receipt = await AuthorizedAsync(
                (access, token) => _api.MarkReadAsync(conversationId, messageId, access, token), _lifetime.Token);
            // Only a receipt that reports read, for a tab still open in the same session and
            // history epoch, updates the unread count on the tab and in the rail.
            if (generation != _sessionGeneration || historyEpoch != selected.HistoryEpoch || !receipt.Read || !Tabs.Contains(selected)) return;
            _acknowledgedReads[conversationId] = messageId;
            LauncherChatConversation acknowledged = selected.Conversation with { UnreadCount = receipt.UnreadCount };
            selected.ApplyConversation(acknowledged);
            Conversations.FirstOrDefault(item => item.Id == conversationId)?.Update(acknowledged);
        }
        catch { }
        finally { if (generation == _sessionGeneration) _readInFlight.Remove(conversationId); }
    }

    /// <summary>
    /// An empty or whitespace draft sends a stop. Otherwise a typing signal goes out only for the
    /// focused, visible, selected tab that can post.
    /// </summary>
    private void DraftChanged(ChatConversationTabViewModel tab)
    {
        if (string.IsNullOrWhiteSpace(tab.Draft)) StopTyping(tab);
        else if (_paneVisible && _composerFocused && tab == SelectedTab && tab.CanPost)
            _ = SendTypingAsync(tab, true);
    }

    private void StopTypingForOtherTabs()
    {
        foreach (ChatConversationTabViewModel tab in Tabs)
            if (tab != SelectedTab) StopTyping(tab);
    }

    /// <summary>
    /// Sends a stop only for tabs whose last successful signal was typing, which avoids calls for
    /// tabs that never started.
    /// </summary>
    private void StopTyping(ChatConversationTabViewModel tab)
    {
        if (_typingActive.Contains(tab.Id)) _ = SendTypingAsync(tab, false);
    }

    private async Task SendTypingAsync(ChatConversationTabViewModel tab, bool typing)
    {
        // Typing signals need the focused pane on the selected tab and are throttled; stop signals
        // skip both checks. Any signal is dropped while another call for the same tab is in
        // flight.
        if (!CanUseChat
            || (typing && (!_paneVisible || !_composerFocused || !tab.CanPost || tab != SelectedTab))
            || (typing && DateTimeOffset.UtcNow - _typingSent.GetValueOrDefault(tab.Id) < TimeSpan.FromSeconds(3))
            || !_typingInFlight.Add(tab.Id)) return;
        int generation = _sessionGeneration;
        // Records the time before the call, so the throttle counts from the attempt even if it
        // fails. For example, after typing at t=0, a keystroke at t=2s is skipped and one at
        // t=3.5s is sent. A stop also resets this time.
        _typingSent[tab.Id] = DateTimeOffset.UtcNow;
        try
        {
            await AuthorizedAsync<object?>(async (access, token) =>
            {
                await _api.SetTypingAsync(tab.Id, typing, access, token).ConfigureAwait(false);
                return null;
            }, _lifetime.Token);
            // An earlier session's result is ignored, since SessionChanged has already cleared
            // these sets.
            if (generation != _sessionGeneration) return;
            if (typing) _typingActive.Add(tab.Id); else _typingActive.Remove(tab.Id);
        }
        catch { }
        finally
        {
            if (generation == _sessionGeneration) _typingInFlight.Remove(tab.Id);
            // A closed tab drops its throttle entry.
            if (!Tabs.Contains(tab)) _typingSent.Remove(tab.Id);
            // If focus, selection or the draft changed while a typing call was in flight,
            // StopTyping found no active flag at that time. This follow-up sends the stop now that
            // the flag is set.
            if (typing && generation == _sessionGeneration && _typingActive.Contains(tab.Id)
                && (!_paneVisible || !_composerFocused || tab != SelectedTab || string.IsNullOrWhiteSpace(tab.Draft)))
                _ = SendTypingAsync(tab, false);
        }
    }

    /// <summary>
    /// Clears the pane flags and all read and typing tracking. It runs on account change and on
    /// disposal.
    /// </summary>
    private void ResetNativeChatState()
    {
        _paneVisible = false;
        _composerFocused = false;
        _acknowledgedReads.Clear();
        _readInFlight.Clear();
        _typingSent.Clear();
        _typingInFlight.Clear();
        _typingActive.Clear();
    }

    public ObservableCollection<ChatMemberItemViewModel> Members { get; } = [];
    public ObservableCollection<ChatConversationItemViewModel> Conversations { get; } = [];
    public ObservableCollection<ChatConversationTabViewModel> Tabs { get; } = [];

    public ChatHubViewModel(LocalizationService localizer, LauncherAuthService auth, ILauncherNativeChatApi api)
    {
        _localizer = localizer ?? throw new ArgumentNullException(nameof(localizer));
        _auth = auth ?? throw new ArgumentNullException(nameof(auth));
        _api = api ?? throw new ArgumentNullException(nameof(api));
        // Recorded so a SessionChanged event for the account already present at construction is
        // ignored.
        _observedAccountGeneration = _auth.CaptureAccount().Generation;
        // The optional attachment and delivery interfaces come from the same api object. When it
        // lacks them, previews, document saves and the outbox stay disabled.
        _attachmentApi = api as ILauncherChatAttachmentApi;
        InitializeDelivery(api);
        // Disabled while signed out or while an exclusive operation runs. RaiseCommands
        // re-evaluates them whenever IsBusy changes.
        RefreshCommand = new AsyncRelayCommand(_ => RefreshAsync(), _ => CanUseChat && !IsBusy);
        SearchCommand = new AsyncRelayCommand(_ => RefreshMembersAsync(), _ => CanUseChat && !IsBusy);
        CloseTabCommand = new RelayCommand(parameter => CloseTab(parameter as ChatConversationTabViewModel));
        _auth.SessionChanged += SessionChanged;
    }

    public LocalizationService L => _localizer;
    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand SearchCommand { get; }
    public RelayCommand CloseTabCommand { get; }
    /// <summary>
    /// False after disposal even when still signed in, which turns off every public entry point.
    /// </summary>
    public bool CanUseChat => _auth.IsSignedIn && !_disposed;
    public bool HasMembers => Members.Count > 0;
    public bool HasConversations => Conversations.Count > 0;
    public bool HasTabs => Tabs.Count > 0;

    public bool IsBusy
    {
        get => _isBusy;
        private set { if (SetProperty(ref _isBusy, value)) RaiseCommands(); }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set { if (SetProperty(ref _statusMessage, value)) OnPropertyChanged(nameof(HasStatus)); }
    }
    public bool HasStatus => StatusMessage.Length > 0;

    public int? OnlineCount
    {
        get => _onlineCount;
        private set { if (SetProperty(ref _onlineCount, value)) OnPropertyChanged(nameof(OnlineCountLabel)); }
    }

    /// <summary>
    /// Null shows the unknown label, which happens when the directory page does not report an
    /// online count.
    /// </summary>
    public string OnlineCountLabel => OnlineCount is int n
        ? string.Format(CultureInfo.CurrentCulture, _localizer["ChatOnlineCount"], n)
        : _localizer["ChatOnlineUnknown"];

    public string SearchText { get => _searchText; set => SetProperty(ref _searchText, value ?? string.Empty); }

    public ChatConversationTabViewModel? SelectedTab
    {
        get => _selectedTab;
        set
        {
            // Only an actual change stops typing in the tabs that are no longer selected.
            if (!SetProperty(ref _selectedTab, value)) return;
            StopTypingForOtherTabs();
        }
    }

    public void InsertEmoji(string? emoji)
    {
        // Ignores emoji longer than 8 UTF-16 units and any insert that would push the draft past
        // 2000 characters. For example, a 1999-character draft takes a 1-unit emoji but not a
        // 2-unit one.
        if (SelectedTab is null || string.IsNullOrEmpty(emoji) || emoji.Length > 8) return;
        if (SelectedTab.Draft.Length + emoji.Length <= 2000)
            SelectedTab.Draft += emoji;
    }

    public async Task SendStickerAsync(string pack, string sticker)
    {
        ChatConversationTabViewModel? tab = SelectedTab;
        if (!CanUseChat || tab is null || tab.IsBusy || !tab.CanPost) return;
        tab.IsBusy = true;
        long historyEpoch = tab.HistoryEpoch;
        try
        {
            // The direct sticker call is used only when TryDurableSendAsync returns false.
            if (await TryDurableSendAsync(tab, "sticker", string.Empty, pack: pack, sticker: sticker)) return;
            LauncherChatMessage message = await AuthorizedAsync(
                (accessToken, inner) => _api.SendStickerAsync(tab.Id, pack, sticker, accessToken, inner), _lifetime.Token);
            tab.AppendMessage(message, historyEpoch);
        }
        catch (LauncherApiException ex)
        {
            // chat_outbox_full shows the full-outbox message and other API codes show a generic
            // failure. Cancellation from disposal is silent.
            StatusMessage = _localizer[ex.Code == "chat_outbox_full" ? "ChatPendingFull" : "ChatSendFailed"];
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch { StatusMessage = _localizer["ChatSendFailed"]; }
        finally { tab.IsBusy = false; }
    }

    public async Task SendMediaFileAsync(
        string path,
        string kind,
        int? durationMs = null,
        ChatConversationTabViewModel? targetTab = null)
    {
        // Falls back to the selected tab when targetTab is null. The tab must still be open, idle
        // and able to post.
        ChatConversationTabViewModel? tab = targetTab ?? SelectedTab;
        if (!CanUseChat || tab is null || tab.IsBusy || !Tabs.Contains(tab) || !tab.CanPost) return;
        tab.IsBusy = true;
        long historyEpoch = tab.HistoryEpoch;
        try
        {
            // The durable path takes the trimmed draft as the caption now. The direct path reads
            // the draft again when its call starts and clears it only after success.
            if (await TryDurableSendAsync(tab, kind, tab.Draft.Trim(), path, duration: durationMs)) return;
            LauncherChatMessage message = await AuthorizedAsync(
                (accessToken, inner) => _api.SendMediaAsync(
                    tab.Id, kind, path, tab.Draft.Trim(), durationMs,
                    kind == "voice" ? Enumerable.Repeat(36, 24).ToArray() : null, accessToken, inner),
                _lifetime.Token);
            tab.Draft = string.Empty;
            tab.AppendMessage(message, historyEpoch);
        }
        catch (LauncherApiException ex)
        {
            // Media and voice validation codes get a size-limit message, with a separate text for
            // documents. Other codes are handled as in SendAsync.
            string reason = ex.Code is "invalid_chat_media" or "invalid_chat_voice"
                ? kind == "document"
                    ? _localizer["ChatDocumentLimit"]
                    : _localizer.IsPersian
                        ? "عکس تا ۱۲ مگابایت، ویدئو تا ۱۰۰ مگابایت و ویس تا ۲۰ مگابایت / ۱۰ دقیقه مجاز است."
                        : "Photos: 12 MB; videos: 100 MB; voice: 20 MB / 10 minutes."
                : _localizer[ex.Code == "chat_outbox_full" ? "ChatPendingFull" : "ChatSendFailed"];
            StatusMessage = reason;
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch { StatusMessage = _localizer["ChatSendFailed"]; }
        finally { tab.IsBusy = false; }
    }

    public async Task OpenAsync(Guid? memberPublicId = null)
    {
        if (!CanUseChat) { StatusMessage = _localizer["SocialSignInRequired"]; return; }
        await RefreshAsync();
        // After the full refresh, a non-empty member id opens or creates the direct conversation
        // with that member.
        if (memberPublicId is { } publicId && publicId != Guid.Empty)
            await OpenDirectAsync(publicId);
    }

    public Task RefreshSelectedAsync()
        => SelectedTab is { } tab && !IsBusy ? RefreshTabAsync(tab, true) : Task.CompletedTask;

    public Task RefreshPresenceAsync()
        => CanUseChat && !IsBusy ? RefreshAsync() : Task.CompletedTask;

    private async Task RefreshAsync()
    {
        if (!CanUseChat) return;
        // Capture one monotonic request epoch per tab before the concurrent fetches.
        await RunExclusiveAsync(async token =>
        {
            // Runs first so capabilities and the pending outbox are current before conversations
            // are applied.
            await RefreshDeliveryAsync(token);
            Dictionary<Guid, ChatHistoryRequest> historyRequests = CaptureHistoryRequests();
            // The member and conversation tasks both start before either is awaited, so they load
            // in parallel. A failure in either one surfaces through RunExclusiveAsync as
            // ChatUnavailable with its code.
            Task<LauncherChatDirectoryPage> memberTask = GetAllMembersAsync(SearchText.Trim(), token);
            Task<IReadOnlyList<LauncherChatConversation>> conversationTask = AuthorizedAsync(
                (accessToken, inner) => _api.GetConversationsAsync(accessToken, inner), token);
            ApplyMembers(await memberTask);
            ApplyConversations(await conversationTask, historyRequests);
            StatusMessage = _localizer["ChatReady"];
        });
    }

    private async Task RefreshMembersAsync()
    {
        if (!CanUseChat) return;
        await RunExclusiveAsync(async token =>
        {
            ApplyMembers(await GetAllMembersAsync(SearchText.Trim(), token));
            StatusMessage = _localizer["ChatReady"];
        });
    }

    // Load size-100 pages of the member directory, at most five of them.
    private async Task<LauncherChatDirectoryPage> GetAllMembersAsync(string query, CancellationToken token)
    {
        List<LauncherChatMember> all = [];
        int page = 1;
        LauncherChatDirectoryPage current;
        do
        {
            current = await AuthorizedAsync(
                (accessToken, inner) => _api.GetMembersAsync(page, 100, query, accessToken, inner), token);
            all.AddRange(current.Members);
            page++;
        }
        // HasMore stays set when the page limit leaves members unloaded.
        while (current.HasMore && page <= 5);
        // Keeps the last page's metadata but sets the combined member list and Page 1. For
        // example, 430 members load as 100, 100, 100, 100 and 30 with HasMore false. With 600
        // members, the loop stops after page 5 with 500 loaded and HasMore true.
        return current with { Members = all, Page = 1, HasMore = current.HasMore };
    }

    private void ApplyMembers(LauncherChatDirectoryPage page)
    {
        Members.Clear();
        // Lists online members first, then sorts by username ignoring case in the current culture.
        // Each row opens a direct conversation.
        foreach (LauncherChatMember item in page.Members.OrderByDescending(item => item.IsOnline).ThenBy(item => item.Username, StringComparer.CurrentCultureIgnoreCase))
            Members.Add(new ChatMemberItemViewModel(item, _localizer, OpenDirectAsync));
        OnlineCount = page.OnlineCountAvailable ? page.OnlineCount : null;
        OnPropertyChanged(nameof(HasMembers));
    }

    /// <summary>
    /// Starts a history request on every open tab. Callers pass these captures to ApplyConversation
    /// once the fetch returns.
    /// </summary>
    private Dictionary<Guid, ChatHistoryRequest> CaptureHistoryRequests()
        => Tabs.ToDictionary(tab => tab.Id, tab => tab.BeginHistoryRequest());

    private void ApplyConversations(
        IReadOnlyList<LauncherChatConversation> conversations,
        IReadOnlyDictionary<Guid, ChatHistoryRequest>? requests = null)
    {
        // Apply metadata for every open tab using its matching pre-fetch capture.
        foreach (ChatConversationTabViewModel tab in Tabs.ToArray())
        {
            LauncherChatConversation? conversation = conversations.FirstOrDefault(item => item.Id == tab.Id);
            // With captures supplied, only tabs that existed at capture time are updated, and a
            // tab opened during the fetch is skipped. Without captures, every matching tab is
            // updated.
            if (conversation is not null && (requests is null || requests.TryGetValue(tab.Id, out _)))
                tab.ApplyConversation(conversation, requests?[tab.Id]);
        }
        // The conversation rail is rebuilt from the response; open tabs supply their own metadata.
        Conversations.Clear();
        // Sorts by newest last message. Conversations without messages sort last through MinValue.
        foreach (LauncherChatConversation conversation in
                 conversations.OrderByDescending(item => item.LastMessage?.CreatedAt ?? DateTimeOffset.MinValue))
        {
            // An open tab's own conversation is shown instead of the response, so the rail row
            // matches the tab's state.
            LauncherChatConversation displayed = Tabs.FirstOrDefault(tab => tab.Id == conversation.Id)?.Conversation
                ?? conversation;
            Conversations.Add(new ChatConversationItemViewModel(displayed, OpenConversationAsync));
        }
        OnPropertyChanged(nameof(HasConversations));
    }

    private async Task OpenDirectAsync(Guid publicId)
    {
        if (publicId == Guid.Empty || !CanUseChat) return;
        await RunExclusiveAsync(async token =>
        {
            // Captured before the fetch, so OpenConversationCoreAsync can hand each existing tab
            // its pre-fetch request.
            Dictionary<Guid, ChatHistoryRequest> requests = CaptureHistoryRequests();
            LauncherChatConversation conversation = await AuthorizedAsync(
                (accessToken, inner) => _api.OpenDirectAsync(publicId, accessToken, inner), token);
            await OpenConversationCoreAsync(conversation, token, requests);
        });
    }

    private async Task OpenConversationAsync(Guid conversationId)
    {
        if (conversationId == Guid.Empty || !CanUseChat) return;
        await RunExclusiveAsync(async token =>
        {
            Dictionary<Guid, ChatHistoryRequest> requests = CaptureHistoryRequests();
            LauncherChatConversation conversation = await AuthorizedAsync(
                (accessToken, inner) => _api.GetConversationAsync(conversationId, accessToken, inner), token);
            await OpenConversationCoreAsync(conversation, token, requests);
        });
    }

    /// <summary>
    /// Reuses an open tab or creates one wired to this class's send, paging, attachment, draft and
    /// invalidation callbacks. It then selects the tab and loads its newest 100 messages.
    /// </summary>
    private async Task OpenConversationCoreAsync(
        LauncherChatConversation conversation, CancellationToken token,
        IReadOnlyDictionary<Guid, ChatHistoryRequest>? requests = null)
    {
        ChatConversationTabViewModel? tab = Tabs.FirstOrDefault(item => item.Id == conversation.Id);
        if (tab is null)
        {
            tab = new ChatConversationTabViewModel(
                conversation, _localizer,
                SendAsync,
                LoadOlderAsync,
                LoadAttachmentAsync,
                DraftChanged,
                HistoryInvalidated);
            Tabs.Add(tab);
            AttachPending(tab);
            OnPropertyChanged(nameof(HasTabs));
        }
        else if ((requests is null || requests.ContainsKey(tab.Id))
            && !tab.ApplyConversation(conversation, requests?[tab.Id]))
            return;
        // An existing tab gets here when ApplyConversation accepted the data, or when it opened
        // after the captures were taken. In that second case its metadata is not applied, but its
        // page is still loaded.
        SelectedTab = tab;
        // A fresh request is started after selection, and the page is applied only if the tab is
        // still open when the response arrives.
        ChatHistoryRequest request = tab.BeginHistoryRequest();
        LauncherChatMessagePage page = await AuthorizedAsync(
            (accessToken, inner) => _api.GetMessagesAsync(conversation.Id, 100, null, accessToken, inner), token);
        if (Tabs.Contains(tab)) tab.ApplyInitialPage(page, request);
    }

    /// <summary>
    /// Reloads one tab's metadata and then its newest page, each with its own history request. A
    /// rejected metadata update returns before the page is fetched.
    /// </summary>
    private async Task RefreshTabAsync(ChatConversationTabViewModel tab, bool quiet)
    {
        if (!CanUseChat || tab.IsBusy) return;
        tab.IsBusy = true;
        try
        {
            ChatHistoryRequest conversationRequest = tab.BeginHistoryRequest();
            LauncherChatConversation conversation = await AuthorizedAsync(
                (accessToken, inner) => _api.GetConversationAsync(tab.Id, accessToken, inner), _lifetime.Token);
            if (!Tabs.Contains(tab) || !tab.ApplyConversation(conversation, conversationRequest)) return;
            Conversations.FirstOrDefault(item => item.Id == tab.Id)?.Update(conversation);
            ChatHistoryRequest pageRequest = tab.BeginHistoryRequest();
            LauncherChatMessagePage page = await AuthorizedAsync(
                (accessToken, inner) => _api.GetMessagesAsync(tab.Id, 100, null, accessToken, inner), _lifetime.Token);
            if (Tabs.Contains(tab)) tab.MergeLatestPage(page, pageRequest);
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (LauncherApiException ex) when (quiet)
        {
            // In quiet mode, a 403 or 404 marks the conversation read-only locally, clears typers
            // and stops typing. Other API errors are swallowed, and non-quiet API errors
            // propagate.
            if (ex.StatusCode is System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.NotFound)
            {
                tab.ApplyConversation(tab.Conversation with { CanManage = false, CanSend = false });
                tab.ApplyTypers(Array.Empty<LauncherChatTyper>());
                StopTyping(tab);
                StatusMessage = _localizer["ChatUnavailable"];
            }
        }
        finally { tab.IsBusy = false; }
    }

    private async Task LoadOlderAsync(ChatConversationTabViewModel tab)
    {
        // Captured before the busy check, so the page request uses the cursor as it was when the
        // call began.
        string? before = tab.NextBefore;
        if (!CanUseChat || tab.IsBusy || before is null || !Tabs.Contains(tab)) return;
        tab.IsBusy = true;
        try
        {
            ChatHistoryRequest request = tab.BeginHistoryRequest();
            LauncherChatMessagePage page = await AuthorizedAsync(
                (accessToken, inner) => _api.GetMessagesAsync(tab.Id, 100, before, accessToken, inner), _lifetime.Token);
            // When the older page is rejected and the history epoch moved, reload the latest page.
            if (Tabs.Contains(tab) && !tab.MergeOlderPage(page, request) && tab.HistoryEpoch != request.Epoch)
            {
                // Reloads the newest page only when the older page was rejected and the epoch
                // moved. A rejection with an unchanged epoch leaves the history as it is.
                ChatHistoryRequest latestRequest = tab.BeginHistoryRequest();
                LauncherChatMessagePage latestPage = await AuthorizedAsync(
                    (accessToken, inner) => _api.GetMessagesAsync(tab.Id, 100, null, accessToken, inner), _lifetime.Token);
                if (Tabs.Contains(tab)) tab.ApplyInitialPage(latestPage, latestRequest);
            }
        }
        catch (LauncherApiException ex) { StatusMessage = _localizer["ChatUnavailable"] + " (" + ex.Code + ")"; }
        finally { tab.IsBusy = false; }
    }

    private async Task SendAsync(ChatConversationTabViewModel tab)
    {
        string body = tab.Draft.Trim();
        // Ignores drafts that trim to nothing or exceed 2000 characters. For example, "   " trims
        // to an empty string and returns here.
        if (!CanUseChat || !tab.CanPost || body.Length is < 1 or > 2000) return;
        tab.IsBusy = true;
        long historyEpoch = tab.HistoryEpoch;
        try
        {
            if (await TryDurableSendAsync(tab, "text", body)) return;
            LauncherChatMessage message = await AuthorizedAsync(
                (accessToken, inner) => _api.SendMessageAsync(tab.Id, body, accessToken, inner), _lifetime.Token);
            // Clears the draft only after the direct send succeeds, so a failed send keeps the
            // text.
            tab.Draft = string.Empty;
            tab.AppendMessage(message, historyEpoch);
        }
        catch (LauncherApiException ex) { StatusMessage = _localizer[ex.Code == "chat_outbox_full" ? "ChatPendingFull" : "ChatSendFailed"]; }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch { StatusMessage = _localizer["ChatSendFailed"]; }
        finally { tab.IsBusy = false; }
    }

    private void CloseTab(ChatConversationTabViewModel? tab)
    {
        // Remove returns false for a tab that is already closed, which makes repeated closes
        // no-ops. A closed tab's pending items stay in _pending and reattach when the tab is
        // reopened.
        if (tab is null || !Tabs.Remove(tab)) return;
        StopTyping(tab);
        _acknowledgedReads.Remove(tab.Id);
        // When the closed tab was selected, the last remaining tab becomes selected, or none.
        if (SelectedTab == tab) SelectedTab = Tabs.LastOrDefault();
        OnPropertyChanged(nameof(HasTabs));
    }

    /// <summary>
    /// Returns a local file URI for previewing a non-document attachment, downloading into the
    /// per-instance cache on a miss. A cached entry is reused only while its file still exists.
    /// </summary>
    private async Task<Uri?> LoadAttachmentAsync(LauncherChatAttachment attachment)
    {
        if (_attachmentApi is null || !CanUseChat) return null;
        if (attachment.Kind == "document") return null;   // Documents use save-as; no browser preview.
        if (_cachedAttachments.TryGetValue(attachment.Id, out Uri? cached) && File.Exists(cached.LocalPath))
            return cached;
        Directory.CreateDirectory(_mediaCacheDirectory);
        // The extension follows the MIME type so the previewer sees a matching file type. Unknown
        // types get .wav.
        string extension = attachment.MimeType switch
        {
            "image/jpeg" => ".jpg",
            "image/png" => ".png",
            "image/webp" => ".webp",
            "video/mp4" => ".mp4",
            "video/webm" or "audio/webm" => ".webm",
            "audio/ogg" or "application/ogg" => ".ogg",
            "audio/mp4" => ".m4a",
            "audio/mpeg" => ".mp3",
            _ => ".wav"
        };
        // Putting the cache generation in the file name keeps a download started before a cache
        // clear apart from a later download of the same attachment.
        long cacheGeneration = _mediaCacheGeneration;
        string path = Path.Combine(_mediaCacheDirectory,
            attachment.Id.ToString("N") + "-" + cacheGeneration.ToString(CultureInfo.InvariantCulture) + extension);
        int generation = _sessionGeneration;
        await AuthorizedAsync<object?>(async (accessToken, token) =>
        {
            await _attachmentApi.DownloadAttachmentAsync(attachment, path, accessToken, token).ConfigureAwait(false);
            return null;
        }, _lifetime.Token);
        // If the account or cache changed while downloading, remove the no-longer-owned file and
        // never return a media URI.
        if (generation != _sessionGeneration || cacheGeneration != _mediaCacheGeneration || !CanUseChat)
        {
            try { File.Delete(path); } catch { }
            return null;
        }
        // Cached only after the checks pass. A failed download throws out of this method without
        // caching anything.
        Uri uri = new(path, UriKind.Absolute);
        _cachedAttachments[attachment.Id] = uri;
        return uri;
    }

    // Capture the account before every authorization attempt, including the single refresh retry. This
    // prevents an attempted session swap from exchanging/executing cleanup under a newly signed-in account.
    private async Task<T> AuthorizedAsync<T>(Func<string, CancellationToken, Task<T>> operation, CancellationToken cancellationToken)
    {
        long generation = _auth.CaptureAccount().Generation;
        T result = await _auth.ExecuteAuthorizedAsync(async (access, token) =>
        {
            // Checked on each attempt, so a token belonging to a different account is never used
            // for this operation.
            if (generation != _auth.CaptureAccount().Generation || !_auth.IsSignedIn)
                throw new LauncherApiException("auth_session_changed");
            return await operation(access, token).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);
        // Checked again after the call, so a result that completed across an account switch is
        // discarded.
        if (generation != _auth.CaptureAccount().Generation || !_auth.IsSignedIn)
            throw new LauncherApiException("auth_session_changed");
        return result;
    }

    private async Task RunExclusiveAsync(Func<CancellationToken, Task> operation)
    {
        // WaitAsync(0) returns false at once when the gate is held, so an overlapping refresh or
        // open is dropped instead of queued.
        if (!await _operationGate.WaitAsync(0, _lifetime.Token)) return; // One social refresh in flight.
        // IsBusy is set only after the gate is taken. The finally skips Release after disposal
        // because DisposeAsync has already disposed the semaphore.
        IsBusy = true;
        try { await operation(_lifetime.Token); }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (LauncherApiException ex) { StatusMessage = _localizer["ChatUnavailable"] + " (" + ex.Code + ")"; }
        finally { IsBusy = false; if (!_disposed) _operationGate.Release(); }
    }

    private void RaiseCommands() { RefreshCommand.RaiseCanExecuteChanged(); SearchCommand.RaiseCanExecuteChanged(); }

    private void SessionChanged(object? sender, EventArgs eventArgs)
    {
        // This ViewModel owns UI collections. A process `await` may resume on a ThreadPool thread, so marshal every
        // sign-out invalidation before mutating those collections or raising INotifyPropertyChanged.
        Dispatcher? dispatcher = Application.Current?.Dispatcher;
        // InvokeAsync re-enters this handler on the UI thread, and this call returns without
        // touching any state.
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.InvokeAsync(() => SessionChanged(sender, eventArgs));
            return;
        }

        long currentGeneration = _auth.CaptureAccount().Generation;
        // Events for an unchanged account generation are ignored. Otherwise the session generation
        // is bumped before anything is cleared, so in-flight continuations see the change.
        if (currentGeneration == _observedAccountGeneration) return;
        _observedAccountGeneration = currentGeneration;
        _sessionGeneration++;
        ResetNativeChatState();
        ResetDelivery();
        Members.Clear();
        Conversations.Clear();
        Tabs.Clear();
        ClearAttachmentCache();
        SelectedTab = null;
        OnlineCount = null;
        // A switch to another signed-in account leaves the status empty. A sign-out shows the
        // sign-in prompt.
        StatusMessage = _auth.IsSignedIn ? string.Empty : _localizer["SocialSignInRequired"];
        OnPropertyChanged(nameof(CanUseChat));
        OnPropertyChanged(nameof(HasMembers));
        OnPropertyChanged(nameof(HasConversations));
        OnPropertyChanged(nameof(HasTabs));
        RaiseCommands();
    }

    private void ClearAttachmentCache()
    {
        // Invalidate this account's cached paths and remove the cache directory on a best-effort basis.
        _mediaCacheGeneration++;
        _cachedAttachments.Clear();
        if (!Directory.Exists(_mediaCacheDirectory)) return;
        try { Directory.Delete(_mediaCacheDirectory, true); }
        catch { /* A preview or in-flight download may own a temp; a locked file must not become a ViewModel exception. */ }
    }

    /// <summary>
    /// Called by a tab when its history resets. It drops the read mark, stops typing, clears the
    /// throttle entry, refreshes the rail row, and clears the whole media cache, not just this
    /// tab's files.
    /// </summary>
    private void HistoryInvalidated(ChatConversationTabViewModel tab)
    {
        _acknowledgedReads.Remove(tab.Id);
        StopTyping(tab);
        _typingSent.Remove(tab.Id);
        Conversations.FirstOrDefault(item => item.Id == tab.Id)?.Update(tab.Conversation);
        ClearAttachmentCache();
    }

    /// <summary>
    /// Finishes synchronously. Setting _disposed turns CanUseChat false before the handler is
    /// removed and the token cancelled.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        if (_disposed) return ValueTask.CompletedTask;
        _disposed = true;
        ResetNativeChatState();
        _auth.SessionChanged -= SessionChanged;
        // Cancel runs before Dispose, so calls awaiting the lifetime token observe cancellation.
        _lifetime.Cancel(); _lifetime.Dispose(); _operationGate.Dispose();
        ClearAttachmentCache();
        return ValueTask.CompletedTask;
    }
}
