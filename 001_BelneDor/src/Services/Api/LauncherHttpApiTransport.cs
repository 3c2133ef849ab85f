using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using BelneDor.Services.Downloads;

namespace BelneDor.Services.Api;

/// <summary>
/// The launcher's HTTPS transport. Every path resolves under LauncherApiOptions.BaseUri; the only
/// headers sent are Accept, no-store, the bearer token and the body's own content headers.
/// Redirects are refused, and no body is read past the bound the caller passes. Non-2xx replies are
/// returned to the caller, which owns the status mapping.
/// </summary>
public sealed class LauncherHttpApiTransport :
    ILauncherApiTransport,
    ILauncherMultipartApiTransport,
    ILauncherChatAttachmentTransport,
    ILauncherManagedApplicationMediaTransport,
    IDisposable
{
    private readonly LauncherApiOptions _options;
    private readonly HttpClient _http;
    private readonly bool _ownsHttp;
    private bool _disposed;

    /// <summary>Connects only to the public addresses of the configured API host.</summary>
    public LauncherHttpApiTransport(LauncherApiOptions options)
        : this(options, SafeHttpClientFactory.Create(new SafeEndpointPolicy(
            new DnsHostAddressResolver(),
            new ApiHostPolicy((options ?? throw new ArgumentNullException(nameof(options))).BaseUri.IdnHost))),
            ownsHttp: true)
    {
    }

    /// <summary>
    /// A client passed in from outside is not disposed unless ownsHttp says so.
    /// </summary>
    internal LauncherHttpApiTransport(LauncherApiOptions options, HttpClient http, bool ownsHttp = false)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _ownsHttp = ownsHttp;
    }

    public Task<LauncherApiResponse> SendAsync(
        HttpMethod method,
        string relativePath,
        ReadOnlyMemory<byte>? jsonBody,
        string? accessToken,
        int maximumResponseBytes,
        CancellationToken cancellationToken)
    {
        // A null byte[] handed over as ReadOnlyMemory arrives as an empty body; both mean no body.
        HttpContent? content = null;
        if (jsonBody is { Length: > 0 } body)
        {
            content = new ReadOnlyMemoryContent(body);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }
        return SendCoreAsync(method, relativePath, content, accessToken, maximumResponseBytes,
            _options.RequestTimeout, cancellationToken);
    }

    public async Task<LauncherApiResponse> SendMultipartAsync(
        HttpMethod method,
        string relativePath,
        IReadOnlyDictionary<string, string> fields,
        IReadOnlyList<LauncherMultipartFile> files,
        string? accessToken,
        int maximumResponseBytes,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(fields);
        ArgumentNullException.ThrowIfNull(files);
        // Opened streams are tracked so the finally block closes them, even when a later file
        // fails verification.
        var streams = new List<FileStream>(files.Count);
        try
        {
            var content = new MultipartFormDataContent();
            foreach (var (name, value) in fields)
            {
                content.Add(new StringContent(value), name);
            }
            foreach (var file in files)
            {
                // Each file is checked against its expected length and hash while held open, right
                // before it is streamed.
                var stream = await OpenVerifiedAsync(file, cancellationToken).ConfigureAwait(false);
                streams.Add(stream);
                var part = new StreamContent(stream);
                part.Headers.ContentType = new MediaTypeHeaderValue(file.ContentType);
                content.Add(part, file.FieldName, file.FileName);
            }
            // Uploads use the multipart timeout, not the shorter JSON request timeout.
            return await SendCoreAsync(method, relativePath, content, accessToken, maximumResponseBytes,
                _options.MultipartRequestTimeout, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            foreach (var stream in streams)
            {
                await stream.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    Task ILauncherChatAttachmentTransport.DownloadChatAttachmentAsync(
        string relativePath, string accessToken, string expectedMimeType, long expectedBytes,
        string destinationPath, CancellationToken cancellationToken) =>
        DownloadFileAsync(relativePath, accessToken, expectedMimeType, expectedBytes, destinationPath, cancellationToken);

    Task ILauncherManagedApplicationMediaTransport.DownloadManagedApplicationMediaAsync(
        string relativePath, string accessToken, string expectedMimeType, long expectedBytes,
        string destinationPath, CancellationToken cancellationToken) =>
        DownloadFileAsync(relativePath, accessToken, expectedMimeType, expectedBytes, destinationPath, cancellationToken);

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Dispose is idempotent. Later requests fail in CreateRequest with
        // ObjectDisposedException.
        _disposed = true;
        if (_ownsHttp)
        {
            // Only the client built by the public constructor is owned here.
            _http.Dispose();
        }
    }

    private Task<LauncherApiResponse> SendCoreAsync(
        HttpMethod method, string relativePath, HttpContent? content, string? accessToken,
        int maximumResponseBytes, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // A bound of zero or less is refused before any request is built.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maximumResponseBytes);
        return WithTimeoutAsync(timeout, cancellationToken, async token =>
        {
            // Disposing the request also disposes its content, multipart streams included.
            using var request = CreateRequest(method, relativePath, accessToken, "application/json");
            request.Content = content;
            // Only headers are awaited here, so the redirect, content-type and length checks run
            // before any body bytes are read.
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token)
                .ConfigureAwait(false);
            EnsureNotRedirected(request, response);
            // The retry delay is taken before the content-type check, so a rejection there can
            // still carry it.
            var retryAfter = LauncherApiResponseSafety.RetryDelay(response);
            // A file the server hands out as an attachment (support ticket files) is raw bytes the
            // caller checks by length and hash; every other reply must be JSON, and HTML is read
            // as a security challenge.
            if (!response.IsSuccessStatusCode
                || response.Content.Headers.ContentDisposition?.DispositionType is not "attachment")
            {
                LauncherApiResponseSafety.ValidateContentType(response, retryAfter);
            }
            var body = await ReadBoundedAsync(response, maximumResponseBytes, token).ConfigureAwait(false);
            return new LauncherApiResponse(response.StatusCode, body, response.Headers.ETag?.Tag,
                response.Headers.Date, retryAfter);
        });
    }

    private Task DownloadFileAsync(
        string relativePath, string accessToken, string expectedMimeType, long expectedBytes,
        string destinationPath, CancellationToken cancellationToken)
    {
        // The download needs a positive expected size, a declared MIME type and a fully qualified
        // destination.
        if (expectedBytes < 1 || string.IsNullOrWhiteSpace(expectedMimeType)
            || !Path.IsPathFullyQualified(destinationPath))
        {
            throw new LauncherApiException("invalid_api_download");
        }
        return WithTimeoutAsync(_options.MultipartRequestTimeout, cancellationToken, async token =>
        {
            using var request = CreateRequest(HttpMethod.Get, relativePath, accessToken, expectedMimeType);
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token)
                .ConfigureAwait(false);
            EnsureNotRedirected(request, response);
            // 401 is reported apart from other failures so the caller can refresh the session and
            // retry.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new LauncherApiException("auth_required", response.StatusCode);
            }
            // Only 200 with the exact MIME type is accepted. A declared length must equal
            // expectedBytes; a missing one is settled by the byte count below.
            if (response.StatusCode != HttpStatusCode.OK
                || !string.Equals(response.Content.Headers.ContentType?.MediaType, expectedMimeType, StringComparison.OrdinalIgnoreCase)
                || response.Content.Headers.ContentLength is { } declared && declared != expectedBytes)
            {
                throw new LauncherApiException("api_download_rejected", response.StatusCode,
                    retryAfter: LauncherApiResponseSafety.RetryDelay(response));
            }
            // The bytes land in a unique file beside the destination and replace it only once
            // complete, so a failed transfer never leaves a partial file under the final name.
            var temporaryPath = destinationPath + "." + Guid.NewGuid().ToString("N") + ".partial";
            try
            {
                // CreateNew never opens an existing file, and the GUID makes a name clash
                // unlikely.
                await using (var source = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false))
                await using (var target = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[81920];
                    long total = 0;
                    int read;
                    while ((read = await source.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
                    {
                        total += read;
                        // The overrun is caught before the chunk is written, so the partial file
                        // never exceeds expectedBytes.
                        if (total > expectedBytes)
                        {
                            throw new LauncherApiException("api_response_too_large", response.StatusCode);
                        }
                        await target.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                    }
                    // A short body is refused just like a long one.
                    if (total != expectedBytes)
                    {
                        throw new LauncherApiException("api_download_rejected", response.StatusCode);
                    }
                }
                File.Move(temporaryPath, destinationPath, overwrite: true);
            }
            finally
            {
                // After a successful Move the temporary file is gone, so this only removes what a
                // failed transfer left.
                if (File.Exists(temporaryPath))
                {
                    File.Delete(temporaryPath);
                }
            }
            // The value is unused. WithTimeoutAsync is generic and needs a result.
            return true;
        });
    }

    private HttpRequestMessage CreateRequest(HttpMethod method, string relativePath, string? accessToken, string accept)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Paths go through Resolve, so no caller can aim the request outside the configured base.
        var request = new HttpRequestMessage(method, _options.Resolve(relativePath));
        request.Headers.Accept.ParseAdd(accept);
        // no-store asks caches not to keep replies that may hold tokens.
        request.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true };
        // A null token sends the request anonymously.
        if (accessToken is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }
        return request;
    }

    private static void EnsureNotRedirected(HttpRequestMessage request, HttpResponseMessage response)
    {
        // A 3xx is never followed, and a handler that followed one on its own is caught by the
        // final request URI differing from the one sent.
        if ((int)response.StatusCode is >= 300 and < 400
            || response.RequestMessage?.RequestUri != request.RequestUri)
        {
            throw new LauncherApiException("api_redirect_rejected", response.StatusCode);
        }
    }

    private static async Task<byte[]> ReadBoundedAsync(HttpResponseMessage response, int maximumBytes, CancellationToken cancellationToken)
    {
        // A declared length over the bound fails before any read. With no declared length the
        // comparison is false and the loop enforces the bound.
        if (response.Content.Headers.ContentLength > maximumBytes)
        {
            throw new LauncherApiException("api_response_too_large", response.StatusCode);
        }
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        try
        {
            var chunk = new byte[16384];
            int read;
            while ((read = await stream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
            {
                // The check runs before the write, so the buffer never holds more than
                // maximumBytes. With 524,288 allowed, a chunk ending at 524,289 throws.
                if (buffer.Length + read > maximumBytes)
                {
                    throw new LauncherApiException("api_response_too_large", response.StatusCode);
                }
                buffer.Write(chunk, 0, read);
            }
            return buffer.ToArray();
        }
        finally
        {
            // Replies can carry tokens or grant secrets; only the returned copy stays behind.
            Array.Clear(buffer.GetBuffer());
        }
    }

    /// <summary>
    /// The file is held open for reading only, so nothing can rewrite it between the length and
    /// hash check and the upload that streams it.
    /// </summary>
    private static async Task<FileStream> OpenVerifiedAsync(LauncherMultipartFile file, CancellationToken cancellationToken)
    {
        var stream = new FileStream(file.Path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.Asynchronous);
        try
        {
            // The expected length must be from 1 to MaximumBytes and match the file. The hash
            // comparison ignores case because ToHexString emits upper case.
            if (file.ExpectedLength < 1 || file.ExpectedLength > file.MaximumBytes || stream.Length != file.ExpectedLength
                || !string.Equals(
                    Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false)),
                    file.ExpectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new LauncherApiException("multipart_file_changed");
            }
            // Hashing read the stream to its end, so it is rewound before the upload reads it.
            stream.Position = 0;
            return stream;
        }
        catch
        {
            // On any failure, cancellation included, the stream is closed before the exception
            // propagates.
            await stream.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Bounds one exchange by the given timeout. Only an expiry that the caller did not ask for
    /// becomes api_timeout; connection and transfer failures become api_unavailable.
    /// </summary>
    private static async Task<T> WithTimeoutAsync<T>(TimeSpan timeout, CancellationToken cancellationToken, Func<CancellationToken, Task<T>> exchange)
    {
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        try
        {
            return await exchange(timeoutSource.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            throw new LauncherApiException("api_timeout", innerException: exception);
        }
        catch (Exception exception) when (exception is HttpRequestException or HttpIOException)
        {
            throw new LauncherApiException("api_unavailable", innerException: exception);
        }
    }

    private sealed class ApiHostPolicy(string idnHost) : IDownloadHostPolicy
    {
        /// <summary>
        /// The policy compares against the IDN form of the base host, ignoring case. Any other host
        /// is refused.
        /// </summary>
        public bool IsAllowed(string host) => string.Equals(host, idnHost, StringComparison.OrdinalIgnoreCase);
    }
}
