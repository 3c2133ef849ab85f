/*
 * Decides which installer-based games may be registered from an operator-chosen folder, and checks
 * such a folder before it is used. A fixed slug-to-executable table backs two checks. IsSupported
 * is the record check that the registry validator calls. ValidateInstallation refuses system
 * folders, resolves the expected executable inside the root and confirms that the file has PE
 * headers.
 */
using BelneDor.Services.Downloads;

namespace BelneDor.Services.Games;

/// <summary>
/// Exact supported game slugs and their executables; arbitrary installers are not supported.
/// </summary>
internal static class InstallerGamePolicy
{
    /// <summary>
    /// Unknown slugs map to null, which both callers below treat as unsupported.
    /// </summary>
    public static string? ExecutableFor(string slug) => slug switch
    {
        "counter-strike-global-offensive" => "csgo.exe",
        "counter-strike-source" => "hl2.exe",
        "counter-strike-16" => "hl.exe",
        _ => null,
    };

    /// <summary>
    /// Requires an exact file-name match that ignores only case. For counter-strike-source,
    /// "HL2.EXE" passes, but "bin\hl2.exe" or "csgo.exe" fails.
    /// </summary>
    public static bool IsSupported(string slug, string executable) =>
        ExecutableFor(slug) is { } expected && string.Equals(executable, expected, StringComparison.OrdinalIgnoreCase);

    public static string ValidateInstallation(string slug, string directory)
    {
        var root = LibraryPathPolicy.ValidateRoot(directory);
        // Only an exact match with a drive root or one of these system folders is refused, after
        // trailing separators are trimmed. So "C:\Program Files\" is rejected while a subfolder of
        // it is not. Null roots and empty folder paths, which GetFolderPath returns for folders
        // that do not exist, are skipped.
        foreach (var protectedRoot in new[]
        {
            Path.GetPathRoot(root),
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        }.OfType<string>().Where(value => value.Length > 0))
        {
            if (string.Equals(root.TrimEnd('\\', '/'), protectedRoot.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
            {
                throw new DownloadEngineException("game_install_directory_invalid");
            }
        }
        var executableName = ExecutableFor(slug)
            ?? throw new DownloadEngineException("game_installer_not_supported");
        var executable = LibraryPathPolicy.ResolveWithinRoot(root, executableName, false, false);
        ValidatePortableExecutable(executable);
        // These two games also need a cstrike content folder inside the root, and existing reparse
        // points on it are rejected like those on the executable.
        if (slug is "counter-strike-source" or "counter-strike-16")
        {
            var content = LibraryPathPolicy.ResolveWithinRoot(root, "cstrike", false, false);
            if (!Directory.Exists(content))
            {
                throw new DownloadEngineException("game_counterstrike_content_missing");
            }
            LibraryPathPolicy.RejectExistingReparsePoints(content);
        }
        return root;
    }

    public static void ValidatePortableExecutable(string path)
    {
        LibraryPathPolicy.RejectExistingReparsePoints(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var reader = new BinaryReader(stream);
        // A file shorter than 0x44 bytes cannot hold the header offset field read below. The first
        // two bytes must be the DOS header signature.
        if (stream.Length < 0x44 || reader.ReadUInt16() != 0x5A4D)
        {
            throw new DownloadEngineException("game_installer_invalid_executable");
        }
        stream.Position = 0x3C;
        var peOffset = reader.ReadUInt32();
        // The PE header offset read from 0x3C must lie past the 0x40-byte DOS header and leave
        // room for a four-byte signature. With a 0x100-byte file, an offset of 0xFD is rejected
        // and 0xFC is accepted.
        if (peOffset < 0x40 || peOffset > stream.Length - 4)
        {
            throw new DownloadEngineException("game_installer_invalid_executable");
        }
        stream.Position = peOffset;
        // Only the PE signature is checked here; the machine type and the other header fields are
        // not inspected.
        if (reader.ReadUInt32() != 0x00004550)
        {
            throw new DownloadEngineException("game_installer_invalid_executable");
        }
    }
}
