/*
 * Downloads every file of a verified download set into a cache folder named by distribution id and
 * signed payload hash, and returns the final path of each file. When the advanced engine is
 * enabled (the public constructor always enables it), all files are queued at once on
 * CrashSafeVerifiedFileDownloader and their progress is merged by AggregatePackageProgress.
 * Otherwise files are handled one at a time: a .partial file is downloaded, hash-checked and then
 * renamed to its final name. TransferOnceAsync performs one HTTP attempt with manual redirects,
 * range resumes and byte bounds, and GetUsablePartialLength decides how much of a partial file may
 * be resumed. Dispose releases the advanced downloader, and the HTTP client and queue only when
 * this instance created them.
 */
using System.Collections.ObjectModel;
using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using BelneDor.Core.Distribution;

namespace BelneDor.Services.Downloads;

/// <summary>Resumably downloads a signed package into its immutable distribution directory.</summary>
public sealed partial class ResumablePackageDownloader : IDisposable
{
    /// <summary>
    /// Keeps only the part before the first '+', so build metadata is dropped: "1.2.3+abc" becomes
    /// "1.2.3". When the assembly has no informational version attribute, the whole chain is null
    /// and "0.0.0" is used.
    /// </summary>
    private static readonly string UserAgentVersion = typeof(ResumablePackageDownloader).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        .Split('+', 2)[0] ?? "0.0.0";

    private readonly HttpClient _httpClient;
    private readonly SafeEndpointPolicy _endpointPolicy;
    private readonly IDiskSpaceProbe _diskSpace;
    private readonly IDownloadRetryDelay _retryDelay;
    private readonly DownloadEngineOptions _options;
    /// <summary>
    /// Set only by the public constructor, so a client passed to the internal constructor stays
    /// owned by its caller.
    /// </summary>
    private readonly bool _ownsHttpClient;
    private readonly AdvancedDownloadManager _advancedQueue;
    /// <summary>
    /// Null when the advanced engine is off, and DownloadSetAsync uses that null to choose the
    /// sequential path.
    /// </summary>
    private readonly CrashSafeVerifiedFileDownloader? _advancedDownloader;
    /// <summary>
    /// True only when the queue was created here. A queue passed in by the caller is shared and is
    /// not disposed by this instance.
    /// </summary>
    private readonly bool _ownsAdvancedQueue;
    private bool _disposed;

    /// <summary>Creates a downloader with its own HTTP client.</summary>
    public ResumablePackageDownloader(
        SafeEndpointPolicy endpointPolicy,
        IDiskSpaceProbe? diskSpace = null,
        IDownloadRetryDelay? retryDelay = null,
        DownloadEngineOptions? options = null,
        ISignedDownloadUrlRefresher? urlRefresher = null,
        AdvancedDownloadManager? queue = null)
        : this(SafeHttpClientFactory.Create(endpointPolicy), endpointPolicy, diskSpace, retryDelay, options, true, true, urlRefresher, queue) { }

    /// <summary>
    /// Options are taken in this order: the explicit options, then the options of a supplied queue,
    /// then defaults. They are validated before any engine is built from them.
    /// </summary>
    internal ResumablePackageDownloader(
        HttpClient httpClient,
        SafeEndpointPolicy endpointPolicy,
        IDiskSpaceProbe? diskSpace = null,
        IDownloadRetryDelay? retryDelay = null,
        DownloadEngineOptions? options = null,
        bool ownsHttpClient = false,
        bool enableAdvancedEngine = false,
        ISignedDownloadUrlRefresher? urlRefresher = null,
        AdvancedDownloadManager? queue = null)
    {
        _httpClient = httpClient;
        _endpointPolicy = endpointPolicy;
        _diskSpace = diskSpace ?? new DriveDiskSpaceProbe();
        _retryDelay = retryDelay ?? new ExponentialDownloadRetryDelay();
        _options = options ?? queue?.Options ?? new();
        _ownsHttpClient = ownsHttpClient;
        _options.Validate();
        if (enableAdvancedEngine)
        {
            // The downloader is created after the queue and options are settled because it
            // captures the client, policy, queue, disk probe, retry delay and options.
            _advancedQueue = queue ?? new AdvancedDownloadManager(_options);
            _ownsAdvancedQueue = queue is null;
            _advancedDownloader = new CrashSafeVerifiedFileDownloader(_httpClient, _endpointPolicy, _advancedQueue, _diskSpace, _retryDelay, urlRefresher, _options);
        }
    }

