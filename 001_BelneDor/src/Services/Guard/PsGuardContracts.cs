/*
 * Binds a prepared game launch to the process that actually started, then hands that launch's
 * verified file leases to a background monitor. A PreparedGuardLaunch owns the leases and carries
 * an operation id that the service holds as a reservation. ObserveLaunch checks that the launched
 * executable and the reservation match, attaches a child-process scope when the runtime executable
 * differs, takes the leases and starts a monitor keyed by process id. Every status change passes
 * through Publish, which updates state under one lock and notifies observers outside it. Disposing
 * the service cancels every monitor and stops further publishing.
 */
using System.IO;
using BelneDor.Core.Distribution;
using BelneDor.Core.Security;

namespace BelneDor.Services.Guard;

/// <summary>
/// Protection settings for one launch. RuntimeModules and RuntimeExecutableRelativePath are
/// optional; when the runtime path is null, the launched process itself is watched.
/// </summary>
public sealed record GuardProtectionPlan(PsGuardCoverage Coverage,
    IReadOnlyList<GuardProtectedFile> Files,
    DateTimeOffset ExpiresAt,
    string PolicyId,
    IReadOnlyList<GuardRuntimeModuleRule>? RuntimeModules = null,
    string? RuntimeExecutableRelativePath = null);
/// <summary>
/// Ownership probe for a launched process. The default ReadState maps the boolean answer onto only
/// Active or Exited, so an implementer that supplies only IsStillOwned never reports Mismatched or
/// Unavailable.
/// </summary>
public interface IPsGuardOwnedProcessProbe
{
    bool IsStillOwned(BelneDor.Services.Games.GameLaunchExecutionResult launched);

    GuardOwnedProcessState ReadState(BelneDor.Services.Games.GameLaunchExecutionResult launched) =>
        IsStillOwned(launched)
            ? GuardOwnedProcessState.Active
            : GuardOwnedProcessState.Exited;
}
/// <summary>
/// Implements both members and derives the boolean from ReadState, so Mismatched and Unavailable
/// both count as not owned.
/// </summary>
public sealed class PsGuardOwnedProcessProbe : IPsGuardOwnedProcessProbe
{
    public bool IsStillOwned(BelneDor.Services.Games.GameLaunchExecutionResult launched) =>
        ReadState(launched) == GuardOwnedProcessState.Active;

    public GuardOwnedProcessState ReadState(BelneDor.Services.Games.GameLaunchExecutionResult launched)
    {
        try
        {
            using var process = System.Diagnostics.Process.GetProcessById(launched.ProcessId);
            // Comparing start times tells a reused process id apart from the launched process: a
            // new process with the same id has a different start time and reads as Exited.
            if (process.HasExited || process.StartTime.ToUniversalTime() !=
                launched.StartedAtUtc.ToUniversalTime())
                return GuardOwnedProcessState.Exited;
            // A null MainModule becomes an empty string, and Path.GetFullPath throws
            // ArgumentException on it, so that case ends as Exited through the catch below. A live
            // process with the right start time but a different image path is Mismatched.
            return string.Equals(Path.GetFullPath(process.MainModule?.FileName ?? string.Empty),
                launched.ExecutablePath, StringComparison.OrdinalIgnoreCase)
                ? GuardOwnedProcessState.Active
                : GuardOwnedProcessState.Mismatched;
        }
        catch (ArgumentException)
        {
            // GetProcessById throws ArgumentException when no process has the id, which is read as
            // the process having gone.
            return GuardOwnedProcessState.Exited;
        }
        catch (Exception exception) when (exception is InvalidOperationException or
            System.ComponentModel.Win32Exception or NotSupportedException or
            UnauthorizedAccessException)
        {
            // These failures mean the process could not be inspected, not that it ended, so they
            // are kept distinct from Exited.
            return GuardOwnedProcessState.Unavailable;
        }
    }
}

/// <summary>
/// Holds the verified file leases between preflight and launch. Ownership of the leases leaves this
/// object exactly once, either through TransferLeases to a monitor or through Dispose, which
/// releases them; both paths run under _sync.
/// </summary>
public sealed class PreparedGuardLaunch : IDisposable
{
    private readonly object _sync = new();
    private readonly Action<PreparedGuardLaunch> _onDispose;
    private IReadOnlyList<GuardVerifiedFileLease>? _files;

    internal PreparedGuardLaunch(string slug, string root, string executable,
        GuardProtectionPlan plan, IReadOnlyList<GuardVerifiedFileLease> files,
        DateTimeOffset prepared, Guid operationId, Action<PreparedGuardLaunch> onDispose)
    {
        GameSlug = slug; Root = root; Executable = executable; Plan = plan;
        _files = files; PreparedAt = prepared; OperationId = operationId; _onDispose = onDispose;
    }

