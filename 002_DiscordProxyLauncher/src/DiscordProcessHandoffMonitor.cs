/*
 * Keeps a proxied Discord session proxied when the updater restarts it, using one background loop
 * per Start. The loop waits for the tracked process to exit, then looks for managed Discord
 * processes running from an app-* folder with a strictly higher version than the last known path.
 * That path must stay in use for a stability window; then the processes are closed through
 * DiscordLauncher and the newest executable is relaunched with the SOCKS port. The loop ends when
 * no such replacement appears, on an error, or on Stop, which cancels the token and waits. Status
 * text goes out through StatusMessage.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace DiscordProxyLauncher
{
    // Squirrel may terminate the initially launched Discord process and start the updated app-* executable after a background update.  Optimizing only the initial Process object leaves that restarted process unproxied.  After the tracked process exits, this monitor polls for a newer managed executable, closes it once its path is stable and relaunches it with the proxy.
    internal sealed class DiscordProcessHandoffMonitor : IDisposable
    {
        /// <summary>
        /// Guards _cancellation and _monitorTask, so Start and Stop always see them as a consistent
        /// pair.
        /// </summary>
        private readonly object _stateLock = new object();

        /// <summary>
        /// One poll interval is shared by exit waits, stability checks and discovery passes.
        /// </summary>
        private const int ExitPollMilliseconds = 200;
        // All waits are bounded: a replacement is adopted only after its executable path has stayed in use for the stability window.
        private const int ReplacementGraceMilliseconds = 2500;
        /// <summary>
        /// After the grace delay, replacements are searched for this long before the loop gives up,
        /// so the search after an exit lasts roughly 2.5 s plus 5 s, plus any stability check still
        /// running at the deadline.
        /// </summary>
        private const int ReplacementDiscoveryMilliseconds = 5000;
        /// <summary>
        /// A candidate path must be present in every poll for this long; at 200 ms per poll that is
        /// about six consecutive snapshots.
        /// </summary>
        private const int ReplacementStableMilliseconds = 1200;

        private CancellationTokenSource _cancellation;
        private Task _monitorTask;
        /// <summary>
        /// Set by Start and cleared by the loop's finally or by Stop. It is volatile so IsRunning
        /// can read the latest value without taking the lock.
        /// </summary>
        private volatile bool _running;

        /// <summary>
        /// Raised on the background task's thread, not the caller's. Handler exceptions are
        /// swallowed by Report.
        /// </summary>
        public event Action<string> StatusMessage;

        public bool IsRunning
        {
            get { return _running; }
        }

        /// <summary>
        /// Arguments are checked before locking. A second Start throws while _monitorTask is set,
        /// even after that loop has ended, until Stop clears it.
        /// </summary>
        public void Start(Process launchedProcess, string configuredDiscordPath, int localSocksPort)
        {
            if (launchedProcess == null)
            {
                throw new ArgumentNullException("launchedProcess");
            }
            if (localSocksPort < 1 || localSocksPort > 65535)
            {
                throw new ArgumentOutOfRangeException("localSocksPort");
            }

            lock (_stateLock)
            {
                if (_monitorTask != null)
                {
                    throw new InvalidOperationException("Discord process monitor is already active.");
                }

                // Capture the managed PID set before the watched process is replaced.
                _cancellation = new CancellationTokenSource();
                CancellationToken token = _cancellation.Token;
                HashSet<int> baselineProcessIds = CaptureManagedDiscordProcessIds(configuredDiscordPath);
                // The launched process's ID is added even if its path differs from the configured
                // one; a failure while reading the ID is ignored.
                try { baselineProcessIds.Add(launchedProcess.Id); }
                catch { }

                _running = true;
                // The loop runs on the thread pool with the token captured above, so a later Stop
                // cancels exactly this run.
                _monitorTask = Task.Run(() => MonitorLoopAsync(launchedProcess, configuredDiscordPath, localSocksPort, baselineProcessIds, token));
            }
        }

        /// <summary>
        /// Cancels under the lock but waits outside it, so the loop can still take _stateLock while
        /// Stop waits. The fields are reset only if no newer Start has replaced the task, and the
        /// token source is disposed last, after the task has finished.
        /// </summary>
        public void Stop()
        {
            CancellationTokenSource cancellation;
            Task monitorTask;

            lock (_stateLock)
            {
                cancellation = _cancellation;
                monitorTask = _monitorTask;
                if (cancellation == null && monitorTask == null)
                {
                    _running = false;
                    return;
                }

                if (cancellation != null)
                {
                    try { cancellation.Cancel(); } catch { }
                }
            }

            if (monitorTask != null)
            {
                // The loop catches its own exceptions, and an AggregateException from the task is
                // ignored here, so Stop does not throw for it.
                try { monitorTask.Wait(); } catch (AggregateException) { }
            }

            lock (_stateLock)
            {
                if (object.ReferenceEquals(_monitorTask, monitorTask))
                {
                    _monitorTask = null;
                    _cancellation = null;
                    _running = false;
                }
            }

            if (cancellation != null)
            {
                cancellation.Dispose();
            }
        }

        private async Task MonitorLoopAsync(
            Process initialProcess,
            string configuredDiscordPath,
            int localSocksPort,
            HashSet<int> baselineProcessIds,
            CancellationToken cancellationToken)
        {
            // trackedProcess is disposed as soon as it exits, or in the finally. fallbackPath is
            // the path that newer replacements are compared against, and it moves forward after
            // each relaunch.
            Process trackedProcess = initialProcess;
            string fallbackPath = configuredDiscordPath;

            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    await WaitForExitAsync(trackedProcess, cancellationToken).ConfigureAwait(false);
                    // Disposed and set to null at once, so the finally does not dispose it again
                    // if a later step throws.
                    trackedProcess.Dispose();
                    trackedProcess = null;

                    cancellationToken.ThrowIfCancellationRequested();
                    Process[] replacements = await WaitForStableReplacementGroupAsync(
                            baselineProcessIds, fallbackPath, cancellationToken)
                        .ConfigureAwait(false);

                    // An empty result means no newer replacement stayed stable within the
                    // discovery window. The loop then ends without relaunching, which is also the
                    // outcome when Discord simply exits.
                    if (replacements.Length == 0)
                    {
                        Report("Discord بسته شد؛ چون جایگزین پایداری از آپدیتر باقی نماند، دوباره اجرا نشد.");
                        return;
                    }

                    Report("راه‌اندازی مجدد Discord توسط آپدیتر تشخیص داده شد؛ پراکسی دوباره اعمال می‌شود.");

                    try
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // On failure the array is disposed here and the error is rethrown to the
                        // outer catch, which reports it and ends monitoring.
                        DiscordLauncher.CloseRunningManagedDiscordProcesses(replacements);
                    }
                    catch
                    {
                        DisposeProcesses(replacements);
                        throw;
                    }

                    // Prefers the newest install on disk, falls back to resolving the previous
                    // path, and throws if neither gives a valid Discord.exe.
                    string newestPath = DiscordLauncher.FindDiscordExecutable();
                    if (!DiscordLauncher.IsValidDiscordExecutable(newestPath))
                    {
                        newestPath = DiscordLauncher.ResolveExecutable(fallbackPath);
                    }
                    if (!DiscordLauncher.IsValidDiscordExecutable(newestPath))
                    {
                        throw new FileNotFoundException("Discord.exe پس از آپدیت پیدا نشد.", newestPath);
                    }

                    lock (_stateLock)
                    {
                        trackedProcess = DiscordLauncher.Launch(newestPath, localSocksPort);
                    }

                    // Keep observing the successor so the proxy is applied again after each application restart.
                    baselineProcessIds = new HashSet<int>();
                    try { baselineProcessIds.Add(trackedProcess.Id); }
                    catch { }

                    // The baseline is widened to every process on the new path only if the
                    // relaunched process survives the 2.5 s grace window. If it exits sooner, the
                    // next iteration's exit wait returns at once and the replacement search starts
                    // again.
                    if (await WaitForProcessStableAsync(trackedProcess, ReplacementGraceMilliseconds, cancellationToken).ConfigureAwait(false))
                    {
                        baselineProcessIds = CaptureManagedDiscordProcessIds(newestPath);
                        try { baselineProcessIds.Add(trackedProcess.Id); }
                        catch { }
                        Report("نسخهٔ جدید Discord دوباره با پراکسی اجرا شد.");
                    }

                    // Later replacements must be newer than this path to be adopted.
                    fallbackPath = newestPath;
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Errors are reported only when they were not caused by Stop. The loop then ends,
                // and the finally clears _running.
                if (!cancellationToken.IsCancellationRequested)
                {
                    Report("خطا در اعمال دوبارهٔ پراکسی پس از آپدیت Discord: " + ex.Message);
                }
            }
            finally
            {
                if (trackedProcess != null)
                {
                    try { trackedProcess.Dispose(); }
                    catch { }
                }

                _running = false;
            }
        }

        /// <summary>
        /// An InvalidOperationException from HasExited is treated as an exit. Cancellation surfaces
        /// as OperationCanceledException from the token check or from Task.Delay.
        /// </summary>
        private static async Task WaitForExitAsync(Process process, CancellationToken cancellationToken)
        {
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    if (process.HasExited)
                    {
                        return;
                    }
                }
                catch (InvalidOperationException)
                {
                    return;
                }

                await Task.Delay(ExitPollMilliseconds, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Any failure to read the state counts as an exit, and true is returned once the deadline
        /// passes with no exit observed.
        /// </summary>
        private static async Task<bool> WaitForProcessStableAsync(Process process, int stableMilliseconds, CancellationToken cancellationToken)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(stableMilliseconds);
            while (DateTime.UtcNow < deadline)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    if (process.HasExited)
                    {
                        return false;
                    }
                }
                catch
                {
                    return false;
                }

                await Task.Delay(ExitPollMilliseconds, cancellationToken).ConfigureAwait(false);
            }

            return true;
        }

        /// <summary>
        /// Each pass picks the highest-versioned live managed process that is strictly newer than
        /// previousDiscordPath, then confirms that its path stays in use. For example, with
        /// previous app-1.0.9015 and live processes in app-1.0.9016 and app-1.0.9020, app-1.0.9020
        /// is chosen.
        /// </summary>
        private static async Task<Process[]> WaitForStableReplacementGroupAsync(
            HashSet<int> baselineProcessIds, string previousDiscordPath, CancellationToken cancellationToken)
        {
            // Nothing is sampled during the first 2.5 s after the exit, and cancellation during
            // this delay throws.
            await Task.Delay(ReplacementGraceMilliseconds, cancellationToken).ConfigureAwait(false);

            DateTime discoveryDeadline = DateTime.UtcNow.AddMilliseconds(ReplacementDiscoveryMilliseconds);
            while (DateTime.UtcNow < discoveryDeadline)
            {
                cancellationToken.ThrowIfCancellationRequested();
                Process[] snapshot = GetManagedDiscordProcessesSafely();
                string candidatePath = null;
                Version candidateVersion = null;

                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    for (int i = 0; i < snapshot.Length; i++)
                    {
                        try
                        {
                            string processPath;
                            Version processVersion;
                            // A process whose state or path throws is skipped, and the pass goes
                            // on with the rest.
                            if (!snapshot[i].HasExited && TryGetNewerManagedDiscordProcess(snapshot[i], previousDiscordPath, out processPath, out processVersion))
                            {
                                if (candidateVersion == null || processVersion.CompareTo(candidateVersion) > 0)
                                {
                                    candidatePath = processPath;
                                    candidateVersion = processVersion;
                                }
                            }
                        }
                        catch { }
                    }
                }
                finally
                {
                    DisposeProcesses(snapshot);
                }

                // The stability check can run past the discovery deadline, since it may start just
                // before it and lasts up to 1.2 s.
                bool stable = candidatePath != null
                    && await CandidatePathRemainsStableAsync(candidatePath, cancellationToken).ConfigureAwait(false);

                if (stable)
                {
                    // Take the process array only after the transient version path is proven stable. The caller owns the returned array and will dispose every managed process it closes/executes.
                    Process[] replacementSnapshot = GetManagedDiscordProcessesSafely();
                    try
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        for (int i = 0; i < replacementSnapshot.Length; i++)
                        {
                            try
                            {
                                if (!replacementSnapshot[i].HasExited && IsSameExecutablePath(replacementSnapshot[i], candidatePath))
                                {
                                    // Once any element runs from the candidate path, the whole
                                    // snapshot is returned, including managed processes on other
                                    // paths, and every element then belongs to the caller.
                                    return replacementSnapshot;
                                }
                            }
                            catch { }
                        }
                    }
                    catch
                    {
                        DisposeProcesses(replacementSnapshot);
                        throw;
                    }

                    // The candidate disappeared between the two checks, so this snapshot is
                    // dropped and discovery continues.
                    DisposeProcesses(replacementSnapshot);
                }

                await Task.Delay(ExitPollMilliseconds, cancellationToken).ConfigureAwait(false);
            }

            return new Process[0];
        }

        /// <summary>
        /// The first check comes after one poll delay, not at once, and false is returned as soon
        /// as a poll finds no live managed process on the path.
        /// </summary>
        private static async Task<bool> CandidatePathRemainsStableAsync(string candidatePath, CancellationToken cancellationToken)
        {
            DateTime stableDeadline = DateTime.UtcNow.AddMilliseconds(ReplacementStableMilliseconds);
            while (DateTime.UtcNow < stableDeadline)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await Task.Delay(ExitPollMilliseconds, cancellationToken).ConfigureAwait(false);

                Process[] snapshot = GetManagedDiscordProcessesSafely();
                bool same = false;
                try
                {
                    for (int i = 0; i < snapshot.Length; i++)
                    {
                        try
                        {
                            if (!snapshot[i].HasExited && IsSameExecutablePath(snapshot[i], candidatePath))
                            {
                                same = true;
                                break;
                            }
                        }
                        catch { }
                    }
                }
                finally
                {
                    DisposeProcesses(snapshot);
                }

                if (!same)
                {
                    return false;
                }
            }

            return true;
        }

        // Returns whether a live managed process has executable evidence of a strictly newer app-* installation.  Processes whose path cannot be read are ignored: only a process with an observable path can be adopted safely.
        private static bool TryGetNewerManagedDiscordProcess(Process process, string previousDiscordPath, out string candidatePath, out Version candidateVersion)
        {
            candidatePath = null;
            candidateVersion = null;

            try
            {
                candidatePath = Path.GetFullPath(process.MainModule.FileName);
                string currentDirectory = Path.GetFileName(Path.GetDirectoryName(candidatePath));
                string previousDirectory = Path.GetFileName(Path.GetDirectoryName(Path.GetFullPath(previousDiscordPath)));
                if (string.IsNullOrWhiteSpace(currentDirectory) || string.IsNullOrWhiteSpace(previousDirectory)
                    || !currentDirectory.StartsWith("app-", StringComparison.OrdinalIgnoreCase)
                    || !previousDirectory.StartsWith("app-", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                Version previousVersion;
                return Version.TryParse(currentDirectory.Substring(4), out candidateVersion)
                    && Version.TryParse(previousDirectory.Substring(4), out previousVersion)
                    && candidateVersion.CompareTo(previousVersion) > 0;
            }
            catch
            {
                candidatePath = null;
                candidateVersion = null;
                return false;
            }
        }

        /// <summary>
        /// Collects the IDs of live managed processes whose executable path equals the given one.
        /// Processes that cannot be read are skipped, and the snapshot is disposed in every case.
        /// </summary>
        private static HashSet<int> CaptureManagedDiscordProcessIds(string expectedExecutablePath)
        {
            HashSet<int> ids = new HashSet<int>();
            Process[] snapshot = GetManagedDiscordProcessesSafely();
            try
            {
                for (int i = 0; i < snapshot.Length; i++)
                {
                    try
                    {
                        if (!snapshot[i].HasExited && IsSameExecutablePath(snapshot[i], expectedExecutablePath))
                        {
                            ids.Add(snapshot[i].Id);
                        }
                    }
                    catch { }
                }
            }
            finally
            {
                DisposeProcesses(snapshot);
            }

            return ids;
        }

        /// <summary>
        /// Compares full paths without regard to case. A MainModule that cannot be read, or an
        /// expected path that cannot be expanded, gives false.
        /// </summary>
        private static bool IsSameExecutablePath(Process process, string expectedExecutablePath)
        {
            try
            {
                return string.Equals(Path.GetFullPath(process.MainModule.FileName), Path.GetFullPath(expectedExecutablePath), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A failure to enumerate processes reads as no processes, so a discovery or stability pass
        /// simply sees nothing instead of ending the loop.
        /// </summary>
        private static Process[] GetManagedDiscordProcessesSafely()
        {
            try
            {
                return DiscordLauncher.GetRunningManagedDiscordProcesses();
            }
            catch
            {
                return new Process[0];
            }
        }

        /// <summary>
        /// Accepts a null array and keeps disposing the remaining elements after one of them fails.
        /// </summary>
        private static void DisposeProcesses(Process[] processes)
        {
            if (processes == null)
            {
                return;
            }
            for (int i = 0; i < processes.Length; i++)
            {
                try { processes[i].Dispose(); }
                catch { }
            }
        }

        private void Report(string message)
        {
            // The delegate is copied before the null check, so a handler removed on another thread
            // cannot cause a call through null. Handler exceptions never reach the monitor loop.
            Action<string> handler = StatusMessage;
            if (handler != null)
            {
                try { handler(message); }
                catch { }
            }
        }

        /// <summary>
        /// Disposing only stops monitoring, and it blocks until the loop has ended.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }
    }
}