    /// <summary>
    /// Exposes the queue the advanced engine submits to, whether it was supplied by the caller or
    /// created here.
    /// </summary>
    public AdvancedDownloadManager DownloadQueue => _advancedQueue;

    /// <summary>Downloads every file in the signed manifest and verifies every file before use.</summary>
    public async Task<DownloadedPackage> DownloadAsync(
        VerifiedDownloadManifest manifest, string cacheRoot, IProgress<PackageTransferProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ObjectDisposedException.ThrowIf(_disposed, this);
        var downloaded = await DownloadSetAsync(manifest, cacheRoot, progress, cancellationToken).ConfigureAwait(false);
        return new DownloadedPackage(manifest, downloaded.CacheDirectory, downloaded.Files);
    }

    public async Task<DownloadedAppRelease> DownloadAppReleaseAsync(
        VerifiedAppRelease release, string cacheRoot, IProgress<PackageTransferProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(release);
        ObjectDisposedException.ThrowIf(_disposed, this);
        var downloaded = await DownloadSetAsync(release, cacheRoot, progress, cancellationToken).ConfigureAwait(false);
        // Only the installer entry is returned, looked up by name in a dictionary that ignores
        // case. A missing name makes the indexer throw KeyNotFoundException.
        return new DownloadedAppRelease(release, downloaded.CacheDirectory, downloaded.Files[release.Installer.Name]);
    }

