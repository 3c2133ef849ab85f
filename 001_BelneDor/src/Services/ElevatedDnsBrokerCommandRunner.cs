using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;
using System.Text.Json;

#pragma warning disable CA1416

namespace BelneDor.Services;

/// <summary>The protected request the launcher hands to the elevated DNS broker.</summary>
internal sealed record DnsBrokerEnvelope(int Schema, DnsMutationBatch Batch);

/// <summary>
/// Runs a DNS batch by starting this launcher again, elevated, with <see cref="BrokerSwitch"/> and
/// the path of a DPAPI-protected request. The App hands that path to
/// DnsBrokerProtocol.ExecuteProtectedRequest and exits with its code.
/// </summary>
public sealed class ElevatedDnsBrokerCommandRunner : IWindowsDnsCommandRunner
{
    /// <summary>Command-line switch that starts the DNS broker instead of the launcher.</summary>
    public const string BrokerSwitch = "--dns-broker";

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private static readonly TimeSpan BrokerTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Cancellation is honoured only until the broker starts; after that the batch is waited for,
    /// so a rollback never races a running broker.
    /// </summary>
    public async Task RunAsync(DnsMutationBatch batch, CancellationToken cancellationToken)
    {
        DnsBrokerProtocol.Validate(batch);
        var launcher = Environment.ProcessPath;
        if (!OperatingSystem.IsWindows() || launcher is null ||
            !string.Equals(Path.GetFileName(launcher), "PSPlay.exe", StringComparison.OrdinalIgnoreCase))
        {
            throw new DnsConfigurationException("dns_broker_unavailable", "The DNS broker is available only from the installed launcher.");
        }

        var directory = DnsBrokerProtocol.RequestDirectory;
        Directory.CreateDirectory(directory);
        CurrentUserAcl.ApplyToDirectory(directory);
        var requestPath = Path.Combine(directory, batch.OperationId.ToString("N") + ".bin");
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(new DnsBrokerEnvelope(1, batch), JsonOptions);
        var protectedBytes = DpapiCurrentUserProtector.Protect(plaintext, "PS Play DNS broker request");
        try
        {
            using (var stream = new FileStream(requestPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(protectedBytes);
            }

            CurrentUserAcl.ApplyToFile(requestPath);
            cancellationToken.ThrowIfCancellationRequested();

            using var identity = WindowsIdentity.GetCurrent();
            var elevated = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            // Without elevation the runas verb needs shell execution; an elevated launcher starts
            // the broker directly and hidden.
            var startInfo = new ProcessStartInfo(launcher)
            {
                UseShellExecute = !elevated,
                CreateNoWindow = elevated,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = AppContext.BaseDirectory
            };
            if (!elevated)
            {
                startInfo.Verb = "runas";
            }

            startInfo.ArgumentList.Add(BrokerSwitch);
            startInfo.ArgumentList.Add(requestPath);

            Process process;
            try
            {
                process = Process.Start(startInfo)
                    ?? throw new DnsConfigurationException("dns_broker_failed", "The DNS broker did not start.");
            }
            catch (Win32Exception exception) when (exception.NativeErrorCode == 1223)
            {
                throw new DnsConfigurationException("elevation_cancelled", "Administrator approval was cancelled.", exception);
            }

            using (process)
            {
                using var timeout = new CancellationTokenSource(BrokerTimeout);
                try
                {
                    await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException exception)
                {
                    throw new DnsConfigurationException("dns_broker_timeout", "The DNS broker did not finish in time.", exception);
                }

                if (process.ExitCode != 0)
                {
                    throw new DnsConfigurationException("dns_broker_failed", $"The DNS broker failed with exit code {process.ExitCode}.");
                }
            }
        }
        finally
        {
            Array.Clear(plaintext);
            Array.Clear(protectedBytes);
            try
            {
                File.Delete(requestPath);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
