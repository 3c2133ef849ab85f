/*
 * Installs a folder add-on over a game directory so that base files it overwrites can be put back
 * later, and uninstalls it again. ActivateAsync compares the staged add-on with the files
 * currently in the target folder and with the previous install's receipt. It copies files that
 * must survive into the staging folder and backs up base files it will overwrite into a fresh
 * originals folder. It then writes a new receipt into staging before handing the swap to
 * OperatorTrustedZipInstaller.ActivateAddon. RemoveAsync reads that receipt to undo an install,
 * and rolls back its own moves if any step fails.
 */
using System.IO;
using System.Text.Json;

namespace BelneDor.Services.Downloads;

internal static partial class OperatorTrustedAddonOverlay
{
    internal const int MaximumReceiptBytes = 2 * 1024 * 1024;
    /// <summary>
    /// Snake-case naming makes a property such as OwnedFiles appear as "owned_files" in the receipt
    /// JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    /// <summary>
    /// OwnedFiles lists every file the add-on supplied. OriginalFiles lists the subset that
    /// replaced a base file, and each of those has a backup under OriginalsRelativePath.
    /// </summary>
    internal sealed record Receipt(int Schema, Guid ArtifactId, string GameSlug, string Version, string AddonTargetRelativePath, string? OriginalsRelativePath, string[] OwnedFiles, string[] OriginalFiles);
    public static async Task<OperatorTrustedZipAddonInstallResult> ActivateAsync(string gameRoot,string stagedAddon,OperatorTrustedZipPackage package,IDiskSpaceProbe disk,DownloadEngineOptions options,IProgress<PackageTransferProgress>? progress,CancellationToken token)
    {
        var target=Resolve(gameRoot,package.AddonTargetRelativePath);
        if(File.Exists(target))throw new DownloadEngineException("game_addon_target_invalid");
        var previous=ReadReceipt(gameRoot,target,package,false);
        var incoming=Files(stagedAddon,options.MaximumZipEntries).ToArray();
        // Names starting with ".psplay-" are kept for the receipt and backup folders, so an
        // archive that carries one anywhere in its path is rejected.
        if(incoming.Length==0||incoming.Any(path=>path.Split('/').Any(part=>part.StartsWith(".psplay-",StringComparison.OrdinalIgnoreCase))))throw new DownloadEngineException("game_addon_archive_shape_invalid");
        var incomingSet=new HashSet<string>(incoming,StringComparer.OrdinalIgnoreCase);
        var previousOwned=new HashSet<string>(previous?.OwnedFiles??[],StringComparer.OrdinalIgnoreCase);
        var previousOriginal=new HashSet<string>(previous?.OriginalFiles??[],StringComparer.OrdinalIgnoreCase);
        var oldOriginalRoot=previous?.OriginalsRelativePath is {} old?Resolve(gameRoot,old):null;
        // The limit is four times the archive limit because the folder may also hold files the
        // user added on top of the add-on.
        var activeFiles=Directory.Exists(target)?Files(target,options.MaximumZipEntries*4).ToArray():Array.Empty<string>();
        // A file that is in the live folder but not in the new archive is handled in one of three
        // ways. An old add-on file that had replaced a base file gets that base file back from the
        // old backup. Any other old add-on file is dropped. A file the add-on never owned is
        // copied so that it survives the swap.
        var removals=new List<(string Source,string Relative)>();foreach(var file in activeFiles)if(!file.Equals(".psplay-addon.json",StringComparison.OrdinalIgnoreCase)&&!incomingSet.Contains(file))
        {
            if(previousOwned.Contains(file)){if(previousOriginal.Contains(file))removals.Add((Resolve(oldOriginalRoot!,file),file));}
            else removals.Add((Resolve(target,file),file));
        }
        // Also restores backed-up base files that the user deleted from the live folder, as long
        // as the new add-on no longer covers them.
        foreach(var file in previousOriginal.Where(file=>!incomingSet.Contains(file)&&!activeFiles.Contains(file,StringComparer.OrdinalIgnoreCase)))removals.Add((Resolve(oldOriginalRoot!,file),file));
        var originals=new List<(string Source,string Relative)>();
        // If the old install had already backed up a file's base version, that backup is carried
        // forward. The current file would only be the old add-on's copy.
        foreach(var file in incoming)if(previousOriginal.Contains(file))originals.Add((Resolve(oldOriginalRoot!,file),file));
        else if(!previousOwned.Contains(file)&&File.Exists(Resolve(target,file)))originals.Add((Resolve(target,file),file));
        // The space check covers both copy passes. For example, 40 MB to preserve plus 10 MB of
        // originals means 50 MB must be free beyond DiskReserveBytes.
        var needed=removals.Concat(originals).Sum(item=>CheckedFileSize(item.Source));PackageFileSafety.EnsureAvailableSpace(disk,gameRoot,needed,options.DiskReserveBytes);
        // A new GUID for each run keeps the new backup folder apart from the one the previous
        // receipt points to, which is still needed until the swap succeeds.
        var originalsRelative=$".psplay-addon-originals/{package.ArtifactId:N}/{Guid.NewGuid():N}";var originalRoot=Resolve(gameRoot,originalsRelative);var committed=false;
        try
        {
            long copied=0;
            // Preserved files are copied into staging, so they appear in the live folder after
            // activation. They are not listed in the receipt's OwnedFiles, so a later uninstall
            // leaves them alone.
            foreach(var (source,relative)in removals){await CopyAsync(source,Resolve(stagedAddon,relative),token).ConfigureAwait(false);copied+=CheckedFileSize(source);Report(progress,package,copied,needed);}
            foreach(var (source,relative)in originals){await CopyAsync(source,Resolve(originalRoot,relative),token).ConfigureAwait(false);copied+=CheckedFileSize(source);Report(progress,package,copied,needed);}
            var receiptBytes=JsonSerializer.SerializeToUtf8Bytes(new Receipt(2,package.ArtifactId,package.GameSlug,package.Version,package.AddonTargetRelativePath,originals.Count==0?null:originalsRelative,incoming,originals.Select(item=>item.Relative).ToArray()),JsonOptions);if(receiptBytes.Length>MaximumReceiptBytes)throw new DownloadEngineException("game_addon_receipt_invalid");
            // CreateNew makes the write fail if the archive somehow supplied a receipt.
            // WriteThrough and Flush(true) put the receipt on disk before the swap relies on it.
            await using(var receiptFile=new FileStream(Resolve(stagedAddon,".psplay-addon.json"),FileMode.CreateNew,FileAccess.Write,FileShare.None,16*1024,FileOptions.Asynchronous|FileOptions.WriteThrough))
            {await receiptFile.WriteAsync(receiptBytes,token).ConfigureAwait(false);await receiptFile.FlushAsync(token).ConfigureAwait(false);receiptFile.Flush(true);}
            token.ThrowIfCancellationRequested();
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            LibraryPathPolicy.RejectExistingReparsePoints(target);
            progress?.Report(new(package.ArtifactId,
                PackageTransferStage.Activating,
                "add-on",
                1,
                1,
                1,
                1));
            // Once ActivateAddon returns, the new backup folder is referenced by the live receipt
            // and must not be deleted, so committed is set straight away.
            var previousRecovery=OperatorTrustedZipInstaller.ActivateAddon(gameRoot,stagedAddon,target,package.ArtifactId);committed=true;
            // The previous folder is removed only if deletion is possible. If it fails, its path
            // is returned in the result.
            if(previousRecovery!=null&&TryDelete(gameRoot,previousRecovery))previousRecovery=null;
            if(oldOriginalRoot!=null)TryDelete(gameRoot,oldOriginalRoot);
            progress?.Report(new(package.ArtifactId,
                PackageTransferStage.Completed,
                "add-on",
                1,
                1,
                1,
                1));
            return new(package,gameRoot,target,previousRecovery,package.AddonTargetRelativePath);
        }
        finally{if(!committed)TryDelete(gameRoot,originalRoot);}
    }

