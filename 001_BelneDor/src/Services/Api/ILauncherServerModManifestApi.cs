using BelneDor.Core.Distribution;

namespace BelneDor.Services.Api;

public interface ILauncherServerModManifestApi
{
    /// <summary>
    /// Check this before loading a mod set; a manifest needs a trust anchor to be verified against.
    /// </summary>
    bool IsTrustAnchorAvailable { get; }

    /// <summary>
    /// Loads one public server's verified Core mod set. The request deliberately carries
    /// no account credential: the managed ED25519 signature, exact ordered content hashes,
    /// and the expected game slug are the authority being checked.
    /// </summary>
    Task<VerifiedServerModSet> GetServerModSetAsync(
        Guid serverId,
        string expectedGameSlug,
        CancellationToken cancellationToken);
}
