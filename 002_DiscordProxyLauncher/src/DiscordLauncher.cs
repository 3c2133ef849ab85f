/*
 * Finds, checks, closes, starts and watches per-user Discord executables. The newest app-* folder
 * under the local application data Discord folder is chosen by its parsed version and then by
 * folder write time, and ResolveExecutable weighs a saved path against that choice. Closing asks
 * each process to close its main window, waits up to three seconds, kills what remains, then takes
 * a new snapshot and throws if anything still runs. The managed variant repeats this for up to ten
 * seconds and only touches Discord.exe processes whose folder is an app-<version> folder directly
 * under that root. Launch passes a local SOCKS5 proxy argument, and WaitForDiscordOrReplacement
 * accepts either the started process or a surviving replacement as success.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace DiscordProxyLauncher
{
    internal static class DiscordLauncher
    {
        /// <summary>
        /// Holds one Discord.exe found under an app-* folder, together with the two values
        /// FindLatestExecutableUnder sorts by; the properties are set only in the constructor.
        /// </summary>
        private sealed class DiscordCandidate
        {
            public DiscordCandidate(string executablePath, Version version, DateTime lastWriteTimeUtc)
            {
                ExecutablePath = executablePath;
                Version = version;
                LastWriteTimeUtc = lastWriteTimeUtc;
            }

            public string ExecutablePath { get; private set; }

            public Version Version { get; private set; }

            public DateTime LastWriteTimeUtc { get; private set; }
        }

        /// <summary>
        /// Returns the newest Discord.exe under %LocalAppData%\Discord, or an empty string when
        /// that folder is missing, cannot be listed, or holds no app-* folder that contains a
        /// Discord.exe.
        /// </summary>
        public static string FindDiscordExecutable()
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return FindLatestExecutableUnder(Path.Combine(localAppData, "Discord"));
        }

        // A saved path is used only when it is still an existing Discord.exe.  If it lies in the per-user Discord folder, the newest app-* folder found there is preferred unless the saved one is newer.  A saved path outside that folder is kept as it is.
        public static string ResolveExecutable(string configuredPath)
        {
            // This is computed before the saved path is checked because it is the result in every
            // branch where the saved path is not kept; it may be an empty string.
            string found = FindDiscordExecutable();
            if (!IsValidDiscordExecutable(configuredPath))
            {
                return found;
            }

            // The root gets exactly one trailing separator, so the prefix test accepts
            // ...\Discord\app-1.0.9015\Discord.exe but rejects a sibling folder such as
            // ...\DiscordPTB\Discord.exe.
            string managedRootLower = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Discord")).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string configuredFull = Path.GetFullPath(configuredPath);
            if (configuredFull.StartsWith(managedRootLower, StringComparison.OrdinalIgnoreCase)
                && IsValidDiscordExecutable(found))
            {
                Version configuredVersion;
                bool hasConfigured = TryGetManagedAppVersion(configuredFull, out configuredVersion);
                Version foundVersion;
                bool hasFound = TryGetManagedAppVersion(found, out foundVersion);

                // The found path wins on a tie and whenever either version cannot be read. For
                // example, saved app-1.0.9015 against found app-1.0.9020 returns found, while
                // saved app-1.0.9020 against found app-1.0.9015 falls through and keeps the saved
                // path.
                if (!hasConfigured || !hasFound || foundVersion.CompareTo(configuredVersion) >= 0)
                {
                    return found;
                }
            }

            // Reached for a saved path outside the managed folder, for one inside it when no valid
            // executable was found, or when the saved version is strictly newer; the full form of
            // the path is returned.
            return configuredFull;
        }

        /// <summary>
        /// Reads the version from the name of the executable's parent folder, so
        /// ...\app-1.0.9015\Discord.exe yields 1.0.9015. It returns false when the folder is not
        /// app-* or the suffix does not parse, and any path exception also becomes false.
        /// </summary>
        private static bool TryGetManagedAppVersion(string executablePath, out Version version)
        {
            version = null;
            try
            {
                string directory = Path.GetFileName(Path.GetDirectoryName(Path.GetFullPath(executablePath)));
                if (string.IsNullOrWhiteSpace(directory)
                    || !directory.StartsWith("app-", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                return Version.TryParse(directory.Substring(4), out version);
            }
            catch
            {
                version = null;
                return false;
            }
        }

        /// <summary>
        /// Checks only that the file exists and is named Discord.exe, ignoring case, so a matching
        /// file anywhere passes. Null or blank input returns false before any file-system call.
        /// </summary>
        public static bool IsValidDiscordExecutable(string path)
        {
            return !string.IsNullOrWhiteSpace(path)
                && File.Exists(path)
                && string.Equals(Path.GetFileName(path), "Discord.exe", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Matches by process name only, so installs outside the managed folder are included. The
        /// caller owns every returned Process and must dispose it.
        /// </summary>
        public static Process[] GetRunningDiscordProcesses()
        {
            return Process.GetProcessesByName("Discord");
        }

        // Closes the given Discord processes. An incomplete close is fatal because leaving one updater or background process alive would silently produce a mixed-proxied Discord session.
        public static void CloseRunningDiscord(Process[] processes)
        {
            // With managedOnly false, every Discord-named process passed in is closed, and the
            // final check counts all Discord-named processes, not only managed ones.
            CloseRunningDiscordProcesses(processes, false);
        }

        // Keeps closing managed Discord processes for up to ten seconds until none remains; otherwise the last error, or a timeout error, is thrown.
        public static void CloseRunningManagedDiscordProcesses(Process[] processes)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(10);
            Process[] current = processes;
            Exception lastError = null;
            while (DateTime.UtcNow < deadline)
            {
                try
                {
                    // A successful pass clears lastError, so a throw after the deadline carries
                    // only an error from the most recent pass.
                    CloseRunningDiscordProcesses(current, true);
                    lastError = null;
                }
                catch (Exception ex)
                {
                    lastError = ex;
                }

                // A fresh snapshot is needed because CloseRunningDiscordProcesses disposed the
                // previous array. This snapshot becomes the input of the next pass.
                current = GetRunningManagedDiscordProcesses();
                if (current.Length == 0)
                {
                    // A process may die while a replacement is still being created. Wait a little and take one more snapshot so the caller does not miss a last-instant replacement.
                    Thread.Sleep(1000);
                    current = GetRunningManagedDiscordProcesses();
                    if (current.Length == 0)
                    {
                        return;
                    }
                }
            }

            // The deadline passed with processes still present. The last snapshot is disposed here
            // because no caller receives it.
            for (int i = 0; i < current.Length; i++)
            {
                try { current[i].Dispose(); } catch { }
            }

            if (lastError != null)
            {
                throw lastError;
            }

            throw new InvalidOperationException("Discord managed processes did not become quiet after the updater handoff.");
        }

        /// <summary>
        /// Narrows a name-based snapshot to the processes IsManagedStableDiscordProcess accepts.
        /// Rejected Process objects are disposed here, and the kept ones belong to the caller.
        /// </summary>
        public static Process[] GetRunningManagedDiscordProcesses()
        {
            Process[] candidates = GetRunningDiscordProcesses();
            List<Process> managed = new List<Process>();
            for (int i = 0; i < candidates.Length; i++)
            {
                if (IsManagedStableDiscordProcess(candidates[i]))
                {
                    managed.Add(candidates[i]);
                }
                else
                {
                    try { candidates[i].Dispose(); } catch { }
                }
            }

            return managed.ToArray();
        }

        /// <summary>
        /// Any failure while reading the process, such as denied access to MainModule or an exit
        /// during the check, gives false instead of an exception. For example,
        /// ...\Discord\app-1.0.9015\Discord.exe passes, ...\Discord\app-latest\Discord.exe fails
        /// the version parse, and ...\Other\app-1.0\Discord.exe fails the root comparison.
        /// </summary>
        public static bool IsManagedStableDiscordProcess(Process process)
        {
            if (process == null)
            {
                return false;
            }

            try
            {
                if (process.HasExited)
                {
                    return false;
                }

                string path = Path.GetFullPath(process.MainModule.FileName);
                if (!string.Equals(Path.GetFileName(path), "Discord.exe", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                DirectoryInfo appDirectory = Directory.GetParent(path);
                if (appDirectory == null
                    || appDirectory.Parent == null
                    || !appDirectory.Name.StartsWith("app-", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                Version version;
                if (!Version.TryParse(appDirectory.Name.Substring(4), out version))
                {
                    return false;
                }

                // Both sides have trailing separators trimmed, so this is an exact,
                // case-insensitive folder match and not a prefix test.
                string managedRoot = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Discord")).TrimEnd(Path.DirectorySeparatorChar);
                return string.Equals(Path.GetFullPath(appDirectory.Parent.FullName).TrimEnd(Path.DirectorySeparatorChar), managedRoot, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Takes ownership of the array it is given: every element is disposed here, either when it
        /// is filtered out or after the close attempt, so callers must not use those objects
        /// afterwards.
        /// </summary>
        private static void CloseRunningDiscordProcesses(Process[] processes, bool managedOnly)
        {
            if (processes == null || processes.Length == 0)
            {
                return;
            }

            if (managedOnly)
            {
                List<Process> managed = new List<Process>();
                for (int i = 0; i < processes.Length; i++)
                {
                    if (IsManagedStableDiscordProcess(processes[i]))
                    {
                        managed.Add(processes[i]);
                    }
                    else
                    {
                        try { processes[i].Dispose(); } catch { }
                    }
                }
                processes = managed.ToArray();
                if (processes.Length == 0)
                {
                    return;
                }
            }

            // Ask for a normal shutdown first.
            for (int i = 0; i < processes.Length; i++)
            {
                try
                {
                    if (!processes[i].HasExited)
                    {
                        processes[i].CloseMainWindow();
                    }
                }
                catch
                {
                }
            }

            // The grace period is three seconds, polled every 100 ms, and the loop leaves early
            // once no process is running. A process whose state cannot be read counts as not
            // running.
            DateTime deadline = DateTime.UtcNow.AddSeconds(3);
            while (DateTime.UtcNow < deadline)
            {
                bool anyRunning = false;
                for (int i = 0; i < processes.Length; i++)
                {
                    try
                    {
                        if (!processes[i].HasExited)
                        {
                            anyRunning = true;
                            break;
                        }
                    }
                    catch
                    {
                    }
                }
                if (!anyRunning)
                {
                    break;
                }
                Thread.Sleep(100);
            }

            // Anything still alive after the grace period is killed and given up to two seconds to
            // exit. Errors are swallowed because the final snapshot below decides success.
            for (int i = 0; i < processes.Length; i++)
            {
                try
                {
                    if (!processes[i].HasExited)
                    {
                        processes[i].Kill();
                        processes[i].WaitForExit(2000);
                    }
                }
                catch
                {
                }
                finally
                {
                    processes[i].Dispose();
                }
            }

            // A process can disappear and respawn while Squirrel is replacing the app directory. Take a final snapshot to verify that nothing remains.
            Thread.Sleep(750);
            // The final check uses the same scope as the input: managed processes only when
            // managedOnly is set, otherwise every Discord-named process.
            Process[] remaining = managedOnly ? GetRunningManagedDiscordProcesses() : GetRunningDiscordProcesses();
            if (remaining.Length != 0)
            {
                // The snapshot is disposed before the throw so its handles do not outlive the
                // failure.
                for (int i = 0; i < remaining.Length; i++)
                {
                    try { remaining[i].Dispose(); } catch { }
                }
                throw new InvalidOperationException("Discord کاملاً بسته نشد؛ آن را از کنار ساعت ویندوز Quit کنید و دوباره تلاش کنید.");
            }
        }

        /// <summary>
        /// Validation errors from CreateStartInfo propagate unchanged, and a null from
        /// Process.Start becomes an InvalidOperationException. The process is returned even if it
        /// exits at once.
        /// </summary>
        public static Process Launch(string discordPath, int localPort)
        {
            Process process = Process.Start(CreateStartInfo(discordPath, localPort));
            if (process == null)
            {
                throw new InvalidOperationException("Discord اجرا نشد.");
            }

            return process;
        }

        // The path and the numeric port are validated before UseShellExecute=false is used; there is no shell command line and therefore no additional quoted-argument injection surface.
        internal static ProcessStartInfo CreateStartInfo(string discordPath, int localPort)
        {
            // Both checks run before any start info is built. A bad path throws
            // FileNotFoundException, and a port outside 1–65535 throws
            // ArgumentOutOfRangeException.
            if (!IsValidDiscordExecutable(discordPath))
            {
                throw new FileNotFoundException("Discord.exe پیدا نشد.", discordPath);
            }
            if (localPort < 1 || localPort > 65535)
            {
                throw new ArgumentOutOfRangeException("localPort");
            }

            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = Path.GetFullPath(discordPath);
            // The working directory is the app-* folder that holds the executable.
            startInfo.WorkingDirectory = Path.GetDirectoryName(startInfo.FileName);
            startInfo.Arguments = "--proxy-server=\"socks5://127.0.0.1:" + localPort.ToString() + "\"";
            startInfo.UseShellExecute = false;
            return startInfo;
        }

        // Returns true only when the process stays alive for the whole stabilization window.
        public static bool WaitForProcessStable(Process process, int stableMilliseconds)
        {
            // Polls HasExited every 100 ms until the deadline. A zero or negative duration skips
            // the loop and returns the current alive state, and any failure to read the state
            // counts as exited.
            if (process == null)
            {
                return false;
            }

            DateTime deadline = DateTime.UtcNow.AddMilliseconds(stableMilliseconds);
            while (DateTime.UtcNow < deadline)
            {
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
                Thread.Sleep(100);
            }

            try
            {
                return !process.HasExited;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// If the launched process exits early, this polls for up to handoffMilliseconds for any
        /// Discord-named process, including unmanaged installs, that stays alive for 500 ms. The
        /// checks run one after another, so a single pass can take about 500 ms per process found.
        /// </summary>
        public static bool WaitForDiscordOrReplacement(Process launchedProcess, int stableMilliseconds, int handoffMilliseconds)
        {
            if (WaitForProcessStable(launchedProcess, stableMilliseconds))
            {
                return true;
            }

            // Discord's launcher process may exit after Squirrel starts the real process.  In that case, any replacement that remains alive long enough is accepted as a successful launch.
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(handoffMilliseconds);
            while (DateTime.UtcNow < deadline)
            {
                Process[] replacements = GetRunningDiscordProcesses();
                try
                {
                    for (int i = 0; i < replacements.Length; i++)
                    {
                        if (WaitForProcessStable(replacements[i], 500))
                        {
                            return true;
                        }
                    }
                }
                finally
                {
                    // The snapshot is disposed after every pass, including when a stable process
                    // causes an early return.
                    for (int i = 0; i < replacements.Length; i++)
                    {
                        try { replacements[i].Dispose(); } catch { }
                    }
                }
                Thread.Sleep(100);
            }

            return false;
        }

        /// <summary>
        /// A missing root or a listing that fails gives an empty string. The search goes one level
        /// deep and considers only app-* folders that contain Discord.exe.
        /// </summary>
        private static string FindLatestExecutableUnder(string root)
        {
            if (!Directory.Exists(root))
            {
                return string.Empty;
            }

            List<DiscordCandidate> candidates = new List<DiscordCandidate>();
            string[] appDirectories;
            try
            {
                appDirectories = Directory.GetDirectories(root, "app-*");
            }
            catch
            {
                return string.Empty;
            }

            for (int i = 0; i < appDirectories.Length; i++)
            {
                string exe = Path.Combine(appDirectories[i], "Discord.exe");
                if (!File.Exists(exe))
                {
                    continue;
                }

                string name = Path.GetFileName(appDirectories[i]);
                Version version;
                // A suffix that does not parse gets version 0.0, so the folder still competes but
                // sorts below any parsed version; for example, app-1.0.9015 beats app-beta.
                if (!Version.TryParse(name.StartsWith("app-", StringComparison.OrdinalIgnoreCase) ? name.Substring(4) : "0.0", out version))
                {
                    version = new Version(0, 0);
                }

                candidates.Add(new DiscordCandidate(exe, version, Directory.GetLastWriteTimeUtc(appDirectories[i])));
            }

            // The highest version wins, and equal versions are settled by the newer folder write
            // time. An empty list gives null, which becomes an empty string.
            DiscordCandidate best = candidates
                .OrderByDescending(item => item.Version)
                .ThenByDescending(item => item.LastWriteTimeUtc)
                .FirstOrDefault();

            return best == null ? string.Empty : best.ExecutablePath;
        }
    }
}