    public static async Task<string> RemoveAsync(string gameRoot,string target,OperatorTrustedZipPackage package,Receipt receipt,CancellationToken token)
    {
        // Nothing is deleted outright. Add-on files and the receipt are moved into a new
        // uninstalled folder, which is returned to the caller.
        var recovery=Resolve(gameRoot,$".psplay-addon-uninstalled/{package.ArtifactId:N}/{Guid.NewGuid():N}");var originals=receipt.OriginalsRelativePath is {} relative?Resolve(gameRoot,relative):null;
        var originalFiles=new HashSet<string>(receipt.OriginalFiles,StringComparer.OrdinalIgnoreCase);
        var moved=new List<(string Destination,string Source)>();var restored=new List<string>();
        try
        {
            foreach(var owned in receipt.OwnedFiles)
            {
                // The tuple holds the live path first and the recovery path second. The rollback
                // below depends on that order.
                token.ThrowIfCancellationRequested();var file=Resolve(target,owned);if(File.Exists(file)){var destination=Resolve(recovery,owned);Directory.CreateDirectory(Path.GetDirectoryName(destination)!);File.Move(file,destination);moved.Add((file,destination));}
                // The path is recorded before the copy, so a failed copy is still cleaned up
                // during rollback.
                if(originalFiles.Contains(owned)){restored.Add(file);await CopyAsync(Resolve(originals!,owned),file,token).ConfigureAwait(false);}
            }
            var receiptFile=Resolve(target,".psplay-addon.json");Directory.CreateDirectory(recovery);File.Move(receiptFile,Resolve(recovery,".psplay-addon.json"));if(originals!=null)TryDelete(gameRoot,originals);
            return recovery;
        }
        catch
        {
            // Rollback runs in reverse order. It first deletes the restored base files, then moves
            // each add-on file from recovery back to its live path.
            foreach(var restored_file in restored.AsEnumerable().Reverse())PackageFileSafety.DeleteRegularFile(restored_file);
            foreach(var(destination,source)in moved.AsEnumerable().Reverse()){File.Move(source,destination);}
            throw;
        }
    }

