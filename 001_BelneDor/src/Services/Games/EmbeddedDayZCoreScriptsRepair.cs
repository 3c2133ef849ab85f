/*
 * Installs an embedded replacement for the DayZ core script archive and its signature in the
 * game's dta folder, and only for one fixed server id. Inspect hashes the installed pair to report
 * Ready, Conflict or Required. RepairAsync first activates the mutation guard, requires the live
 * archive to still carry the expected previous hash, and extracts and verifies the embedded zip
 * into a sibling staging folder. It then confirms the live files are unchanged, moves both files
 * into place and verifies them again. Files are hashed through a reparse-point check and a handle
 * opened by a native call.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Diagnostics.CodeAnalysis;
using BelneDor.Core.Security;
using BelneDor.Services.Downloads;
using Microsoft.Win32.SafeHandles;

namespace BelneDor.Services.Games;

internal sealed class EmbeddedDayZCoreScriptsRepair : IDayZCoreScriptsRepair
{
    /// <summary>
    /// Only this server id gets the repair; Inspect reports NotApplicable for any other id.
    /// </summary>
    internal static readonly Guid TorriRenServerId = Guid.Parse("757298a3-842c-462c-90cb-440c96859522");
    internal const string ResourceName = "BelneDor.DayZ.TorriRenCoreScripts.v1.zip";
    private static readonly FileDefinition[] ProductionFiles =
    [
        new("scripts.pbo", 13_010_517,
            "1B38ED07696E72352953EF5AB5CD023596B13245CF3325F92D1FC3FBD28C6409"),
        new("scripts.pbo.dayz.bisign", 557,
            "EBD00F969FF9ACCC713C07E8D04679DC3EBB6373046276ACBF40139D9F31C506")
    ];

    /// <summary>
    /// Exposes the production pair to the guard as paths relative to the game root, each prefixed
    /// with "dta/" and carrying its expected size and hash.
    /// </summary>
    internal static IReadOnlyList<GuardProtectedFile> GuardIntegrityFiles =>
        Array.AsReadOnly(ProductionFiles.Select(file =>
            new GuardProtectedFile("dta/" + file.Name, file.Bytes, file.Sha256)).ToArray());

    private readonly IDayZModMutationGuard _guard;
    private readonly Func<Stream> _resource;
    private readonly FileDefinition[] _files;
    private readonly string _previousPboHash;
    private readonly Action<int>? _afterActivation;

    /// <summary>
    /// Production wiring: the stream factory reads the embedded zip and throws the resource-invalid
    /// error when the manifest resource is absent.
    /// </summary>
    internal EmbeddedDayZCoreScriptsRepair(IDayZModMutationGuard guard)
        : this(guard,
            () => typeof(EmbeddedDayZCoreScriptsRepair).Assembly.GetManifestResourceStream(ResourceName)
                ?? throw new DayZModManagerException("dayz_core_patch_resource_invalid"),
            ProductionFiles,
            "7851F98304D640F085B3188B2D8011C64D7E12A3BB379D7E193042D60CFE6B54")
    {
    }

    internal EmbeddedDayZCoreScriptsRepair(
        IDayZModMutationGuard guard,
        Func<Stream> resource,
        FileDefinition[] files,
        string previousPboHash,
        Action<int>? afterActivation = null)
    {
        _guard = guard;
        _resource = resource;
        // The pair must be exactly scripts.pbo then its signature, in that order, because Inspect
        // and RepairAsync index them as 0 and 1. Each size must fall in 1..16_777_216 and each
        // hash must be 64 characters, the length Convert.ToHexString gives for SHA-256.
        if (files.Length != 2
            || files[0].Name != "scripts.pbo"
            || files[1].Name != "scripts.pbo.dayz.bisign"
            || files.Any(file => file.Bytes is < 1 or > 16_777_216 || file.Sha256.Length != 64))
            throw new ArgumentException("Only the exact core compatibility pair is allowed.", nameof(files));
        _files = files;
        _previousPboHash = previousPboHash;
        _afterActivation = afterActivation;
    }

    public DayZCoreScriptsHealth Inspect(Guid serverId, string gameRoot, CancellationToken token)
    {
        if (serverId != TorriRenServerId) return DayZCoreScriptsHealth.NotApplicable;
        var dta = DtaRoot(gameRoot);
        var pbo = Identity(Target(dta, _files[0]), token);
        var signature = Identity(Target(dta, _files[1]), token);
        if (Matches(pbo, _files[0]) && Matches(signature, _files[1])) return DayZCoreScriptsHealth.Ready;
        // Conflict means an archive is present that is neither the target nor the known previous
        // build. A missing archive, a previous-build archive, or a correct archive with a wrong
        // signature all yield Required.
        return pbo is not null && !Matches(pbo, _files[0]) && pbo.Sha256 != _previousPboHash
            ? DayZCoreScriptsHealth.Conflict
            : DayZCoreScriptsHealth.Required;
    }

    public Task<int> RepairAsync(Guid serverId, string gameRoot, CancellationToken token) =>
        Task.Run(async () =>
        {
            var guardResult = await _guard.ActivateAsync(serverId, gameRoot, token).ConfigureAwait(false);
            // The hook receives the guard's reconciled count before any file work starts.
            _afterActivation?.Invoke(guardResult.reconciled);
            string dta = DtaRoot(gameRoot), stage = "";
            try
            {
                var before = _files.Select(file => Identity(Target(dta, file), token)).ToArray();
                // A missing archive also fails here, since null never equals the previous hash. A
                // signature that already matches the target is treated as a conflict as well.
                if (before[0]?.Sha256 != _previousPboHash
                    || before[1] is not null && Matches(before[1], _files[1]))
                    throw new DayZModManagerException("dayz_core_patch_conflict");
                // Staging sits beside dta under the same parent, with a random 32-hex-digit
                // suffix, so parallel runs never share a folder.
                stage = Path.Join(Path.GetDirectoryName(dta), "dtasetup2." + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(stage);
                await StageAsync(stage, token).ConfigureAwait(false);
                // Rehashes the live files after the slow extraction and throws a conflict if
                // either changed, appeared or vanished in the meantime.
                EnsureUnchanged(dta, before, token);
                // Moves run in reverse order: the signature lands first and the archive last, each
                // overwriting any existing file.
                for (int index = _files.Length - 1; index >= 0; index--)
                    File.Move(Path.Combine(stage, _files[index].Name), Target(dta, _files[index]), true);
                foreach (var file in _files)
                    if (!Matches(Identity(Target(dta, file), token), file))
                        throw new DayZModManagerException("dayz_core_patch_activation_failed");
                // Reports the total bytes installed, 13_010_517 + 557 = 13_011_074 for the
                // production pair. The checked cast throws rather than wrapping if the sum exceeds
                // int.
                return checked((int)_files.Sum(file => file.Bytes));
            }
            catch (DayZModManagerException)
            {
                // Specific codes such as conflict or resource-invalid pass through unchanged.
                // Every other failure becomes activation_failed.
                throw;
            }
            catch (Exception exception)
            {
                throw new DayZModManagerException("dayz_core_patch_activation_failed", exception);
            }
            finally
            {
                // Best-effort cleanup; errors are swallowed so they cannot replace the result or
                // the exception already in flight.
                try { if (stage is not "" && Directory.Exists(stage)) Directory.Delete(stage, true); }
                catch { }
            }
        }, token);

    private async Task StageAsync(string stage, CancellationToken token)
    {
        try
        {
            using var resource = _resource();
            using var archive = new System.IO.Compression.ZipArchive(resource, System.IO.Compression.ZipArchiveMode.Read);
            // The archive must hold exactly the two expected entries. Each name must occur once
            // with the declared uncompressed length.
            if (archive.Entries.Count != 2) throw new InvalidDataException();
            foreach (var file in _files)
            {
                var entries = archive.Entries.Where(entry => entry.FullName == file.Name).ToArray();
                if (entries.Length != 1 || entries[0].Length != file.Bytes) throw new InvalidDataException();
                var target = Path.Combine(stage, file.Name);
                await using var input = entries[0].Open();
                await using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None, 128 * 1024, FileOptions.WriteThrough | FileOptions.Asynchronous))
                {
                    var buffer = new byte[128 * 1024];
                    long total = 0;
                    // The running total caps the copy at the declared size, so an entry that
                    // yields more data than its header claims is rejected mid-stream.
                    while (await input.ReadAsync(buffer, token).ConfigureAwait(false) is var read and > 0)
                    {
                        total = checked(total + read);
                        if (total > file.Bytes) throw new InvalidDataException();
                        await output.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                    }
                    await output.FlushAsync(token).ConfigureAwait(false);
                    // Flush(true) forces the data to disk before the file is rehashed and later
                    // moved over the live copy.
                    output.Flush(true);
                }
                if (!Matches(Identity(target, token), file)) throw new InvalidDataException();
            }
        }
        catch (Exception exception) when (exception is InvalidDataException or ArgumentException)
        {
            // Only malformed-data and argument errors are mapped to resource_invalid. IO and
            // cancellation errors propagate to RepairAsync's handlers.
            throw new DayZModManagerException("dayz_core_patch_resource_invalid", exception);
        }
    }

    private void EnsureUnchanged(string dta, FileIdentity?[] before, CancellationToken token)
    {
        for (int index = 0; index < _files.Length; index++)
            if (Identity(Target(dta, _files[index]), token) != before[index])
                throw new DayZModManagerException("dayz_core_patch_conflict");
    }

    private static string DtaRoot(string gameRoot)
    {
        var path = LibraryPathPolicy.ResolveWithinRoot(gameRoot, "dta");
        LibraryPathPolicy.RejectExistingReparsePoints(path);
        // A missing dta folder is reported as a conflict rather than created.
        if (!Directory.Exists(path)) throw new DayZModManagerException("dayz_core_patch_conflict");
        return path;
    }

    private static string Target(string dta, FileDefinition file)
    {
        var path = Path.Combine(dta, file.Name);
        LibraryPathPolicy.RejectExistingReparsePoints(path);
        // A directory occupying a target file name blocks the repair as a conflict.
        if (Directory.Exists(path)) throw new DayZModManagerException("dayz_core_patch_conflict");
        return path;
    }

    private static bool Matches(FileIdentity? actual, FileDefinition file) =>
        actual is not null && actual.Bytes == file.Bytes && actual.Sha256 == file.Sha256;

    [return: MaybeNull]
    private static FileIdentity Identity(string path, CancellationToken token)
    {
        LibraryPathPolicy.RejectExistingReparsePoints(path);
        // Null means no file exists. Callers treat that as "absent" rather than as a mismatch
        // error.
        if (!File.Exists(path)) return null;
        using var stream = OpenNoFollow(path);
        using var incremental = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[128 * 1024];
        int read;
        while ((read = stream.Read(buffer)) != 0)
        {
            // Cancellation is checked after each 128 KiB chunk, so hashing a large archive stops
            // promptly.
            token.ThrowIfCancellationRequested();
            incremental.AppendData(buffer, 0, read);
        }
        // The path is checked again after reading, so a reparse point created during hashing still
        // fails the call.
        LibraryPathPolicy.RejectExistingReparsePoints(path);
        return new FileIdentity(stream.Length, Convert.ToHexString(incremental.GetHashAndReset()));
    }

    private static void CopyNoFollow(string source, string target)
    {
        using var input = OpenNoFollow(source);
        using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write,
            FileShare.None, 128 * 1024, FileOptions.WriteThrough);
        input.CopyTo(output);
        output.Flush(true);
    }

    private static FileStream OpenNoFollow(string path)
    {
        LibraryPathPolicy.RejectExistingReparsePoints(path);
        var handle = CreateFileW(DayZModContentHasher.NativeReadPath(path), 0x8000_0000, 0x0000_0001, IntPtr.Zero, 3,
            0x0020_0000 | 0x0800_0000, IntPtr.Zero);
        if (handle.IsInvalid)
        {
            // The Win32 error is read before the handle is disposed, since Dispose may overwrite
            // the thread's last-error value.
            var error = Marshal.GetLastWin32Error();
            handle.Dispose();
            throw new IOException("Core file cannot be safely opened.", new Win32Exception(error));
        }
        // If FileStream construction throws, the native handle is released here because nothing
        // else owns it yet.
        try { return new FileStream(handle, FileAccess.Read, 128 * 1024, false); }
        catch { handle.Dispose(); throw; }
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, nint security,
        uint creation, uint flags, nint template);

    internal sealed record FileDefinition(string Name, long Bytes, string Sha256);
    private sealed record FileIdentity(long Bytes, string Sha256);
}
