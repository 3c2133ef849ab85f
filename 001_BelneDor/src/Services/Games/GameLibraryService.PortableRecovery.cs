using System.Text.Json;
using BelneDor.Services.Downloads;

namespace BelneDor.Services.Games;

public sealed partial class GameLibraryService
{
    /// <summary>
    /// A portable package whose deployment reached games/{slug} but whose registry save never
    /// happened is taken back as it is: the install receipt written into it must name this exact
    /// package, version and executable, and the executable must be there. Only a game the registry
    /// does not know yet is recovered, so a requested repair still deploys.
    /// </summary>
    private InstalledGameRecord? TryRecoverUnregisteredPortableInstallation(OperatorTrustedZipPackage package,
        string selectedRoot)
    {
        if (package.InstallMode != "portable_zip" || Inspect(package.GameSlug).Record is not null) return null;
        try
        {
            var installPath = LibraryPathPolicy.ResolveWithinRoot(selectedRoot, $"games/{package.GameSlug}");
            var receiptPath = LibraryPathPolicy.ResolveWithinRoot(installPath, ".psplay-install.json");
            if (!File.Exists(receiptPath) || new FileInfo(receiptPath).Length > 4096) return null;
            using var document = JsonDocument.Parse(File.ReadAllBytes(receiptPath));
            var receipt = document.RootElement;
            if (!receipt.TryGetProperty("receipt_schema", out var schema) || !schema.TryGetInt32(out var version) || version != 2 ||
                !receipt.TryGetProperty("package_id", out var packageId) || !packageId.TryGetGuid(out var artifactId) ||
                artifactId != package.ArtifactId ||
                !receipt.TryGetProperty("version", out var packageVersion) || packageVersion.GetString() != package.Version ||
                !receipt.TryGetProperty("executable", out var executable) ||
                executable.GetString() != package.ExecutableRelativePath ||
                !receipt.TryGetProperty("installed_at", out var installedAt) || !installedAt.TryGetDateTimeOffset(out var at) ||
                !File.Exists(LibraryPathPolicy.ResolveWithinRoot(installPath, package.ExecutableRelativePath!)))
                return null;
            return new InstalledGameRecord(1, package.GameSlug, package.ArtifactId, string.Empty, package.Version,
                package.ExecutableRelativePath!, at, GamePackageTrustState.OperatorTrusted, package.RequiresSteam,
                null, selectedRoot);
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or IOException
            or UnauthorizedAccessException or DownloadEngineException)
        {
            return null;
        }
    }
}
