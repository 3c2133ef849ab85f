namespace BelneDor.Core.Distribution;

/// <summary>A set of signed files that the downloader fetches and checks against their hashes.</summary>
public interface IVerifiedDownloadSet
{
    Guid DistributionId { get; }
    /// <summary>Lowercase hex SHA-256 of the signed payload; names the package's cache folder.</summary>
    string SignedPayloadSha256 { get; }
    IReadOnlyList<PackageFile> Files { get; }
}
