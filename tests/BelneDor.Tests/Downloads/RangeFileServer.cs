using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace BelneDor.Tests.Downloads;

/// <summary>
/// Serves in-memory files over HTTP on 127.0.0.1 with single byte ranges, a strong ETag and
/// If-Range. CutAfterBytes cuts the next response off after that many body bytes.
/// </summary>
internal sealed partial class RangeFileServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly ConcurrentDictionary<string, byte[]> _files = new();

    public RangeFileServer()
    {
        // HttpListener needs a concrete port in its prefix, so a TcpListener on port 0 borrows a
        // free loopback port first and releases it for the HttpListener to bind.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public int Port { get; }
    public long? CutAfterBytes { get; set; }
    public ConcurrentQueue<string> Ranges { get; } = new();

    public void Add(string path, byte[] content) => _files[path] = content;

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once Dispose closes the listener, and that ends the accept
            // loop.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            // Each request runs on its own task, so a response that is being cut or aborted never
            // holds up the next accept.
            _ = Task.Run(() => RespondAsync(context));
        }
    }

    private async Task RespondAsync(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            if (!_files.TryGetValue(context.Request.Url!.AbsolutePath, out var content))
            {
                response.StatusCode = 404;
                response.Close();
                return;
            }
            // Derived from the length and the first byte: a 1024-byte file starting with 0x4B gets
            // "400-4b". Any change to either byte count or first byte changes it, which
            // invalidates If-Range.
            var etag = $"\"{content.Length:x}-{content[0]:x}\"";
            response.Headers["ETag"] = etag;
            response.Headers["Accept-Ranges"] = "bytes";
            long from = 0, to = content.Length - 1;
            var range = context.Request.Headers["Range"];
            // Every request is recorded, with an empty string when there is no Range header, so
            // tests can assert exactly what the downloader asked for.
            Ranges.Enqueue(range ?? "");
            var ifRange = context.Request.Headers["If-Range"];
            // An If-Range that differs from the current ETag, or a Range that does not fit the
            // pattern, falls through to a full 200 response of the whole file.
            if (range is not null && (ifRange is null || ifRange == etag) && RangePattern().Match(range) is { Success: true } match)
            {
                from = long.Parse(match.Groups[1].Value);
                // An open end ("bytes=200-") runs to the last byte, and an end past the file is
                // clamped. For 1000 bytes, "bytes=200-5000" gives "bytes 200-999/1000" and a
                // length of 800.
                if (match.Groups[2].Length > 0) to = Math.Min(to, long.Parse(match.Groups[2].Value));
                response.StatusCode = 206;
                response.Headers["Content-Range"] = $"bytes {from}-{to}/{content.Length}";
            }
            var length = to - from + 1;
            response.ContentLength64 = length;
            var cut = CutAfterBytes;
            // Cleared before anything is written, so only the one next response is cut, even when
            // requests overlap.
            CutAfterBytes = null;
            if (cut is { } limit && limit < length)
            {
                await response.OutputStream.WriteAsync(content.AsMemory((int)from, (int)limit));
                await response.OutputStream.FlushAsync();
                // Abort rather than Close, so the client sees the connection drop short of
                // Content-Length instead of a clean end of body.
                response.Abort();
                return;
            }
            await response.OutputStream.WriteAsync(content.AsMemory((int)from, (int)length));
            response.Close();
        }
        catch (Exception) { response.Abort(); }
    }

    /// <summary>
    /// Only one range with an explicit start matches. Suffix ranges ("bytes=-N") and multi-range
    /// lists get the whole file.
    /// </summary>
    [GeneratedRegex(@"^bytes=(\d+)-(\d*)$")]
    private static partial Regex RangePattern();

    public void Dispose() => _listener.Close();
}

/// <summary>
/// The test's transport: requests for the signed https mirror host go to the loopback server, and
/// the response still names the request the downloader sent.
/// </summary>
internal sealed class LoopbackMirrorHandler(int port) : DelegatingHandler(new HttpClientHandler { AllowAutoRedirect = false })
{
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Only scheme, host and port are rewritten, so the path and query reach the loopback
        // server unchanged.
        using var local = new HttpRequestMessage(request.Method, new UriBuilder(request.RequestUri!) { Scheme = "http", Host = "127.0.0.1", Port = port }.Uri);
        // Range and If-Range travel as request headers, so they must be carried over to the local
        // request.
        foreach (var header in request.Headers) local.Headers.TryAddWithoutValidation(header.Key, header.Value);
        var response = await base.SendAsync(local, cancellationToken);
        // The downloader checks the response against the https request it sent, not the loopback
        // one.
        response.RequestMessage = request;
        return response;
    }
}
