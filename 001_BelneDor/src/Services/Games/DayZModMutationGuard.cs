/*
 * Blocks changes to a DayZ game folder while the game runs from it, and runs mod reconciliation on
 * a worker thread only after that check passes. The guard validates the root and inspects every
 * process under three names. It turns unreadable process state into DayZModManagerException codes.
 * The coordinator keeps a process-wide, case-insensitive table of per-root state under one lock.
 * Many launch leases can share a root, but a mutation lease excludes launches and other mutations,
 * and each lease must be disposed to free its root.
 */
using System.ComponentModel;
using System.Diagnostics;
using BelneDor.Services.Downloads;

namespace BelneDor.Services.Games;

internal sealed class DayZModMutationGuard : IDayZModMutationGuard
{
    public void EnsureGameStopped(string gameRoot)
    {
        string root = LibraryPathPolicy.ValidateRoot(gameRoot);
        foreach (string name in new[] { "DayZ_x64", "DayZ", "DayZ_BE" })
        {
            Process[] processes;
            try { processes = Process.GetProcessesByName(name); }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
            {
                throw new DayZModManagerException("dayz_game_state_unavailable", ex);
            }
            // The finally block disposes every process handle from this name, even when a check
            // below throws.
            try
            {
                foreach (Process process in processes)
                {
                    try
                    {
                        if (process.HasExited) continue;
                        string? executable = process.MainModule?.FileName;
                        // A live process whose executable path cannot be read is treated as
                        // unknown state and not as running elsewhere.
                        if (executable is null)
                            throw new DayZModManagerException("dayz_game_state_unavailable");
                        // Both sides drop a trailing separator and ignore case, so
                        // "C:\Games\DayZ\DayZ_x64.exe" matches root "C:\Games\DayZ\"; a copy run
                        // from a subfolder or another install does not block.
                        if (string.Equals(Path.GetDirectoryName(Path.GetFullPath(executable))?.TrimEnd(Path.DirectorySeparatorChar), root.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                            throw new DayZModManagerException("dayz_game_running");
                    }
                    catch (InvalidOperationException)
                    {
                        // Reaching the process fails once it has exited mid-check, so HasExited is
                        // read again: exited or unreadable means skip it, still running means the
                        // state is unknown.
                        bool exited;
                        try { exited = process.HasExited; }
                        catch (InvalidOperationException) { continue; }
                        if (!exited) throw new DayZModManagerException("dayz_game_state_unavailable");
                    }
                    catch (Exception ex) when (ex is Win32Exception or NotSupportedException)
                    {
                        throw new DayZModManagerException("dayz_game_state_unavailable", ex);
                    }
                }
            }
            finally { foreach (Process process in processes) process.Dispose(); }
        }
    }

    public Task<(string root, int reconciled)> ActivateAsync(Guid serverId, string gameRoot, CancellationToken token) =>
        Task.Run(() =>
        {
            string root = LibraryPathPolicy.ValidateRoot(gameRoot);
            EnsureGameStopped(root);
            // Cancellation is honoured only after the process scan and before files change;
            // Reconcile itself is not interrupted by the token.
            token.ThrowIfCancellationRequested();
            // IO, access and download errors become the activation-failed code; any other
            // exception passes through unwrapped.
            try { return (root, DayZModActivator.Reconcile(root, serverId)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or DownloadEngineException)
            {
                throw new DayZModManagerException("dayz_mod_activation_failed", ex);
            }
        }, token);
}

internal static class DayZModMutationCoordinator
{
    private static readonly object Sync = new();
    private static readonly Dictionary<string, State> Roots = new(StringComparer.OrdinalIgnoreCase);

    internal static IDisposable AcquireMutation(string gameRoot)
    {
        return Acquire(gameRoot, mutation: true);
    }

    internal static IDisposable AcquireLaunch(string gameRoot)
    {
        return Acquire(gameRoot, mutation: false);
    }

    private static IDisposable Acquire(string gameRoot, bool mutation)
    {
        // Trimming the trailing separator makes "C:\X\" and "C:\X" one key.
        string root = LibraryPathPolicy.ValidateRoot(gameRoot).TrimEnd(Path.DirectorySeparatorChar);
        lock (Sync)
        {
            if (!Roots.TryGetValue(root, out State? state))
            {
                // At most 128 roots are tracked at once, and a new root beyond that is refused.
                if (Roots.Count >= 128)
                {
                    if (mutation) throw new DayZModManagerException("dayz_mod_operation_in_progress");
                    throw new GameLibraryException("dayz_mod_operation_in_progress");
                }
                Roots.Add(root, state = new State());
            }
            // A launch is blocked only by a mutation, while a mutation is blocked by any lease;
            // after two launches Launches is 2 and a mutation fails until both are disposed.
            if (state.Mutating || (mutation && state.Launches != 0))
            {
                if (mutation) throw new DayZModManagerException("dayz_mod_operation_in_progress");
                throw new GameLibraryException("dayz_mod_operation_in_progress");
            }
            if (mutation) state.Mutating = true;
            else state.Launches++;
            return new Lease(root, state, mutation);
        }
    }

    private sealed class State
    {
        internal bool Mutating;
        internal int Launches;
    }

    private sealed class Lease : IDisposable
    {
        private readonly string key;
        private readonly State state;
        private readonly bool mutation;
        private int _disposed;

        public Lease(string key, State state, bool mutation)
        {
            this.key = key;
            this.state = state;
            this.mutation = mutation;
        }

        public void Dispose()
        {
            // The exchange makes Dispose idempotent, so a second call cannot decrement Launches
            // again or clear another lease's flag.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            lock (Sync)
            {
                if (mutation) state.Mutating = false;
                else state.Launches--;
                // Idle entries are removed so the 128-root limit counts only roots that hold live
                // leases.
                if (!state.Mutating && state.Launches == 0) Roots.Remove(key);
            }
        }
    }
}
