using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace DiscordProxyLauncher
{
    /// <summary>
    /// Console start: [test] HOST PORT USER PASS [DISCORD_PATH]. "test" only checks the upstream
    /// proxy; otherwise the bridge and the updater relay start, running clients are closed, and the
    /// client is launched through the bridge and watched until Enter is pressed or the monitor ends.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            try
            {
                int first = args.Length > 0 && args[0] == "test" ? 1 : 0;
                int port;
                // A port that does not parse stays 0, so Validate reports it with its own message.
                int.TryParse(Argument(args, first + 1), out port);
                var settings = new ProxySettings
                {
                    UpstreamHost = Argument(args, first),
                    UpstreamPort = port,
                    Username = Argument(args, first + 2),
                    Password = Argument(args, first + 3),
                    DiscordPath = Argument(args, first + 4)
                };
                settings.Validate();

                if (first == 1)
                {
                    UpstreamProxyTester.TestDiscordConnectionAsync(settings).GetAwaiter().GetResult();
                    Console.WriteLine("پراکسی اتصال به discord.com و updates.discord.com را پذیرفت.");
                    return 0;
                }

                string resolvedPath = DiscordLauncher.ResolveExecutable(settings.DiscordPath);
                if (!DiscordLauncher.IsValidDiscordExecutable(resolvedPath))
                {
                    throw new FileNotFoundException("Discord.exe پیدا نشد.", resolvedPath);
                }

                // Disposed in reverse order: the monitor, the relay, then the bridge stop.
                using (var bridge = new ProxyBridge())
                using (var relay = new UpdaterReverseProxy())
                using (var monitor = new DiscordProcessHandoffMonitor())
                {
                    bridge.StatusMessage += Console.WriteLine;
                    relay.StatusMessage += Console.WriteLine;
                    monitor.StatusMessage += Console.WriteLine;
                    bridge.Start(settings);
                    relay.Start(settings);
                    Console.WriteLine("Updater relay: " + relay.LocalBaseUrl);

                    DiscordLauncher.CloseRunningDiscord(DiscordLauncher.GetRunningDiscordProcesses());
                    Process process = DiscordLauncher.Launch(resolvedPath, bridge.LocalPort);
                    monitor.Start(process, resolvedPath, bridge.LocalPort);

                    Task enter = Task.Run(() => Console.ReadLine());
                    while (monitor.IsRunning && !enter.Wait(200))
                    {
                    }
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }

        private static string Argument(string[] args, int index)
        {
            return index < args.Length ? args[index] : string.Empty;
        }
    }
}
