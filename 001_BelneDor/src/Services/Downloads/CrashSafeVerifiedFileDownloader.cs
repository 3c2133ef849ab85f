using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using BelneDor.Core.Distribution;

namespace BelneDor.Services.Downloads;

/// <summary>
/// Downloads one signed file through the shared queue into "{file}.partial", with the resume state
/// in "{file}.resume.json". Bytes reach the disk before the checkpoint that counts them, a resume
/// keeps only chunks whose hashes still match, and the final name appears only after the whole
/// file matches its signed hash.
/// </summary>
internal sealed class CrashSafeVerifiedFileDownloader : IDisposable
{
    private static readonly string UserAgentVersion = typeof(CrashSafeVerifiedFileDownloader).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+', 2)[0] ?? "0.0.0";
    private static readonly string EmptySha256 = Convert.ToHexStringLower(SHA256.HashData(ReadOnlySpan<byte>.Empty));

    /// <summary>
    /// Failures that belong to one mirror rather than to the file or the disk: the next mirror is
    /// tried instead of giving up.
    /// </summary>
    private static readonly HashSet<string> MirrorFailures = new(StringComparer.Ordinal)
    {
        "download_http_status", "automatic_redirect_rejected", "redirect_without_location", "invalid_redirect",
        "too_many_redirects", "encoded_response_rejected", "unexpected_download_status", "download_size_changed",
        "download_url_expired"
    };

    internal static bool IsMirrorFailure(Exception error) =>
        error is DownloadSecurityException || error is DownloadEngineException { Code: var code } && MirrorFailures.Contains(code);

    private readonly HttpClient _httpClient;
    private readonly SafeEndpointPolicy _endpointPolicy;
    private readonly AdvancedDownloadManager _queue;
    private readonly IDiskSpaceProbe _diskSpace;
    private readonly IDownloadRetryDelay _retryDelay;
    private readonly ISignedDownloadUrlRefresher _urlRefresher;
    private readonly DownloadEngineOptions _options;
    private readonly DownloadCheckpointStore _checkpoints = new();
    private bool _disposed;

    public CrashSafeVerifiedFileDownloader(
        HttpClient httpClient,
        SafeEndpointPolicy endpointPolicy,
        AdvancedDownloadManager queue,
        IDiskSpaceProbe diskSpace,
        IDownloadRetryDelay retryDelay,
        ISignedDownloadUrlRefresher? urlRefresher,
        DownloadEngineOptions options)
    {
        _httpClient = httpClient;
        _endpointPolicy = endpointPolicy;
        _queue = queue;
        _diskSpace = diskSpace;
        _retryDelay = retryDelay;
        _urlRefresher = urlRefresher ?? NullSignedDownloadUrlRefresher.Instance;
        _options = options;
    }

    /// <summary>
    /// Queues the file; the completion yields its verified path under
    /// cacheRoot/{distribution:N}/{signed payload hash}/{name}.
    /// </summary>
    public DownloadOperation<string> EnqueueVerified(
        IVerifiedDownloadSet set, PackageFile file, string cacheRoot, DownloadRequestOptions requestOptions,
        IProgress<PackageTransferProgress>? progress, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var connections = requestOptions.Connections ?? _options.ConnectionsPerDownload;
        return _queue.Enqueue(set.DistributionId, file.Name, requestOptions,
            (context, token) => DownloadAsync(set, file, cacheRoot, connections, context, progress, token), cancellationToken);
    }