    private async Task<DownloadSetResult> DownloadSetAsync(
        IVerifiedDownloadSet manifest, string cacheRoot, IProgress<PackageTransferProgress>? progress, CancellationToken cancellationToken)
    {
        // The progress is wrapped before the branch, so both the advanced path and the sequential
        // path report through the same wrapper.
        progress = TransferProgressSampler.WrapPresentation(progress);
        if (_advancedDownloader is not null)
            return await DownloadSetAdvancedAsync(manifest, cacheRoot, progress, cancellationToken).ConfigureAwait(false);
        var root = LibraryPathPolicy.ValidateRoot(cacheRoot);
        Directory.CreateDirectory(root);
        LibraryPathPolicy.RejectExistingReparsePoints(root);
        // The folder is keyed by the distribution id in N format (32 hex digits, no hyphens) and
        // the signed payload hash. A different signed payload therefore never shares files with
        // another one.
        var packageRoot = LibraryPathPolicy.ResolveWithinRoot(
            root, $"{manifest.DistributionId:N}/{manifest.SignedPayloadSha256}");
        Directory.CreateDirectory(packageRoot);
        LibraryPathPolicy.RejectExistingReparsePoints(packageRoot);

        // The checked sum throws OverflowException instead of wrapping when the declared sizes add
        // up past long.MaxValue.
        var totalBytes = manifest.Files.Aggregate(0L, (total, file) => checked(total + file.SizeBytes));
        var completedBytes = 0L;
        // Keys ignore case, so two manifest names that differ only by case make Add throw.
        var downloaded = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Report(progress, manifest, PackageTransferStage.Preparing, null, 0, 0, 0, totalBytes, 0);

        foreach (var file in manifest.Files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var finalPath = LibraryPathPolicy.ResolveWithinRoot(packageRoot, file.Name);
            var partialPath = finalPath + ".partial";
            Directory.CreateDirectory(Path.GetDirectoryName(finalPath)!);
            LibraryPathPolicy.RejectExistingReparsePoints(Path.GetDirectoryName(finalPath)!);

            // A final file that already matches its size and hash is reused without any network
            // traffic. It still counts toward completedBytes so the totals stay correct.
            if (await PackageFileSafety.MatchesAsync(finalPath, file, cancellationToken).ConfigureAwait(false))
            {
                downloaded.Add(file.Name, finalPath);
                completedBytes = checked(completedBytes + file.SizeBytes);
                Report(progress, manifest, PackageTransferStage.Completed, file.Name, file.SizeBytes, file.SizeBytes, completedBytes, totalBytes, 0);
                continue;
            }

            // The final name is authoritative. Never resume an arbitrary prefix from it.
            PackageFileSafety.DeleteRegularFile(finalPath);
            // Returns 0 when there is no partial file, or when it is longer than the declared
            // size, in which case it is deleted.
            var existingLength = GetUsablePartialLength(partialPath, file.SizeBytes);
            // A full-length partial file is the state left by a crash between verification and
            // rename. It is renamed only if it matches again.
            if (existingLength == file.SizeBytes)
            {
                if (await PackageFileSafety.MatchesAsync(partialPath, file, cancellationToken).ConfigureAwait(false))
                {
                    // This is the crash-recovery path: bytes were verified before the rename.
                    File.Move(partialPath, finalPath);
                    downloaded.Add(file.Name, finalPath);
                    completedBytes = checked(completedBytes + file.SizeBytes);
                    Report(progress, manifest, PackageTransferStage.Completed, file.Name, file.SizeBytes, file.SizeBytes, completedBytes, totalBytes, 0);
                    continue;
                }

                PackageFileSafety.DeleteRegularFile(partialPath);
                existingLength = 0;
            }

            // Only the bytes still missing are requested from the disk probe. For example, a 100
            // MB file with 40 MB already present needs 60 MB plus the reserve.
            PackageFileSafety.EnsureAvailableSpace(_diskSpace, packageRoot, file.SizeBytes - existingLength, _options.DiskReserveBytes);
            await DownloadFileWithMirrorsAsync(
                manifest, file, partialPath, completedBytes, totalBytes, progress, cancellationToken).ConfigureAwait(false);
            // The total reported here already includes this file, so during verification the
            // progress bar shows it as fully transferred.
            Report(progress, manifest, PackageTransferStage.Verifying, file.Name, file.SizeBytes, file.SizeBytes, completedBytes + file.SizeBytes, totalBytes, 0);
            // The hash is checked on the partial name, so the final name only ever holds verified
            // bytes. A failed file is deleted and does not carry over to a later run.
            if (!await PackageFileSafety.MatchesAsync(partialPath, file, cancellationToken).ConfigureAwait(false))
            {
                PackageFileSafety.DeleteRegularFile(partialPath);
                throw new DownloadEngineException("download_hash_mismatch");
            }

            File.Move(partialPath, finalPath);
            downloaded.Add(file.Name, finalPath);
            completedBytes = checked(completedBytes + file.SizeBytes);
            Report(progress, manifest, PackageTransferStage.Completed, file.Name, file.SizeBytes, file.SizeBytes, completedBytes, totalBytes, 0);
        }

        return new DownloadSetResult(packageRoot, new ReadOnlyDictionary<string, string>(downloaded));
    }

