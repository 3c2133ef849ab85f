using BelneDor.Core.Distribution;

namespace BelneDor.Services.Downloads;

/// <summary>
/// The relative paths already taken in one staging tree, compared without case as Windows does.
/// A path can be claimed once, as a file or as a directory, and never under a claimed file.
/// </summary>
internal sealed class StagingPathClaims(bool disallowReservedNames)
{
    private readonly HashSet<string> _files = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _directories = new(StringComparer.OrdinalIgnoreCase);

    public void ClaimFile(string relativePath)
    {
        var path = Validate(relativePath);
        ClaimParents(path);
        if (_directories.Contains(path) || !_files.Add(path)) throw new DownloadEngineException("staging_path_conflict");
    }

    public void ClaimDirectory(string relativePath)
    {
        var path = Validate(relativePath);
        ClaimParents(path);
        if (_files.Contains(path)) throw new DownloadEngineException("staging_path_conflict");
        _directories.Add(path);
    }

    private void ClaimParents(string path)
    {
        for (var slash = path.IndexOf('/'); slash > 0; slash = path.IndexOf('/', slash + 1))
        {
            var parent = path[..slash];
            if (_files.Contains(parent)) throw new DownloadEngineException("staging_path_conflict");
            _directories.Add(parent);
        }
    }

    /// <summary>
    /// '/'-separated, no root, drive, "." or ".." segment. With reserved names disallowed, every
    /// segment must also be a name Windows keeps as written (no CON, NUL, trailing dot or space).
    /// </summary>
    private string Validate(string relativePath)
    {
        if (string.IsNullOrEmpty(relativePath) || relativePath.Length > 1024 || relativePath[0] == '/' ||
            relativePath.IndexOf('\\') >= 0 || relativePath.IndexOf(':') >= 0 || relativePath.Any(char.IsControl) ||
            relativePath.Split('/').Any(segment => segment is "" or "." or ".."))
            throw new DownloadEngineException("zip_entry_path_invalid");
        if (disallowReservedNames)
        {
            try { PortableRelativePath.Validate(relativePath, "staging_path"); }
            catch (DownloadManifestException error) { throw new DownloadEngineException("zip_entry_path_invalid", false, error); }
        }
        return relativePath;
    }
}
