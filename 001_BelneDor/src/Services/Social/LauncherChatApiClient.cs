/*
 * Immutable value records for chat messages, feature capabilities, read receipts and typing users.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace BelneDor.Services.Social;

/// <summary>
/// Trailing parameters default, so omitting them yields no badges, no deletion right and no client
/// request id.
/// </summary>
public sealed record LauncherChatMessage(
    Guid Id,
    string Kind,
    string? Body,
    bool Deleted,
    bool ViewerOwns,
    DateTimeOffset CreatedAt,
    Guid? SenderPublicId,
    string? SenderUsername,
    string? SenderDisplayName,
    string ReceiptStatus,
    int ReadByCount,
    int RecipientCount,
    string? StickerEmoji,
    IReadOnlyList<LauncherChatAttachment> Attachments,
    IReadOnlyList<SocialBadge>? SenderBadges = null,
    bool CanDelete = false,
    Guid? ClientRequestId = null);

public sealed record LauncherChatCapabilities(bool DocumentsEnabled, bool IdempotentRequests)
{
    /// <summary>
    /// Single shared instance with every capability off; record equality matches it to any
    /// new(false, false).
    /// </summary>
    public static LauncherChatCapabilities Legacy { get; } = new(false, false);
}

public sealed record LauncherChatReadReceipt(bool Read, int UnreadCount);

public sealed record LauncherChatTyper(Guid PublicId, string DisplayName, Uri AvatarUri, Uri ProfileUri);
