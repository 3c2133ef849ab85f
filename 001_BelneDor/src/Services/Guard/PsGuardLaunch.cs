using System.Diagnostics;
using System.Security.Cryptography;
using BelneDor.Core.Security;
using BelneDor.Services.Downloads;
using BelneDor.Services.Games;

namespace BelneDor.Services.Guard;

public sealed record GuardProcessScopeSnapshot(GuardProcessScopeState State, int? ProcessId);

/// <summary>
/// A protected file opened without write or delete sharing after its size and SHA-256 matched the
/// policy, so it cannot be replaced while the lease is held.
/// </summary>
public sealed class GuardVerifiedFileLease : IDisposable
{
    private readonly FileStream _stream;
    private readonly GuardProtectedFile _file;

    private GuardVerifiedFileLease(string path, FileStream stream, GuardProtectedFile file)
    {
        Path = path;
        _stream = stream;
        _file = file;
    }

    public string Path { get; }

    internal static GuardVerifiedFileLease Open(string path, GuardProtectedFile file, Action<long> hashed,
        CancellationToken token)
    {
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var lease = new GuardVerifiedFileLease(path, stream, file);
        try
        {
            lease.Verify(hashed, token);
            return lease;
        }
        catch
        {
            lease.Dispose();
            throw;
        }
    }

