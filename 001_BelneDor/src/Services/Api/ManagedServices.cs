namespace BelneDor.Services.Api;

public interface ILauncherManagedApplicationCatalogApi
{
    Task<LauncherManagedApplicationCatalogPage> GetPublicPageAsync(
        int page,
        CancellationToken cancellationToken);

    /// <summary>
    /// Member pages need an access token; public pages are read without one.
    /// </summary>
    Task<LauncherManagedApplicationCatalogPage> GetMemberPageAsync(
        int page,
        string accessToken,
        CancellationToken cancellationToken);
}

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

/// <summary>
/// This matches the two catalog calls: Public needs no token and Member does.
/// </summary>
public enum ManagedApplicationCatalogAccess
{
    Public,
    Member
}
