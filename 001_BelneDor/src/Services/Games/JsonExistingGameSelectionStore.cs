/*
 * Two stores keep a single selected DayZ install path. The JSON store writes it through a uniquely
 * named temp file that is moved over the target. On load it turns any size, read, parse or schema
 * problem into null. The transient store keeps the path in memory, so it is gone with the
 * instance. Both store the path in full form.
 */
using System.IO;
using System.Text.Json;
namespace BelneDor.Services.Games;
internal sealed partial class JsonExistingGameSelectionStore : IExistingGameSelectionStore
{
    /// <summary>
    /// Written into every saved file and required on load; a file with any other value reads as no
    /// selection.
    /// </summary>
    private const int Schema = 1;
    private readonly string _path;

    public JsonExistingGameSelectionStore(string path)
    {
        // Resolved once, so later saves and loads use the same absolute file even if the working
        // directory changes.
        _path = Path.GetFullPath(path);
    }

    public void SaveDayZPath(string path)
    {
        var normalized = Path.GetFullPath(path);
        // Creates the parent folder first; a target with no directory part throws IOException
        // before anything is written.
        Directory.CreateDirectory(Path.GetDirectoryName(_path) ?? throw new IOException("selection_store_directory_invalid"));
        // A fresh GUID in the name, with FileMode.CreateNew, keeps two saves from writing into the
        // same temp file.
        var temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new ExistingGameSelection(Schema, normalized));
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                stream.Write(bytes);
                // WriteThrough and flushToDisk push the bytes out before the move.
                stream.Flush(flushToDisk: true);
            }
            // Replaces any earlier selection file with the temp file.
            File.Move(temp, _path, overwrite: true);
        }
        finally
        {
            Array.Clear(bytes);
            // After a successful move the temp file is gone; after a failure this removes it.
            // Delete errors are ignored so they do not replace the original exception.
            try { File.Delete(temp); } catch { }
        }
    }

    /// <summary>
    /// A missing, unreadable or malformed file, or one of another schema, reads as no selection.
    /// </summary>
    public string? LoadDayZPath()
    {
        try
        {
            // Files over 64 KiB are refused before their bytes are read into memory.
            if (!File.Exists(_path) || new FileInfo(_path).Length > 64 * 1024) return null;
            var selection = JsonSerializer.Deserialize<ExistingGameSelection>(File.ReadAllBytes(_path));
            // A schema-1 file holding a fully qualified path returns that path; an empty path or a
            // relative one such as "DayZ" yields null.
            return selection is { Schema: Schema, DayZInstallPath: { Length: > 0 } path } && Path.IsPathFullyQualified(path)
                ? path
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public void ClearDayZPath()
    {
        // Deleting when no file exists is not an error. I/O and access errors are swallowed, so
        // the file may remain afterward.
        try { File.Delete(_path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Shape of the JSON on disk; its property names come from these parameters.
    /// </summary>
    private sealed record ExistingGameSelection(int Schema, string DayZInstallPath);
}

/// <summary>
/// Keeps the path only in this instance; nothing is written to disk.
/// </summary>
internal sealed class TransientExistingGameSelectionStore : IExistingGameSelectionStore
{
    private string? _dayZPath;

    public string? LoadDayZPath()
    {
        return _dayZPath;
    }

    public void SaveDayZPath(string path)
    {
        // Normalizes like the JSON store, so both return full paths; an invalid path throws from
        // GetFullPath.
        _dayZPath = Path.GetFullPath(path);
    }

    public void ClearDayZPath()
    {
        _dayZPath = null;
    }
}
