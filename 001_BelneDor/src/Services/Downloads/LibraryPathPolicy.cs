using System.IO;

namespace BelneDor.Services.Downloads;

/// <summary>
/// Path rules for library, cache and game folders: a root is a fully qualified path, a resolved
/// path lies strictly inside its root, and an existing reparse point on a path is refused.
/// </summary>
internal static class LibraryPathPolicy
{
    public static string ValidateRoot(string root)
    {
        // Relative and drive-relative forms such as "C:games" are refused.
        if (string.IsNullOrWhiteSpace(root) || !Path.IsPathFullyQualified(root))
            throw new DownloadEngineException("invalid_library_root");
        return Path.GetFullPath(root);
    }

    /// <summary>
    /// Relative paths use '/' or '\'. The result never equals the root itself and carries no
    /// trailing separator.
    /// </summary>
    public static string ResolveWithinRoot(
        string root, string relativePath, bool allowReparsePoint = false, bool mustExist = false)
    {
        var prefix = Path.TrimEndingDirectorySeparator(ValidateRoot(root)) + Path.DirectorySeparatorChar;
        if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath))
            throw new DownloadEngineException("path_outside_root");
        // GetFullPath folds "." and ".." first, so the prefix test sees where the path really
        // lands. The separator at the end of the prefix keeps a sibling such as "games2" out.
        var path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Path.Combine(prefix, relativePath)));
        if (path.Length <= prefix.Length || !path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new DownloadEngineException("path_outside_root");
        if (!allowReparsePoint) RejectExistingReparsePoints(path);
        if (mustExist && !File.Exists(path) && !Directory.Exists(path))
            throw new DownloadEngineException("path_missing");
        return path;
    }

    /// <summary>
    /// Checks the path and every ancestor that exists; parts that do not exist yet are skipped.
    /// </summary>
    public static void RejectExistingReparsePoints(string path)
    {
        for (var current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            FileAttributes attributes;
            try { attributes = File.GetAttributes(current); }
            catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException) { continue; }
            if ((attributes & FileAttributes.ReparsePoint) != 0)
                throw new DownloadEngineException("reparse_point_rejected");
        }
    }
}
