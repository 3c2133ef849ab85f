/*
 * Fetches a server's native password credential; the nullable result allows a server that has
 * none.
 */
using BelneDor.Core.Games;

namespace BelneDor.Services.Api;

public interface ILauncherNativeServerPasswordApi
{
    Task<NativeServerPasswordCredential?> GetNativeServerPasswordAsync(
        Guid serverId,
        string accessToken,
        CancellationToken cancellationToken);
}
