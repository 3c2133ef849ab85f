using BelneDor.Core.Distribution;

namespace BelneDor.Services.Api;

/// <summary>
/// Checks the direct release query before its values are written into the request path, with the
/// same rules and code as the signed release envelope query.
/// </summary>
internal static class DirectReleaseContracts
{
    internal static void ValidateChannel(string channel)
    {
        if (channel is not ("stable" or "beta" or "preview" or "community" or "public-preview"))
        {
            throw new LauncherApiException("invalid_update_query");
        }
    }

    internal static void ValidateCurrentVersion(string currentVersion)
    {
        if (!SemanticVersionComparer.IsValid(currentVersion))
        {
            throw new LauncherApiException("invalid_update_query");
        }
    }
}