    private async Task<DownloadSetResult> DownloadSetAdvancedAsync(
        IVerifiedDownloadSet manifest, string cacheRoot, IProgress<PackageTransferProgress>? progress, CancellationToken cancellationToken)
    {
        var root = LibraryPathPolicy.ValidateRoot(cacheRoot);
        Directory.CreateDirectory(root);
        LibraryPathPolicy.RejectExistingReparsePoints(root);
        var packageRoot = LibraryPathPolicy.ResolveWithinRoot(root, $"{manifest.DistributionId:N}/{manifest.SignedPayloadSha256}");
        Directory.CreateDirectory(packageRoot);
        LibraryPathPolicy.RejectExistingReparsePoints(packageRoot);
        // The total is computed up front so the Preparing report and every aggregated report share
        // the same denominator.
        var totalBytes = manifest.Files.Aggregate(0L, (total, file) => checked(total + file.SizeBytes));
        Report(progress, manifest, PackageTransferStage.Preparing, null, 0, 0, 0, totalBytes, 0);

        // A failed member must not leave every already-submitted peer transferring a package
        // that can never be used.
        using var transfer = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var aggregate = new AggregatePackageProgress(manifest, progress, totalBytes);
        // ToList starts every download at once and keeps stable Completion task references. The
        // Single lookup by reference below depends on those references.
        var operations = manifest.Files.Select(file => (File: file, Operation: _advancedDownloader!.EnqueueVerified(
            manifest, file, root, new DownloadRequestOptions(Connections: _options.ConnectionsPerDownload), aggregate.For(file), transfer.Token))).ToList();
        var downloaded = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var remaining = operations.Select(item => item.Operation.Completion).ToList();
        try
        {
            while (remaining.Count > 0)
            {
                // WhenAny returns files in the order they finish, not the manifest order. Awaiting
                // the finished task rethrows its failure into the catch below.
                var completed = await Task.WhenAny(remaining).ConfigureAwait(false);
                remaining.Remove(completed);
                var path = await completed.ConfigureAwait(false);
                // Maps the finished task back to its file by reference identity, because the paths
                // returned by the tasks do not say which file they belong to.
                var file = operations.Single(item => ReferenceEquals(item.Operation.Completion, completed)).File;
                downloaded.Add(file.Name, path);
            }
        }
        catch
        {
            // Cancel and observe the remaining peers before rethrowing.
            transfer.Cancel();
            // Waits for every peer to stop after cancellation, ignoring their errors, so none
            // keeps writing once the original exception is rethrown.
            try { await Task.WhenAll(operations.Select(item => item.Operation.Completion)).ConfigureAwait(false); }
            catch { }
            throw;
        }
        return new DownloadSetResult(packageRoot, new ReadOnlyDictionary<string, string>(downloaded));
    }