    public string GameSlug { get; }
    internal string Root { get; }
    internal string Executable { get; }
    internal GuardProtectionPlan Plan { get; }
    internal DateTimeOffset PreparedAt { get; }
    internal Guid OperationId { get; }
    internal bool Disposed { get; private set; }
    internal bool Transferred { get; private set; }

    /// <summary>
    /// Throws once the launch is disposed or transferred; otherwise it requires each lease to still
    /// refer to the same path.
    /// </summary>
    internal void CheckLeases()
    {
        lock (_sync)
        {
            if (Disposed || Transferred || _files is null)
                throw new PsGuardException("psguard_preflight_expired");
            foreach (var lease in _files)
                lease.RequireSamePath();
        }
    }

    internal IReadOnlyList<GuardVerifiedFileLease> TransferLeases()
    {
        lock (_sync)
        {
            if (Disposed || Transferred || _files is null)
                throw new PsGuardException("psguard_preflight_expired");
            // Setting Transferred and nulling _files makes a second transfer fail and keeps a
            // later Dispose from releasing leases that the monitor now owns.
            Transferred = true;
            var files = _files;
            _files = null;
            return files;
        }
    }

    /// <summary>
    /// Idempotent: only the first call disposes any remaining leases and runs the callback.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            if (Disposed)
                return;
            Disposed = true;
            if (_files is not null)
                foreach (var lease in _files)
                    lease.Dispose();
            _files = null;
        }
        // Runs outside _sync so that the service callback can take its own lock without holding
        // this one.
        _onDispose(this);
    }
}

public sealed partial class PsGuardService : IDisposable
{
    private readonly IPsGuardPolicySource _policies;
    private readonly IPsGuardOwnedProcessProbe _processes;
    private readonly IPsGuardModuleProbe _modules;
    private readonly Func<DateTimeOffset> _clock;
    private readonly TimeSpan _pollInterval;
    private readonly TimeSpan _rehashInterval;
    private readonly object _sync = new();
    /// <summary>
    /// Cancellation sources of the running monitors, keyed by process id; at most one monitor
    /// exists per id.
    /// </summary>
    private readonly Dictionary<int, CancellationTokenSource> _sessions = new();
    /// <summary>
    /// Operation ids of prepared launches that ObserveLaunch is still allowed to bind; each id is
    /// removed when it is bound or when its preparation is disposed.
    /// </summary>
    private readonly HashSet<Guid> _reservedLaunches = new();
    /// <summary>
    /// Per-executable fault counts, compared case-insensitively; an entry exists only while its
    /// count is above zero.
    /// </summary>
    private readonly Dictionary<string, int> _faultedExecutables = new(StringComparer.OrdinalIgnoreCase);
    private PsGuardStatus _status = new(PsGuardStage.Idle, null, 0, 0, 0, 0,
        PsGuardCoverage.None, null, false, default);
    private bool _disposed;

    public PsGuardService(IPsGuardPolicySource policies,
        IPsGuardOwnedProcessProbe? processes = null, Func<DateTimeOffset>? clock = null,
        TimeSpan? pollInterval = null, TimeSpan? rehashInterval = null,
        IPsGuardModuleProbe? modules = null)
    {
        _policies = policies;
        _processes = processes ?? new PsGuardOwnedProcessProbe();
        _modules = modules ?? new PsGuardModuleProbe();
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _pollInterval = pollInterval ?? TimeSpan.FromSeconds(5);
        _rehashInterval = rehashInterval ?? TimeSpan.FromSeconds(60);
        // The poll interval must be positive, and the rehash interval must be at least one poll.
        // With the defaults, 5 s and 60 s, a rehash falls about every twelfth poll. Either
        // violation is reported against pollInterval.
        if (_pollInterval <= TimeSpan.Zero || _rehashInterval < _pollInterval)
            throw new ArgumentOutOfRangeException(nameof(pollInterval));
    }

    public event Action<PsGuardStatus>? StatusChanged;
    /// <summary>Latest protection snapshot published by the service.</summary>
    public PsGuardStatus Current { get { lock (_sync) return _status; } }
    public int ActiveMonitorCount { get { lock (_sync) return _sessions.Count; } }

