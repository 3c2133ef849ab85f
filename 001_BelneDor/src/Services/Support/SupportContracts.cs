namespace BelneDor.Services.Support;

/// <summary>
/// Technical comes first, so the default value is the first department offered.
/// </summary>
public enum SupportDepartment
{
    Technical,
    Sales,
    Finance
}

public enum SupportPriority
{
    Low,
    Normal,
    High
}

public interface ILauncherSupportApi
{
    Task<IReadOnlyList<SupportTicket>> GetTicketsAsync(string accessToken, CancellationToken cancellationToken);

    Task<SupportTicket> GetTicketAsync(Guid ticketId, string accessToken, CancellationToken cancellationToken);

    Task<SupportTicket> CreateTicketAsync(SupportTicketDraft draft, string accessToken, CancellationToken cancellationToken);

    Task<SupportMessage> ReplyAsync(SupportReplyDraft draft, string accessToken, CancellationToken cancellationToken);

    Task<SupportTicket> CloseAsync(Guid ticketId, string accessToken, CancellationToken cancellationToken);

    Task<byte[]> DownloadAttachmentAsync(SupportAttachment attachment, string accessToken, CancellationToken cancellationToken);
}

public interface ISupportFileDialog
{
    /// <summary>
    /// A cancelled dialog yields an empty list.
    /// </summary>
    Task<IReadOnlyList<string>> PickAttachmentsAsync(int maximumCount, CancellationToken cancellationToken);

    /// <summary>
    /// Null when the user cancels.
    /// </summary>
    Task<string?> PickSavePathAsync(string suggestedName, CancellationToken cancellationToken);

    Task SaveAtomicAsync(string path, byte[] contents, CancellationToken cancellationToken);
}
