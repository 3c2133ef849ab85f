using System;
using System.Collections.Generic;

namespace BelneDor.Services;

/// <summary>One DNS query result.</summary>
/// <param name="ProviderId">Configured provider id.</param>
/// <param name="Server">Configured server identity.</param>
/// <param name="Transport">Transport attempted.</param>
/// <param name="QueryName">Probe name that was queried.</param>
/// <param name="Elapsed">Time taken by this probe.</param>
/// <param name="Succeeded">Whether the probe succeeded.</param>
/// <param name="Failure">Failure category.</param>
/// <param name="ResponseCode">DNS RCODE when available; otherwise <see langword="null"/>.</param>
public sealed record DnsProbeResult(
    string ProviderId,
    DnsServerAddress Server,
    DnsTransport Transport,
    string QueryName,
    TimeSpan Elapsed,
    bool Succeeded,
    DnsProbeFailure Failure,
    int? ResponseCode);

/// <summary>Consolidated score and raw timings for one DNS provider.</summary>
/// <param name="Rank">Leaderboard position.</param>
/// <param name="Provider">Provider whose servers were tested.</param>
/// <param name="Probes">Every probe result.</param>
/// <param name="SkippedServers">Servers that were not tested.</param>
/// <param name="SuccessRate">Overall successful fraction.</param>
/// <param name="UdpSuccessRate">UDP successful fraction.</param>
/// <param name="TcpSuccessRate">TCP successful fraction.</param>
/// <param name="AverageLatencyMilliseconds">Average probe latency, or <see langword="null"/> without data.</param>
/// <param name="MedianLatencyMilliseconds">Median probe latency, or <see langword="null"/> without data.</param>
/// <param name="P95LatencyMilliseconds">95th percentile probe latency, or <see langword="null"/> without data.</param>
/// <param name="JitterMilliseconds">Latency jitter, or <see langword="null"/> without data.</param>
/// <param name="ReliabilityScore">Reliability component of the score.</param>
/// <param name="Score">Overall score.</param>
public sealed record DnsBenchmarkResult(
    int Rank,
    DnsProvider Provider,
    IReadOnlyList<DnsProbeResult> Probes,
    IReadOnlyList<DnsServerAddress> SkippedServers,
    double SuccessRate,
    double UdpSuccessRate,
    double TcpSuccessRate,
    double? AverageLatencyMilliseconds,
    double? MedianLatencyMilliseconds,
    double? P95LatencyMilliseconds,
    double? JitterMilliseconds,
    double ReliabilityScore,
    double Score);

/// <summary>Benchmark progress.</summary>
/// <param name="CompletedProbes">Queries finished so far.</param>
/// <param name="TotalProbes">Total queries planned.</param>
/// <param name="ProviderId">Provider currently being tested.</param>
/// <param name="Server">Server currently being tested.</param>
/// <param name="Transport">Transport currently being attempted.</param>
public sealed record DnsBenchmarkProgress(
    int CompletedProbes,
    int TotalProbes,
    string ProviderId,
    DnsServerAddress Server,
    DnsTransport Transport);
