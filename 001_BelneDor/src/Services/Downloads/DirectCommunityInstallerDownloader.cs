/*
 * Downloads a direct-update installer into a folder for each release, resuming from a leftover
 * ".partial" file when one can be reused. DownloadAsync checks the release's URI and size and
 * resolves paths under the cache root. It then loops over attempts: each attempt measures the
 * partial file, checks disk space and calls TransferAsync. TransferAsync sends a ranged GET,
 * checks the status, redirect and length headers, and appends the body with a per-read idle
 * timeout. The partial file is renamed to the final installer name only once it holds exactly the
 * declared size.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using BelneDor.Services.Api;

namespace BelneDor.Services.Downloads;

/// <summary>
/// Result of a finished download: the release it came from, the release's cache folder and the full
/// path of the renamed installer.
/// </summary>
public sealed record DownloadedDirectCommunityInstaller(
    DirectLauncherUpdateRelease Release,
    string CacheDirectory,
    string InstallerPath);

public sealed class DirectCommunityInstallerDownloader : IDisposable
{
    /// <summary>
    /// Upper bound on InstallerSizeBytes: 4 × 1024³ = 4,294,967,296 bytes. Larger or non-positive
    /// sizes are refused before any network work.
    /// </summary>
    public const long MaximumInstallerBytes = 4L * 1024 * 1024 * 1024;
    /// <summary>
    /// Version sent in the User-Agent header: the assembly's informational version with any "+..."
    /// suffix cut off, so "1.4.0+abc" becomes "1.4.0". It is "0.0.0" when the attribute is missing.
    /// </summary>
    private static readonly string UserAgentVersion =
        (typeof(DirectCommunityInstallerDownloader).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion ?? "0.0.0").Split('+', 2)[0];
    private readonly HttpClient _httpClient;
    private readonly SafeEndpointPolicy _endpointPolicy;
    private readonly IDiskSpaceProbe _diskSpace;
    private readonly IDownloadRetryDelay _retryDelay;
    private readonly DownloadEngineOptions _options;
    /// <summary>
    /// True only when this instance created the HttpClient itself, so Dispose releases a client it
    /// owns and leaves an injected one to the caller.
    /// </summary>
    private readonly bool _ownsHttpClient;
    private bool _disposed;

    /// <summary>
    /// Builds its own HttpClient from the endpoint policy and marks it as owned.
    /// </summary>
    public DirectCommunityInstallerDownloader(
        SafeEndpointPolicy endpointPolicy,
        IDiskSpaceProbe? diskSpace = null,
        IDownloadRetryDelay? retryDelay = null,
        DownloadEngineOptions? options = null)
        : this(
            SafeHttpClientFactory.Create(endpointPolicy),
            endpointPolicy,
            diskSpace,
            retryDelay,
            options,
            ownsHttpClient: true)
    {
    }

    /// <summary>
    /// Gives default implementations to any collaborator left null other than the client and
    /// policy. The options are validated once here, so later code relies on them without checking
    /// again.
    /// </summary>
    internal DirectCommunityInstallerDownloader(
        HttpClient httpClient,
        SafeEndpointPolicy endpointPolicy,
        IDiskSpaceProbe? diskSpace = null,
        IDownloadRetryDelay? retryDelay = null,
        DownloadEngineOptions? options = null,
        bool ownsHttpClient = false)
    {
        _httpClient = httpClient
            ?? throw new ArgumentNullException(nameof(httpClient));
        _endpointPolicy = endpointPolicy
            ?? throw new ArgumentNullException(nameof(endpointPolicy));
        _diskSpace = diskSpace ?? new DriveDiskSpaceProbe();
        _retryDelay = retryDelay ?? new ExponentialDownloadRetryDelay();
        _options = options ?? new DownloadEngineOptions();
        _options.Validate();
        _ownsHttpClient = ownsHttpClient;
    }

    /// <summary>
    /// Downloads the release's installer into cacheRoot/direct/{release id:N}/PSPlay-Setup.exe,
    /// resuming a partial file. Its identity is checked later by its signature, not here.
    /// </summary>
    public async Task<DownloadedDirectCommunityInstaller> DownloadAsync(
        DirectLauncherUpdateRelease release,
        string cacheRoot,
        IProgress<PackageTransferProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(release);
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The release must pass the URI policy and give a size from 1 byte to
        // MaximumInstallerBytes. A failure here is thrown without retry.
        if (!DirectCommunityUpdateUriPolicy.IsAllowed(release.InstallerUri)
            || release.InstallerSizeBytes is < 1 or > MaximumInstallerBytes)
        {
            throw new DownloadEngineException("direct_update_contract_invalid");
        }

        string root = LibraryPathPolicy.ValidateRoot(cacheRoot);
        // The folder name is the release id in "N" form (32 hex digits, no dashes), so each
        // release gets its own directory. Reparse points are rejected only after the folder
        // exists.
        string directory = LibraryPathPolicy.ResolveWithinRoot(root, $"direct/{release.Id:N}");
        Directory.CreateDirectory(directory);
        LibraryPathPolicy.RejectExistingReparsePoints(directory);
        string installerPath = LibraryPathPolicy.ResolveWithinRoot(directory, "PSPlay-Setup.exe");
        string partialPath = installerPath + ".partial";
        // A finished installer from an earlier run is removed, so the returned file always comes
        // from this call. The partial file is kept so it can be resumed.
        DeleteRegular(installerPath);
        // Each pass recomputes the offset from the partial file, so bytes written by a failed
        // attempt are reused by the next one.
        for (int attempt = 1; ; attempt++)
        {
            long offset = UsablePartialLength(partialPath, release.InstallerSizeBytes);
            try
            {
                // When the partial file already holds every byte, no request is made and the loop
                // ends at once.
                if (offset < release.InstallerSizeBytes)
                {
                    // Only the remaining bytes plus the configured reserve must fit. For example,
                    // a 100 MB installer with 60 MB already on disk needs 40 MB plus the reserve.
                    PackageFileSafety.EnsureAvailableSpace(_diskSpace, directory,
                        release.InstallerSizeBytes - offset, _options.DiskReserveBytes);
                    await TransferAsync(release, partialPath, offset, attempt, progress, cancellationToken)
                        .ConfigureAwait(false);
                }
                break;
            }
            catch (Exception error) when (attempt < _options.MaximumAttemptsPerMirror
                && !cancellationToken.IsCancellationRequested
                && (error is DownloadEngineException { Retryable: true } or HttpRequestException
                    || (error is IOException io && !DownloadIoError.IsDiskFull(io))))
            {
                await _retryDelay.DelayAsync(attempt, cancellationToken).ConfigureAwait(false);
            }
        }

        // Reached only after a transfer finished without error or the partial file was already
        // complete. In both cases the file holds exactly InstallerSizeBytes.
        File.Move(partialPath, installerPath);
        // Completion is reported with the full size as transferred and an attempt number of 0.
        Report(progress, release, PackageTransferStage.Completed, release.InstallerSizeBytes, 0);
        return new DownloadedDirectCommunityInstaller(release, directory, installerPath);
    }

    private async Task TransferAsync(
        DirectLauncherUpdateRelease release,
        string partialPath,
        long offset,
        int attempt,
        IProgress<PackageTransferProgress>? progress,
        CancellationToken cancellationToken)
    {
        // The endpoint policy resolves the host's public addresses before every request; the
        // returned value is not used here.
        await _endpointPolicy
            .ResolvePublicAddressesAsync(
                release.InstallerUri,
                cancellationToken)
            .ConfigureAwait(false);
        using HttpRequestMessage request = new(
            HttpMethod.Get,
            release.InstallerUri);
        // "identity" asks for an uncompressed body, so byte counts match InstallerSizeBytes and
        // resume offsets line up with file offsets. A response that still sets Content-Encoding is
        // rejected below.
        request.Headers.AcceptEncoding.ParseAdd("identity");
        request.Headers.UserAgent.ParseAdd(
            "LandeRia/" + UserAgentVersion);
        request.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true };
        if (offset > 0)
        {
            // The open-ended range "bytes=offset-" asks for the rest of the file from where the
            // partial file stops.
            request.Headers.Range = new RangeHeaderValue(offset, null);
        }

        // Asks for HTTP/2 but lets the connection fall back to a lower version.
        request.Version = HttpVersion.Version20;
        request.VersionPolicy = HttpVersionPolicy.RequestVersionOrLower;

        using CancellationTokenSource responseHeaderTimeout =
            CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The linked source bounds only the wait for response headers. A cancel caused by this
        // timer, not by the caller's token, becomes a retryable "response_header_timeout".
        responseHeaderTimeout.CancelAfter(_options.ResponseHeaderTimeout);
        HttpResponseMessage response;
        try
        {
            response = await _httpClient
                .SendAsync(
                    request,
                    HttpCompletionOption.ResponseHeadersRead,
                    responseHeaderTimeout.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException timeout)
            when (!cancellationToken.IsCancellationRequested)
        {
            throw new DownloadEngineException(
                "response_header_timeout",
                retryable: true,
                timeout);
        }

        using (response)
        {
            // The response's request URI is compared with the release URI. If the client followed
            // a redirect, the two differ and the download fails without retry.
            Uri? finalUri = response.RequestMessage?.RequestUri;
            if (finalUri is null || Uri.Compare(
                    finalUri,
                    release.InstallerUri,
                    UriComponents.HttpRequestUrl,
                    UriFormat.SafeUnescaped,
                    StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new DownloadEngineException(
                    "automatic_redirect_rejected");
            }

            // A 200 to a ranged request means the server sent the whole file. The partial file is
            // then deleted and the transfer restarts at offset 0 within the same attempt, with a
            // new request that has no Range header.
            if (offset > 0 && response.StatusCode == HttpStatusCode.OK)
            {
                DeleteRegular(partialPath);
                await TransferAsync(
                        release,
                        partialPath,
                        0,
                        attempt,
                        progress,
                        cancellationToken)
                    .ConfigureAwait(false);
                return;
            }

            // Expects 206 when resuming and 200 for a fresh start. 408, 429 and any 5xx are marked
            // retryable; any other unexpected code ends the download.
            HttpStatusCode expectedStatus = offset > 0
                ? HttpStatusCode.PartialContent
                : HttpStatusCode.OK;
            if (response.StatusCode != expectedStatus)
            {
                bool retryable = response.StatusCode is HttpStatusCode.RequestTimeout
                    or HttpStatusCode.TooManyRequests
                    || (int)response.StatusCode >= 500;
                throw new DownloadEngineException(
                    "direct_update_http_status",
                    retryable);
            }

            // Example: with size 1000 and offset 400, Content-Length must be 600 and Content-Range
            // must be bytes 400-999/1000. Any encoding or mismatch fails without retry.
            long expectedBodyLength = release.InstallerSizeBytes - offset;
            ContentRangeHeaderValue? contentRange = response.Content.Headers.ContentRange;
            if (response.Content.Headers.ContentEncoding.Count != 0
                || response.Content.Headers.ContentLength != expectedBodyLength
                || (offset > 0
                    && (contentRange?.From != offset
                        || contentRange?.To != release.InstallerSizeBytes - 1
                        || contentRange?.Length != release.InstallerSizeBytes)))
            {
                throw new DownloadEngineException(
                    "direct_update_size_mismatch");
            }

            await using Stream input = await response.Content
                .ReadAsStreamAsync(cancellationToken)
                .ConfigureAwait(false);
            // Append mode keeps the bytes already on disk, and FileShare.None refuses other
            // handles while this one is open.
            await using FileStream output = new(
                partialPath,
                offset == 0 ? FileMode.Create : FileMode.Append,
                FileAccess.Write,
                FileShare.None,
                _options.BufferSize,
                FileOptions.Asynchronous | FileOptions.SequentialScan
                | FileOptions.WriteThrough);
            // If the file's length differs from the offset measured before the request, the file
            // changed in between, so the attempt stops instead of appending at the wrong place.
            if (output.Length != offset)
            {
                throw new DownloadEngineException(
                    "partial_changed_during_download");
            }

            output.Position = offset;
            byte[] buffer = new byte[_options.BufferSize];
            try
            {
                long transferred = offset;
                while (transferred < release.InstallerSizeBytes)
                {
                    // Each read asks for no more than the bytes still owed, so the loop never
                    // writes past the declared size.
                    int requested = (int)Math.Min(
                        buffer.Length,
                        release.InstallerSizeBytes - transferred);
                    int read = await ReadWithIdleTimeoutAsync(
                            input,
                            buffer.AsMemory(0, requested),
                            cancellationToken)
                        .ConfigureAwait(false);
                    // A stream that ends early is a short body. It is retryable, and the next
                    // attempt resumes from what was written.
                    if (read <= 0)
                    {
                        throw new DownloadEngineException(
                            "direct_update_size_mismatch",
                            retryable: true);
                    }

                    await output.WriteAsync(
                            buffer.AsMemory(0, read),
                            cancellationToken)
                        .ConfigureAwait(false);
                    transferred += read;
                    Report(progress, release, PackageTransferStage.Downloading,
                        transferred, attempt);
                }

                // After exactly the declared size, one more read must return 0. An extra byte
                // means the body is longer than declared, and that fails without retry.
                int extra = await ReadWithIdleTimeoutAsync(
                        input,
                        buffer.AsMemory(0, 1),
                        cancellationToken)
                    .ConfigureAwait(false);
                if (extra != 0)
                {
                    throw new DownloadEngineException(
                        "direct_update_size_mismatch");
                }
                await output.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                // The buffer is zeroed whether the transfer succeeded or threw.
                Array.Clear(buffer);
            }
        }
    }

    /// <summary>
    /// Each read gets its own linked timeout, so the limit covers the gap between chunks, not the
    /// whole download. A cancel caused only by the timer becomes a retryable
    /// "download_idle_timeout"; the caller's cancellation passes through unchanged.
    /// </summary>
    private async Task<int> ReadWithIdleTimeoutAsync(
        Stream input,
        Memory<byte> buffer,
        CancellationToken cancellationToken)
    {
        using CancellationTokenSource idle =
            CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        idle.CancelAfter(_options.ReadIdleTimeout);
        try
        {
            return await input.ReadAsync(buffer, idle.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException timeout)
            when (!cancellationToken.IsCancellationRequested)
        {
            throw new DownloadEngineException(
                "download_idle_timeout",
                retryable: true,
                timeout);
        }
    }

    /// <summary>
    /// The file-level and overall counts are the same, since only one file is transferred. Nothing
    /// is sent when progress is null.
    /// </summary>
    private static void Report(
        IProgress<PackageTransferProgress>? progress,
        DirectLauncherUpdateRelease release,
        PackageTransferStage stage,
        long transferred,
        int attempt)
    {
        progress?.Report(new PackageTransferProgress(
            release.Id,
            stage,
            "PSPlay-Setup.exe",
            transferred,
            release.InstallerSizeBytes,
            transferred,
            release.InstallerSizeBytes,
            attempt));
    }

    /// <summary>
    /// Missing paths are ignored; an existing one is deleted only after the reparse-point check.
    /// </summary>
    private static void DeleteRegular(string path)
    {
        if (!File.Exists(path))
        {
            return;
        }
        LibraryPathPolicy.RejectExistingReparsePoints(path);
        File.Delete(path);
    }

    /// <summary>
    /// Returns the bytes that can be reused: 0 when no file exists. A file longer than expected is
    /// deleted and also counts as 0. Otherwise it returns the length, which may equal the full
    /// size.
    /// </summary>
    private static long UsablePartialLength(string path, long expectedLength)
    {
        if (!File.Exists(path))
        {
            return 0;
        }

        LibraryPathPolicy.RejectExistingReparsePoints(path);
        long length = new FileInfo(path).Length;
        if (length < 0 || length > expectedLength)
        {
            DeleteRegular(path);
            return 0;
        }
        return length;
    }

    /// <summary>
    /// Repeated calls do nothing; an injected HttpClient is never disposed here.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        if (_ownsHttpClient)
        {
            _httpClient.Dispose();
        }
    }
}