    /// <summary>
    /// Walks the tree depth-first with an explicit stack and yields file paths relative to root
    /// with forward slashes. Directories do not count toward the maximum. The iterator is lazy, so
    /// the limit and reparse-point errors appear while enumerating, such as inside ToArray.
    /// </summary>
    private static IEnumerable<string>Files(string root,int maximum)
    {
        var pending=new Stack<string>();pending.Push(root);int count=0;
        while(pending.TryPop(out var directory))
        {
            LibraryPathPolicy.RejectExistingReparsePoints(directory);
            foreach(var entry in Directory.EnumerateFileSystemEntries(directory)){LibraryPathPolicy.RejectExistingReparsePoints(entry);if(Directory.Exists(entry))pending.Push(entry);else if(++count>maximum)throw new DownloadEngineException("zip_entry_limit_exceeded");else{var relative=Path.GetRelativePath(root,entry).Replace('\\', '/');Resolve(root,relative);yield return relative;}}
        }
    }
    private static string Resolve(string root,string relative){var value=LibraryPathPolicy.ResolveWithinRoot(root,relative);LibraryPathPolicy.RejectExistingReparsePoints(value);return value;}
    private static long CheckedFileSize(string path){LibraryPathPolicy.RejectExistingReparsePoints(path);return new FileInfo(path).Length;}
    /// <summary>
    /// CreateNew makes the copy fail rather than overwrite an existing file. Flush(true) pushes the
    /// data to disk before the caller goes on.
    /// </summary>
    private static async Task CopyAsync(string source,string destination,CancellationToken token){
        LibraryPathPolicy.RejectExistingReparsePoints(source);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        LibraryPathPolicy.RejectExistingReparsePoints(destination);
        await using var input=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read,128*1024,FileOptions.Asynchronous|FileOptions.SequentialScan);
        await using var output=new FileStream(destination,FileMode.CreateNew,FileAccess.Write,FileShare.None,128*1024,FileOptions.Asynchronous|FileOptions.SequentialScan);
        await input.CopyToAsync(output,token).ConfigureAwait(false);
        await output.FlushAsync(token).ConfigureAwait(false);
        output.Flush(true);
    }
    /// <summary>
    /// Only file-system and engine errors are turned into false. Any other exception still
    /// propagates.
    /// </summary>
    private static bool TryDelete(string root,string path){try{PackageFileSafety.DeleteTree(root,path);return true;}catch(Exception ex)when(ex is IOException or UnauthorizedAccessException or DownloadEngineException){return false;}}
    private static void Report(IProgress<PackageTransferProgress>? progress,OperatorTrustedZipPackage package,long done,long total)=>progress?.Report(new(package.ArtifactId,PackageTransferStage.Installing,"preserving base files",done,total,done,total));
}
