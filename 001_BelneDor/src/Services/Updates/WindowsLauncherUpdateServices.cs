/*
 * Verifies launcher binaries and update installers, and provides the Windows operations that
 * recover an interrupted launcher update. WindowsLauncherUpdateTrust checks the running
 * executable's path, version and Authenticode publisher. It also copies a candidate installer into
 * a recovery folder keyed by version and artifact, and returns a VerifiedLocalUpdateArtifact
 * holding its size, SHA-256 and publisher hash; ReverifyArtifactAsync later compares the file
 * against that record again. WindowsLauncherUpdateRecoveryPlatform copies the application
 * directory into a per-transaction snapshot, whose returned executable path is then used to start
 * a guardian process, to register a RunOnce entry and finally to delete the snapshot. Both classes
 * default their roots to folders under ProductPaths.DataDirectory.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using BelneDor.Core.Distribution;
using BelneDor.Services.Downloads;

namespace BelneDor.Services.Updates;

internal sealed class WindowsLauncherUpdateTrust : ILauncherUpdateTrust
{
    private readonly IAuthenticodeInstallerVerifier _authenticode;
    private readonly string _recoveryRoot;
    /// <summary>
    /// Returns the launcher's own executable path. The default reads Environment.ProcessPath and
    /// throws when the runtime cannot report it.
    /// </summary>
    private readonly Func<string> _currentExecutable;
    public WindowsLauncherUpdateTrust(IAuthenticodeInstallerVerifier authenticode, string? recoveryRoot = null, Func<string>? currentExecutable = null)
    {
        _authenticode = authenticode;
        // Normalised once here so every staged path built from it is absolute.
        _recoveryRoot = Path.GetFullPath(recoveryRoot ?? Path.Combine(ProductPaths.DataDirectory, "Update", "RecoveryArtifacts"));
        _currentExecutable = currentExecutable ?? (() => Environment.ProcessPath ?? throw new InvalidOperationException("launcher_executable_path_unavailable"));
    }

    public string CurrentExecutablePath => Path.GetFullPath(_currentExecutable());
    /// <summary>
    /// Paths are compared case-insensitively, so "C:\App\x.exe" matches "c:\app\X.EXE". The full
    /// executable checks run only after the path matches.
    /// </summary>
    public void VerifyRunningBinary(LauncherBuildInfo build, string expectedPath, string expectedVersion)
    {
        var current = CurrentExecutablePath;
        if (!string.Equals(current, Path.GetFullPath(expectedPath), StringComparison.OrdinalIgnoreCase)) throw new DownloadEngineException("update_health_path_mismatch");
        VerifyExecutable(current, build, expectedVersion);
    }

    /// <summary>
    /// Reparse points are rejected before the existence check. An Invalid signature fails even when
    /// the build does not require Authenticode; an unsigned binary passes unless
    /// RequiresAuthenticode is set.
    /// </summary>
    public void VerifyExecutable(string path, LauncherBuildInfo build, string expectedVersion)
    {
        var executable = Path.GetFullPath(path);
        LibraryPathPolicy.RejectExistingReparsePoints(executable);
        if (!File.Exists(executable)) throw new DownloadEngineException("update_health_binary_missing");
        if (!string.Equals(build.Version, expectedVersion, StringComparison.Ordinal)) throw new DownloadEngineException("update_health_version_mismatch");
        var signature = _authenticode.Verify(executable);
        if (signature.Status == AuthenticodeInstallerStatus.Invalid) throw new DownloadEngineException("update_health_signature_invalid");
        if (build.RequiresAuthenticode)
        {
            if (!build.ProductionReady || string.IsNullOrEmpty(build.AuthenticodePublisherSha256)) throw new DownloadEngineException("launcher_not_production_ready");
            // The signature must be Valid and its publisher hash must equal the build's hash
            // exactly, using an ordinal comparison.
            if (signature.Status != AuthenticodeInstallerStatus.Valid || !string.Equals(signature.PublisherSha256, build.AuthenticodePublisherSha256, StringComparison.Ordinal)) throw new DownloadEngineException("update_health_publisher_mismatch");
        }
    }

    /// <summary>
    /// Returns the staged copy's record. Size, hash and signature are all taken from the copy, not
    /// from the source.
    /// </summary>
    public async Task<VerifiedLocalUpdateArtifact> StageInstallerAsync(string sourcePath, string version, Guid artifactId, Guid? manifestReleaseId, string? manifestPayloadSha256, LauncherBuildInfo build, bool requireSigned, CancellationToken cancellationToken)
    {
        // Manifest release id and payload hash must both be present or both absent. A present hash
        // must be exactly 64 lowercase hex characters, so an uppercase digest such as "AB…" is
        // rejected. An empty release id is also rejected.
        if (!SemanticVersionComparer.IsValid(version) || artifactId == Guid.Empty || manifestReleaseId == Guid.Empty || manifestReleaseId.HasValue != (manifestPayloadSha256 is not null) || manifestPayloadSha256 is not null && (manifestPayloadSha256.Length != 64 || manifestPayloadSha256.Any(static c => c is not (>= '0' and <= '9' or >= 'a' and <= 'f')))) throw new DownloadEngineException("update_recovery_artifact_invalid");
        var source = Path.GetFullPath(sourcePath);
        LibraryPathPolicy.RejectExistingReparsePoints(source);
        if (!File.Exists(source)) throw new DownloadEngineException("update_recovery_artifact_missing");
        var signature = _authenticode.Verify(source);
        // The publisher seen on the source is kept so the copy's signature can be compared with it
        // after staging.
        var publisher = VerifyInstallerSignature(signature, build, requireSigned);
        // The folder name is the first 24 lowercase hex characters of the SHA-256 of the UTF-8
        // version. Any version text therefore becomes a fixed-length hex name.
        var versionPart = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(version))).ToLowerInvariant()[..24];
        var directory = Path.Combine(_recoveryRoot, versionPart, artifactId.ToString("N"));
        Directory.CreateDirectory(directory);
        LibraryPathPolicy.RejectExistingReparsePoints(directory);
        var destination = Path.Combine(directory, "PSPlay-Setup.exe");
        // A random suffix combined with FileMode.CreateNew keeps concurrent stagings from writing
        // into the same temporary file.
        var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // When the source already is the destination, the copy is skipped and the existing
            // file is verified where it is.
            if (!string.Equals(source, destination, StringComparison.OrdinalIgnoreCase))
            {
                await using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 131072, FileOptions.Asynchronous | FileOptions.SequentialScan);
                await using var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 131072, FileOptions.Asynchronous | FileOptions.WriteThrough);
                await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
                await output.FlushAsync(cancellationToken).ConfigureAwait(false);
                // Flush(true) pushes the written bytes to disk before the rename. This means the
                // final name never points at data that has not reached storage.
                output.Flush(true);
                // Overwrite is true, so restaging the same version and artifact replaces the
                // earlier file.
                File.Move(temporary, destination, true);
            }
            LibraryPathPolicy.RejectExistingReparsePoints(destination);
            var info = new FileInfo(destination);
            // Accepts sizes from 1 byte up to and including 4 GiB (4,294,967,296 bytes).
            if (info.Length is < 1 or > 4L * 1024 * 1024 * 1024) throw new DownloadEngineException("update_recovery_artifact_invalid");
            var hash = await HashAsync(destination, cancellationToken).ConfigureAwait(false);
            var verifiedSignature = VerifyInstallerSignature(_authenticode.Verify(destination), build, requireSigned);
            // Two unsigned results (both null) compare equal here. A copy whose signer differs
            // from the source's fails with update_recovery_artifact_changed.
            if (!string.Equals(publisher, verifiedSignature, StringComparison.Ordinal)) throw new DownloadEngineException("update_recovery_artifact_changed");
            return new(version, destination, info.Length, hash, verifiedSignature, manifestReleaseId, manifestPayloadSha256);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Reports any failure, including exceptions and cancellation, as false instead of throwing.
    /// </summary>
    public async Task<bool> ReverifyArtifactAsync(VerifiedLocalUpdateArtifact artifact, bool requireSigned, CancellationToken cancellationToken)
    {
        try
        {
            // An unsigned artifact is accepted only when signing is not required and both manifest
            // fields were recorded.
            if (artifact.PublisherSha256 is null && (requireSigned || artifact.ManifestReleaseId is null || artifact.ManifestPayloadSha256 is null)) return false;
            var path = Path.GetFullPath(artifact.Path);
            LibraryPathPolicy.RejectExistingReparsePoints(path);
            var info = new FileInfo(path);
            // The size is checked first, and the hash is computed only when the size matches.
            if (!info.Exists || info.Length != artifact.SizeBytes || !string.Equals(await HashAsync(path, cancellationToken).ConfigureAwait(false), artifact.Sha256, StringComparison.Ordinal)) return false;
            var signature = _authenticode.Verify(path);
            if (signature.Status == AuthenticodeInstallerStatus.Invalid) return false;
            // An artifact recorded as unsigned must still be NotSigned. A signed one must still be
            // Valid with the same publisher hash.
            return artifact.PublisherSha256 is null
                ? signature.Status == AuthenticodeInstallerStatus.NotSigned
                : signature.Status == AuthenticodeInstallerStatus.Valid && string.Equals(signature.PublisherSha256, artifact.PublisherSha256, StringComparison.Ordinal);
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns the publisher hash for a Valid signature and null otherwise. When requireSigned is
    /// set, anything other than a Valid signature from the build's publisher throws.
    /// </summary>
    private static string? VerifyInstallerSignature(AuthenticodeInstallerResult signature, LauncherBuildInfo build, bool requireSigned)
    {
        if (signature.Status == AuthenticodeInstallerStatus.Invalid) throw new DownloadEngineException("authenticode_verification_failed");
        if (requireSigned)
        {
            if (!build.ProductionReady || string.IsNullOrEmpty(build.AuthenticodePublisherSha256)) throw new DownloadEngineException("launcher_not_production_ready");
            if (signature.Status != AuthenticodeInstallerStatus.Valid || !string.Equals(signature.PublisherSha256, build.AuthenticodePublisherSha256, StringComparison.Ordinal)) throw new DownloadEngineException("authenticode_verification_failed");
        }
        return signature.Status == AuthenticodeInstallerStatus.Valid ? signature.PublisherSha256 : null;
    }

    /// <summary>
    /// Produces lowercase hex, the same format StageInstallerAsync requires for manifest hashes.
    /// The raw digest buffer is zeroed after conversion.
    /// </summary>
    private static async Task<string> HashAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 131072, FileOptions.Asynchronous | FileOptions.SequentialScan);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        try { return Convert.ToHexString(hash).ToLowerInvariant(); }
        finally { CryptographicOperations.ZeroMemory(hash); }
    }
}

internal sealed class WindowsLauncherUpdateRecoveryPlatform : ILauncherUpdateRecoveryPlatform
{
    /// <summary>
    /// Snapshot limits are 8,000 files and 3 GiB in total. Both are checked before each file is
    /// copied, so the 8,001st file aborts the snapshot.
    /// </summary>
    private const int MaximumGuardianFiles = 8_000;
    private const long MaximumGuardianBytes = 3L * 1024 * 1024 * 1024;
    /// <summary>
    /// Entries under the current user's RunOnce key are run by Windows at the next logon and then
    /// removed by Windows.
    /// </summary>
    private const string RunOnceKey = @"Software\Microsoft\Windows\CurrentVersion\RunOnce";
    private readonly string _agentRoot;
    private readonly ITransactionalInstallerProcessLauncher _installer;

    public WindowsLauncherUpdateRecoveryPlatform(ITransactionalInstallerProcessLauncher? installer = null, string? agentRoot = null)
    {
        _installer = installer ?? new FixedInnoInstallerProcessLauncher();
        _agentRoot = Path.GetFullPath(agentRoot ?? Path.Combine(ProductPaths.DataDirectory, "Update", "RecoveryAgents"));
    }

    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;

    /// <summary>
    /// Copies every file under the application base directory into &lt;agent
    /// root&gt;\&lt;transaction id&gt;\app. It returns the copy of the current executable, which
    /// the guardian runs from so the original files can be replaced.
    /// </summary>
    public string CreateGuardianSnapshot(Guid transactionId, string currentExecutablePath)
    {
        var source = Path.GetFullPath(currentExecutablePath);
        var appDirectory = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // A separator is appended so that "C:\App2\x.exe" is not treated as inside "C:\App".
        if (!source.StartsWith(appDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new DownloadEngineException("update_guardian_source_invalid");
        LibraryPathPolicy.RejectExistingReparsePoints(appDirectory);
        var snapshotDirectory = Path.Combine(_agentRoot, transactionId.ToString("N"), "app");
        Directory.CreateDirectory(snapshotDirectory);
        LibraryPathPolicy.RejectExistingReparsePoints(snapshotDirectory);
        var count = 0;
        long bytes = 0;
        foreach (var path in Directory.EnumerateFiles(appDirectory, "*", SearchOption.AllDirectories))
        {
            LibraryPathPolicy.RejectExistingReparsePoints(path);
            var info = new FileInfo(path);
            count = checked(count + 1);
            // The checked arithmetic throws OverflowException instead of wrapping past the limits.
            bytes = checked(bytes + info.Length);
            if (count > MaximumGuardianFiles || bytes > MaximumGuardianBytes) throw new DownloadEngineException("update_guardian_snapshot_too_large");
            var relative = Path.GetRelativePath(appDirectory, path);
            if (relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathFullyQualified(relative)) throw new DownloadEngineException("update_guardian_source_invalid");
            var target = Path.GetFullPath(Path.Combine(snapshotDirectory, relative));
            var snapshotRoot = Path.GetFullPath(snapshotDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // A second containment check on the resolved target catches relative paths that would
            // escape the snapshot folder after combination.
            if (!target.StartsWith(snapshotRoot, StringComparison.OrdinalIgnoreCase)) throw new DownloadEngineException("update_guardian_source_invalid");
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Overwrite is false, so a snapshot folder left over from the same transaction id
            // makes the copy throw.
            File.Copy(path, target, false);
        }
        // The executable keeps the same relative location inside the snapshot as in the
        // application directory.
        var snapshotExecutable = Path.GetFullPath(Path.Combine(snapshotDirectory, Path.GetRelativePath(appDirectory, source)));
        if (!File.Exists(snapshotExecutable)) throw new DownloadEngineException("update_guardian_snapshot_failed");
        return snapshotExecutable;
    }

    /// <summary>
    /// Returns the process id, which callers can pass to IsProcessRunning. The working directory is
    /// the snapshot folder.
    /// </summary>
    public int LaunchGuardian(string guardianExecutablePath, Guid transactionId)
    {
        var process = Process.Start(new ProcessStartInfo
        {
            FileName = Path.GetFullPath(guardianExecutablePath), UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, ArgumentList = { "--update-guardian", transactionId.ToString("D") }, WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(guardianExecutablePath))!,
        }) ?? throw new DownloadEngineException("update_guardian_launch_failed");
        return process.Id;
    }

    public void RegisterRunOnce(string guardianExecutablePath, Guid transactionId)
    {
        var executable = Path.GetFullPath(guardianExecutablePath);
        // The path is embedded in a quoted command line. A quote or line break would change how
        // that line is parsed, so such paths are refused.
        if (executable.Contains('"') || executable.Contains('\r') || executable.Contains('\n')) throw new DownloadEngineException("update_guardian_path_invalid");
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunOnceKey, true) ?? throw new DownloadEngineException("update_recovery_runonce_unavailable");
        // The value name is derived from the transaction, so RemoveRunOnce deletes exactly this
        // entry.
        key.SetValue(RunOnceName(transactionId), $"\"{executable}\" --update-guardian {transactionId:D}", Microsoft.Win32.RegistryValueKind.String);
    }

    public void RemoveRunOnce(Guid transactionId)
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunOnceKey, true);
        // A missing key yields null. DeleteValue with false does not throw when the value is
        // already gone.
        key?.DeleteValue(RunOnceName(transactionId), false);
    }

    public bool IsProcessRunning(int processId)
    {
        // GetProcessById throws ArgumentException when no process has that id. Both exceptions are
        // reported as not running.
        try { using var process = Process.GetProcessById(processId); return !process.HasExited; }
        catch (ArgumentException) { return false; }
        catch (InvalidOperationException) { return false; }
    }

    /// <summary>
    /// Delegated to the configured launcher, which defaults to FixedInnoInstallerProcessLauncher.
    /// </summary>
    public int LaunchInstaller(string installerPath, Guid transactionId) => _installer.LaunchTransactional(installerPath, transactionId);
    public Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken) => Task.Delay(delay, cancellationToken);

    /// <summary>
    /// Deletes the grandparent of the executable. For &lt;root&gt;\&lt;txn&gt;\app\launcher.exe
    /// that is &lt;root&gt;\&lt;txn&gt;. Paths outside the agent root are ignored, and all errors
    /// are swallowed.
    /// </summary>
    public void CleanupGuardian(string guardianExecutablePath)
    {
        try
        {
            var executable = Path.GetFullPath(guardianExecutablePath);
            var root = _agentRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!executable.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return;
            var directory = Directory.GetParent(Path.GetDirectoryName(executable)!)?.FullName;
            if (directory is null) return;
            var full = Path.GetFullPath(directory);
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return;
            LibraryPathPolicy.RejectExistingReparsePoints(full);
            Directory.Delete(full, true);
        }
        catch { }
    }

    private static string RunOnceName(Guid transactionId) => "PSPlayUpdateRecovery_" + transactionId.ToString("N");
}

/// <summary>
/// The record written by StageInstallerAsync and checked by ReverifyArtifactAsync. A null
/// PublisherSha256 means the installer was unsigned when staged.
/// </summary>
public sealed record VerifiedLocalUpdateArtifact(string Version, string Path, long SizeBytes, string Sha256, string? PublisherSha256, Guid? ManifestReleaseId, string? ManifestPayloadSha256);
