/*
 * Downloads one chat attachment to a local destination path, given its expected MIME type and byte
 * length.
 */
namespace BelneDor.Services.Api;

internal interface ILauncherChatAttachmentTransport
{
    Task DownloadChatAttachmentAsync(
        string relativePath,
        string accessToken,
        string expectedMimeType,
        long expectedBytes,
        string destinationPath,
        CancellationToken cancellationToken);
}