    /// <summary>
    /// A stale preparation, an executable mismatch, a missing reservation, an already-monitored
    /// process id, a failed runtime scope or a failed lease transfer each publish RecheckRequired
    /// and return without monitoring. An exception from Resolve leaves through the finally instead.
    /// </summary>
    public void ObserveLaunch(PreparedGuardLaunch prepared,
        BelneDor.Services.Games.GameLaunchExecutionResult launched)
    {
        try
        {
            IReadOnlyList<GuardVerifiedFileLease> leases;
            IPsGuardProcessScope? scope;
            CancellationTokenSource cancellation;
            lock (_sync)
            {
                // After service disposal nothing is published or started, but the finally still
                // disposes the witness.
                if (_disposed)
                    return;
                if (prepared.Disposed || prepared.Transferred ||
                    !string.Equals(prepared.Executable, launched.ExecutablePath,
                        StringComparison.OrdinalIgnoreCase))
                {
                    Publish(new PsGuardStatus(PsGuardStage.RecheckRequired,
                        prepared.GameSlug, 0, 0, 0, 0, prepared.Plan.Coverage,
                        "psguard_launch_binding_invalid", false,
                        prepared.OperationId));
                    return;
                }
                // A missing reservation here means the preparation was already bound or released,
                // or the service was disposed.
                if (!_reservedLaunches.Contains(prepared.OperationId) ||
                    _sessions.ContainsKey(launched.ProcessId))
                {
                    Publish(new PsGuardStatus(PsGuardStage.RecheckRequired,
                        prepared.GameSlug, 0, 0, 0, 0, prepared.Plan.Coverage,
                        "psguard_monitor_capacity", false, prepared.OperationId));
                    return;
                }
                scope = null;
                var runtime = prepared.Plan.RuntimeExecutableRelativePath;
                if (runtime is not null)
                {
                    // A runtime path that equals the launched executable needs no child scope, and
                    // the launched process is then probed directly.
                    var runtimePath = Resolve(prepared.Root, runtime);
                    if (!string.Equals(runtimePath, launched.ExecutablePath,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            scope = new PsGuardOwnedChildScope(launched, runtimePath);
                        }
                        catch
                        {
                            Publish(new PsGuardStatus(PsGuardStage.RecheckRequired,
                                prepared.GameSlug, 0, 0, 0, 0, prepared.Plan.Coverage,
                                "psguard_runtime_process_unavailable", false,
                                prepared.OperationId));
                            return;
                        }
                    }
                }
                try
                {
                    leases = prepared.TransferLeases();
                }
                catch
                {
                    // The scope was created before the transfer, so it is disposed here to avoid
                    // leaving it behind on failure.
                    scope?.Dispose();
                    Publish(new PsGuardStatus(PsGuardStage.RecheckRequired,
                        prepared.GameSlug, 0, 0, 0, 0, prepared.Plan.Coverage,
                        "psguard_launch_binding_invalid", false,
                        prepared.OperationId));
                    return;
                }
                cancellation = new CancellationTokenSource();
                // The reservation is consumed only after the leases are in hand, so a failed
                // binding leaves it available to PreparedDisposed.
                _reservedLaunches.Remove(prepared.OperationId);
                _sessions[launched.ProcessId] = cancellation;
                // The monitor runs on the thread pool and is not awaited; it owns the leases, the
                // scope and the cancellation source from here on.
                _ = Task.Run(() => MonitorAsync(prepared.GameSlug, prepared.Root,
                    prepared.Plan, leases, launched, scope, cancellation,
                    prepared.OperationId));
            }
            // Only SignedCriticalFiles coverage reports Monitoring. Any other coverage is reported
            // as Limited.
            Publish(new PsGuardStatus(prepared.Plan.Coverage == PsGuardCoverage.SignedCriticalFiles
                    ? PsGuardStage.Monitoring : PsGuardStage.Limited,
                prepared.GameSlug, 0, prepared.Plan.Files.Count, 0,
                0, prepared.Plan.Coverage,
                prepared.Plan.Coverage == PsGuardCoverage.None ? "psguard_policy_unconfigured" : null,
                false, prepared.OperationId));
        }
        finally
        {
            // The witness is disposed on every path, including each early return above.
            launched.Witness?.Dispose();
        }
    }

