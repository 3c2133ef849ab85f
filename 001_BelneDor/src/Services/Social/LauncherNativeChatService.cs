using System.Buffers.Binary;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace BelneDor.Services.Social;

/// <summary>
/// A page of chat history. <see cref="LauncherChatMessagePage.NextBefore"/>
/// is the cursor for requesting the previous page; <see cref="HasMore"/>
/// tells whether older messages exist.
///
/// <see cref="Typers"/> lists the members currently typing, when the
/// server supplies them.
/// </summary>
public sealed record LauncherChatMessagePage(
    IReadOnlyList<LauncherChatMessage> Messages,
    string NextBefore,
    bool HasMore,
    IReadOnlyList<LauncherChatTyper>? Typers = null,
    long HistoryGeneration = 0);

/// <summary>
/// One conversation in the tab strip.
///
/// <para>
/// <c>CanManage</c> is the server's verdict on whether the *current*
/// caller can edit the conversation's name, mute state, or membership;
/// the client just reads the value so the UI gates manage controls
/// without re-deriving the role.
/// </para>
/// </summary>
public sealed record LauncherChatConversation(
    Guid Id,
    string Kind,
    string Name,
    bool NotificationsMuted,
    IReadOnlyList<LauncherChatMember> Members,
    LauncherChatMessage? LastMessage,
    int UnreadCount = 0,
    bool CanManage = false,
    bool CanSend = true,
    long HistoryGeneration = 0);

/// <summary>
/// Only MarkReadAsync and SetTypingAsync have default bodies, so an implementation can leave them
/// out. Callers then get a faulted task carrying NotSupportedException when they await it, not an
/// exception thrown at the call itself, and should be ready for either.
/// </summary>
public interface ILauncherNativeChatApi
{
    /// <summary>
    /// The member directory pages by page number and limit, unlike message history, which pages by
    /// an opaque cursor.
    /// </summary>
    Task<LauncherChatDirectoryPage> GetMembersAsync(int page, int limit, string? query, string accessToken, CancellationToken cancellationToken);
    Task<IReadOnlyList<LauncherChatConversation>> GetConversationsAsync(string accessToken, CancellationToken cancellationToken);
    Task<LauncherChatConversation> GetConversationAsync(Guid conversationId, string accessToken, CancellationToken cancellationToken);
    Task<LauncherChatConversation> OpenDirectAsync(Guid publicId, string accessToken, CancellationToken cancellationToken);
    /// <summary>
    /// To walk back through older history, pass the previous page's NextBefore as before. Stop once
    /// HasMore comes back false.
    /// </summary>
    Task<LauncherChatMessagePage> GetMessagesAsync(Guid conversationId, int limit, string? before, string accessToken, CancellationToken cancellationToken);
    Task<LauncherChatMessage> SendMessageAsync(Guid conversationId, string body, string accessToken, CancellationToken cancellationToken);
    Task<LauncherChatMessage> SendStickerAsync(Guid conversationId, string pack, string sticker, string accessToken, CancellationToken cancellationToken);
    Task<LauncherChatMessage> SendMediaAsync(Guid conversationId, string kind, string path, string? caption, int? durationMs, IReadOnlyList<int>? waveform, string accessToken, CancellationToken cancellationToken);

    /// <summary>Advances the caller's read receipt to <paramref name="messageId"/> and returns the receipt the server echoes back. By default the returned task faults with <see cref="NotSupportedException"/>.</summary>
    Task<LauncherChatReadReceipt> MarkReadAsync(Guid conversationId, Guid messageId, string accessToken, CancellationToken cancellationToken) =>
        Task.FromException<LauncherChatReadReceipt>(new NotSupportedException());

    /// <summary>Publishes that the caller started or stopped typing. By default the returned task faults with <see cref="NotSupportedException"/>.</summary>
    Task SetTypingAsync(Guid conversationId, bool typing, string accessToken, CancellationToken cancellationToken) =>
        Task.FromException(new NotSupportedException());
}

/// <summary>Downloads a message attachment to a local path; LauncherNativeChatApi implements it when its transport can.</summary>
public interface ILauncherChatAttachmentApi
{
    Task DownloadAttachmentAsync(LauncherChatAttachment attachment, string destinationPath, string accessToken, CancellationToken cancellationToken);
}

/// <summary>Idempotent delivery of outbox requests, offered by servers whose capabilities say so.</summary>
public interface ILauncherChatDeliveryApi
{
    Task<LauncherChatCapabilities> GetCapabilitiesAsync(string accessToken, CancellationToken cancellationToken);
    Task<LauncherChatMessage> SendOutgoingAsync(ChatOutgoingRequest outgoing, string? materializedPayload, string accessToken, CancellationToken cancellationToken);
}
