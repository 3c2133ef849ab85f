/*
 * Checks an operator-supplied package description against a fixed contract, then downloads its
 * single file into a per-artifact cache directory with resume and reuse. DownloadAsync validates
 * the package and holds a lock file for the rest of the call. It then asks MatchesMarkAsync
 * whether a finished file still matches its completion record; otherwise it clears both and
 * repeats TransferAsync with retry delays. Each TransferAsync makes one GET, ranged when a partial
 * can resume, rejecting redirects, encodings and size mismatches. After a full transfer the
 * partial is hashed, renamed and recorded. GameLibrarySlug and QuickZipRelativePath hold the
 * string rules Validate relies on.
 */
using System;
using System.IO.Compression;
using System.Linq;

using BelneDor.Core.Distribution;

namespace BelneDor.Services.Downloads;

/// <summary>
/// Nothing is checked at construction, so Validate must run before the values are trusted;
/// DownloadAsync calls it itself.
/// </summary>
public sealed record OperatorTrustedZipPackage(
    Guid ArtifactId,
    OperatorTrustedZipKind Kind,
    string GameSlug,
    Guid? GameServerId,
    string DisplayNameFa,
    string DisplayNameEn,
    string Channel,
    string Version,
    Uri DownloadUri,
    long? ExpectedSizeBytes,
    string? ExecutableRelativePath,
    string? ModFolder,
    int SortOrder,
    string? MinimumLauncherVersion,
    bool RequiresSteam = false,
    string? AddonTargetRelativePath = null,
    string InstallMode = "portable_zip",
    string? InstallerRelativePath = null)
{
    /// <summary>
    /// Returns the same instance so it can be chained; every violation throws the same
    /// "operator_zip_contract_invalid" code without naming the field.
    /// </summary>
    public OperatorTrustedZipPackage Validate(IDownloadUriPolicy uriPolicy)
    {
        ArgumentNullException.ThrowIfNull(uriPolicy);
        // A null ExpectedSizeBytes or DisplayNameEn passes, because the pattern and the lifted
        // comparison are false for null. InstallMode must agree with the URI: installer_exe
        // exactly when the path ends in ".exe", so installer_zip pointing at ".../setup.EXE"
        // fails. Only installer_zip may carry InstallerRelativePath and must, and any non-portable
        // mode needs a GamePackage for a game the installer policy supports.
        if (ArtifactId == Guid.Empty
            || !GameLibrarySlug.IsSafe(GameSlug)
            || string.IsNullOrWhiteSpace(DisplayNameFa)
            || DisplayNameFa.Length > 160
            || DisplayNameEn?.Length > 160
            || !string.Equals(Channel, "preview", StringComparison.Ordinal)
            || !SemanticVersionComparer.IsValid(Version)
            || DownloadUri is null
            || !uriPolicy.IsAllowed(DownloadUri)
            || ExpectedSizeBytes is <= 0 or > 107374182400L
            || SortOrder is < 1 or > 128
            || (MinimumLauncherVersion is not null && !SemanticVersionComparer.IsValid(MinimumLauncherVersion))
            || InstallMode is not ("portable_zip" or "installer_zip" or "installer_exe")
            || ((InstallMode == "installer_exe") != DownloadUri.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            || (InstallMode == "portable_zip" && InstallerRelativePath is not null)
            || (InstallMode == "installer_exe" && InstallerRelativePath is not null)
            || (InstallMode != "portable_zip" && (Kind != OperatorTrustedZipKind.GamePackage
                || (InstallMode == "installer_zip" && !QuickZipRelativePath.IsExecutable(InstallerRelativePath))
                || !Games.InstallerGamePolicy.IsSupported(GameSlug, ExecutableRelativePath))))
            throw new DownloadEngineException("operator_zip_contract_invalid");
        // Each kind fixes which optional fields must be present or absent; an enum value outside
        // the three named ones falls to default and is rejected.
        switch (Kind)
        {
            case OperatorTrustedZipKind.GamePackage:
                if (GameServerId is not null
                    || ModFolder is not null
                    || !QuickZipRelativePath.IsExecutable(ExecutableRelativePath)
                    || AddonTargetRelativePath is not null)
                    throw new DownloadEngineException("operator_zip_contract_invalid");
                break;
            case OperatorTrustedZipKind.ServerMod:
                if (GameServerId is null
                    || ExecutableRelativePath is not null
                    || !QuickZipRelativePath.IsModFolder(ModFolder)
                    || RequiresSteam
                    || AddonTargetRelativePath is not null)
                    throw new DownloadEngineException("operator_zip_contract_invalid");
                break;
            case OperatorTrustedZipKind.GameAddon:
                if (GameServerId is not null
                    || ExecutableRelativePath is not null
                    || ModFolder is not null
                    || RequiresSteam
                    || !QuickZipRelativePath.IsDirectory(AddonTargetRelativePath))
                    throw new DownloadEngineException("operator_zip_contract_invalid");
                break;
            default:
                throw new DownloadEngineException("operator_zip_contract_invalid");
        }
        return this;
    }
}

public sealed record DownloadedOperatorTrustedZip(
    OperatorTrustedZipPackage Package,
    string ArchivePath,
    long SizeBytes);

/// <summary>
/// For example "arma-3" passes while "-arma", "a" or "my_game" fail; uppercase ASCII letters are
/// allowed.
/// </summary>
internal static class GameLibrarySlug
{
    public static bool IsSafe(string? value)
        => value is { Length: >= 2 and <= 64 }
            && char.IsAsciiLetterOrDigit(value[0])
            && value.All(character => char.IsAsciiLetterOrDigit(character) || character == '-');
}

internal static class QuickZipRelativePath
{
    /// <summary>
    /// Accepts only a relative forward-slash path ending in ".exe" in any case, 5 to 512 characters
    /// ("a.exe" is the shortest). Backslashes and colons are refused, so drive letters and Windows
    /// separators cannot appear.
    /// </summary>
    public static bool IsExecutable(string? value)
    {
        if (value is not { Length: >= 5 and <= 512 }
            || value[0] is '/' or '\\'
            || value.IndexOf('\\') >= 0
            || value.IndexOf(':') >= 0
            || !value.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            return false;
        // Split keeps empty segments, so "bin//Game.exe" yields an empty part and fails the
        // per-segment length rule of 1 to 120.
        var parts = value.Split('/');
        return parts.Length is >= 1 and <= 32 && parts.All(part => part is { Length: >= 1 and <= 120 }
            && part != "."
            && part != ".."
            && char.IsAsciiLetterOrDigit(part[0])
            && part.All(character => char.IsAsciiLetterOrDigit(character)
                || character is ' ' or '.' or '_' or '-'));
    }

    public static bool IsModFolder(string? value)
        => value is { Length: >= 2 and <= 81 }
            && value[0] == '@'
            && char.IsAsciiLetterOrDigit(value[1])
            && !value.EndsWith(' ')
            && !value.EndsWith('.')
            && value.Skip(1).All(character => char.IsAsciiLetterOrDigit(character)
                || character is ' ' or '.' or '_' or '-');

    /// <summary>
    /// Same segment rules as IsExecutable without the extension requirement, so a one-character
    /// name such as "x" is enough.
    /// </summary>
    public static bool IsDirectory(string? value)
    {
        if (value is not { Length: >= 1 and <= 512 }
            || value[0] is '/' or '\\'
            || value.IndexOf('\\') >= 0
            || value.IndexOf(':') >= 0)
            return false;
        // A trailing slash fails here: "addons/" splits into "addons" and an empty part.
        var parts = value.Split('/');
        return parts.Length is >= 1 and <= 32 && parts.All(part => part is { Length: >= 1 and <= 120 }
            && part != "."
            && part != ".."
            && char.IsAsciiLetterOrDigit(part[0])
            && part.All(character => char.IsAsciiLetterOrDigit(character)
                || character is ' ' or '.' or '_' or '-'));
    }
}

/// <summary>
/// Downloads an operator-trusted package into cacheRoot/{artifact:N}/payload.zip (payload.exe for
/// installer_exe) with resume from payload.*.partial. The finished file gets a completion record,
/// payload.*.resume.json, with its size and SHA-256, so a later run reuses it without traffic and
/// the installer can tell it was not changed in the cache.
/// </summary>
public sealed class OperatorTrustedZipDownloader : IDisposable
{
    private readonly HttpClient _httpClient;
    private readonly SafeEndpointPolicy _endpointPolicy;
    private readonly IDiskSpaceProbe _diskSpace;
    private readonly IDownloadRetryDelay _retryDelay;
    private readonly DownloadEngineOptions _options;
    /// <summary>
    /// True only through the public constructor, which creates the client; Dispose releases the
    /// client only then.
    /// </summary>
    private readonly bool _ownsHttpClient;
    /// <summary>
    /// Writes and deletes the payload.*.resume.json completion records.
    /// </summary>
    private readonly DownloadCheckpointStore _checkpoints = new();

    public OperatorTrustedZipDownloader(
        SafeEndpointPolicy endpointPolicy, IDiskSpaceProbe? diskSpace = null, IDownloadRetryDelay? retryDelay = null, DownloadEngineOptions? options = null)
        : this(SafeHttpClientFactory.Create(endpointPolicy), endpointPolicy, diskSpace, retryDelay, options, ownsHttpClient: true) { }

    internal OperatorTrustedZipDownloader(
        HttpClient httpClient, SafeEndpointPolicy endpointPolicy, IDiskSpaceProbe? diskSpace = null, IDownloadRetryDelay? retryDelay = null,
        DownloadEngineOptions? options = null, bool ownsHttpClient = false)
    {
        _httpClient = httpClient;
        _endpointPolicy = endpointPolicy;
        _diskSpace = diskSpace ?? new DriveDiskSpaceProbe();
        _retryDelay = retryDelay ?? new ExponentialDownloadRetryDelay();
        _options = options ?? new DownloadEngineOptions();
        // Runs for supplied and default options alike, so invalid options fail at construction
        // rather than mid-download.
        _options.Validate();
        _ownsHttpClient = ownsHttpClient;
    }

    public async Task<DownloadedOperatorTrustedZip> DownloadAsync(
        OperatorTrustedZipPackage package, string cacheRoot, IProgress<PackageTransferProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(package);
        package.Validate(new BriroBexQuickZipHostPolicy());
        var root = LibraryPathPolicy.ValidateRoot(cacheRoot);
        // The "N" format gives 32 hex digits without hyphens, so each artifact gets its own
        // directory inside the root.
        var directory = LibraryPathPolicy.ResolveWithinRoot(root, package.ArtifactId.ToString("N"));
        Directory.CreateDirectory(directory);
        LibraryPathPolicy.RejectExistingReparsePoints(directory);
        var name = package.InstallMode == "installer_exe" ? "payload.exe" : "payload.zip";
        var completed = LibraryPathPolicy.ResolveWithinRoot(directory, name);
        var partial = completed + ".partial";
        var mark = completed + ".resume.json";
        // Held until the method returns, so the reuse check, the transfer and the rename all run
        // under the lock.
        using var processLock = DownloadProcessLock.Acquire(completed + ".lock");
        if (await MatchesMarkAsync(package, completed, mark, cancellationToken).ConfigureAwait(false) is { } reused)
        {
            // A reused file reports Completed straight away with attempt 0 and sends no request.
            Report(progress, package, name, PackageTransferStage.Completed, reused, reused, 0);
            return new DownloadedOperatorTrustedZip(package, completed, reused);
        }
        // Clearing both before transferring keeps a stale record from vouching for a new file, and
        // lets File.Move find no existing target, since it does not overwrite.
        PackageFileSafety.DeleteRegularFile(completed);
        _checkpoints.Delete(mark);

        // Retries only while attempts remain, the caller has not cancelled, and the error is a
        // retryable engine error, an HttpRequestException or a non-disk-full IOException;
        // otherwise the last error propagates. The partial is kept between attempts so the next
        // one can resume.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                await TransferAsync(package, name, partial, attempt, progress, cancellationToken).ConfigureAwait(false);
                break;
            }
            catch (Exception error) when (attempt < _options.MaximumAttemptsPerMirror && !cancellationToken.IsCancellationRequested &&
                (error is DownloadEngineException { Retryable: true } or HttpRequestException || error is IOException io && !DownloadIoError.IsDiskFull(io)))
            {
                await _retryDelay.DelayAsync(attempt, cancellationToken).ConfigureAwait(false);
            }
        }

        // TransferAsync returned normally, so the partial holds exactly the expected number of
        // bytes.
        var size = new FileInfo(partial).Length;
        Report(progress, package, name, PackageTransferStage.Verifying, size, size, 0);
        string sha256;
        await using (var stream = new FileStream(partial, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, FileOptions.Asynchronous))
            sha256 = Convert.ToHexStringLower(await System.Security.Cryptography.SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
        File.Move(partial, completed);
        // One segment spans the whole file, e.g. size 1000 gives bytes 0 to 999, carrying the same
        // hash as the file; MatchesMarkAsync later reads ArtifactId, SizeBytes and FileSha256 from
        // it.
        _checkpoints.Save(mark, new DownloadCheckpoint(3, package.ArtifactId, string.Empty, name, sha256, size, string.Empty, null,
            DownloadCheckpointMode.Single, [new DownloadSegmentCheckpoint(0, size - 1, size, sha256)], DateTimeOffset.UtcNow));
        Report(progress, package, name, PackageTransferStage.Completed, size, size, 0);
        return new DownloadedOperatorTrustedZip(package, completed, size);
    }

    /// <summary>
    /// The finished file's size when it still matches its completion record (and the package's
    /// expected size), otherwise null.
    /// </summary>
    private static async Task<long?> MatchesMarkAsync(OperatorTrustedZipPackage package, string completed, string mark, CancellationToken cancellationToken)
    {
        if (!File.Exists(completed) || !File.Exists(mark)) return null;
        LibraryPathPolicy.RejectExistingReparsePoints(completed);
        LibraryPathPolicy.RejectExistingReparsePoints(mark);
        DownloadCheckpoint? checkpoint;
        try
        {
            // Malformed JSON counts as no match, but only JsonException is caught; read errors
            // still propagate.
            checkpoint = System.Text.Json.JsonSerializer.Deserialize<DownloadCheckpoint>(await File.ReadAllBytesAsync(mark, cancellationToken).ConfigureAwait(false),
                new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web));
        }
        catch (System.Text.Json.JsonException) { return null; }
        var length = new FileInfo(completed).Length;
        // The expected size is compared only when the package declares one.
        if (checkpoint is null || checkpoint.ArtifactId != package.ArtifactId || checkpoint.SizeBytes != length ||
            package.ExpectedSizeBytes is { } expected && expected != length) return null;
        // The whole file is rehashed on every reuse, so a reuse check costs a full read of the
        // payload.
        await using var stream = new FileStream(completed, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, FileOptions.Asynchronous);
        var sha256 = Convert.ToHexStringLower(await System.Security.Cryptography.SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
        return string.Equals(sha256, checkpoint.FileSha256, StringComparison.Ordinal) ? length : null;
    }

    private async Task TransferAsync(
        OperatorTrustedZipPackage package, string name, string partial, int attempt, IProgress<PackageTransferProgress>? progress, CancellationToken cancellationToken)
    {
        // A partial resumes only against a known size; without one every attempt starts over.
        var offset = File.Exists(partial) && package.ExpectedSizeBytes is { } known && new FileInfo(partial).Length <= known
            ? new FileInfo(partial).Length : 0;
        // A partial longer than the expected size, or any partial when no size is known, is
        // deleted so stale bytes never prefix the new download.
        if (offset == 0) PackageFileSafety.DeleteRegularFile(partial);
        await _endpointPolicy.ResolvePublicAddressesAsync(package.DownloadUri, cancellationToken).ConfigureAwait(false);
        using var request = new HttpRequestMessage(HttpMethod.Get, package.DownloadUri);
        // Asking for identity keeps byte offsets equal to file offsets; any encoding the server
        // still applies is rejected further down.
        request.Headers.AcceptEncoding.ParseAdd("identity");
        if (offset > 0) request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(offset, null);
        using var headers = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // This timeout covers only the wait for headers; the caller's token is checked so a real
        // cancellation is not turned into a retryable timeout.
        headers.CancelAfter(_options.ResponseHeaderTimeout);
        HttpResponseMessage sent;
        try { sent = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, headers.Token).ConfigureAwait(false); }
        catch (OperationCanceledException error) when (!cancellationToken.IsCancellationRequested)
        { throw new DownloadEngineException("response_header_timeout", retryable: true, error); }
        using var response = sent;
        // No redirect is followed: the operator link must serve the file itself.
        var responseUri = response.RequestMessage?.RequestUri ?? package.DownloadUri;
        SafeEndpointPolicy.ValidateHttpsUri(responseUri);
        if (Uri.Compare(responseUri, package.DownloadUri, UriComponents.HttpRequestUrl, UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) != 0 ||
            (int)response.StatusCode is >= 300 and < 400)
            throw new DownloadEngineException("automatic_redirect_rejected");
        // Retryable are 408, 429 and every 5xx; other failures end the retry loop.
        if (!response.IsSuccessStatusCode) throw new DownloadEngineException("download_http_status",
            retryable: response.StatusCode is System.Net.HttpStatusCode.RequestTimeout or System.Net.HttpStatusCode.TooManyRequests or >= System.Net.HttpStatusCode.InternalServerError);
        if (response.Content.Headers.ContentEncoding.Count > 0) throw new DownloadEngineException("encoded_response_rejected");
        // A server that answers a ranged request with 200 restarts the file: resuming stays false
        // and FileMode.Create truncates the partial.
        var resuming = offset > 0 && response.StatusCode == System.Net.HttpStatusCode.PartialContent;
        // Resuming 4096 of 10000 bytes requires a Content-Range starting at 4096 with a total of
        // 10000.
        if (resuming && (response.Content.Headers.ContentRange is not { HasRange: true } range || range.From != offset || range.Length != package.ExpectedSizeBytes))
            throw new DownloadEngineException("invalid_content_range", retryable: true);
        if (!resuming && response.StatusCode != System.Net.HttpStatusCode.OK) throw new DownloadEngineException("unexpected_download_status");
        var start = resuming ? offset : 0;
        // Without an expected size the response's own length is the size; either way it stays
        // within the 100 GiB a package may have.
        var size = package.ExpectedSizeBytes ?? response.Content.Headers.ContentLength ?? throw new DownloadEngineException("download_size_unknown");
        // Content-Length must equal the bytes still missing: 10000 - 4096 = 5904 in the example
        // above.
        if (size is < 1 or > 107374182400L || response.Content.Headers.ContentLength is { } length && length != size - start)
            throw new DownloadEngineException("download_size_changed");
        // Only the bytes still to fetch, plus the configured reserve, need to be free.
        PackageFileSafety.EnsureAvailableSpace(_diskSpace, Path.GetDirectoryName(partial)!, size - start, _options.DiskReserveBytes);

        await using var content = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        await using var output = new FileStream(partial, resuming ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None,
            _options.BufferSize, FileOptions.Asynchronous | FileOptions.SequentialScan);
        // Guards against the partial having changed between measuring the offset and opening it
        // for append.
        if (output.Length != start) throw new DownloadEngineException("partial_changed_during_download");
        var buffer = new byte[_options.BufferSize];
        try
        {
            var position = start;
            while (true)
            {
                // Inside the download queue this honours pause and the download schedule.
                await AdvancedDownloadManager.WaitForCurrentOperationAsync(cancellationToken).ConfigureAwait(false);
                // A fresh source per read makes the timeout a per-read idle limit, not a limit on
                // the whole body.
                using var idle = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                idle.CancelAfter(_options.ReadIdleTimeout);
                int read;
                try { read = await content.ReadAsync(buffer, idle.Token).ConfigureAwait(false); }
                catch (OperationCanceledException error) when (!cancellationToken.IsCancellationRequested)
                { throw new DownloadEngineException("download_idle_timeout", retryable: true, error); }
                if (read == 0) break;
                // Written as a subtraction so the check cannot overflow; with size 100, position
                // 90 and 20 bytes read, 90 > 80 throws before anything past the end is written.
                if (position > size - read) throw new DownloadEngineException("response_too_large", retryable: true);
                try { await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false); }
                catch (IOException error) when (DownloadIoError.IsDiskFull(error))
                { throw new DownloadEngineException("download_disk_full", false, error); }
                position += read;
                Report(progress, package, name, PackageTransferStage.Downloading, position, size, attempt);
            }
            await output.FlushAsync(cancellationToken).ConfigureAwait(false);
            // Flushing to disk before the length check makes the bytes on disk match the length
            // the next attempt resumes from.
            output.Flush(flushToDisk: true);
            // A short body is retryable; when the size is known the next attempt resumes from what
            // was written.
            if (position != size) throw new DownloadEngineException("download_truncated", retryable: true);
        }
        finally { Array.Clear(buffer); }
    }

    /// <summary>
    /// A package is a single file, so both byte and size pairs of the progress record carry the
    /// same values.
    /// </summary>
    private static void Report(IProgress<PackageTransferProgress>? progress, OperatorTrustedZipPackage package, string name,
        PackageTransferStage stage, long bytes, long size, int attempt) =>
        progress?.Report(new PackageTransferProgress(package.ArtifactId, stage, name, bytes, size, bytes, size, attempt));

    public void Dispose()
    {
        if (_ownsHttpClient) _httpClient.Dispose();
    }
}
