/*
 * Measures DNS resolvers by sending A queries over UDP and TCP to each server of each provider,
 * timing every probe and scoring the results. DnsBenchmarkOptions fixes probe counts, timeout,
 * concurrency and query names. BenchmarkAsync runs providers in parallel but a provider's probes
 * one after another, and reports progress after each probe. ProbeAsync sends one query through
 * SendUdpAsync or SendTcpAsync under a per-probe deadline and maps failures to a result.
 * BuildResult turns a provider's probes into rates, latency statistics and the score used for
 * ranking.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace BelneDor.Services;

/// <summary>
/// Holds benchmark settings; defaults depend on the mode, and any explicit value outside its
/// allowed range makes the constructor throw.
/// </summary>
public sealed class DnsBenchmarkOptions
{
    public DnsBenchmarkOptions(
        DnsBenchmarkMode mode,
        TimeSpan? probeTimeout = null,
        int? maximumConcurrentProviders = null,
        int? udpAttemptsPerServer = null,
        int? tcpAttemptsPerServer = null,
        IEnumerable<string>? queryNames = null)
    {
        Mode = mode;
        // Quick mode defaults to a 900 ms timeout with 2 UDP and 1 TCP attempt per server; any
        // other mode uses 1,800 ms, 6 and 3.
        ProbeTimeout = probeTimeout ?? (mode == DnsBenchmarkMode.Quick
            ? TimeSpan.FromMilliseconds(900)
            : TimeSpan.FromMilliseconds(1_800));
        MaximumConcurrentProviders = maximumConcurrentProviders ?? 4;
        UdpAttemptsPerServer = udpAttemptsPerServer
            ?? (mode == DnsBenchmarkMode.Quick ? 2 : 6);
        TcpAttemptsPerServer = tcpAttemptsPerServer
            ?? (mode == DnsBenchmarkMode.Quick ? 1 : 3);
        // Names are normalized before deduplication, and names that differ only in case collapse
        // to one, so the 1 to 8 limit counts distinct names.
        var normalizedQueryNames = (queryNames ?? ["example.com"])
            .Select(DnsQueryName.Normalize)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (normalizedQueryNames.Length is < 1 or > 8)
        {
            throw new ArgumentException(
                "Between one and eight controlled query names are required.",
                nameof(queryNames));
        }
        // The checks run on the resolved values, so defaults are checked as well. The allowed
        // ranges are 100 ms to 15 s, 1 to 16 providers, and 1 to 20 attempts per transport.
        if (ProbeTimeout < TimeSpan.FromMilliseconds(100)
            || ProbeTimeout > TimeSpan.FromSeconds(15))
        {
            throw new ArgumentOutOfRangeException(nameof(probeTimeout));
        }
        if (MaximumConcurrentProviders is < 1 or > 16)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumConcurrentProviders));
        }
        if (UdpAttemptsPerServer is < 1 or > 20)
        {
            throw new ArgumentOutOfRangeException(nameof(udpAttemptsPerServer));
        }
        if (TcpAttemptsPerServer is < 1 or > 20)
        {
            throw new ArgumentOutOfRangeException(nameof(tcpAttemptsPerServer));
        }

        QueryNames = Array.AsReadOnly(normalizedQueryNames);
    }

    public DnsBenchmarkMode Mode { get; }
    public TimeSpan ProbeTimeout { get; }
    public int MaximumConcurrentProviders { get; }
    public int UdpAttemptsPerServer { get; }
    public int TcpAttemptsPerServer { get; }
    public IReadOnlyList<string> QueryNames { get; }
}

public sealed class DnsBenchmarkService
{
    private readonly NetworkAdapterDiscoveryService _adapterDiscovery;

    public DnsBenchmarkService(
        NetworkAdapterDiscoveryService? adapterDiscovery = null)
    {
        _adapterDiscovery = adapterDiscovery ?? new NetworkAdapterDiscoveryService();
    }

    /// <summary>
    /// Builds default options for the mode, including the single default query name.
    /// </summary>
    public Task<DnsBenchmarkReport> BenchmarkAsync(
        IEnumerable<DnsProvider> providers,
        DnsBenchmarkMode mode,
        IProgress<DnsBenchmarkProgress>? progress = null,
        CancellationToken cancellationToken = default)
        => BenchmarkAsync(
            providers,
            new DnsBenchmarkOptions(mode),
            progress,
            cancellationToken);

    public async Task<DnsBenchmarkReport> BenchmarkAsync(
        IEnumerable<DnsProvider> providers,
        DnsBenchmarkOptions options,
        IProgress<DnsBenchmarkProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(providers);
        ArgumentNullException.ThrowIfNull(options);

        var providerList = providers.ToArray();
        // Allows at most 64 providers and requires unique IDs, because results are stored by
        // provider ID and a duplicate would overwrite another provider's result.
        if (providerList.Length is < 1 or > 64)
        {
            throw new ArgumentException(
                "Between one and 64 DNS providers can be benchmarked at once.",
                nameof(providers));
        }
        if (providerList.Select(provider => provider.Id)
            .Distinct(StringComparer.Ordinal)
            .Count() != providerList.Length)
        {
            throw new ArgumentException(
                "DNS provider IDs must be unique.",
                nameof(providers));
        }

        var startedAt = DateTimeOffset.UtcNow;
        var adapters = _adapterDiscovery.GetAdapters();
        // IPv6 servers are probed only when at least one adapter reports global IPv6 connectivity;
        // otherwise they are reported as skipped rather than counted as failures.
        var hasGlobalIpv6Connectivity = adapters.Any(
            adapter => adapter.HasGlobalIpv6Connectivity);
        var attemptsPerServer = checked(
            options.UdpAttemptsPerServer + options.TcpAttemptsPerServer);
        // The progress total uses the same server filter as the probe loop. For example, 2
        // providers with 3 usable servers each and 6 UDP plus 3 TCP attempts give 2 × 3 × 9 = 54.
        var totalProbes = providerList.Sum(provider => checked(
            provider.Servers.Count(
                server => server.AddressFamily != AddressFamily.InterNetworkV6
                    || hasGlobalIpv6Connectivity)
                * attemptsPerServer));
        var completedProbes = 0;
        var results = new ConcurrentDictionary<string, DnsBenchmarkResult>(
            StringComparer.Ordinal);

        // Up to MaximumConcurrentProviders providers run at once, but each provider awaits its
        // probes one at a time, so probes of one provider never overlap.
        await Parallel.ForEachAsync(
            providerList,
            new ParallelOptions
            {
                CancellationToken = cancellationToken,
                MaxDegreeOfParallelism = options.MaximumConcurrentProviders
            },
            async (provider, token) =>
            {
                var applicableServers = provider.Servers.Where(
                    server => server.AddressFamily != AddressFamily.InterNetworkV6
                        || hasGlobalIpv6Connectivity)
                    .ToArray();
                var skippedServers = provider.Servers.Except(applicableServers)
                    .ToArray();
                var probes = new List<DnsProbeResult>(
                    applicableServers.Length * attemptsPerServer);

                foreach (var server in applicableServers)
                {
                    for (var attempt = 0;
                        attempt < options.UdpAttemptsPerServer;
                        attempt++)
                    {
                        // Query names rotate by attempt index. With names a and b and 6 UDP
                        // attempts the order is a, b, a, b, a, b, and the TCP loop starts again at
                        // the first name.
                        var queryName = options.QueryNames[
                            attempt % options.QueryNames.Count];
                        var result = await ProbeAsync(
                            provider.Id,
                            server,
                            DnsTransport.Udp,
                            queryName,
                            options.ProbeTimeout,
                            token).ConfigureAwait(false);
                        probes.Add(result);
                        // All concurrent provider bodies share this counter, so it is incremented
                        // atomically. Reports from different providers may arrive in any order,
                        // but each carries a distinct count.
                        var completed = Interlocked.Increment(ref completedProbes);
                        progress?.Report(new DnsBenchmarkProgress(
                            completed,
                            totalProbes,
                            provider.Id,
                            server,
                            DnsTransport.Udp));
                    }

                    for (var attempt = 0;
                        attempt < options.TcpAttemptsPerServer;
                        attempt++)
                    {
                        var queryName = options.QueryNames[
                            attempt % options.QueryNames.Count];
                        var result = await ProbeAsync(
                            provider.Id,
                            server,
                            DnsTransport.Tcp,
                            queryName,
                            options.ProbeTimeout,
                            token).ConfigureAwait(false);
                        probes.Add(result);
                        var completed = Interlocked.Increment(ref completedProbes);
                        progress?.Report(new DnsBenchmarkProgress(
                            completed,
                            totalProbes,
                            provider.Id,
                            server,
                            DnsTransport.Tcp));
                    }
                }

                results[provider.Id] = BuildResult(
                    provider,
                    probes,
                    skippedServers);
            }).ConfigureAwait(false);

        // Sorts by score, then reliability, success rate, lower median latency and display name. A
        // null median counts as double.MaxValue, so among equal earlier keys it sorts last. The
        // 1-based rank replaces the 0 that BuildResult leaves.
        var ranked = results.Values
            .OrderByDescending(result => result.Score)
            .ThenByDescending(result => result.ReliabilityScore)
            .ThenByDescending(result => result.SuccessRate)
            .ThenBy(result => result.MedianLatencyMilliseconds ?? double.MaxValue)
            .ThenBy(result => result.Provider.DisplayName, StringComparer.OrdinalIgnoreCase)
            .Select((result, index) => result with { Rank = index + 1 })
            .ToArray();

        return new DnsBenchmarkReport(
            options.Mode,
            startedAt,
            DateTimeOffset.UtcNow,
            adapters,
            Array.AsReadOnly(ranked));
    }

    /// <summary>
    /// Runs one timed query. Timeouts and socket or stream errors become failed results, while
    /// cancellation by the caller propagates.
    /// </summary>
    private static async Task<DnsProbeResult> ProbeAsync(
        string providerId,
        DnsServerAddress server,
        DnsTransport transport,
        string queryName,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        // Each probe gets a fresh random 16-bit transaction ID, which is passed to the response
        // validator with the query name. GetInt32's upper bound is exclusive, so any value from 0
        // to 65,535 can occur.
        var transactionId = (ushort)RandomNumberGenerator.GetInt32(0, 65_536);
        var query = DnsWireProtocol.BuildAQuery(queryName, transactionId);
        var stopwatch = Stopwatch.StartNew();
        // The linked source fires on either the caller's token or the per-probe timeout; the catch
        // filters below use the caller's token to tell the two apart.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken);
        deadline.CancelAfter(timeout);

        try
        {
            var responseBytes = transport == DnsTransport.Udp
                ? await SendUdpAsync(
                    server.ToIPAddress()!,
                    query,
                    deadline.Token).ConfigureAwait(false)
                : await SendTcpAsync(
                    server.ToIPAddress()!,
                    query,
                    deadline.Token).ConfigureAwait(false);
            // The timing covers connecting, sending and receiving, but not building the query or
            // validating the reply.
            stopwatch.Stop();
            var succeeded = DnsWireProtocol.TryValidateAResponse(
                responseBytes,
                transactionId,
                queryName,
                transport,
                out var responseSize,
                out var failure);

            return new DnsProbeResult(
                providerId,
                server,
                transport,
                queryName,
                stopwatch.Elapsed,
                succeeded,
                failure,
                responseSize);
        }
        catch (OperationCanceledException)
            when (!cancellationToken.IsCancellationRequested)
        {
            // Reached only when the deadline fired while the caller's token is still live, so this
            // is a timeout rather than a cancellation.
            stopwatch.Stop();
            return new DnsProbeResult(
                providerId,
                server,
                transport,
                queryName,
                stopwatch.Elapsed,
                false,
                DnsProbeFailure.Timeout,
                null);
        }
        catch (OperationCanceledException)
        {
            // Caller cancellation is rethrown so Parallel.ForEachAsync stops the whole benchmark
            // instead of recording failures.
            throw;
        }
        catch (SocketException)
        {
            // Socket errors count as network failures with no response size.
            stopwatch.Stop();
            return new DnsProbeResult(
                providerId,
                server,
                transport,
                queryName,
                stopwatch.Elapsed,
                false,
                DnsProbeFailure.NetworkError,
                null);
        }
        catch (IOException)
        {
            // Covers the size checks in the send helpers and, through EndOfStreamException, a TCP
            // stream that ends before the full reply arrives.
            stopwatch.Stop();
            return new DnsProbeResult(
                providerId,
                server,
                transport,
                queryName,
                stopwatch.Elapsed,
                false,
                DnsProbeFailure.NetworkError,
                null);
        }
        finally
        {
            // The query buffer is zeroed whatever the outcome.
            Array.Clear(query);
        }
    }

    /// <summary>
    /// Sends the query as one datagram to port 53 and returns a trimmed copy of the single reply
    /// datagram.
    /// </summary>
    private static async Task<byte[]> SendUdpAsync(
        IPAddress server,
        ReadOnlyMemory<byte> query,
        CancellationToken cancellationToken)
    {
        using var socket = new Socket(
            server.AddressFamily,
            SocketType.Dgram,
            ProtocolType.Udp);
        // Connecting a UDP socket fixes its remote endpoint, so the receive accepts datagrams only
        // from that server.
        await socket.ConnectAsync(
            new IPEndPoint(server, 53),
            cancellationToken).ConfigureAwait(false);
        var sent = await socket.SendAsync(
            query,
            SocketFlags.None,
            cancellationToken).ConfigureAwait(false);
        if (sent != query.Length)
        {
            throw new IOException("The DNS UDP query was not sent in full.");
        }

        var buffer = new byte[4096];
        var read = await socket.ReceiveAsync(
            buffer.AsMemory(),
            SocketFlags.None,
            cancellationToken).ConfigureAwait(false);
        // Fewer than 12 bytes cannot hold a DNS header. A read that fills the whole 4,096-byte
        // buffer is rejected because the datagram may have been cut off.
        if (read is < 12 or >= 4096)
        {
            throw new IOException("The DNS UDP response has an invalid size.");
        }

        return buffer.AsSpan(0, read).ToArray();
    }

    /// <summary>
    /// Uses DNS-over-TCP framing, where a two-byte big-endian length comes before both the query
    /// and the reply.
    /// </summary>
    private static async Task<byte[]> SendTcpAsync(
        IPAddress server,
        ReadOnlyMemory<byte> query,
        CancellationToken cancellationToken)
    {
        using var socket = new Socket(
            server.AddressFamily,
            SocketType.Stream,
            ProtocolType.Tcp);
        await socket.ConnectAsync(
            new IPEndPoint(server, 53),
            cancellationToken).ConfigureAwait(false);
        // The stream does not own the socket, so the socket's own using declaration closes it
        // after the stream is disposed.
        using var stream = new NetworkStream(socket, ownsSocket: false);

        var lengthPrefix = new byte[2];
        // The checked cast throws OverflowException for a query longer than 65,535 bytes instead
        // of writing a wrong length.
        BinaryPrimitives.WriteUInt16BigEndian(
            lengthPrefix,
            checked((ushort)query.Length));
        await stream.WriteAsync(lengthPrefix, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(query, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);

        // The two-byte buffer is reused for the reply's length prefix; ReadExactlyAsync throws if
        // the stream ends first.
        await stream.ReadExactlyAsync(lengthPrefix, cancellationToken).ConfigureAwait(false);
        var responseLength = BinaryPrimitives.ReadUInt16BigEndian(lengthPrefix);
        if (responseLength is < 12)
        {
            throw new IOException("The DNS TCP response has an invalid size.");
        }

        var response = new byte[responseLength];
        await stream.ReadExactlyAsync(response, cancellationToken).ConfigureAwait(false);
        return response;
    }

    /// <summary>
    /// Works out one provider's rates, latency statistics (from successful probes only) and
    /// weighted score. Rank is left at 0 for the caller to fill.
    /// </summary>
    private static DnsBenchmarkResult BuildResult(
        DnsProvider provider,
        List<DnsProbeResult> probes,
        IReadOnlyList<DnsServerAddress> skippedServers)
    {
        var allProbes = probes.ToArray();
        var overallSuccessRate = Percentage(
            allProbes.Count(probe => probe.Succeeded),
            allProbes.Length);
        var udpProbes = allProbes.Where(
                probe => probe.Transport == DnsTransport.Udp)
            .ToArray();
        var tcpProbes = allProbes.Where(
                probe => probe.Transport == DnsTransport.Tcp)
            .ToArray();
        // A transport with no probes gets a 0 rate, because Percentage returns 0 for an empty
        // total.
        var udpSuccessRate = Percentage(
            udpProbes.Count(probe => probe.Succeeded),
            udpProbes.Length);
        var tcpSuccessRate = Percentage(
            tcpProbes.Count(probe => probe.Succeeded),
            tcpProbes.Length);
        var successfulLatencies = allProbes
            .Where(probe => probe.Succeeded)
            .Select(probe => probe.Elapsed.TotalMilliseconds)
            .OrderBy(value => value)
            .ToArray();
        var average = successfulLatencies.Length == 0
            ? (double?)null
            : successfulLatencies.Average();
        var median = successfulLatencies.Length == 0
            ? (double?)null
            : Percentile(successfulLatencies, 0.5);
        var p95 = successfulLatencies.Length == 0
            ? (double?)null
            : Percentile(successfulLatencies, 0.95);
        var jitter = average is null
            ? (double?)null
            : StandardDeviation(successfulLatencies, average.Value);
        // transportFloor is the weaker transport's rate as a fraction, so a provider that fails
        // every TCP probe keeps only 0.85 of its overall rate from this factor.
        var transportFloor = Math.Min(udpSuccessRate, tcpSuccessRate) / 100d;
        // jitterScore is 100 at zero jitter and halves at 25 ms (100 / (1 + 25/25) = 50). With no
        // successful probe it is 0.
        var jitterScore = jitter is null ? 0 : 100d / (1d + jitter.Value / 25d);
        // Example: 100% success on both transports and 25 ms jitter give 100 × 1 × (0.9 + 0.1 ×
        // 0.5) = 95.
        var reliabilityScore = overallSuccessRate
            * (0.85 + (0.15 * transportFloor))
            * (0.9 + (0.1 * jitterScore / 100d));
        // A 50 ms median gives about 66.67 and a 100 ms median gives 50.
        var latencyScore = median is null
            ? 0
            : 100d / (1d + (median.Value / 100d));
        // Example: reliability 100, latency 66.67 and jitter score 100 give 65 + 16.67 + 10 =
        // 91.67 before rounding.
        var score = (reliabilityScore * 0.65)
            + (latencyScore * 0.25)
            + (jitterScore * 0.1);

        return new DnsBenchmarkResult(
            0,
            provider,
            Array.AsReadOnly(allProbes),
            skippedServers.ToArray(),
            Math.Round(overallSuccessRate, 2),
            Math.Round(udpSuccessRate, 2),
            Math.Round(tcpSuccessRate, 2),
            RoundNullable(average),
            RoundNullable(median),
            RoundNullable(p95),
            RoundNullable(jitter),
            Math.Round(reliabilityScore, 2),
            Math.Round(score, 2));
    }

    private static double Percentage(int count, int total)
        => total == 0 ? 0 : count * 100d / total;

    /// <summary>
    /// Interpolates linearly in an already sorted array. For [10, 20, 30, 40], the median position
    /// 1.5 gives 25, and the 95th percentile position 2.85 gives 38.5.
    /// </summary>
    private static double Percentile(double[] sorted, double percentile)
    {
        if (sorted.Length == 1)
        {
            return sorted[0];
        }

        var position = (sorted.Length - 1) * percentile;
        var lower = (int)Math.Floor(position);
        var upper = (int)Math.Ceiling(position);
        if (lower == upper)
        {
            return sorted[lower];
        }

        return sorted[lower]
            + ((sorted[upper] - sorted[lower]) * (position - lower));
    }

    /// <summary>
    /// Population standard deviation, dividing by the count: [10, 20] with average 15 gives sqrt(50
    /// / 2) = 5. Fewer than two values give 0.
    /// </summary>
    private static double StandardDeviation(double[] values, double average)
    {
        if (values.Length < 2)
        {
            return 0;
        }

        return Math.Sqrt(values.Sum(
            value => Math.Pow(value - average, 2)) / values.Length);
    }

    private static double? RoundNullable(double? value)
        => value is null ? null : Math.Round(value.Value, 2);
}
