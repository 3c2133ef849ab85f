/*
 * Maps one application's media item to a local file Uri, or returns null.
 */
namespace BelneDor.Services.Api;

public interface IManagedApplicationMediaAssetResolver
{
    Task<Uri?> ResolveLocalAssetAsync(
        Guid applicationId,
        LauncherManagedApplicationMedia media,
        CancellationToken cancellationToken);
}
