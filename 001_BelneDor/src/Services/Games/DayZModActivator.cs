using BelneDor.Core.Distribution;
using BelneDor.Services.Downloads;

namespace BelneDor.Services.Games;

/// <summary>
/// Swaps a verified staged mod folder into Resource/@Folder. The folder it replaces is first moved
/// to .psplay-mod-rollback/{server}/{slug}/@Folder and moved back when the swap fails; after a crash
/// in between, Reconcile puts it back.
/// </summary>
internal sealed class DayZModActivator : IDayZModActivator
{
    public void Activate(string gameRoot, string stagedMod, Guid serverId, ServerModEntry mod)
    {
        var root = LibraryPathPolicy.ValidateRoot(gameRoot);
        var staged = LibraryPathPolicy.ValidateRoot(stagedMod);
        var target = DayZResourceLayout.ResolveModReadOnly(root, mod.Folder);
        var rollback = LibraryPathPolicy.ResolveWithinRoot(root, RollbackRelative(serverId, mod.Slug) + "/" + mod.Folder);
        try
        {
            if (!Directory.Exists(staged)) throw new DayZModManagerException("dayz_mod_activation_failed");
            LibraryPathPolicy.RejectExistingReparsePoints(staged);
            if (File.Exists(target) || Directory.Exists(rollback))
                throw new DayZModManagerException("dayz_mod_activation_failed");
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            LibraryPathPolicy.RejectExistingReparsePoints(Path.GetDirectoryName(target)!);
            var replaced = false;
            if (Directory.Exists(target))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(rollback)!);
                Directory.Move(target, rollback);
                replaced = true;
            }
            try { Directory.Move(staged, target); }
            catch
            {
                if (replaced) Directory.Move(rollback, target);
                throw;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or DownloadEngineException)
        {
            throw new DayZModManagerException("dayz_mod_activation_failed", exception);
        }
    }

    internal static string RollbackRelative(Guid serverId, string slug) => $".psplay-mod-rollback/{serverId:N}/{slug}";

    /// <summary>
    /// Settles swaps a crash left half done for one server: a rollback copy whose mod folder is
    /// gone is moved back, and one whose swap finished is deleted. Returns how many were settled.
    /// </summary>
    internal static int Reconcile(string gameRoot, Guid serverId)
    {
        var root = LibraryPathPolicy.ValidateRoot(gameRoot);
        var parent = LibraryPathPolicy.ResolveWithinRoot(root, $".psplay-mod-rollback/{serverId:N}");
        if (!Directory.Exists(parent)) return 0;
        var settled = 0;
        foreach (var slug in Directory.EnumerateDirectories(parent))
        {
            LibraryPathPolicy.RejectExistingReparsePoints(slug);
            foreach (var saved in Directory.EnumerateDirectories(slug))
            {
                var target = DayZResourceLayout.ResolveModReadOnly(root, Path.GetFileName(saved));
                if (!Directory.Exists(target)) Directory.Move(saved, target);
            }
            PackageFileSafety.DeleteTree(root, slug);
            settled++;
        }
        return settled;
    }
}