    private async Task TransferOnceAsync(
        IVerifiedDownloadSet manifest, PackageFile file, Uri initialUri, string partialPath,
        long completedBytes, long totalBytes, int attempt, IProgress<PackageTransferProgress>? progress, CancellationToken cancellationToken)
    {
        var currentUri = initialUri;
        // Allows up to MaximumRedirects + 1 requests. With a limit of 3, three redirects are
        // followed, and a fourth redirect ends the loop with too_many_redirects.
        for (var redirects = 0; redirects <= _options.MaximumRedirects; redirects++)
        {
            await _endpointPolicy.ResolvePublicAddressesAsync(currentUri, cancellationToken).ConfigureAwait(false);
            // Measured again on every hop because a previous hop or attempt may have grown or
            // deleted the partial file.
            var existingLength = GetUsablePartialLength(partialPath, file.SizeBytes);
            PackageFileSafety.EnsureAvailableSpace(_diskSpace, Path.GetDirectoryName(partialPath)!, file.SizeBytes - existingLength, _options.DiskReserveBytes);

            using var request = new HttpRequestMessage(HttpMethod.Get, currentUri);
            // Installer bytes are requested identity-only. Inspect each response explicitly.
            request.Headers.AcceptEncoding.ParseAdd("identity");
            request.Headers.UserAgent.ParseAdd($"LandeRia/{UserAgentVersion}");
            // Asks for HTTP/2 but accepts HTTP/1.1 when the server or connection cannot negotiate
            // it.
            request.Version = HttpVersion.Version20;
            request.VersionPolicy = HttpVersionPolicy.RequestVersionOrLower;
            // Sends an open-ended range such as "bytes=40-" so the server returns only the bytes
            // after those already on disk.
            if (existingLength > 0) request.Headers.Range = new RangeHeaderValue(existingLength, null);

            using var requestCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // This timer only guards the wait for response headers, because ResponseHeadersRead
            // returns before the body is read. Body reads use their own idle timers.
            requestCancellation.CancelAfter(_options.ResponseHeaderTimeout);
            HttpResponseMessage sent;
            // A cancellation that did not come from the caller's token can only be this timer, so
            // it is reported as a retryable timeout.
            try { sent = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, requestCancellation.Token).ConfigureAwait(false); }
            catch (OperationCanceledException error) when (!cancellationToken.IsCancellationRequested)
            { throw new DownloadEngineException("response_header_timeout", retryable: true, error); }
            using HttpResponseMessage response = sent;
            var responseUri = response.RequestMessage?.RequestUri ?? currentUri;
            SafeEndpointPolicy.ValidateHttpsUri(responseUri);
            // If the handler followed a redirect on its own, the final request URI differs from
            // the one sent. Scheme, host, port, path and query are compared, ignoring case.
            if (Uri.Compare(responseUri, currentUri, UriComponents.HttpRequestUrl, UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) != 0)
            {
                // The policy explicitly forbids automatic HttpClient redirects as defense-in-depth.
                await _endpointPolicy.ResolvePublicAddressesAsync(responseUri, cancellationToken).ConfigureAwait(false);
                throw new DownloadEngineException("automatic_redirect_rejected");
            }
            // Only 301, 302, 303, 307 and 308 are followed. Other 3xx codes fall through to the
            // status check and fail as not retryable.
            if (IsRedirect(response.StatusCode))
            {
                if (response.Headers.Location is null) throw new DownloadEngineException("redirect_without_location");
                Uri redirectUri;
                // A relative Location is resolved against the URI that produced it.
                try { redirectUri = response.Headers.Location.IsAbsoluteUri ? response.Headers.Location : new(currentUri, response.Headers.Location); }
                catch (UriFormatException error) { throw new DownloadEngineException("invalid_redirect", retryable: false, error); }
                // Every hop is revalidated against the endpoint policy.
                await _endpointPolicy.ResolvePublicAddressesAsync(redirectUri, cancellationToken).ConfigureAwait(false);
                currentUri = redirectUri;
                continue;
            }
            // 416 means the stored offset is no longer valid for the server. The partial file is
            // deleted so the retry starts from zero.
            if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
            {
                PackageFileSafety.DeleteRegularFile(partialPath);
                throw new DownloadEngineException("range_rejected", retryable: true);
            }
            // Only 408, 429 and 5xx are marked retryable. Every other failure status ends the
            // attempt as not retryable.
            if (!response.IsSuccessStatusCode) throw new DownloadEngineException(
                "download_http_status",
                retryable: response.StatusCode is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests or >= HttpStatusCode.InternalServerError);
            // Any content coding is refused, because the hash and length checks apply to the raw
            // file bytes.
            if (response.Content.Headers.ContentEncoding.Count > 0) throw new DownloadEngineException("encoded_response_rejected");

            // Do not append bytes after a 200 restart of a partial file.
            var resuming = existingLength > 0 && response.StatusCode == HttpStatusCode.PartialContent;
            // A 206 must describe exactly the requested offset against the declared size. Any
            // status other than 200 or 206 that still counts as success is rejected.
            if (response.StatusCode == HttpStatusCode.PartialContent) ValidateContentRange(response.Content.Headers.ContentRange, existingLength, file.SizeBytes);
            else if (response.StatusCode != HttpStatusCode.OK) throw new DownloadEngineException("unexpected_download_status");
            var offset = resuming ? existingLength : 0L;
            // For example, with a size of 100 and 40 bytes resumed, at most 60 body bytes are
            // accepted.
            var remainingLength = file.SizeBytes - offset;
            // Responses may omit Content-Length. Bound the body even then
            // and reject both short and long streams before the final-name rename.
            if (response.Content.Headers.ContentLength is { } contentLength &&
                (contentLength < 0 || contentLength > remainingLength)) throw new DownloadEngineException("response_too_large", retryable: true);

            await using var content = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            // OpenOrCreate keeps the existing bytes for a resume. FileShare.None stops other
            // writers while this attempt holds the file.
            await using var output = new FileStream(partialPath, new FileStreamOptions
            {
                Access = FileAccess.Write,
                Mode = FileMode.OpenOrCreate,
                Share = FileShare.None,
                Options = FileOptions.WriteThrough | FileOptions.SequentialScan | FileOptions.Asynchronous,
                BufferSize = _options.BufferSize
            });
            // A 200 response restarts the body, so the partial file is truncated. When resuming, a
            // length different from the one measured before the request means something else
            // changed the file, and the attempt stops.
            if (!resuming) output.SetLength(0);
            else if (output.Length != existingLength) throw new DownloadEngineException("partial_changed_during_download");
            output.Position = offset;
            var buffer = new byte[_options.BufferSize];
            try
            {
                while (true)
                {
                    // Bound each read with an activity timer rather than a total-body timer,
                    // so slow-but-active transfers survive.
                    using var idleCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    // The timer is renewed for each read. A transfer that keeps delivering data
                    // never times out, while one that stalls for ReadIdleTimeout does.
                    idleCancellation.CancelAfter(_options.ReadIdleTimeout);
                    int read;
                    try { read = await content.ReadAsync(buffer.AsMemory(0, buffer.Length), idleCancellation.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException error) when (!cancellationToken.IsCancellationRequested)
                    { throw new DownloadEngineException("download_idle_timeout", retryable: true, error); }
                    if (read == 0) break;
                    // Written as a subtraction so the sum cannot overflow. With a size of 100,
                    // position 90 and 16 bytes read, 90 > 84, so the chunk is rejected before it
                    // is written.
                    if (output.Position > file.SizeBytes - read)
                        throw new DownloadEngineException("response_too_large", retryable: true);
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    Report(progress, manifest, PackageTransferStage.Downloading, file.Name, output.Position, file.SizeBytes, completedBytes + output.Position, totalBytes, attempt);
                }
                // FlushAsync empties the stream buffer, and Flush(true) then asks the OS to put
                // the bytes on disk before the caller verifies and renames the file.
                await output.FlushAsync(cancellationToken).ConfigureAwait(false);
                output.Flush(flushToDisk: true);
            }
            finally { Array.Clear(buffer); }
            // A short body keeps its written bytes in the partial file and is marked retryable, so
            // the next attempt can resume from the new length.
            if (output.Length != file.SizeBytes) throw new DownloadEngineException("download_truncated", retryable: true);
            return;
        }
        throw new DownloadEngineException("too_many_redirects");
    }

