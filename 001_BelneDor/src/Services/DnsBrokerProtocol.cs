/*
 * Reads a request file from a fixed temp directory, unprotects it, deserializes an envelope,
 * validates its batch of DNS changes and applies them by running netsh and, if asked, ipconfig.
 * ExecuteProtectedRequest turns every outcome into an exit code: 0 for success, 30 off Windows, 31
 * for a bad path or size, 32 for any thrown error. Validate checks only the batch shape, and
 * ExecuteBatch then confirms each adapter id still maps to the requested index before any tool
 * runs. All tool calls share one stopwatch, so together they stay within 45 seconds and each
 * within 10.
 */
using System.Diagnostics;
using System.Text.Json;

namespace BelneDor.Services;

/// <summary>
/// Protocol helpers shared by the hidden broker launcher and SYSTEM helper. The helper
/// never receives adapter scripts from the launching user.
/// </summary>
internal static class DnsBrokerProtocol
{
    private static readonly TimeSpan MaximumBatchDuration = TimeSpan.FromSeconds(45);
    private static readonly TimeSpan MaximumToolDuration = TimeSpan.FromSeconds(10);
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// ExecuteProtectedRequest rejects any request outside this directory, and Path.GetTempPath
    /// resolves it under the temp folder of whichever account evaluates it.
    /// </summary>
    public static string RequestDirectory { get; } = Path.Combine(Path.GetTempPath(), "BriroBex", "PS Play", "DnsBroker");

