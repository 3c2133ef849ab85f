/*
 * Immutable records carry support ticket drafts, replies, attachments and messages, while
 * SupportDraftException reports a failed draft by a string code.
 */
using System;
using System.Collections.Generic;

namespace BelneDor.Services.Support;

public sealed record SupportTicketDraft(
    string Subject,
    SupportDepartment Department,
    SupportPriority Priority,
    string Body,
    IReadOnlyList<SupportAttachmentSelection> Attachments);

public sealed record SupportReplyDraft(
    Guid TicketId,
    string Body,
    IReadOnlyList<SupportAttachmentSelection> Attachments);

public sealed record SupportAttachment(
    string Name,
    string MimeType,
    long SizeBytes,
    string Sha256,
    string DownloadApiPath);

public sealed record SupportMessage(
    long Id,
    Guid? AuthorPublicId,
    string AuthorName,
    string Body,
    IReadOnlyList<SupportAttachment> Attachments,
    DateTimeOffset CreatedAt);

public sealed record SupportTicket(
    Guid Id,
    string Subject,
    string Category,
    string Status,
    string Priority,
    int? MessagesCount,
    DateTimeOffset LastActivityAt,
    DateTimeOffset? ClosedAt,
    DateTimeOffset CreatedAt,
    IReadOnlyList<SupportMessage> Messages)
{
    /// <summary>
    /// The match is exact and case-sensitive, so "resolved" or "closed" block replies, while any
    /// other value, including "Closed", "open" or null, allows them.
    /// </summary>
    public bool CanReply => Status is not ("resolved" or "closed");
}

public sealed class SupportDraftException : Exception
{
    /// <summary>
    /// The code is also passed as the exception message, so Message and Code hold the same string.
    /// </summary>
    public SupportDraftException(string code, Exception? innerException = null)
        : base(code, innerException)
    {
        Code = code;
    }

    public string Code { get; }
}