    private async Task<string> DownloadAsync(
        IVerifiedDownloadSet set, PackageFile file, string cacheRoot, int connections,
        DownloadExecutionContext context, IProgress<PackageTransferProgress>? progress, CancellationToken token)
    {
        var root = LibraryPathPolicy.ValidateRoot(cacheRoot);
        var finalPath = LibraryPathPolicy.ResolveWithinRoot(root, $"{set.DistributionId:N}/{set.SignedPayloadSha256}/{file.Name}");
        var directory = Path.GetDirectoryName(finalPath)!;
        Directory.CreateDirectory(directory);
        LibraryPathPolicy.RejectExistingReparsePoints(directory);
        // One process at a time per file: a second launcher instance fails with
        // download_already_active instead of writing the same partial.
        using var processLock = DownloadProcessLock.Acquire(finalPath + ".lock");
        var transfer = new Transfer(set, file, finalPath + ".partial", finalPath + ".resume.json", context, progress);
        if (await PackageFileSafety.MatchesAsync(finalPath, file, token).ConfigureAwait(false))
        {
            Report(transfer, PackageTransferStage.Completed, file.SizeBytes, 0);
            return finalPath;
        }
        PackageFileSafety.DeleteRegularFile(finalPath);

        Exception? last = null;
        var done = false;
        foreach (var mirror in file.Mirrors)
        {
            var uri = mirror;
            var refreshed = false;
            for (var attempt = 1; attempt <= _options.MaximumAttemptsPerMirror && !done; attempt++)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    await TransferAsync(transfer, uri, Math.Clamp(connections, 1, 8), attempt, token).ConfigureAwait(false);
                    done = true;
                }
                catch (DownloadEngineException error) when (error.Code == "download_url_expired" && !refreshed)
                {
                    // A signed link that expired is replaced once per mirror; the attempt is not
                    // counted against the mirror.
                    refreshed = true;
                    last = error;
                    var fresh = await _urlRefresher.RefreshAsync(new DownloadUrlRefreshRequest(
                        set.DistributionId, set.SignedPayloadSha256, file.Name, file.Sha256, file.SizeBytes, uri), token).ConfigureAwait(false);
                    if (fresh is null) break;
                    uri = fresh;
                    attempt--;
                }
                catch (DownloadEngineException error) when (error.Retryable)
                {
                    last = error;
                    if (attempt < _options.MaximumAttemptsPerMirror) await _retryDelay.DelayAsync(attempt, token).ConfigureAwait(false);
                }
                catch (Exception error) when (IsMirrorFailure(error))
                {
                    last = error;
                    break;
                }
            }
            if (done) break;
        }
        // The deepest code of the last failure is what the queue shows.
        if (!done) throw new DownloadEngineException("download_mirrors_exhausted", false, last);

        Report(transfer, PackageTransferStage.Verifying, file.SizeBytes, 0);
        if (!await PackageFileSafety.MatchesAsync(transfer.PartialPath, file, token).ConfigureAwait(false))
        {
            // Corrupt bytes are never resumed: the partial and its checkpoint go together.
            PackageFileSafety.DeleteRegularFile(transfer.PartialPath);
            _checkpoints.Delete(transfer.CheckpointPath);
            throw new DownloadEngineException("download_hash_mismatch");
        }
        File.Move(transfer.PartialPath, finalPath);
        _checkpoints.Delete(transfer.CheckpointPath);
        Report(transfer, PackageTransferStage.Completed, file.SizeBytes, 0);
        return finalPath;
    }

    private async Task TransferAsync(Transfer transfer, Uri uri, int connections, int attempt, CancellationToken token)
    {
        var file = transfer.File;
        var segments = await LoadSegmentsAsync(transfer, token).ConfigureAwait(false);
        HttpResponseMessage? first = null;
        try
        {
            if (segments is null)
            {
                // A fresh start asks for the first planned range. A 206 with a validator allows
                // several connections; a 200 means one connection over the whole file.
                var plan = Plan(file.SizeBytes, connections);
                first = await SendAsync(uri, plan[0].Start, plan[0].End, null, token).ConfigureAwait(false);
                var ranged = first.StatusCode == HttpStatusCode.PartialContent;
                if (ranged) ValidateContentRange(first, plan[0].Start, plan[0].End, file.SizeBytes);
                transfer.EntityTag = first.Headers.ETag is { IsWeak: false } tag ? tag.Tag : string.Empty;
                transfer.LastModified = first.Content.Headers.LastModified;
                transfer.Mode = ranged && transfer.HasValidator ? DownloadCheckpointMode.Ranged : DownloadCheckpointMode.Single;
                // Without a validator the parts cannot be trusted to come from one file: the
                // single connection asks for the whole file itself.
                if (transfer.Mode == DownloadCheckpointMode.Single && ranged && plan.Length > 1)
                {
                    first.Dispose();
                    first = null;
                }
                segments = transfer.Mode == DownloadCheckpointMode.Ranged
                    ? plan.Select(item => new DownloadSegmentCheckpoint(item.Start, item.End, 0, EmptySha256)).ToArray()
                    : [new DownloadSegmentCheckpoint(0, file.SizeBytes - 1, 0, EmptySha256)];
                PackageFileSafety.EnsureAvailableSpace(_diskSpace, Path.GetDirectoryName(transfer.PartialPath)!, file.SizeBytes, _options.DiskReserveBytes);
                await using (var create = new FileStream(transfer.PartialPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    create.SetLength(file.SizeBytes);
                transfer.Segments = segments;
                SaveCheckpoint(transfer);
            }

            var received = segments.Sum(item => item.Completed);
            transfer.Telemetry = new DownloadTelemetryAccumulator(transfer.Context, received, file.SizeBytes);
            transfer.Received = received;
            transfer.Attempt = attempt;
            transfer.DiskAvailable = _diskSpace.GetAvailableBytes(Path.GetDirectoryName(transfer.PartialPath)!);
            using var failure = CancellationTokenSource.CreateLinkedTokenSource(token);
            var workers = new List<Task>();
            for (var index = 0; index < segments.Length; index++)
            {
                if (segments[index].IsComplete) continue;
                // The first response already holds segment 0 of a fresh start.
                HttpResponseMessage? response = null;
                if (index == 0) (response, first) = (first, null);
                workers.Add(RunSegmentAsync(transfer, index, uri, response, failure));
            }
            try { await Task.WhenAll(workers).ConfigureAwait(false); }
            finally { SaveCheckpoint(transfer, final: true); }
        }
        finally { first?.Dispose(); }
    }

    /// <summary>
    /// Null when there is nothing to resume. Complete chunks are rehashed from disk; a chunk whose
    /// bytes no longer match starts over.
    /// </summary>
    private async Task<DownloadSegmentCheckpoint[]?> LoadSegmentsAsync(Transfer transfer, CancellationToken token)
    {
        if (transfer.Segments is { } current) return current;
        var file = transfer.File;
        var read = _checkpoints.Read(transfer.CheckpointPath, transfer.Set.DistributionId, transfer.Set.SignedPayloadSha256, file.Name, file.Sha256, file.SizeBytes);
        if (read.State != DownloadCheckpointReadState.Valid || !File.Exists(transfer.PartialPath) || new FileInfo(transfer.PartialPath).Length != file.SizeBytes)
        {
            _checkpoints.Delete(transfer.CheckpointPath);
            PackageFileSafety.DeleteRegularFile(transfer.PartialPath);
            return null;
        }
        LibraryPathPolicy.RejectExistingReparsePoints(transfer.PartialPath);
        var checkpoint = read.Checkpoint!;
        var segments = checkpoint.Segments.ToArray();
        for (var index = 0; index < segments.Length; index++)
        {
            var segment = segments[index];
            if (segment.IsComplete && !string.Equals(await DownloadCheckpointStore.HashRegionAsync(
                    transfer.PartialPath, segment.Start, segment.Completed, token).ConfigureAwait(false), segment.ChunkSha256, StringComparison.Ordinal))
                segments[index] = segment with { Completed = 0, ChunkSha256 = EmptySha256 };
        }
        transfer.Mode = checkpoint.Mode;
        transfer.EntityTag = checkpoint.StrongEntityTag;
        transfer.LastModified = checkpoint.LastModified;
        transfer.Segments = segments;
        return segments;
    }

    private async Task RunSegmentAsync(Transfer transfer, int index, Uri uri, HttpResponseMessage? response, CancellationTokenSource failure)
    {
        var token = failure.Token;
        var segment = transfer.Segments![index];
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        try
        {
            await using var output = new FileStream(transfer.PartialPath, new FileStreamOptions
            {
                Access = FileAccess.ReadWrite, Mode = FileMode.Open, Share = FileShare.ReadWrite,
                Options = FileOptions.Asynchronous | FileOptions.RandomAccess, BufferSize = 0
            });
            // A partly done chunk continues only if its bytes still hash to the recorded value.
            if (segment.Completed > 0 && !await PrimeAsync(output, segment, hash, token).ConfigureAwait(false))
            {
                segment = segment with { Completed = 0, ChunkSha256 = EmptySha256 };
                transfer.Update(index, segment, -transfer.Segments[index].Completed);
            }
            var offset = segment.Start + segment.Completed;
            response ??= await SendAsync(uri, offset, segment.End, transfer, token).ConfigureAwait(false);
            using (response)
            {
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    // The server sent the whole file: only a single-connection transfer can take
                    // it, from byte zero; for ranges it means the source changed under the
                    // checkpoint.
                    if (transfer.Mode == DownloadCheckpointMode.Ranged || transfer.Segments.Length != 1)
                    {
                        transfer.Discard = true;
                        throw new DownloadEngineException("download_source_changed", retryable: true);
                    }
                    if (response.Content.Headers.ContentLength is { } length && length != transfer.File.SizeBytes)
                        throw new DownloadEngineException("download_size_changed");
                    if (segment.Completed > 0)
                    {
                        hash.GetHashAndReset();
                        transfer.Update(index, segment with { Completed = 0, ChunkSha256 = EmptySha256 }, -segment.Completed);
                        segment = transfer.Segments[index];
                    }
                }
                else ValidateContentRange(response, segment.Start + segment.Completed, segment.End, transfer.File.SizeBytes);

                await using var content = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
                output.Position = segment.Start + segment.Completed;
                var buffer = new byte[_options.BufferSize];
                var completed = segment.Completed;
                var unflushed = 0L;
                var flushedAt = transfer.Context.UtcNow;
                transfer.Connections(+1);
                try
                {
                    while (completed < segment.Length)
                    {
                        var read = await ReadAsync(content, buffer.AsMemory(0, (int)Math.Min(buffer.Length, segment.Length - completed)), token).ConfigureAwait(false);
                        if (read == 0) break;
                        await transfer.Context.ThrottleAsync(read, token).ConfigureAwait(false);
                        try { await output.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false); }
                        catch (IOException error) when (DownloadIoError.IsDiskFull(error))
                        { throw new DownloadEngineException("download_disk_full", false, error); }
                        hash.AppendData(buffer, 0, read);
                        completed += read;
                        unflushed += read;
                        transfer.Add(read);
                        Report(transfer, PackageTransferStage.Downloading, transfer.Received, transfer.Attempt,
                            transfer.Telemetry!.Observe(transfer.Received, transfer.ActiveConnections, transfer.DiskAvailable));
                        if (unflushed >= _options.CheckpointBatchBytes || transfer.Context.UtcNow - flushedAt >= _options.CheckpointInterval)
                        {
                            Checkpoint(transfer, index, output, hash, completed);
                            unflushed = 0;
                            flushedAt = transfer.Context.UtcNow;
                        }
                    }
                }
                finally
                {
                    transfer.Connections(-1);
                    Array.Clear(buffer);
                    // Whatever was written is made durable and counted, so a later run resumes
                    // after it.
                    if (completed > transfer.Segments[index].Completed) Checkpoint(transfer, index, output, hash, completed);
                }
                if (completed < segment.Length) throw new DownloadEngineException("download_truncated", retryable: true);
            }
        }
        catch
        {
            // One failed connection stops its peers, which keep their own flushed progress.
            failure.Cancel();
            throw;
        }
    }

    private async Task<int> ReadAsync(Stream content, Memory<byte> buffer, CancellationToken token)
    {
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(token);
        idle.CancelAfter(_options.ReadIdleTimeout);
        try { return await content.ReadAsync(buffer, idle.Token).ConfigureAwait(false); }
        catch (OperationCanceledException error) when (!token.IsCancellationRequested)
        { throw new DownloadEngineException("download_idle_timeout", retryable: true, error); }
        catch (IOException error) when (!token.IsCancellationRequested)
        { throw new DownloadEngineException("download_connection_failed", retryable: true, error); }
    }

    private static async Task<bool> PrimeAsync(FileStream output, DownloadSegmentCheckpoint segment, IncrementalHash hash, CancellationToken token)
    {
        var buffer = new byte[64 * 1024];
        try
        {
            output.Position = segment.Start;
            for (var remaining = segment.Completed; remaining > 0;)
            {
                var read = await output.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, remaining)), token).ConfigureAwait(false);
                if (read == 0) return false;
                hash.AppendData(buffer, 0, read);
                remaining -= read;
            }
            return string.Equals(Convert.ToHexStringLower(hash.GetCurrentHash()), segment.ChunkSha256, StringComparison.Ordinal);
        }
        finally { Array.Clear(buffer); }
    }

    private void Checkpoint(Transfer transfer, int index, FileStream output, IncrementalHash hash, long completed)
    {
        // Flush(true) puts the bytes on disk before any checkpoint claims them.
        output.Flush(flushToDisk: true);
        transfer.Update(index, transfer.Segments![index] with { Completed = completed, ChunkSha256 = Convert.ToHexStringLower(hash.GetCurrentHash()) }, 0);
        SaveCheckpoint(transfer);
        transfer.DiskAvailable = _diskSpace.GetAvailableBytes(Path.GetDirectoryName(transfer.PartialPath)!);
    }

    /// <summary>
    /// Only the final save of an attempt, after every connection has closed the partial, acts on
    /// a discarded source.
    /// </summary>
    private void SaveCheckpoint(Transfer transfer, bool final = false)
    {
        lock (transfer)
        {
            if (transfer.Discard && !final) return;
            if (transfer.Discard)
            {
                // The source changed: neither the bytes nor the checkpoint are worth keeping.
                _checkpoints.Delete(transfer.CheckpointPath);
                PackageFileSafety.DeleteRegularFile(transfer.PartialPath);
                transfer.Segments = null;
                transfer.Discard = false;
                return;
            }
            // Without a validator the server could swap the file between runs, so nothing is saved
            // and a later run starts over.
            if (transfer.Segments is null || !transfer.HasValidator) return;
            _checkpoints.Save(transfer.CheckpointPath, new DownloadCheckpoint(3, transfer.Set.DistributionId, transfer.Set.SignedPayloadSha256,
                transfer.File.Name, transfer.File.Sha256, transfer.File.SizeBytes, transfer.EntityTag, transfer.LastModified,
                transfer.Mode, transfer.Segments.ToArray(), transfer.Context.UtcNow));
        }
    }

    /// <summary>
    /// Sends one range request and follows redirects itself, each hop checked by the endpoint
    /// policy. With a transfer, the saved validator goes out as If-Range.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(Uri uri, long from, long to, Transfer? transfer, CancellationToken token)
    {
        var current = uri;
        for (var redirects = 0; redirects <= _options.MaximumRedirects; redirects++)
        {
            await _endpointPolicy.ResolvePublicAddressesAsync(current, token).ConfigureAwait(false);
            using var request = new HttpRequestMessage(HttpMethod.Get, current)
            { Version = HttpVersion.Version20, VersionPolicy = HttpVersionPolicy.RequestVersionOrLower };
            request.Headers.AcceptEncoding.ParseAdd("identity");
            request.Headers.UserAgent.ParseAdd($"LandeRia/{UserAgentVersion}");
            request.Headers.Range = new RangeHeaderValue(from, to);
            if (transfer is { EntityTag.Length: > 0 }) request.Headers.IfRange = new RangeConditionHeaderValue(new EntityTagHeaderValue(transfer.EntityTag));
            else if (transfer?.LastModified is { } modified) request.Headers.IfRange = new RangeConditionHeaderValue(modified);
            using var headers = CancellationTokenSource.CreateLinkedTokenSource(token);
            headers.CancelAfter(_options.ResponseHeaderTimeout);
            HttpResponseMessage response;
            try { response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, headers.Token).ConfigureAwait(false); }
            catch (OperationCanceledException error) when (!token.IsCancellationRequested)
            { throw new DownloadEngineException("response_header_timeout", retryable: true, error); }
            catch (HttpRequestException error)
            { throw new DownloadEngineException("download_connection_failed", retryable: true, error); }
            var keep = false;
            try
            {
                var responseUri = response.RequestMessage?.RequestUri ?? current;
                SafeEndpointPolicy.ValidateHttpsUri(responseUri);
                if (Uri.Compare(responseUri, current, UriComponents.HttpRequestUrl, UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) != 0)
                    throw new DownloadEngineException("automatic_redirect_rejected");
                if (response.StatusCode is HttpStatusCode.Moved or HttpStatusCode.Redirect or HttpStatusCode.RedirectMethod or
                    HttpStatusCode.RedirectKeepVerb or HttpStatusCode.PermanentRedirect)
                {
                    var location = response.Headers.Location ?? throw new DownloadEngineException("redirect_without_location");
                    try { current = location.IsAbsoluteUri ? location : new Uri(current, location); }
                    catch (UriFormatException error) { throw new DownloadEngineException("invalid_redirect", false, error); }
                    continue;
                }
                if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.Gone)
                    throw new DownloadEngineException("download_url_expired");
                if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                    throw new DownloadEngineException("range_rejected", retryable: true);
                if (!response.IsSuccessStatusCode) throw new DownloadEngineException("download_http_status",
                    retryable: response.StatusCode is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests or >= HttpStatusCode.InternalServerError);
                if (response.StatusCode is not (HttpStatusCode.OK or HttpStatusCode.PartialContent))
                    throw new DownloadEngineException("unexpected_download_status");
                if (response.Content.Headers.ContentEncoding.Count > 0) throw new DownloadEngineException("encoded_response_rejected");
                keep = true;
                return response;
            }
            finally { if (!keep) response.Dispose(); }
        }
        throw new DownloadEngineException("too_many_redirects");
    }

    private static void ValidateContentRange(HttpResponseMessage response, long from, long to, long size)
    {
        var range = response.Content.Headers.ContentRange;
        if (range?.Length is { } length && length != size) throw new DownloadEngineException("download_size_changed");
        if (range is null || !range.HasRange || range.From != from || range.To != to ||
            response.Content.Headers.ContentLength is { } count && count != to - from + 1)
            throw new DownloadEngineException("invalid_content_range", retryable: true);
    }

    /// <summary>
    /// Up to the allowed connections, but no part below the minimum segment size; contiguous,
    /// inclusive ranges covering the whole file.
    /// </summary>
    private (long Start, long End)[] Plan(long size, int connections)
    {
        var parts = (int)Math.Clamp(size / _options.MinimumSegmentSizeBytes, 1, connections);
        var length = size / parts;
        return Enumerable.Range(0, parts)
            .Select(index => (index * length, index == parts - 1 ? size - 1 : (index + 1) * length - 1))
            .ToArray();
    }

    private static void Report(Transfer transfer, PackageTransferStage stage, long bytes, int attempt, DownloadTransferTelemetry? telemetry = null)
    {
        var size = transfer.File.SizeBytes;
        transfer.Progress?.Report(new PackageTransferProgress(transfer.Set.DistributionId, stage, transfer.File.Name, bytes, size, bytes, size, attempt, telemetry));
    }

    public void Dispose() => _disposed = true;

    /// <summary>
    /// The shared state of one file's connections; segment updates and counters take its lock.
    /// </summary>
    private sealed class Transfer(IVerifiedDownloadSet set, PackageFile file, string partialPath, string checkpointPath,
        DownloadExecutionContext context, IProgress<PackageTransferProgress>? progress)
    {
        private long _received;
        private int _connections;
        public IVerifiedDownloadSet Set { get; } = set;
        public PackageFile File { get; } = file;
        public string PartialPath { get; } = partialPath;
        public string CheckpointPath { get; } = checkpointPath;
        public DownloadExecutionContext Context { get; } = context;
        public IProgress<PackageTransferProgress>? Progress { get; } = progress;
        public DownloadCheckpointMode Mode { get; set; }
        public string EntityTag { get; set; } = string.Empty;
        public DateTimeOffset? LastModified { get; set; }
        public DownloadSegmentCheckpoint[]? Segments { get; set; }
        public DownloadTelemetryAccumulator? Telemetry { get; set; }
        public bool Discard { get; set; }
        public int Attempt { get; set; }
        public long DiskAvailable { get; set; }
        public long Received { get => Interlocked.Read(ref _received); set => Interlocked.Exchange(ref _received, value); }
        public int ActiveConnections => Volatile.Read(ref _connections);
        public bool HasValidator => EntityTag.Length > 0 || LastModified is not null;
        public void Add(long bytes) => Interlocked.Add(ref _received, bytes);
        public void Connections(int delta) => Interlocked.Add(ref _connections, delta);
        public void Update(int index, DownloadSegmentCheckpoint segment, long receivedDelta)
        {
            lock (this) Segments![index] = segment;
            Add(receivedDelta);
        }
    }
}