    /// <summary>Hashes the held file again from its start.</summary>
    internal void Verify(Action<long>? hashed = null, CancellationToken token = default)
    {
        if (_stream.Length != _file.SizeBytes) throw new PsGuardException("psguard_file_mismatch");
        _stream.Position = 0;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[128 * 1024];
        int read;
        while ((read = _stream.Read(buffer)) > 0)
        {
            token.ThrowIfCancellationRequested();
            hash.AppendData(buffer, 0, read);
            hashed?.Invoke(read);
        }
        if (!string.Equals(Convert.ToHexString(hash.GetHashAndReset()), _file.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new PsGuardException("psguard_file_mismatch");
    }

    /// <summary>The lease must still be open and its path must still name a file of the held size.</summary>
    public void RequireSamePath()
    {
        try
        {
            if (!_stream.CanRead || !File.Exists(Path) || new FileInfo(Path).Length != _stream.Length)
                throw new PsGuardException("psguard_file_changed");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ObjectDisposedException)
        {
            throw new PsGuardException("psguard_file_changed", exception);
        }
    }

    public void Dispose() => _stream.Dispose();
}

/// <summary>
/// Follows the runtime process that a launched starter hands the game to: the first process of
/// the runtime executable started after the launch.
/// </summary>
public sealed class PsGuardOwnedChildScope : IPsGuardProcessScope
{
    private static readonly TimeSpan ChildWait = TimeSpan.FromMinutes(2);
    private readonly GameLaunchExecutionResult _launched;
    private readonly string _runtimePath;
    private Process? _child;
    private volatile bool _exited;

    public PsGuardOwnedChildScope(GameLaunchExecutionResult launched, string runtimePath)
    {
        _launched = launched;
        _runtimePath = System.IO.Path.GetFullPath(runtimePath);
    }

    public bool IsKnownExited => _exited;

    public GuardProcessScopeSnapshot Poll()
    {
        try
        {
            if (_exited) return new(GuardProcessScopeState.Exited, null);
            if (_child is null)
            {
                _child = FindChild();
                if (_child is null)
                {
                    // Without the runtime process, the scope ends when the starter is gone and the
                    // wait for the hand-off has run out.
                    if (DateTimeOffset.UtcNow - _launched.StartedAtUtc > ChildWait && !IsRunning(_launched.ProcessId))
                        _exited = true;
                    return new(_exited ? GuardProcessScopeState.Exited : GuardProcessScopeState.WaitingForChild, null);
                }
            }
            if (_child.HasExited) _exited = true;
            return new(_exited ? GuardProcessScopeState.Exited : GuardProcessScopeState.Active, _child.Id);
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception
            or NotSupportedException or UnauthorizedAccessException)
        {
            return new(GuardProcessScopeState.Unavailable, _child?.Id);
        }
    }

    private Process? FindChild()
    {
        var name = System.IO.Path.GetFileNameWithoutExtension(_runtimePath);
        foreach (var process in Process.GetProcessesByName(name))
        {
            try
            {
                if (process.StartTime.ToUniversalTime() >= _launched.StartedAtUtc.UtcDateTime &&
                    string.Equals(System.IO.Path.GetFullPath(process.MainModule?.FileName ?? string.Empty), _runtimePath,
                        StringComparison.OrdinalIgnoreCase))
                    return process;
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException
                or System.ComponentModel.Win32Exception or NotSupportedException)
            {
            }
            process.Dispose();
        }
        return null;
    }

    private static bool IsRunning(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    public void Dispose() => _child?.Dispose();
}

/// <summary>Player-facing text for a guard error code; no path or policy detail is shown.</summary>
public static class PsGuardErrorMessage
{
    public static string For(string code, bool isPersian) => code switch
    {
        "psguard_file_mismatch" or "psguard_file_changed" or "psguard_file_missing" => isPersian
            ? "یکی از فایل‌های محافظت‌شدهٔ بازی با نسخهٔ مرجع یکسان نیست. بازی را بررسی/تعمیر کنید."
            : "A protected game file does not match the publisher's copy. Verify or repair the game.",
        "psguard_trust_unavailable" or "psguard_policy_release_mismatch" or "psguard_policy_expired" => isPersian
            ? "فهرست امضاشدهٔ فایل‌های محافظت‌شده برای این نسخه در دسترس نیست؛ اجرا متوقف شد."
            : "No valid signed protection policy is available for this version, so the launch was stopped.",
        "psguard_close_failed_session" => isPersian
            ? "ابتدا اجرای قبلی بازی را ببندید؛ بررسی سلامت آن کامل نشده است."
            : "Close the previous game session first; its integrity check did not complete.",
        "psguard_preflight_expired" or "psguard_launch_binding_invalid" => isPersian
            ? "بررسی پیش از اجرا منقضی شد. دوباره اجرا کنید."
            : "The launch check expired. Start the game again.",
        _ => isPersian
            ? "بررسی فایل‌های بازی کامل نشد. بازی را بررسی/تعمیر و دوباره اجرا کنید."
            : "The game file check did not complete. Verify or repair the game and try again."
    };
}

public sealed partial class PsGuardService
{
    /// <summary>
    /// Resolves the protection plan for the release and verifies and holds every protected file.
    /// The returned launch stays valid until it is observed or disposed.
    /// </summary>
    public PreparedGuardLaunch Prepare(GuardReleaseIdentity release, string installPath, string executablePath,
        Guid? serverId, CancellationToken token)
    {
        var operationId = Guid.NewGuid();
        var root = System.IO.Path.GetFullPath(installPath);
        var executable = System.IO.Path.GetFullPath(executablePath);
        lock (_sync)
        {
            if (_disposed) throw new PsGuardException("psguard_unavailable");
            // A session whose monitoring failed must end before the game is started again.
            if (_faultedExecutables.ContainsKey(executable)) throw new PsGuardException("psguard_close_failed_session");
        }
        Publish(new PsGuardStatus(PsGuardStage.Scanning, release.GameSlug, IsLaunchOperation: true, OperationId: operationId));
        var leases = new List<GuardVerifiedFileLease>();
        try
        {
            var plan = _policies.Resolve(release, root, serverId, _clock());
            if (plan.ExpiresAt <= _clock()) throw new PsGuardException("psguard_policy_expired");
            ValidateModuleRules(plan);
            long total = plan.Files.Sum(file => file.SizeBytes), done = 0;
            foreach (var file in plan.Files)
            {
                token.ThrowIfCancellationRequested();
                var path = Resolve(root, file.Path);
                if (!File.Exists(path)) throw new PsGuardException("psguard_file_missing");
                leases.Add(GuardVerifiedFileLease.Open(path, file, read =>
                {
                    done += read;
                    Publish(new PsGuardStatus(PsGuardStage.Scanning, release.GameSlug, leases.Count, plan.Files.Count,
                        done, total, plan.Coverage, null, true, operationId));
                }, token));
            }
            var prepared = new PreparedGuardLaunch(release.GameSlug, root, executable, plan, leases, _clock(),
                operationId, PreparedDisposed);
            lock (_sync)
            {
                if (_disposed) throw new PsGuardException("psguard_unavailable");
                _reservedLaunches.Add(operationId);
            }
            Publish(new PsGuardStatus(PsGuardStage.FilesVerified, release.GameSlug, plan.Files.Count, plan.Files.Count,
                total, total, plan.Coverage, null, true, operationId));
            return prepared;
        }
        catch (Exception exception)
        {
            foreach (var lease in leases) lease.Dispose();
            var code = exception switch
            {
                PsGuardException guard => guard.Code,
                OperationCanceledException => "psguard_cancelled",
                IOException or UnauthorizedAccessException => "psguard_file_mismatch",
                DownloadEngineException engine => engine.Code,
                _ => "psguard_unavailable"
            };
            Publish(new PsGuardStatus(PsGuardStage.RecheckRequired, release.GameSlug, ErrorCode: code,
                IsLaunchOperation: true, OperationId: operationId));
            if (exception is PsGuardException or OperationCanceledException) throw;
            throw new PsGuardException(code, exception);
        }
    }

    /// <summary>Checks right before the process starts that the prepared launch still holds.</summary>
    public void RequireStillReady(PreparedGuardLaunch prepared)
    {
        lock (_sync)
        {
            if (_disposed || !_reservedLaunches.Contains(prepared.OperationId))
                throw new PsGuardException("psguard_preflight_expired");
        }
        if (prepared.Plan.ExpiresAt <= _clock()) throw new PsGuardException("psguard_preflight_expired");
        prepared.CheckLeases();
    }

    /// <summary>
    /// Watches a launched game until it exits: the held files must keep their paths and are hashed
    /// again every rehash interval, and the runtime modules must match the policy. A failure keeps
    /// the game marked until it exits, so it cannot be relaunched on the strength of this check.
    /// </summary>
    private async Task MonitorAsync(string slug, string root, GuardProtectionPlan plan,
        IReadOnlyList<GuardVerifiedFileLease> leases, GameLaunchExecutionResult launched, IPsGuardProcessScope? scope,
        CancellationTokenSource cancellation, Guid operationId)
    {
        var token = cancellation.Token;
        var startedAt = _clock();
        var hashedAt = startedAt;
        var rules = plan.RuntimeModules is { Count: > 0 } modules ? new PsGuardModuleRules(root, modules) : null;
        string? fault = null;
        try
        {
            using var timer = new PeriodicTimer(_pollInterval);
            while (fault is null && await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
            {
                var exited = scope is not null
                    ? scope.Poll().State == GuardProcessScopeState.Exited
                    : _processes.ReadState(launched) == GuardOwnedProcessState.Exited;
                if (exited) break;
                foreach (var lease in leases) lease.RequireSamePath();
                if (_clock() - hashedAt >= _rehashInterval)
                {
                    foreach (var lease in leases) lease.Verify(token: token);
                    hashedAt = _clock();
                }
                if (rules is not null) fault = rules.Check(_modules.ReadOwnedModules(launched), _clock() - startedAt);
            }
        }
        catch (PsGuardException exception)
        {
            fault = exception.Code;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            fault = "psguard_file_changed";
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        finally
        {
            foreach (var lease in leases) lease.Dispose();
        }
        try
        {
            if (fault is not null)
            {
                MarkFault(launched.ExecutablePath);
                Publish(new PsGuardStatus(PsGuardStage.RecheckRequired, slug, 0, plan.Files.Count, 0, 0,
                    plan.Coverage, fault, false, operationId));
                await RetainUntilExit(launched, scope, token).ConfigureAwait(false);
                ClearFault(launched.ExecutablePath);
            }
            else
            {
                Publish(new PsGuardStatus(PsGuardStage.Stopped, slug, 0, plan.Files.Count, 0, 0,
                    plan.Coverage, null, false, operationId));
            }
        }
        finally
        {
            lock (_sync) _sessions.Remove(launched.ProcessId);
            scope?.Dispose();
            cancellation.Dispose();
        }
    }
}
