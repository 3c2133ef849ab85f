/*
 * Downloads one profile avatar or cover image and decodes it into a frozen, downscaled WPF bitmap.
 * Allows restricts URIs to a fixed storage path shape; LoadAsync repeats that check, caps
 * concurrency at four, validates response headers and exact body length, then decodes on the
 * thread pool. Decode reads width and height from the PNG or JPEG header through Dimensions before
 * the WPF decoder runs, so oversized images are refused without a full decode. One linked token
 * combines caller cancellation, disposal and a 15-second limit across every step.
 */
using System.Buffers.Binary;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows.Media.Imaging;
using BelneDor.Services.Api;
using BelneDor.Services.Downloads;
using BelneDor.Services.Social;

namespace BelneDor.Services;

internal sealed record ProfileThumbnail(BitmapSource Bitmap, int EncodedBytes);

internal sealed class ProfileThumbnailClient : IDisposable
{
    /// <summary>
    /// Limits: a body up to 5 MiB, each side up to 4096 pixels and 4,194,304 pixels in all, so
    /// 2048x2048 passes but 4096x4096 fails.
    /// </summary>
    internal const int MaximumBytes = 5 * 1024 * 1024;
    internal const int MaximumDimension = 4096;
    internal const long MaximumPixels = 4096L * 1024;
    private readonly HttpClient _http;
    private readonly bool _ownsHttp;
    private readonly SemaphoreSlim _slots = new(4, 4);
    private readonly CancellationTokenSource _lifetime = new();
    private bool _disposed;
    private int _requests;
    /// <summary>
    /// Incremented atomically and read with a volatile read, so any thread sees the current count.
    /// </summary>
    internal int RequestsSent => Volatile.Read(ref _requests);

    /// <summary>
    /// This client owns the HttpClient it builds and disposes it on Dispose.
    /// </summary>
    internal ProfileThumbnailClient() : this(
        SafeHttpClientFactory.Create(new SafeEndpointPolicy(
            new DnsHostAddressResolver(), new ThumbnailHostPolicy())), ownsHttp: true) { }

    internal ProfileThumbnailClient(HttpClient http, bool ownsHttp = false)
    {
        _http = http;
        _ownsHttp = ownsHttp;
        // HttpClient's own timeout is off; LoadAsync enforces its limit through a cancellation
        // token.
        _http.Timeout = Timeout.InfiniteTimeSpan;
    }

    internal static bool Allows(Uri uri)
    {
        // Besides the shared social asset policy, the URI must be at most 512 characters and not
        // end in a slash.
        if (uri is null || !SocialUriPolicy.IsSafeProfileAsset(uri) || uri.AbsoluteUri.Length > 512 ||
            uri.AbsolutePath.EndsWith('/')) return false;

        // The trimmed path must be exactly storage/social/{profile GUID}/avatar or cover/{media
        // GUID}.png, .jpg or .jpeg; both GUIDs must be non-empty and hyphenated, and the extension
        // check ignores case.
        var parts = uri.AbsolutePath.Trim('/').Split('/');
        var validPath = parts.Length == 5 && parts[0] == "storage" &&
            parts[1] == "social" && Guid.TryParseExact(parts[2], "D", out var profile) &&
            profile != Guid.Empty &&
            (parts[3] == "avatar" || parts[3] == "cover") &&
            Path.GetExtension(parts[4]).ToLowerInvariant() is ".png" or ".jpg" or ".jpeg" &&
            Guid.TryParseExact(
                Path.GetFileNameWithoutExtension(parts[4]), "D", out var media) &&
            media != Guid.Empty;
        return validPath;
    }

