using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace DiscordProxyLauncher.Tests
{
    /// <summary>The start, run as the README says: mono DiscordProxyLauncher.exe HOST PORT USER PASS [PATH].</summary>
    [Collection("microsocks")]
    public class ProgramTests
    {
        private readonly Microsocks _socks;

        public ProgramTests(Microsocks socks)
        {
            _socks = socks;
        }

        [Fact]
        public void StartLaunchesTheClientThroughTheBridgeAndStopsOnEnter()
        {
            using (var install = new ClientInstall("1.0.0"))
            using (Process program = Start())
            {
                var output = new ConcurrentQueue<string>();
                var errors = new ConcurrentQueue<string>();
                program.OutputDataReceived += (sender, e) => { if (e.Data != null) output.Enqueue(e.Data); };
                program.ErrorDataReceived += (sender, e) => { if (e.Data != null) errors.Enqueue(e.Data); };
                program.BeginOutputReadLine();
                program.BeginErrorReadLine();

                Assert.True(Loopback.WaitFor(() => ClientInstall.Log(install.App("1.0.0")).Length == 1, 20),
                    string.Join("\n", output.Concat(errors)));
                program.StandardInput.WriteLine();
                // At exit Mono waits for a parked thread-pool worker, which may sleep up to a minute
                // before it sees the shutdown, so the exit gets longer than that.
                Assert.True(program.WaitForExit(70000));

                Assert.Equal(0, program.ExitCode);
                string bridgePort = Regex.Match(output.First(), "127\\.0\\.0\\.1:([0-9]+)").Groups[1].Value;
                Assert.Equal("--proxy-server=socks5://127.0.0.1:" + bridgePort, ClientInstall.Log(install.App("1.0.0"))[0]);
                Assert.Contains(output, line => line.StartsWith("Updater relay: http://127.0.0.1:", StringComparison.Ordinal));
                Assert.Equal(new[] { "Discord updater relay stopped.", "پراکسی محلی متوقف شد." }, output.Skip(output.Count - 2));
            }
        }

        [Fact]
        public void MissingClientStopsBeforeAnyListenerStarts()
        {
            using (new ClientInstall())
            using (Process program = Start())
            {
                Assert.True(program.WaitForExit(20000));

                Assert.Equal(1, program.ExitCode);
                Assert.Equal("", program.StandardOutput.ReadToEnd());
                Assert.Equal("Discord.exe پیدا نشد.", program.StandardError.ReadToEnd().Trim());
            }
        }

        private Process Start()
        {
            // A stand-in that an earlier test's hand-off started may still be closing; the start
            // closes every client by name and stops when one survives, so none is left over here.
            foreach (Process leftover in Process.GetProcessesByName("Discord"))
            {
                try { leftover.Kill(); leftover.WaitForExit(5000); } catch (Exception) { }
            }
            var start = new ProcessStartInfo("mono", "DiscordProxyLauncher.exe 127.0.0.1 " + _socks.Port + " " + Microsocks.User + " " + Microsocks.Password)
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            start.EnvironmentVariables["LANG"] = "C.UTF-8";
            return Process.Start(start);
        }
    }
}