    /// <summary>
    /// Returns the number of bytes that may be resumed, or 0 after deleting a partial file that is
    /// longer than the declared size.
    /// </summary>
    private static long GetUsablePartialLength(string partialPath, long expectedLength)
    {
        // Any unsafe/stale partial is discarded instead of becoming authority about the
        // final file.
        if (!File.Exists(partialPath)) return 0;
        // A partial path that is a reparse point is rejected before its length is read or the file
        // is deleted.
        LibraryPathPolicy.RejectExistingReparsePoints(partialPath);
        var length = new FileInfo(partialPath).Length;
        if (length >= 0 && length <= expectedLength) return length;
        PackageFileSafety.DeleteRegularFile(partialPath);
        return 0;
    }

    /// <summary>
    /// For an offset of 40 and a size of 100, this requires "bytes 40-x/100" with 40 &lt;= x &lt;=
    /// 99. The body-length checks enforce where the data really ends.
    /// </summary>
    private static void ValidateContentRange(ContentRangeHeaderValue? range, long offset, long expectedLength)
    {
        if (range is null || !range.HasRange || !range.HasLength || range.From != offset ||
            range.To is null || range.To < range.From || range.To >= expectedLength || range.Length != expectedLength)
            throw new DownloadEngineException("invalid_content_range", retryable: true);
    }

