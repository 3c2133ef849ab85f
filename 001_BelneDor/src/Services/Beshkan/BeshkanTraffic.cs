using System.Net;
using System.Net.Http.Headers;

namespace BelneDor.Services.Beshkan;

/// <summary>
/// Byte counters of the metered outbound for one session.
/// </summary>
public readonly record struct BeshkanTraffic(long UploadedBytes, long DownloadedBytes)
{
    public long TotalBytes => UploadedBytes + DownloadedBytes;

    /// <summary>
    /// Adds a Core's own counters to the total carried over from earlier Cores. Each counter keeps
    /// at least its last value, so the session total never goes backwards.
    /// </summary>
    internal static BeshkanTraffic Accumulate(BeshkanTraffic offset, BeshkanTraffic native, BeshkanTraffic last) => new(
        Math.Max(last.UploadedBytes, checked(offset.UploadedBytes + native.UploadedBytes)),
        Math.Max(last.DownloadedBytes, checked(offset.DownloadedBytes + native.DownloadedBytes)));
}

/// <summary>
/// Reads the metered outbound's counters from the Core's loopback stats API (the v2ray_api that
/// BeshkanCoreConfiguration enables): one unary gRPC QueryStats call over cleartext HTTP/2.
/// </summary>
internal sealed class BeshkanTrafficReader(HttpMessageHandler? handler) : IDisposable
{
    private const string Prefix = "outbound>>>" + BeshkanCoreConfiguration.MeteredOutbound + ">>>traffic>>>";
    private readonly HttpClient _client = new(handler ?? new SocketsHttpHandler { UseProxy = false, ConnectTimeout = TimeSpan.FromSeconds(2) })
    { Timeout = TimeSpan.FromSeconds(4) };

    internal async Task<BeshkanTraffic> ReadAsync(int port, CancellationToken ct)
    {
        // QueryStatsRequest { string pattern = 1; } in one uncompressed gRPC frame.
        byte[] pattern = System.Text.Encoding.ASCII.GetBytes(Prefix);
        byte[] frame = [0, 0, 0, 0, (byte)(pattern.Length + 2), 0x0A, (byte)pattern.Length, .. pattern];
        using var request = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{port}/v2ray.core.app.stats.command.StatsService/QueryStats")
        {
            Version = HttpVersion.Version20, VersionPolicy = HttpVersionPolicy.RequestVersionExact,
            Content = new ByteArrayContent(frame) { Headers = { ContentType = new MediaTypeHeaderValue("application/grpc") } }
        };
        request.Headers.TryAddWithoutValidation("te", "trailers");
        using var response = await _client.SendAsync(request, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        byte[] body = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        // A gRPC error comes back as HTTP 200 with a non-zero grpc-status (in the trailers, or in
        // the headers for a trailers-only answer).
        string? status = response.TrailingHeaders.TryGetValues("grpc-status", out var values) || response.Headers.TryGetValues("grpc-status", out values) ? values.FirstOrDefault() : null;
        if (status != "0" || body.Length < 5 || body[0] != 0 || (body[1] << 24 | body[2] << 16 | body[3] << 8 | body[4]) != body.Length - 5)
            throw new HttpRequestException("beshkan_meter_unavailable");
        long uplink = 0, downlink = 0;
        // QueryStatsResponse { repeated Stat stat = 1; }, Stat { string name = 1; int64 value = 2; }.
        int offset = 5;
        while (offset < body.Length)
        {
            if (Varint(body, ref offset) != 0x0A) throw new InvalidDataException("beshkan_meter_unavailable");
            int end = Length(body, ref offset, body.Length); string name = string.Empty; long value = 0;
            while (offset < end)
            {
                ulong field = Varint(body, ref offset);
                if (field == 0x0A) { int length = Length(body, ref offset, end) - offset; name = System.Text.Encoding.UTF8.GetString(body, offset, length); offset += length; }
                else if (field == 0x10) value = (long)Varint(body, ref offset);
                else throw new InvalidDataException("beshkan_meter_unavailable");
            }
            if (name == Prefix + "uplink") uplink = value;
            else if (name == Prefix + "downlink") downlink = value;
        }
        if (uplink < 0 || downlink < 0) throw new InvalidDataException("beshkan_meter_unavailable");
        return new BeshkanTraffic(uplink, downlink);
    }

    /// <summary>
    /// Reads a length prefix and returns where that field ends, which must not pass limit.
    /// </summary>
    private static int Length(byte[] data, ref int offset, int limit)
    {
        ulong length = Varint(data, ref offset);
        if (length > (ulong)(limit - offset)) throw new InvalidDataException("beshkan_meter_unavailable");
        return offset + (int)length;
    }

    private static ulong Varint(byte[] data, ref int offset)
    {
        ulong result = 0;
        for (int shift = 0; shift < 64; shift += 7)
        {
            if (offset >= data.Length) throw new InvalidDataException("beshkan_meter_unavailable");
            byte next = data[offset++];
            result |= (ulong)(next & 0x7F) << shift;
            if ((next & 0x80) == 0) return result;
        }
        throw new InvalidDataException("beshkan_meter_unavailable");
    }

    public void Dispose() => _client.Dispose();
}
