/*
 * Declares the media download transport for managed applications and the two catalog access
 * levels, Public as 0 and Member as 1.
 */
namespace BelneDor.Services.Api;

internal interface ILauncherManagedApplicationMediaTransport
{
    Task DownloadManagedApplicationMediaAsync(
        string relativePath,
        string accessToken,
        string expectedMimeType,
        long expectedBytes,
        string destinationPath,
        CancellationToken cancellationToken);
}

public enum ManagedApplicationCatalogAccess
{
    Public,
    Member
}
