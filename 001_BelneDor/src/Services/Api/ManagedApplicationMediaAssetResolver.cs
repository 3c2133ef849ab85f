namespace BelneDor.Services.Api;

/// <summary>
/// Keeps catalog images and videos in a local cache, one file per media id, downloaded for the
/// signed-in member from the API's own origin. Without a session nothing resolves.
/// </summary>
internal sealed class ManagedApplicationMediaAssetResolver(
    ILauncherManagedApplicationMediaTransport transport,
    LauncherAuthService auth,
    LauncherApiOptions options,
    string cacheRoot) : IManagedApplicationMediaAssetResolver
{
    private readonly SemaphoreSlim _gate = new(1, 1);

    public async Task<Uri?> ResolveLocalAssetAsync(Guid applicationId, LauncherManagedApplicationMedia media,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(media);
        if (applicationId == Guid.Empty || media.Id == Guid.Empty || media.SizeBytes <= 0 ||
            !Uri.Compare(media.ContentUri, options.BaseUri, UriComponents.SchemeAndServer, UriFormat.Unescaped,
                StringComparison.OrdinalIgnoreCase).Equals(0) ||
            !media.ContentUri.AbsolutePath.StartsWith("/api/v1/", StringComparison.Ordinal) ||
            media.ContentUri.Query.Length > 0)
        {
            throw new LauncherApiException("invalid_managed_application_media_asset");
        }
        var extension = media.MimeType switch
        {
            "image/png" => ".png",
            "image/jpeg" => ".jpg",
            "image/webp" => ".webp",
            "video/mp4" => ".mp4",
            _ => throw new LauncherApiException("invalid_managed_application_media_asset")
        };
        var path = Path.Combine(Path.GetFullPath(cacheRoot), applicationId.ToString("N"), media.Id.ToString("N") + extension);
        if (File.Exists(path) && new FileInfo(path).Length == media.SizeBytes) return new Uri(path);
        if (!auth.IsSignedIn) return null;
        // One download at a time, so two views asking for the same media do not write one file twice.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (File.Exists(path) && new FileInfo(path).Length == media.SizeBytes) return new Uri(path);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var partial = path + ".partial";
            File.Delete(partial);
            await auth.ExecuteAuthorizedAsync(async (access, token) =>
            {
                await transport.DownloadManagedApplicationMediaAsync(media.ContentUri.AbsolutePath["/api/v1/".Length..],
                    access, media.MimeType, media.SizeBytes, partial, token).ConfigureAwait(false);
                return true;
            }, cancellationToken).ConfigureAwait(false);
            if (new FileInfo(partial).Length != media.SizeBytes)
            {
                File.Delete(partial);
                throw new LauncherApiException("invalid_managed_application_media_asset");
            }
            File.Move(partial, path, overwrite: true);
            return new Uri(path);
        }
        finally
        {
            _gate.Release();
        }
    }
}
