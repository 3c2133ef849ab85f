namespace BelneDor.Services.Api;

/// <summary>
/// GetDocumentAsync accepts a null accessToken, so documents can be read while signed out. The
/// release envelope call takes no token at all.
/// </summary>
public interface ILauncherCatalogApi
{
    /// <summary>Loads one reduced launcher catalog document through the no-store API transport.</summary>
    Task<LauncherApiDocument> GetDocumentAsync(
        string relativePath,
        string? accessToken,
        int maximumBytes,
        CancellationToken cancellationToken);

    /// <summary>Returns the signed bounded release envelope. Signature verification intentionally happens outside this API client.</summary>
    Task<byte[]> GetLatestReleaseEnvelopeAsync(
        string channel,
        string currentVersion,
        CancellationToken cancellationToken);
}