    public static void Validate(DnsMutationBatch batch)
    {
        ArgumentNullException.ThrowIfNull(batch);
        // A batch may be empty only when it just flushes the cache, and more than 64 mutations is
        // refused.
        if (batch.OperationId == Guid.Empty ||
            batch.Mutations is null ||
            batch.Mutations.Count > 64 ||
            (batch.Mutations.Count == 0 && !batch.FlushCache))
        {
            throw Error("invalid_operation");
        }

        // The key is index plus address family; for example, index 12 with IPv4 gives "12:2", so
        // an adapter may appear once per family but not twice for the same family.
        var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var mutation in batch.Mutations)
        {
            if (string.IsNullOrWhiteSpace(mutation.InterfaceId) ||
                mutation.InterfaceId.Length > 128 ||
                mutation.InterfaceId.Any(char.IsControl) ||
                mutation.InterfaceIndex <= 0)
            {
                throw Error("invalid_adapter");
            }

            // Configuration.Validate returns the checked configuration, whose address family feeds
            // the duplicate key.
            var configuration = mutation.Configuration.Validate();
            if (!targets.Add(mutation.InterfaceIndex + ":" + ((int)configuration.AddressFamily)))
            {
                throw Error("invalid_operation");
            }
        }
    }

    public static int ExecuteProtectedRequest(string requestPath)
    {
        if (!OperatingSystem.IsWindows())
        {
            return 30;
        }

        try
        {
            var fullRequestPath = Path.GetFullPath(requestPath);
            // The trailing separator stops a sibling directory such as DnsBroker2 from passing the
            // prefix check.
            var requestRoot = Path.GetFullPath(RequestDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!fullRequestPath.StartsWith(requestRoot, StringComparison.OrdinalIgnoreCase) ||
                !File.Exists(fullRequestPath))
            {
                return 31;
            }

            var length = new FileInfo(fullRequestPath).Length;
            // Files must be between 1 byte and 512 KiB before they are read into memory.
            if (length is < 1 or > 524_288)
            {
                return 31;
            }

            var protectedPayload = File.ReadAllBytes(fullRequestPath);
            var payload = DpapiCurrentUserProtector.Unprotect(protectedPayload);
            try
            {
                var envelope = JsonSerializer.Deserialize<DnsBrokerEnvelope>(payload, JsonOptions)
                    ?? throw Error("invalid_operation");
                if (envelope.Schema != 1)
                {
                    throw Error("invalid_operation");
                }
                Validate(envelope.Batch);
                ExecuteBatch(envelope.Batch);
                return 0;
            }
            finally
            {
                // Both buffers are zeroed whether execution succeeds or throws.
                Array.Clear(protectedPayload);
                Array.Clear(payload);
            }
        }
        catch
        {
            // Validation errors, unprotect failures and tool failures all collapse to 32, so the
            // caller cannot tell them apart.
            return 32;
        }
    }

    private static void ExecuteBatch(DnsMutationBatch batch)
    {
        var netsh = Path.Combine(Environment.SystemDirectory, "netsh.exe");
        var ipconfig = Path.Combine(Environment.SystemDirectory, "ipconfig.exe");
        // ipconfig is required only when the batch flushes the cache.
        if (!File.Exists(netsh) || (batch.FlushCache && !File.Exists(ipconfig)))
        {
            throw Error("trusted_tool_missing");
        }

        // The bindings are checked once before any change, so a stale index fails the whole batch
        // before netsh runs.
        ValidateCurrentAdapterBindings(batch.Mutations);
        var deadline = Stopwatch.StartNew();
        foreach (var mutation in batch.Mutations)
        {
            // Validate is called again here to obtain the checked configuration used for this run.
            var configuration = mutation.Configuration.Validate();
            var family = configuration.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                ? "ipv4"
                : "ipv6";
            // Automatic hands the family back to DHCP; otherwise the first address replaces the
            // list and the rest are appended.
            if (configuration.Source == DnsConfigurationSource.Automatic)
            {
                RunTrusted(netsh,
                [
                    "interface", family, "set", "dnsservers",
                    "name=" + mutation.InterfaceIndex,
                    "source=dhcp",
                    "validate=no"
                ], deadline);
            }
            else
            {
                var servers = configuration.ServerAddresses;
                RunTrusted(netsh,
                [
                    "interface", family, "set", "dnsservers",
                    "name=" + mutation.InterfaceIndex,
                    "source=static",
                    "address=" + servers[0],
                    "validate=no"
                ], deadline);
                // netsh indexes are 1-based, so servers [a, b, c] give set a, then add b at
                // index=2, then add c at index=3.
                for (var serverIndex = 1; serverIndex < servers.Length; serverIndex++)
                {
                    RunTrusted(netsh,
                    [
                        "interface", family, "add", "dnsservers",
                        "name=" + mutation.InterfaceIndex,
                        "address=" + servers[serverIndex],
                        "index=" + (serverIndex + 1),
                        "validate=no"
                    ], deadline);
                }
            }
        }

        if (batch.FlushCache)
        {
            RunTrusted(ipconfig, ["/flushdns"], deadline);
        }
    }

    private static void ValidateCurrentAdapterBindings(IReadOnlyList<DnsMutationCommand> mutations)
    {
        // Repeated adapter ids are grouped and the first adapter is kept, so ToDictionary does not
        // throw on a duplicate key.
        var adaptersById = System.Net.NetworkInformation.NetworkInterface
            .GetAllNetworkInterfaces()
            .GroupBy(adapter => adapter.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        foreach (var mutation in mutations)
        {
            if (!adaptersById.TryGetValue(mutation.InterfaceId, out var adapter))
            {
                throw Error("invalid_adapter");
            }

            int currentIndex;
            try
            {
                var properties = adapter.GetIPProperties();
                // If the family has no property object, the index becomes 0, which fails the check
                // below.
                currentIndex = mutation.Configuration.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                    ? properties.GetIPv4Properties()?.Index ?? 0
                    : properties.GetIPv6Properties()?.Index ?? 0;
            }
            catch (System.Net.NetworkInformation.NetworkInformationException)
            {
                throw Error("invalid_adapter");
            }

            if (currentIndex <= 0 || currentIndex != mutation.InterfaceIndex)
            {
                throw Error("invalid_adapter");
            }
        }
    }

    private static void RunTrusted(string executable, IReadOnlyList<string> arguments, Stopwatch deadline)
    {
        // The timeout is the smaller of the remaining batch budget and 10 seconds; for example,
        // with 40 s elapsed a call gets 5 s, and with 45 s elapsed it throws.
        var remaining = MaximumBatchDuration - deadline.Elapsed;
        var timeout = remaining < MaximumToolDuration ? remaining : MaximumToolDuration;
        if (timeout <= TimeSpan.Zero)
        {
            throw Error("trusted_tool_timeout");
        }

        var startInfo = new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = Environment.SystemDirectory
        };
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        using var process = Process.Start(startInfo) ?? throw Error("trusted_tool_failed");
        // Ceiling keeps a fractional remainder such as 0.4 ms from becoming a zero wait.
        if (!process.WaitForExit((int)Math.Ceiling(timeout.TotalMilliseconds)))
        {
            try
            {
                // A kill error from an already exited process is ignored, and the call still
                // reports a timeout.
                process.Kill(entireProcessTree: true);
                process.WaitForExit(5_000);
            }
            catch (InvalidOperationException)
            {
            }
            throw Error("trusted_tool_timeout");
        }
        // Any nonzero exit code fails the batch, and mutations applied by earlier calls stay in
        // place.
        if (process.ExitCode != 0)
        {
            throw Error("trusted_tool_failed");
        }
    }

    /// <summary>
    /// Every error carries the same message, and only the code differs.
    /// </summary>
    private static DnsConfigurationException Error(string code)
        => new(code, "The structured DNS broker request is invalid.");
}
