using System.IO;
using System.Text.Json;
using BelneDor.Core.Models;
using BelneDor.Core.Parsing;

namespace BelneDor.Services;

/// <summary>
/// The tunnel profiles, one JSON list sealed with DPAPI for the current user in tunnels.bin. A
/// write goes to tunnels.bin.new first and then replaces the store.
/// </summary>
public sealed class DpapiTunnelProfileStore
{
    /// <summary>
    /// Same cap as the migration's archive copy.
    /// </summary>
    private const int MaximumBytes = 8 * 1024 * 1024;
    private const string Purpose = "PS Play tunnel profiles";
    private readonly string _path;

    public DpapiTunnelProfileStore()
        : this(Path.Combine(ProductPaths.DataDirectory, "tunnels.bin")) {}

    public DpapiTunnelProfileStore(string path) => _path = Path.GetFullPath(path);

    /// <summary>
    /// Every stored profile is parsed again under the current rules, so one that no longer passes
    /// fails the whole load.
    /// </summary>
    public IReadOnlyList<TunnelProfile> Load()
    {
        var parser = new TunnelConfigurationParser();
        return LoadAllForMigration().Select(parser.RevalidateStored).ToArray();
    }

    /// <summary>
    /// The records as stored, custom and managed alike, without revalidation. A missing store is
    /// empty.
    /// </summary>
    public IReadOnlyList<TunnelProfile> LoadAllForMigration()
    {
        if (!File.Exists(_path)) return [];
        var sealedBytes = File.ReadAllBytes(_path);
        if (sealedBytes.Length is < 1 or > MaximumBytes) throw new InvalidDataException("tunnel_store_invalid");
        var plain = DpapiCurrentUserProtector.Unprotect(sealedBytes);
        try { return JsonSerializer.Deserialize<TunnelProfile[]>(plain) ?? throw new InvalidDataException("tunnel_store_invalid"); }
        finally { Array.Clear(sealedBytes); Array.Clear(plain); }
    }

    public void Save(IEnumerable<TunnelProfile> profiles)
    {
        var directory = Path.GetDirectoryName(_path) ?? throw new InvalidOperationException("tunnel_store_path_invalid");
        Directory.CreateDirectory(directory);
        var plain = JsonSerializer.SerializeToUtf8Bytes(profiles.ToArray());
        var sealedBytes = DpapiCurrentUserProtector.Protect(plain, Purpose);
        var pending = _path + ".new";
        try
        {
            if (sealedBytes.Length > MaximumBytes) throw new InvalidDataException("tunnel_store_too_large");
            using (var output = new FileStream(pending, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                output.Write(sealedBytes);
                output.Flush(flushToDisk: true);
            }
            CurrentUserAcl.ApplyToFile(pending);
            File.Move(pending, _path, overwrite: true);
        }
        finally
        {
            Array.Clear(plain);
            Array.Clear(sealedBytes);
            if (File.Exists(pending)) File.Delete(pending);
        }
    }
}
