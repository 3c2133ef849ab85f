/*
 * Builds the launcher's identity from assembly attributes: version, release channel,
 * production-ready flag and an optional publisher hash. Current cuts build metadata after '+',
 * then requires a valid semantic version, one of five channels and a bool that parses. It rejects
 * a non-empty publisher value that is not 64 hex characters. The derived properties set signing
 * and installer rules from Channel and ProductionReady alone.
 */
using System.Reflection;

namespace BelneDor.Services.Updates;

/// <summary>Compile-time launcher identity; never sourced from remote state.</summary>
public sealed record LauncherBuildInfo(
    string Version,
    string Channel,
    bool ProductionReady,
    string? AuthenticodePublisherSha256)
{
    public string DisplayVersion => LauncherVersionLabel.Format(Version);
    /// <summary>
    /// Only "community" and "public-preview" count as community preview. A "preview" build is a
    /// preview but still requires Authenticode and refuses unsigned installers.
    /// </summary>
    public bool IsCommunityPreview => Channel is "community" or "public-preview";
    public bool IsPreview => Channel is "preview" or "community" or "public-preview";
    public bool RequiresAuthenticode => !IsCommunityPreview;
    public bool AllowsUnsignedInstaller => IsCommunityPreview;
    /// <summary>
    /// This needs a community channel and ProductionReady false. For example, "community" with
    /// ready set to true gives false.
    /// </summary>
    public bool AllowsOperatorTrustedZip => IsCommunityPreview && !ProductionReady;

    public static LauncherBuildInfo Current()
    {
        var assembly = typeof(LauncherBuildInfo).Assembly;
        var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion
            ?? throw new InvalidOperationException("launcher_version_missing");

        // For example, "1.4.0+abc" becomes "1.4.0" before validation. A version with no '+' is
        // kept unchanged.
        var plusIndex = version.IndexOf('+');
        if (plusIndex >= 0)
        {
            version = version[..plusIndex];
        }

        var channel = RequiredMetadata(assembly, "PSPlay.ReleaseChannel");
        var readyText = RequiredMetadata(assembly, "PSPlay.ProductionReady");
        if (!BelneDor.Core.Distribution.SemanticVersionComparer.IsValid(version) ||
            channel is not ("stable" or "beta" or "preview" or "community" or "public-preview") ||
            !bool.TryParse(readyText, out var ready))
        {
            throw new InvalidOperationException("launcher_build_metadata_invalid");
        }

        var publisher = OptionalMetadata(assembly, "PSPlay.AuthenticodePublisherSha256");
        if (publisher is { Length: > 0 } &&
            (publisher.Length != 64 || publisher.Any(character => !Uri.IsHexDigit(character))))
        {
            throw new InvalidOperationException("launcher_publisher_metadata_invalid");
        }

        // The hash is stored in lowercase. An absent key gives null, while an empty value passes
        // the check above and stays an empty string.
        return new LauncherBuildInfo(version, channel, ready, publisher?.ToLowerInvariant());
    }

    private static string RequiredMetadata(Assembly assembly, string key)
    {
        var value = OptionalMetadata(assembly, key);
        return value is { Length: > 0 } ? value : throw new InvalidOperationException("launcher_build_metadata_missing");
    }

    private static string? OptionalMetadata(Assembly assembly, string key)
    {
        var values = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Where(attribute => string.Equals(attribute.Key, key, StringComparison.Ordinal))
            .Select(attribute => attribute.Value)
            .Take(2)
            .ToArray();
        // Returns null when the key is absent or appears more than once. Take(2) is enough to spot
        // a duplicate, so a duplicated required key surfaces as launcher_build_metadata_missing.
        return values.Length == 1 ? values[0] : null;
    }
}
