using System.IO;
using System.Security.Cryptography;
using BelneDor.Core.Security;
using BelneDor.Services.Downloads;

namespace BelneDor.Services.Games;

/// <summary>
/// Checks the fixed DayZ 1.30 files and requires a full reinstall when they do not match.
/// </summary>
internal sealed class DayZ130PatchService : IDayZCoreScriptsRepair
{
    /// <summary>
    /// Reported by InstalledVersion only when the files are current.
    /// </summary>
    internal const string Version = "1.30.164200";
    internal const string ManifestHash =
        "6a53ae090b9018f43848f6cb425dd135357a01fd1d08b30278caf81618634f1a";
    internal static readonly Guid ArtifactId = new("b32413ee-4740-427f-bf24-2201a43c1300");
    /// <summary>
    /// Order matters: index 3 must stay steam_api64.dll for DayZ130Installation.RuntimeFile.
    /// </summary>
    internal static readonly GuardProtectedFile[] CriticalFiles =
    [
        new("dta/scripts.pbo", 14_366_572L,
            "ff0ad7ee5297c75da74364569a830bc0223315c0131579a0c11a7875d64cb2e2"),
        new("dta/scripts.pbo.dayz.bisign", 557L,
            "cffa2f46cf6a9f0f1549db2031dabd6e1423809e11a832b5094a86ddd28b8520"),
        new("DayZ_x64.exe", 25_952_824L,
            "c6709ece5468fadeb7eda085355a7dc5157601ddc589fb2beac6f5726a99f933"),
        new("steam_api64.dll", 298_856L,
            "a44e5537939ae4eebc69000589aa9b2437a667813a1657cc779198bae9b815a9"),
    ];

    internal DayZ130PatchService(OperatorTrustedZipDownloader? downloader, string cache,
        IDayZModMutationGuard? guard = null)
    { }

    /// <summary>
    /// A missing file or a size mismatch returns false without hashing. Path policy violations
    /// throw.
    /// </summary>
    internal static bool Matches(string root, GuardProtectedFile file)
    {
        string path = LibraryPathPolicy.ResolveWithinRoot(root, file.Path,
            allowReparsePoint: false);
        LibraryPathPolicy.RejectExistingReparsePoints(path);
        if (!File.Exists(path) || new FileInfo(path).Length != file.SizeBytes) return false;
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(SHA256.HashData(stream)).Equals(file.Sha256,
            StringComparison.OrdinalIgnoreCase);
    }

    internal static bool IsCurrent(string root) => DayZ130Installation.IsCurrent(root);

    internal static string? InstalledVersion(string? executable)
    {
        // The executable's directory is taken as the game root. Any failure reads as not
        // installed.
        try { return executable is not null && Path.GetDirectoryName(executable) is { } root &&
            IsCurrent(root) ? Version : null; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or DownloadEngineException or ArgumentException) { return null; }
    }

    public DayZCoreScriptsHealth Inspect(Guid serverId, string gameRoot, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Only that one server needs these files. Every other server is reported not applicable.
        if (serverId != EmbeddedDayZCoreScriptsRepair.TorriRenServerId)
            return DayZCoreScriptsHealth.NotApplicable;
        return IsCurrent(gameRoot) ? DayZCoreScriptsHealth.Ready : DayZCoreScriptsHealth.Required;
    }

    /// <summary>
    /// Other servers complete with 0 and their files are not touched.
    /// </summary>
    public Task<int> RepairAsync(Guid serverId, string gameRoot, CancellationToken token) =>
        serverId == EmbeddedDayZCoreScriptsRepair.TorriRenServerId
            ? ApplyAsync(gameRoot, null, token) : Task.FromResult(0);

    /// <summary>
    /// Nothing is patched. This returns 0 when the files are current and otherwise demands a full
    /// reinstall.
    /// </summary>
    internal Task<int> ApplyAsync(string gameRoot, IProgress<PackageTransferProgress>? progress,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (IsCurrent(LibraryPathPolicy.ValidateRoot(gameRoot))) return Task.FromResult(0);
        throw new DayZModManagerException("dayz_full_reinstall_required");
    }
}