    private static bool IsRedirect(HttpStatusCode status) => status is
        HttpStatusCode.Moved or HttpStatusCode.Redirect or HttpStatusCode.RedirectMethod or
        HttpStatusCode.RedirectKeepVerb or HttpStatusCode.PermanentRedirect;

    private static void Report(
        IProgress<PackageTransferProgress>? progress, IVerifiedDownloadSet manifest, PackageTransferStage stage,
        string? fileName, long fileBytes, long fileSize, long totalBytes, long totalSize, int attempt)
    {
        // Each report carries the distribution id, the per-file counters and the package-wide
        // counters along with the attempt number.
        progress?.Report(new PackageTransferProgress(manifest.DistributionId, stage, fileName, fileBytes, fileSize, totalBytes, totalSize, attempt));
    }

    public void Dispose()
    {
        // Repeated calls do nothing. The downloader is disposed before the queue and client it
        // uses.
        if (_disposed) return;
        _disposed = true;
        _advancedDownloader?.Dispose();
        if (_ownsAdvancedQueue) _advancedQueue?.Dispose();
        if (_ownsHttpClient) _httpClient.Dispose();
    }

    /// <summary>
    /// Carries the package folder and a read-only map from manifest file name to final path.
    /// </summary>
    private sealed record DownloadSetResult(string CacheDirectory, IReadOnlyDictionary<string, string> Files);

    /// <summary>
    /// Merges per-file reports from parallel downloads into package totals, under a lock because
    /// several downloads may report at once.
    /// </summary>
    private sealed class AggregatePackageProgress
    {
        private readonly IVerifiedDownloadSet _manifest;
        private readonly IProgress<PackageTransferProgress>? _target;
        private readonly long _totalBytes;
        private readonly object _sync = new();
        private readonly Dictionary<string, long> _bytes = new(StringComparer.Ordinal);
        public AggregatePackageProgress(IVerifiedDownloadSet manifest, IProgress<PackageTransferProgress>? target, long totalBytes)
        { _manifest = manifest; _target = target; _totalBytes = totalBytes; }
        /// <summary>
        /// Each file gets its own reporter that tags its values with that file before merging them.
        /// </summary>
        public IProgress<PackageTransferProgress> For(PackageFile file) => new InlinePackageProgress(value => Report(file, value));
        private void Report(PackageFile file, PackageTransferProgress value)
        {
            lock (_sync)
            {
                // Bytes are clamped to the range from zero to the file size, and Completed counts
                // as the full size. Keeping the maximum seen stops a retry that restarts from zero
                // from lowering the total.
                var bytes = Math.Clamp(value.FileBytesTransferred, 0, file.SizeBytes);
                if (value.Stage == PackageTransferStage.Completed) bytes = file.SizeBytes;
                _bytes[file.Name] = Math.Max(_bytes.GetValueOrDefault(file.Name), bytes);
                // The total is the sum of all per-file maximums. For example, with files of 50 and
                // 150 bytes, the first at 30 and the second completed, the total is 180 of 200.
                _target?.Report(value with
                {
                    ArtifactId = _manifest.DistributionId,
                    TotalBytesTransferred = _bytes.Values.Sum(),
                    TotalSizeBytes = _totalBytes,
                });
            }
        }
    }

    /// <summary>
    /// Calls the delegate directly on the reporting thread. Unlike Progress&lt;T&gt;, it does not
    /// post through a captured synchronization context, so reports arrive in order under the
    /// caller's lock.
    /// </summary>
    private sealed class InlinePackageProgress(Action<PackageTransferProgress> report) : IProgress<PackageTransferProgress>
    { public void Report(PackageTransferProgress value) => report(value); }
}
