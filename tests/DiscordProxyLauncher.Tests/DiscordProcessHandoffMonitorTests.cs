using System.Collections.Concurrent;
using System.IO;
using Xunit;

namespace DiscordProxyLauncher.Tests
{
    public class DiscordProcessHandoffMonitorTests
    {
        [Fact]
        public void RelaunchesTheUpdatersReplacementWithTheProxy()
        {
            var messages = new ConcurrentQueue<string>();
            using (var install = new ClientInstall("1.0.0", "1.0.1"))
            using (var monitor = new DiscordProcessHandoffMonitor())
            {
                // The stand-in in app-1.0.0 starts app-1.0.1 without arguments and exits, as the updater does.
                File.WriteAllText(Path.Combine(install.Root, "Discord/app-1.0.0/update"), install.App("1.0.1"));
                monitor.StatusMessage += messages.Enqueue;

                monitor.Start(DiscordLauncher.Launch(install.App("1.0.0"), 1080), install.App("1.0.0"), 1080);

                // Two messages are expected: the updater's restart is detected, then the
                // replacement is relaunched with the proxy.
                Assert.True(Loopback.WaitFor(() => messages.Count == 2, 30));
                Assert.Equal(new[] { "راه‌اندازی مجدد Discord توسط آپدیتر تشخیص داده شد؛ پراکسی دوباره اعمال می‌شود.", "نسخهٔ جدید Discord دوباره با پراکسی اجرا شد." }, messages);
                // app-1.0.1 ran twice: once from the updater without arguments, then again with
                // the proxy flag.
                Assert.Equal(new[] { "", "--proxy-server=socks5://127.0.0.1:1080" }, ClientInstall.Log(install.App("1.0.1")));
                // The monitor stays running to watch the replacement.
                Assert.True(monitor.IsRunning);
            }
        }

        [Fact]
        public void ClientClosedWithoutReplacementEndsTheMonitor()
        {
            var messages = new ConcurrentQueue<string>();
            using (var install = new ClientInstall("1.0.0"))
            using (var monitor = new DiscordProcessHandoffMonitor())
            {
                monitor.StatusMessage += messages.Enqueue;
                var launched = DiscordLauncher.Launch(install.App("1.0.0"), 1080);
                monitor.Start(launched, install.App("1.0.0"), 1080);

                // No update file exists in this install, so killing the client leaves no
                // replacement.
                launched.Kill();

                Assert.True(Loopback.WaitFor(() => !monitor.IsRunning, 30));
                // A single message: the close is reported and nothing is relaunched.
                Assert.Equal(new[] { "Discord بسته شد؛ چون جایگزین پایداری از آپدیتر باقی نماند، دوباره اجرا نشد." }, messages);
            }
        }
    }
}
