/*
 * Validates an installer file and starts it. FixedInnoInstallerProcessLauncher builds the start
 * info: it accepts only a file named PSPlay-Setup.exe, always passes the same silent switches, and
 * can append a transaction id or a direct-update switch. It elevates with runas except in
 * current-user mode. SecureInstallerHandoff runs its checks first and then calls the launcher.
 * LaunchVerifiedAsync compares the file against the release metadata, checks the signature and the
 * build's publisher pin, and then launches elevated. LaunchDirectCommunityAsync is limited to
 * non-production community preview builds; it checks the file size and signature and then launches
 * without elevation.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using BelneDor.Core.Distribution;
using BelneDor.Services.Downloads;

namespace BelneDor.Services.Updates;

/// <summary>
/// Starts the installer with a fixed argument list. An optional transaction id is passed to
/// Inno Setup as a custom switch.
/// </summary>
public sealed class FixedInnoInstallerProcessLauncher : ITransactionalInstallerProcessLauncher, IInstallerProcessLauncher
{
    /// <summary>
    /// CreateStartInfo always adds these first and in this order; optional switches are appended
    /// after them.
    /// </summary>
    private static readonly string[] FixedArguments =
    {
        "/VERYSILENT",
        "/SUPPRESSMSGBOXES",
        "/NORESTART",
        "/SP-",
        "/CLOSEAPPLICATIONS"
    };

    public int Launch(string installerPath)
    {
        return LaunchCore(installerPath, null, true, false);
    }

    /// <summary>
    /// Runs without runas and adds the direct-update switch; LaunchDirectCommunityAsync uses this
    /// entry point.
    /// </summary>
    public int LaunchCurrentUser(string installerPath)
    {
        return LaunchCore(installerPath, null, false, true);
    }

    public int LaunchTransactional(string installerPath, Guid transactionId)
    {
        // A launch with no id goes through Launch instead, so the id switch, when present, never
        // carries an empty GUID.
        if (transactionId == Guid.Empty)
        {
            throw new ArgumentException("A non-empty update transaction id is required.", nameof(transactionId));
        }

        return LaunchCore(installerPath, transactionId, true, false);
    }

    internal static ProcessStartInfo CreateStartInfo(
        string installerPath,
        Guid? transactionId,
        bool elevate,
        bool directCommunity)
    {
        var fullPath = Path.GetFullPath(installerPath);
        LibraryPathPolicy.RejectExistingReparsePoints(fullPath);
        // The check uses the resolved name and ignores case, so "..\dl\psplay-setup.EXE" passes
        // while "Setup.exe" throws.
        if (!string.Equals(Path.GetFileName(fullPath), "PSPlay-Setup.exe", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("installer_name_rejected");
        }

        // Shell execution is required for the runas verb to take effect.
        var startInfo = new ProcessStartInfo
        {
            FileName = fullPath,
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(fullPath)!,
            WindowStyle = ProcessWindowStyle.Normal
        };
        if (elevate)
        {
            startInfo.Verb = "runas";
        }
        foreach (var argument in FixedArguments)
        {
            startInfo.ArgumentList.Add(argument);
        }
        if (transactionId is { } id)
        {
            // The "D" format writes 32 hex digits in hyphenated groups, without braces.
            startInfo.ArgumentList.Add($"/PSPLAYUPDATEID={id:D}");
        }
        if (directCommunity)
        {
            startInfo.ArgumentList.Add("/PSPLAYDIRECTUPDATE=1");
        }
        return startInfo;
    }

    private static int LaunchCore(
        string installerPath,
        Guid? transactionId,
        bool elevate,
        bool directCommunity)
    {
        var startInfo = CreateStartInfo(installerPath, transactionId, elevate, directCommunity);
        // Process.Start can return null when the shell starts nothing; that case is reported as a
        // Win32Exception.
        var process = Process.Start(startInfo)
            ?? throw new Win32Exception("Windows did not start the installer.");
        return process.Id;
    }
}

/// <summary>
/// Validates a completely downloaded package immediately before launching it. When the build
/// requires Authenticode, the launcher's compiled publisher pin is mandatory and cannot be
/// replaced by the server manifest.
/// </summary>
public sealed class SecureInstallerHandoff
{
    private readonly LauncherBuildInfo _build;
    private readonly IAuthenticodeInstallerVerifier _authenticode;
    private readonly IInstallerProcessLauncher _processLauncher;

    public SecureInstallerHandoff(
        LauncherBuildInfo build,
        IAuthenticodeInstallerVerifier authenticode,
        IInstallerProcessLauncher processLauncher)
    {
        _build = build;
        _authenticode = authenticode;
        _processLauncher = processLauncher;
    }

    public async Task<int> LaunchVerifiedAsync(DownloadedAppRelease downloaded, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(downloaded);
        // The file is re-checked just before launch, so changes made after the download completed
        // are caught here.
        var matches = await PackageFileSafety.MatchesAsync(downloaded.InstallerPath, downloaded.Release.Installer, cancellationToken)
            .ConfigureAwait(false);
        if (!matches)
        {
            throw new DownloadEngineException("installer_changed_after_download", false);
        }

        // Invalid fails for every build; NotSigned gets past this check and is rejected below only
        // when the build requires Authenticode.
        var result = _authenticode.Verify(downloaded.InstallerPath);
        if (result.Status == AuthenticodeInstallerStatus.Invalid)
        {
            throw new DownloadEngineException("authenticode_verification_failed", false);
        }

        // An unsigned package is only accepted when the build does not require Authenticode.
        if (_build.RequiresAuthenticode)
        {
            // Readiness is checked before the pin, so a build that is not production-ready fails
            // even with a valid signature.
            if (!_build.ProductionReady)
            {
                throw new DownloadEngineException("launcher_not_production_ready", false);
            }
            if (string.IsNullOrEmpty(_build.AuthenticodePublisherSha256))
            {
                throw new DownloadEngineException("authenticode_publisher_not_configured", false);
            }
            // Only the pin compiled into the build is used, and the comparison is ordinal, so the
            // pin must be lowercase hex to match.
            var trusted = result.Status == AuthenticodeInstallerStatus.Valid &&
                string.Equals(result.PublisherSha256, _build.AuthenticodePublisherSha256, StringComparison.Ordinal);
            if (!trusted)
            {
                throw new DownloadEngineException("authenticode_verification_failed", false);
            }
        }

        // The launch is elevated and carries no transaction id.
        return _processLauncher.Launch(downloaded.InstallerPath);
    }

    public Task<int> LaunchDirectCommunityAsync(
        string installerPath,
        long expectedSizeBytes,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The accepted size range runs from 1 to 4,294,967,296 bytes inclusive, so 0 and
        // 4,294,967,297 are both rejected.
        if (!_build.IsCommunityPreview || _build.ProductionReady ||
            expectedSizeBytes is < 1 or > (4L * 1024 * 1024 * 1024))
        {
            throw new DownloadEngineException("direct_update_handoff_not_allowed", false);
        }
        var fullPath = Path.GetFullPath(installerPath);
        LibraryPathPolicy.RejectExistingReparsePoints(fullPath);
        if (!string.Equals(Path.GetFileName(fullPath), "PSPlay-Setup.exe", StringComparison.OrdinalIgnoreCase))
        {
            throw new DownloadEngineException("direct_update_installer_changed", false);
        }
        // The stream stays open until the method returns, and FileShare.Read refuses other writers
        // while the size check, signature check and launch run.
        using var verifiedStream = new FileStream(
            fullPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 4096,
            FileOptions.SequentialScan);
        if (verifiedStream.Length != expectedSizeBytes)
        {
            throw new DownloadEngineException("direct_update_installer_changed", false);
        }
        cancellationToken.ThrowIfCancellationRequested();
        // NotSigned is accepted on this path, and no publisher pin is compared.
        var verification = _authenticode.Verify(fullPath);
        if (verification.Status == AuthenticodeInstallerStatus.Invalid)
        {
            throw new DownloadEngineException("authenticode_verification_failed", false);
        }
        var processId = _processLauncher.LaunchCurrentUser(fullPath);
        // All of the work is synchronous, so the result is returned as an already completed task.
        return Task.FromResult(processId);
    }
}