    /// <summary>
    /// Waits until the process is seen to have exited or cancellation is requested. Exit is read
    /// from the scope when one exists and otherwise from the process probe. With a 5 s poll, an
    /// exit is noticed within about one interval.
    /// </summary>
    private async Task RetainUntilExit(BelneDor.Services.Games.GameLaunchExecutionResult launched,
        IPsGuardProcessScope? scope, CancellationToken cancellation)
    {
        try
        {
            using var timer = new PeriodicTimer(_pollInterval);
            while (!cancellation.IsCancellationRequested)
            {
                var exited = false;
                try
                {
                    exited = scope is not null
                        ? scope.IsKnownExited
                        : _processes.ReadState(launched) == GuardOwnedProcessState.Exited;
                }
                catch
                {
                    // An unavailable probe must remain a conservative active monitor.
                }
                // WaitForNextTickAsync returns false once the timer is disposed, which also ends
                // the loop.
                if (exited || !await timer.WaitForNextTickAsync(cancellation).ConfigureAwait(false))
                    break;
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
    }

    private void ReleaseReservation(Guid operationId)
    {
        lock (_sync) _reservedLaunches.Remove(operationId);
    }

    private void MarkFault(string executable)
    {
        lock (_sync)
        {
            // A missing key reads as 0, so the first fault stores 1.
            _faultedExecutables[executable] =
                _faultedExecutables.GetValueOrDefault(executable) + 1;
        }
    }

    private void ClearFault(string executable)
    {
        lock (_sync)
        {
            // Decrements the count and drops the key at 1 or below; an executable with no entry is
            // left untouched.
            if (_faultedExecutables.TryGetValue(executable, out var count))
            {
                if (count <= 1)
                    _faultedExecutables.Remove(executable);
                else
                    _faultedExecutables[executable] = count - 1;
            }
        }
    }

    /// <summary>
    /// A null or empty rule list is accepted. Otherwise coverage must be SignedCriticalFiles with
    /// at most 16 rules, each naming a protected file path, ending in .exe or .dll, with a basename
    /// unique case-insensitively. For example, bin/game.dll and lib/GAME.dll collide on their
    /// basenames.
    /// </summary>
    private static void ValidateModuleRules(GuardProtectionPlan plan)
    {
        var rules = plan.RuntimeModules;
        if (rules is null || rules.Count <= 0)
            return;
        if (plan.Coverage != PsGuardCoverage.SignedCriticalFiles || rules.Count > 16)
            throw new PsGuardException("psguard_policy_modules");
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var rule in rules)
        {
            // Modules must be exact protected logical paths and their actual mapped
            // basenames must also be unique.
            if (!plan.Files.Any(file => string.Equals(file.Path, rule.Path,
                    StringComparison.OrdinalIgnoreCase)) ||
                !Path.GetExtension(rule.Path).AsSpan().Equals(".exe",
                    StringComparison.OrdinalIgnoreCase) &&
                !Path.GetExtension(rule.Path).AsSpan().Equals(".dll",
                    StringComparison.OrdinalIgnoreCase) ||
                !names.Add(Path.GetFileName(rule.Path)))
                throw new PsGuardException("psguard_policy_modules");
        }
    }

    /// <summary>
    /// The relative path is validated, resolved under root, and then checked for existing reparse
    /// points; a failure in any step throws to the caller.
    /// </summary>
    private static string Resolve(string root, string relative)
    {
        PortableRelativePath.Validate(relative, "guard_path");
        var path = BelneDor.Services.Downloads.LibraryPathPolicy.ResolveWithinRoot(
            root, relative, false, false);
        BelneDor.Services.Downloads.LibraryPathPolicy.RejectExistingReparsePoints(path);
        return path;
    }

    private void Publish(PsGuardStatus status)
    {
        lock (_sync)
        {
            if (_disposed)
                return;
            // While a launch operation's status is current, a non-launch status from another
            // operation is dropped unless it is RecheckRequired, so background updates cannot
            // overwrite an active launch.
            if (_status.IsLaunchOperation && _status.OperationId != status.OperationId &&
                !status.IsLaunchOperation && status.Stage != PsGuardStage.RecheckRequired)
                return;
            _status = status;
        }
        // Handlers run outside the lock, one at a time, so a throwing handler neither blocks the
        // others nor holds _sync.
        foreach (var handler in StatusChanged?.GetInvocationList() ?? Array.Empty<Delegate>())
        {
            try
            {
                ((Action<PsGuardStatus>)handler)(status);
            }
            catch
            {
                // Observers cannot change guard authority.
            }
        }
    }

    /// <summary>
    /// Called from PreparedGuardLaunch.Dispose. It always frees the reservation, and it publishes
    /// Stopped only when the leases were never handed to a monitor and this launch still owns the
    /// current status.
    /// </summary>
    private void PreparedDisposed(PreparedGuardLaunch prepared)
    {
        lock (_sync)
        {
            _reservedLaunches.Remove(prepared.OperationId);
            if (prepared.Transferred || _status.OperationId != prepared.OperationId ||
                !_status.IsLaunchOperation)
                return;
        }
        Publish(new PsGuardStatus(PsGuardStage.Stopped, prepared.GameSlug, 0, 0, 0, 0,
            prepared.Plan.Coverage, null, false, prepared.OperationId));
    }

    public static PsGuardService Shared { get; } = new(new PsGuardPolicySource());

    public void Dispose()
    {
        CancellationTokenSource[] sessions;
        lock (_sync)
        {
            if (_disposed)
                return;
            _disposed = true;
            _reservedLaunches.Clear();
            // Sources are copied under the lock and cancelled outside it, so the cancellation
            // callbacks never run while _sync is held.
            sessions = [.. _sessions.Values];
            StatusChanged = null;
        }
        foreach (var cancellation in sessions)
        {
            // A source that a finished monitor has already disposed throws here, and that
            // exception is ignored.
            try { cancellation.Cancel(); }
            catch (ObjectDisposedException) { }
        }
    }
}