    internal async Task<ProfileThumbnail> LoadAsync(Uri uri, int width,
        CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Internal callers can reach this directly, so URI and width rules are enforced here too.
        if (!Allows(uri) || width is < 32 or > 1280)
            throw new LauncherApiException("profile_thumbnail_invalid");

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken, _lifetime.Token);
        // The 15 seconds cover waiting for a slot, the request, reading the body and decoding.
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        await _slots.WaitAsync(timeout.Token).ConfigureAwait(false);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            request.Headers.Accept.ParseAdd("image/png, image/jpeg");
            request.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true };
            request.Headers.UserAgent.ParseAdd("PSPlay/ProfileThumbnail");
            Interlocked.Increment(ref _requests);
            // Reading headers only lets them be checked before any body is buffered.
            using var response = await _http.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, timeout.Token)
                .ConfigureAwait(false);
            // Rejects any status but 200, a final request URI differing from the requested one,
            // media types other than PNG or JPEG or ones with parameters, any content encoding,
            // and a Content-Length missing or outside 24 bytes to 5 MiB.
            if (response.StatusCode != HttpStatusCode.OK ||
                response.RequestMessage?.RequestUri?.AbsoluteUri != uri.AbsoluteUri ||
                response.Content.Headers.ContentType?.MediaType is not
                    ("image/png" or "image/jpeg") ||
                response.Content.Headers.ContentType.Parameters.Count != 0 ||
                response.Content.Headers.ContentEncoding.Count != 0 ||
                response.Content.Headers.ContentLength is not (>= 24 and <= MaximumBytes))
                throw new LauncherApiException("profile_thumbnail_response_invalid");

            // Sized from the bounded declared length; ReadExactlyAsync throws on a short body and
            // the one-byte probe rejects a longer one.
            var bytes = new byte[checked((int)response.Content.Headers.ContentLength!.Value)];
            try
            {
                await using (var source = await response.Content.ReadAsStreamAsync(timeout.Token)
                    .ConfigureAwait(false))
                {
                    await source.ReadExactlyAsync(bytes, timeout.Token).ConfigureAwait(false);
                    var extra = new byte[1];
                    if (await source.ReadAsync(extra, timeout.Token).ConfigureAwait(false) != 0)
                        throw new LauncherApiException("profile_thumbnail_response_invalid");
                }
                var mime = response.Content.Headers.ContentType.MediaType!;
                // The finally wipes the encoded bytes once decoding has finished or failed.
                return await Task.Run(() => Decode(bytes, mime, width, timeout.Token),
                    timeout.Token).ConfigureAwait(false);
            }
            finally { Array.Clear(bytes); }
        }
        finally { _slots.Release(); }
    }

    internal static ProfileThumbnail Decode(byte[] bytes, string mime, int width,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Checked from the header alone, before WPF allocates anything for the image.
        var (sourceWidth, sourceHeight) = Dimensions(bytes, mime);
        if (sourceWidth is < 1 or > MaximumDimension ||
            sourceHeight is < 1 or > MaximumDimension ||
            (long)sourceWidth * sourceHeight > MaximumPixels)
            throw new LauncherApiException("profile_thumbnail_dimensions_invalid");
        // Fits the image in a width-by-width square without enlarging: width 96 and a 400x200
        // source give scale 0.24 and a 96x48 decode, while a 64x64 source stays 64x64.
        var scale = Math.Min(1d,
            Math.Min((double)width / sourceWidth, (double)width / sourceHeight));
        using var stream = new MemoryStream(bytes, writable: false);
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole stream during EndInit, so the MemoryStream can be disposed on
        // return.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.DecodePixelWidth = Math.Max(1, (int)Math.Round(sourceWidth * scale));
        image.DecodePixelHeight = Math.Max(1, (int)Math.Round(sourceHeight * scale));
        image.StreamSource = stream;
        image.EndInit();
        token.ThrowIfCancellationRequested();
        if (image.PixelWidth > 1280 || image.PixelHeight > 1280 || image.PixelWidth < 1 ||
            image.PixelHeight < 1 || !image.CanFreeze)
            throw new LauncherApiException("profile_thumbnail_dimensions_invalid");
        // Frozen so a bitmap made on a pool thread can be used on the UI thread.
        image.Freeze();
        return new ProfileThumbnail(image, bytes.Length);
    }

    private static (int Width, int Height) Dimensions(byte[] bytes, string mime)
    {
        if (mime == "image/png")
        {
            // At least 33 bytes: an eight-byte signature, a chunk length of exactly 13, the IHDR
            // type, 13 data bytes and a 4-byte CRC; width and height sit at offsets 16 and 20.
            if (bytes.Length < 33 || !bytes.AsSpan(0, 8).SequenceEqual(
                (ReadOnlySpan<byte>)[137, 80, 78, 71, 13, 10, 26, 10]) ||
                BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(8, 4)) != 13 ||
                !bytes.AsSpan(12, 4).SequenceEqual("IHDR"u8))
                throw new LauncherApiException("profile_thumbnail_response_invalid");
            return (BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(16, 4)),
                BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(20, 4)));
        }
        // Anything else must be JPEG and start with the start-of-image marker.
        if (mime != "image/jpeg" || bytes.Length < 24 || bytes[0] != 0xFF || bytes[1] != 0xD8)
            throw new LauncherApiException("profile_thumbnail_response_invalid");

        // Each segment must begin with 0xFF; repeated 0xFF fill bytes are skipped.
        var offset = 2;
        while (offset + 4 <= bytes.Length)
        {
            if (bytes[offset++] != 0xFF)
                throw new LauncherApiException("profile_thumbnail_response_invalid");
            while (offset < bytes.Length && bytes[offset] == 0xFF) offset++;
            if (offset >= bytes.Length) break;
            var marker = bytes[offset++];
            // These standalone markers have no length field, so the scan goes straight to the next
            // marker.
            if (marker is >= 0xD0 and <= 0xD7 or 0x01 or 0xD8 or 0xD9)
                continue;
            // Start-of-scan, or a length running past the buffer, ends the search and falls
            // through to the final throw.
            if (marker == 0xDA || offset + 2 > bytes.Length) break;
            var length = BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(offset, 2));
            if (length < 2 || offset + length > bytes.Length) break;
            // Frame headers hold the two-byte length, a precision byte, then height and width, so
            // height is at offset+3 and width at offset+5, returned as (width, height).
            if (marker is >= 0xC0 and <= 0xC2)
            {
                if (length < 8)
                    break;
                return (
                    BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(offset + 5, 2)),
                    BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(offset + 3, 2)));
            }
            // The segment length includes its own two bytes.
            offset += length;
        }
        throw new LauncherApiException("profile_thumbnail_response_invalid");
    }

    public void Dispose()
    {
        // Repeat calls do nothing; cancelling _lifetime aborts in-flight loads through their
        // linked token.
        if (_disposed) return;
        _disposed = true;
        _lifetime.Cancel();
        if (_ownsHttp) _http.Dispose();
    }

    private sealed class ThumbnailHostPolicy : IDownloadHostPolicy
    {
        /// <summary>
        /// Accepts exactly this host name, ignoring case.
        /// </summary>
        public bool IsAllowed(string host) => string.Equals(
            host, "assets.example", StringComparison.OrdinalIgnoreCase);
    }
}
