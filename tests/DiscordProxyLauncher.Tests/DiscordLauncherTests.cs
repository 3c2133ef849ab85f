using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace DiscordProxyLauncher.Tests
{
    public class DiscordLauncherTests
    {
        [Fact]
        public void FindsNewestAppFolderClosesRunningClientsAndLaunchesWithProxy()
        {
            using (var install = new ClientInstall("1.0.9", "1.0.10"))
            using (Process stray = Process.Start(new ProcessStartInfo(install.Add("elsewhere")) { UseShellExecute = false }))
            {
                string found = DiscordLauncher.FindDiscordExecutable();
                // 1.0.10 wins over 1.0.9, so the versions compare numerically, not as text.
                Assert.Equal(install.App("1.0.10"), found);

                DiscordLauncher.CloseRunningDiscord(DiscordLauncher.GetRunningDiscordProcesses());
                Assert.True(stray.HasExited);

                using (Process launched = DiscordLauncher.Launch(found, 1080))
                {
                    Assert.True(Loopback.WaitFor(() => ClientInstall.Log(found).Contains("--proxy-server=socks5://127.0.0.1:1080"), 10));
                    Assert.False(launched.HasExited);
                    // Only the launched client counts as managed; the stray was closed above.
                    Assert.Equal(new[] { launched.Id }, DiscordLauncher.GetRunningManagedDiscordProcesses().Select(p => p.Id));
                }
            }
        }

        /// <summary>
        /// A saved path in an older or missing app- folder (app-2.0 is never created) yields to the
        /// newest install. A path outside those folders is kept, and an empty one falls back to the
        /// search.
        /// </summary>
        [Theory]
        [InlineData("Discord/app-1.0.9/Discord.exe", "Discord/app-1.0.10/Discord.exe")]
        [InlineData("Discord/app-2.0/Discord.exe", "Discord/app-1.0.10/Discord.exe")]
        [InlineData("elsewhere/Discord.exe", "elsewhere/Discord.exe")]
        [InlineData("", "Discord/app-1.0.10/Discord.exe")]
        public void ResolvePrefersTheNewestInstallOverAnOlderOrMissingSavedPath(string saved, string expected)
        {
            using (var install = new ClientInstall("1.0.9", "1.0.10"))
            {
                install.Add("elsewhere");

                string resolved = DiscordLauncher.ResolveExecutable(saved.Length == 0 ? "" : Path.Combine(install.Root, saved));

                Assert.Equal(Path.Combine(install.Root, expected), resolved);
            }
        }
    }
}
