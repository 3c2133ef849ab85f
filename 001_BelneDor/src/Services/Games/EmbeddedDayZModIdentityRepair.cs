/*
 * Checks and restores small identity metadata files for one specific DayZ server mod, using a
 * bundle of definitions read from an embedded JSON resource or a supplied stream. Applicable
 * matches an incoming package against that bundle. ValidateRoot pins the mod folder under the game
 * root. Inspect compares each expected file by size and SHA-256. RepairAsync first requires
 * Inspect, the game-stopped guard and a full hash check of the mod's addons binaries to pass, then
 * writes each missing file through a temporary file and a non-overwriting move, and checks the
 * result again with Inspect.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using BelneDor.Services.Downloads;
using Microsoft.Win32.SafeHandles;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace BelneDor.Services.Games;

internal sealed partial class EmbeddedDayZModIdentityRepair : IDayZModIdentityRepair
{
    internal const string ResourceName = "BelneDor.DayZ.IdentityMetadata.v1.json";
    private const int MaximumResourceBytes = 2 * 1024 * 1024;
    private readonly IDayZModMutationGuard _guard;
    private readonly Bundle _bundle;
    private readonly Dictionary<string,Definition> _mods;
    internal EmbeddedDayZModIdentityRepair(IDayZModMutationGuard guard)
    {
        // A missing manifest resource ends construction with a mod-manager error rather than
        // leaving an empty bundle.
        _guard = guard ?? throw new ArgumentNullException(nameof(guard));
        using var stream = typeof(EmbeddedDayZModIdentityRepair).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new DayZModManagerException("dayz_mod_identity_resource_invalid");
        (_bundle, _mods) = Load(stream);
    }
    /// <summary>
    /// Takes the metadata from a caller-supplied stream instead of the embedded resource, with the
    /// same guard check.
    /// </summary>
    internal EmbeddedDayZModIdentityRepair(Stream resource, IDayZModMutationGuard guard)
    {
        _guard = guard ?? throw new ArgumentNullException(nameof(guard));
        (_bundle,_mods) = Load(resource);
    }
    public DayZModIdentityHealth Inspect(OperatorTrustedZipPackage package, string gameRoot,
        string modRoot, IReadOnlyList<string> activeModFolders, CancellationToken token)
    {
        // Any package that does not match the bundle exactly is reported as NotApplicable before
        // the file system is touched.
        var mod = Applicable(package,activeModFolders);
        if(mod is null)return DayZModIdentityHealth.NotApplicable;
        // Inspection passes false, so both the Resource/<folder> and the legacy <folder> layouts
        // are accepted here, unlike in repair.
        var root = ValidateRoot(gameRoot,modRoot,mod.Folder,false);
        bool missing = false;
        foreach(var file in mod.Files)
        {
            token.ThrowIfCancellationRequested();
            var target = System.IO.Path.Combine(root,file.Name);
            // A directory sitting where a metadata file belongs cannot be repaired by writing a
            // file, so it counts as a conflict at once.
            if(System.IO.Directory.Exists(target))return DayZModIdentityHealth.Conflict;
            if(!System.IO.File.Exists(target)){missing=true;continue;}
            RejectReparse(target);
            using var stream = OpenNoFollow(target);
            // The length check runs first, so a file of the wrong size is rejected without
            // hashing. A wrong size or hash is a conflict, because repair never overwrites
            // existing content.
            if(stream.Length!=file.Payload.Length || !HashMatches(stream,file.Sha256))
                return DayZModIdentityHealth.Conflict;
            // Re-checked after hashing so that a reparse point swapped in during the read is still
            // caught.
            RejectReparse(target);
        }
        // Example: with three expected files, where two match and one is absent, the result is
        // Missing. If all three match, it is Ready.
        return missing?DayZModIdentityHealth.Missing:DayZModIdentityHealth.Ready;
    }
    public Task<int> RepairAsync(OperatorTrustedZipPackage package,string gameRoot,string modRoot,
        IReadOnlyList<string> activeModFolders,CancellationToken token)=>Task.Run(async () =>
    {
        var mod=Applicable(package,activeModFolders);
        if(mod is null)return 0;
        // Repair only accepts the managed Resource/<folder> location. The validated root is then
        // passed to Inspect as modRoot, so both checks see the same directory.
        var root=ValidateRoot(gameRoot,modRoot,mod.Folder,true);
        var before=Inspect(package,gameRoot,root,activeModFolders,token);
        if(before==DayZModIdentityHealth.Ready)return 0;
        if(before==DayZModIdentityHealth.Conflict)throw new DayZModManagerException("dayz_mod_identity_conflict");
        // The guard is checked before and after the slow binary verification, because the game
        // could start while the hashes are being computed.
        _guard.EnsureGameStopped(gameRoot);
        VerifyBinaryBaseline(root,mod,token);
        _guard.EnsureGameStopped(gameRoot);
        int written=0;
        foreach(var file in mod.Files)
        {
            token.ThrowIfCancellationRequested();
            _guard.EnsureGameStopped(gameRoot);
            // The whole set is re-inspected before each write, so a file that changed since the
            // previous iteration stops the run.
            if(Inspect(package,gameRoot,root,activeModFolders,token)==DayZModIdentityHealth.Conflict)
                throw new DayZModManagerException("dayz_mod_identity_conflict");
            var target=System.IO.Path.Combine(root,file.Name);
            // Files that already exist were already hash-checked by the Inspect call above, so
            // they are left alone and not counted.
            if(System.IO.File.Exists(target))continue;
            var temporary=System.IO.Path.Combine(root,".psplay-identity-"+
                Guid.NewGuid().ToString("N")+".tmp");
            bool createdTemporary=false;
            try
            {
                RejectReparse(root);
                // CreateNew fails if the randomly named temporary file already exists.
                // WriteThrough and the final flush to disk make the content durable before the
                // move makes it visible.
                await using(var output=new System.IO.FileStream(temporary,System.IO.FileMode.CreateNew,System.IO.FileAccess.Write,
                    System.IO.FileShare.None,4096,System.IO.FileOptions.WriteThrough|System.IO.FileOptions.Asynchronous))
                {
                    createdTemporary=true;
                    await output.WriteAsync(file.Payload,token).ConfigureAwait(false);
                    await output.FlushAsync(token).ConfigureAwait(false);
                    output.Flush(flushToDisk:true);
                }
                token.ThrowIfCancellationRequested();
                _guard.EnsureGameStopped(gameRoot);
                RejectReparse(root);
                if(System.IO.Directory.Exists(target))
                    throw new DayZModManagerException("dayz_mod_identity_conflict");
                try
                {
                    // overwrite:false means a file created by someone else between the checks and
                    // the move is never replaced.
                    System.IO.File.Move(temporary,target,overwrite:false);
                    written++;
                }
                catch(System.IO.IOException) when(System.IO.File.Exists(target))
                {
                    // The target appeared concurrently. It is accepted only if the full set still
                    // does not conflict, and it is not counted in written.
                    if(Inspect(package,gameRoot,root,activeModFolders,token)==DayZModIdentityHealth.Conflict)
                        throw new DayZModManagerException("dayz_mod_identity_conflict");
                }
                RejectReparse(target);
            }
            finally
            {
                // Only a temporary file created by this iteration is deleted. After a successful
                // move it no longer exists, so nothing is removed.
                if(createdTemporary && System.IO.File.Exists(temporary))
                {
                    RejectReparse(temporary);System.IO.File.Delete(temporary);
                }
            }
        }
        // Example: three expected files with one already present returns 2 only if all three now
        // hash correctly. Any other final state throws.
        if(Inspect(package,gameRoot,root,activeModFolders,token)!=DayZModIdentityHealth.Ready)
            throw new DayZModManagerException("dayz_mod_identity_conflict");
        return written;

    },token);

    [DllImport("kernel32.dll",EntryPoint="CreateFileW",CharSet=CharSet.Unicode,SetLastError=true)]
    private static extern SafeFileHandle CreateFileW(string name,uint access,uint share,nint security,
        uint creation,uint flags,nint template);
    private Definition? Applicable(OperatorTrustedZipPackage package,IReadOnlyList<string> active)
    {
        // Every condition must hold: server-mod kind, the bundle's server id, the ordinal slug
        // "dayz", a ModFolder that is in the active list, and the artifact id, version, absolute
        // download URL and archive size of the matching definition.
        if(!(package.Kind==OperatorTrustedZipKind.ServerMod &&
             package.GameServerId==_bundle.ServerId &&
             string.Equals(package.GameSlug,"dayz",StringComparison.Ordinal)
             && package.ModFolder is { } activeFolder &&active.Contains(activeFolder,StringComparer.Ordinal)
             && _mods.TryGetValue(package.ModFolder,out Definition? definition) &&
             package.ArtifactId==definition.ArtifactId && package.Version==definition.Version &&
             package.DownloadUri.AbsoluteUri==definition.DownloadUrl &&
             package.ExpectedSizeBytes==definition.ArchiveBytes)) return null;
        return definition;
    }
    private static string ValidateRoot(string gameRoot, string modRoot, string folder, bool managedOnly)
    {
        var game=LibraryPathPolicy.ValidateRoot(gameRoot);
        var mod=LibraryPathPolicy.ValidateRoot(modRoot);
        // Example: for folder F, the managed path is <game>/Resource/F and the legacy path is
        // <game>/F. Both are compared to the mod root case-insensitively.
        var managed=LibraryPathPolicy.ResolveWithinRoot(game,"Resource/"+folder,mustExist:false);
        var legacy=LibraryPathPolicy.ResolveWithinRoot(game,folder,mustExist:false);
        if(!string.Equals(mod,managed,StringComparison.OrdinalIgnoreCase) &&
           (managedOnly || !string.Equals(mod,legacy,StringComparison.OrdinalIgnoreCase)))
            throw new DayZModManagerException("dayz_mod_identity_conflict");
        // A layout that matches but points to a missing directory is reported as a source
        // mismatch, not a conflict.
        if(!System.IO.Directory.Exists(mod))
            throw new DayZModManagerException("dayz_mod_identity_source_mismatch");
        RejectReparse(mod);return mod;
    }
    private static void VerifyBinaryBaseline(string root,Definition definition,CancellationToken token)
    {
        // ToDictionary throws if two binaries share a Relative path under case-insensitive
        // comparison.
        var expected=definition.Binaries.ToDictionary(static file=>file.Relative,StringComparer.OrdinalIgnoreCase);
        var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var addons=LibraryPathPolicy.ResolveWithinRoot(root,"addons",mustExist:false);
        if(!System.IO.Directory.Exists(addons))
            throw new DayZModManagerException("dayz_mod_identity_source_mismatch");
        RejectReparse(addons);
        // The addons folder must be flat. The first subdirectory found is checked for reparse
        // points and then always fails the check.
        foreach(var directory in System.IO.Directory.EnumerateDirectories(addons))
        {
            RejectReparse(directory);
            throw new DayZModManagerException("dayz_mod_identity_source_mismatch");
        }
        var buffer=new byte[128*1024];
        foreach(var file in System.IO.Directory.EnumerateFiles(addons))
        {
            token.ThrowIfCancellationRequested();
            RejectReparse(file);
            var relative="addons/"+System.IO.Path.GetFileName(file);
            // Only .pbo and .bisign files are verified. Other files in addons are ignored.
            if(!relative.EndsWith(".pbo",StringComparison.OrdinalIgnoreCase) &&
               !relative.EndsWith(".bisign",StringComparison.OrdinalIgnoreCase))continue;
            // Each binary must be expected and seen only once. Together with the count check at
            // the end, this means the folder must hold exactly the expected set.
            if(!seen.Add(relative) || !expected.TryGetValue(relative,out var binary))
                throw new DayZModManagerException("dayz_mod_identity_source_mismatch");
            using var stream=OpenNoFollow(file);
            if(stream.Length!=binary.Bytes)
                throw new DayZModManagerException("dayz_mod_identity_source_mismatch");
            using var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long total=0;
            int read;
            while((read=stream.Read(buffer,0,buffer.Length))>0)
            {
                // The running total is checked for overflow and compared with the expected size
                // again, in case the file changes length while it is being read.
                token.ThrowIfCancellationRequested();total=checked(total+read);
                hash.AppendData(buffer,0,read);
            }
            if(total!=binary.Bytes || !CryptographicOperations.FixedTimeEquals(
               hash.GetHashAndReset(),Convert.FromHexString(binary.Sha256)))
                throw new DayZModManagerException("dayz_mod_identity_source_mismatch");
            RejectReparse(file);
        }
        if(seen.Count!=expected.Count)
            throw new DayZModManagerException("dayz_mod_identity_source_mismatch");
    }
    private static bool ValidHash(string? value)=>value is not null &&
        System.Text.RegularExpressions.Regex.IsMatch(value,"^[A-Fa-f0-9]{64}$");
    /// <summary>
    /// Hashes from the stream's current position. Callers pass a freshly opened stream, so the
    /// whole file is covered.
    /// </summary>
    private static bool HashMatches(Stream input, string expected)
        =>CryptographicOperations.FixedTimeEquals(SHA256.HashData(input), Convert.FromHexString(expected));
    private static void RejectReparse(string path)
        =>LibraryPathPolicy.RejectExistingReparsePoints(path);
    private static System.IO.FileStream OpenNoFollow(string path)
    {
        RejectReparse(path);
        // The Win32 constants ask for read access with read-only sharing, an existing file only,
        // and flags that open a reparse point itself rather than its target, plus sequential-scan
        // reading.
        var file = CreateFileW(DayZModContentHasher.NativeReadPath(path),0x8000_0000u,
            0x0000_0001u,nint.Zero,3u,0x00200000u|0x08000000u,nint.Zero);
        if (file.IsInvalid)
        {
            // The last Win32 error is read before the handle is disposed, so the inner exception
            // reports the failing open.
            int error = Marshal.GetLastWin32Error();file.Dispose();
            throw new System.IO.IOException("Identity source cannot be safely opened.",
                new System.ComponentModel.Win32Exception(error));
        }
        try
        {
            return new System.IO.FileStream(file,System.IO.FileAccess.Read,128*1024,false);
        }
        catch
        {
            // If the FileStream cannot be built, the native handle is released here, because no
            // stream owns it yet.
            file.Dispose();throw;
        }
    }
    private sealed record Bundle(int SchemaVersion, Guid ServerId, Definition[] Mods);
    private sealed record Definition(Guid ArtifactId,string Folder,string Version,string DownloadUrl,
        long? ArchiveBytes,Metadata[] Files,Binary[] Binaries)
    {
        public string DownloadUrl{get;set;}=DownloadUrl;
    }
    private sealed record Metadata(string Name,string Base64,string Sha256)
    {
        /// <summary>
        /// Payload starts empty and can be set. Inspect and RepairAsync use it as both the expected
        /// length and the bytes to write, so it must be filled in before use.
        /// </summary>
        public byte[] Payload{get;set;}=[];
    }
    private sealed record Binary(string Relative,long Bytes,string Sha256);
}
