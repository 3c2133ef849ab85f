using System;
using System.IO.Compression;
using System.Linq;

using BelneDor.Core.Distribution;

namespace BelneDor.Services.Downloads;

public sealed record OperatorTrustedZipPackage(
    Guid ArtifactId,
    OperatorTrustedZipKind Kind,
    string GameSlug,
    Guid? GameServerId,
    string DisplayNameFa,
    string DisplayNameEn,
    string Channel,
    string Version,
    Uri DownloadUri,
    long? ExpectedSizeBytes,
    string? ExecutableRelativePath,
    string? ModFolder,
    int SortOrder,
    string? MinimumLauncherVersion,
    bool RequiresSteam = false,
    string? AddonTargetRelativePath = null,
    string InstallMode = "portable_zip",
    string? InstallerRelativePath = null)
{
    public OperatorTrustedZipPackage Validate(IDownloadUriPolicy uriPolicy)
    {
        ArgumentNullException.ThrowIfNull(uriPolicy);
        // Any failed rule throws the same "operator_zip_contract_invalid" code. DownloadUri is
        // null-checked before the policy call and the ".exe" test use it. A null ExpectedSizeBytes
        // or DisplayNameEn passes; a set size must be 1 to 107374182400 bytes (100 × 1024³, 100
        // GiB). Channel must be exactly "preview", case-sensitive.
        if (ArtifactId == Guid.Empty
            || !GameLibrarySlug.IsSafe(GameSlug)
            || string.IsNullOrWhiteSpace(DisplayNameFa)
            || DisplayNameFa.Length > 160
            || DisplayNameEn?.Length > 160
            || !string.Equals(Channel, "preview", StringComparison.Ordinal)
            || !SemanticVersionComparer.IsValid(Version)
            || DownloadUri is null
            || !uriPolicy.IsAllowed(DownloadUri)
            || ExpectedSizeBytes is <= 0 or > 107374182400L
            || SortOrder is < 1 or > 128
            || (MinimumLauncherVersion is not null && !SemanticVersionComparer.IsValid(MinimumLauncherVersion))
            || InstallMode is not ("portable_zip" or "installer_zip" or "installer_exe")
            || ((InstallMode == "installer_exe") != DownloadUri.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            || (InstallMode == "portable_zip" && InstallerRelativePath is not null)
            || (InstallMode == "installer_exe" && InstallerRelativePath is not null)
            || (InstallMode != "portable_zip" && (Kind != OperatorTrustedZipKind.GamePackage
                || (InstallMode == "installer_zip" && !QuickZipRelativePath.IsExecutable(InstallerRelativePath))
                || !Games.InstallerGamePolicy.IsSupported(GameSlug, ExecutableRelativePath))))
            throw new DownloadEngineException("operator_zip_contract_invalid");
        // Each kind needs its own field and forbids the others' fields, so a package matches
        // exactly one kind; undefined enum values fall to default and throw.
        switch (Kind)
        {
            case OperatorTrustedZipKind.GamePackage:
                if (GameServerId is not null
                    || ModFolder is not null
                    || !QuickZipRelativePath.IsExecutable(ExecutableRelativePath)
                    || AddonTargetRelativePath is not null)
                    throw new DownloadEngineException("operator_zip_contract_invalid");
                break;
            case OperatorTrustedZipKind.ServerMod:
                if (GameServerId is null
                    || ExecutableRelativePath is not null
                    || !QuickZipRelativePath.IsModFolder(ModFolder)
                    || RequiresSteam
                    || AddonTargetRelativePath is not null)
                    throw new DownloadEngineException("operator_zip_contract_invalid");
                break;
            case OperatorTrustedZipKind.GameAddon:
                if (GameServerId is not null
                    || ExecutableRelativePath is not null
                    || ModFolder is not null
                    || RequiresSteam
                    || !QuickZipRelativePath.IsDirectory(AddonTargetRelativePath))
                    throw new DownloadEngineException("operator_zip_contract_invalid");
                break;
            default:
                throw new DownloadEngineException("operator_zip_contract_invalid");
        }
        return this;
    }
}

public sealed record DownloadedOperatorTrustedZip(
    OperatorTrustedZipPackage Package,
    string ArchivePath,
    long SizeBytes);

internal static class GameLibrarySlug
{
    /// <summary>
    /// The first character must be a letter or digit; '-' is allowed anywhere after it, including
    /// at the end.
    /// </summary>
    public static bool IsSafe(string? value)
        => value is { Length: >= 2 and <= 64 }
            && char.IsAsciiLetterOrDigit(value[0])
            && value.All(character => char.IsAsciiLetterOrDigit(character) || character == '-');
}

internal static class QuickZipRelativePath
{
    /// <summary>
    /// Relative paths use only '/' separators and may not start with one. Empty segments from
    /// "a//b.exe" or a trailing '/' fail the length check. Length 5 is the shortest name, such as
    /// "a.exe".
    /// </summary>
    public static bool IsExecutable(string? value)
    {
        if (value is not { Length: >= 5 and <= 512 }
            || value[0] is '/' or '\\'
            || value.IndexOf('\\') >= 0
            || value.IndexOf(':') >= 0
            || !value.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            return false;
        var parts = value.Split('/');
        return parts.Length is >= 1 and <= 32 && parts.All(part => part is { Length: >= 1 and <= 120 }
            && part != "."
            && part != ".."
            && char.IsAsciiLetterOrDigit(part[0])
            && part.All(character => char.IsAsciiLetterOrDigit(character)
                || character is ' ' or '.' or '_' or '-'));
    }

    /// <summary>
    /// A single folder name with no separators. The 81-character limit leaves 80 after the '@'. A
    /// trailing space or dot is rejected.
    /// </summary>
    public static bool IsModFolder(string? value)
        => value is { Length: >= 2 and <= 81 }
            && value[0] == '@'
            && char.IsAsciiLetterOrDigit(value[1])
            && !value.EndsWith(' ')
            && !value.EndsWith('.')
            && value.Skip(1).All(character => char.IsAsciiLetterOrDigit(character)
                || character is ' ' or '.' or '_' or '-');

    /// <summary>
    /// Same segment rules as IsExecutable, without the ".exe" suffix.
    /// </summary>
    public static bool IsDirectory(string? value)
    {
        if (value is not { Length: >= 1 and <= 512 }
            || value[0] is '/' or '\\'
            || value.IndexOf('\\') >= 0
            || value.IndexOf(':') >= 0)
            return false;
        var parts = value.Split('/');
        return parts.Length is >= 1 and <= 32 && parts.All(part => part is { Length: >= 1 and <= 120 }
            && part != "."
            && part != ".."
            && char.IsAsciiLetterOrDigit(part[0])
            && part.All(character => char.IsAsciiLetterOrDigit(character)
                || character is ' ' or '.' or '_' or '-'));
    }
}
