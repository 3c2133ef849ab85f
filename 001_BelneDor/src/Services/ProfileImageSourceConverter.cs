/*
 * Turns an absolute profile image URI into a WPF ImageSource for bindings. It returns a
 * placeholder DrawingImage at once and fills it with the downloaded bitmap later. Convert builds a
 * key from the reset revision, URI and width, then checks a strong least-recently-used warm cache
 * and a weak-reference cache before starting PopulateAsync through a shared
 * ProfileThumbnailClient. All static state is guarded by Gate and shared by every converter
 * instance. An account generation change, Shutdown or a test client swap cancels in-flight loads
 * and empties every cache.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace BelneDor.Services;

public sealed class ProfileImageSourceConverter : IValueConverter
{
    /// <summary>
    /// Warm-cache limits: at most 64 strongly held images or 12,582,912 bytes of estimated decoded
    /// pixels, whichever is reached first.
    /// </summary>
    private const int MaximumWarmImages = 64;
    private const long MaximumWarmPixelBytes = 12L * 1024 * 1024;

    private static readonly object Gate = new();

    /// <summary>
    /// Weak references let WPF collect images no binding still uses; a dead entry only means a
    /// fresh download.
    /// </summary>
    private static readonly Dictionary<string, WeakReference<ImageSource>> Cache =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Keeps recently shown images alive; WarmImage.Sequence orders them for eviction.
    /// </summary>
    private static readonly Dictionary<string, WarmImage> WarmCache = new(StringComparer.Ordinal);

    /// <summary>
    /// Keys with a download in flight, so repeated Convert calls for one key start a single load.
    /// </summary>
    private static readonly HashSet<string> Pending = new(StringComparer.Ordinal);

    private static readonly Drawing Placeholder = CreatePlaceholder();

    private static ProfileThumbnailClient? _client;
    private static BelneDor.Services.Api.LauncherAuthService? _auth;
    /// <summary>
    /// Cancelled and replaced on every reset so downloads started for an earlier account stop.
    /// </summary>
    private static CancellationTokenSource _accountLifetime = new();
    private static long _accountGeneration;
    /// <summary>
    /// Mixed into every cache key, so entries made before a reset can never match again.
    /// </summary>
    private static long _revision;
    private static long _warmPixelBytes;
    private static long _warmSequence;

    internal static void Configure(BelneDor.Services.Api.LauncherAuthService auth)
    {
        lock (Gate)
        {
            // Unsubscribing the previous service first keeps a service swap from leaving two
            // handlers that each trigger resets.
            if (_auth is not null) _auth.SessionChanged -= AccountChanged;
            _auth = auth;
            auth.SessionChanged += AccountChanged;
            // Recording the current generation makes a later SessionChanged for the same account a
            // no-op in AccountChanged.
            _accountGeneration = auth.CaptureAccount().Generation;
            ResetLocked();
            _client ??= new ProfileThumbnailClient();
        }
    }

    internal static void UseTestClient(ProfileThumbnailClient client)
    {
        lock (Gate)
        {
            // Resetting first cancels loads on the old client before it is disposed.
            ResetLocked();
            _client?.Dispose();
            _client = client;
        }
    }

    internal static (int CacheEntries, int Pending) InspectBounds()
    {
        // Convert keeps Cache at no more than 128 entries and Pending at no more than 32.
        lock (Gate) return (Cache.Count, Pending.Count);
    }

    private static void AccountChanged(object? sender, EventArgs args)
    {
        lock (Gate)
        {
            // A missing auth service counts as generation 0; SessionChanged without a real account
            // switch leaves the caches intact.
            var generation = _auth?.CaptureAccount().Generation ?? 0;
            if (generation == _accountGeneration) return;
            _accountGeneration = generation;
            ResetLocked();
        }
    }

    private static void ResetLocked()
    {
        // Bumping _revision orphans keys held by running loads, and cancelling before disposing
        // stops their requests and queued dispatcher work.
        _revision++;
        _accountLifetime.Cancel();
        _accountLifetime.Dispose();
        _accountLifetime = new CancellationTokenSource();
        Cache.Clear();
        Pending.Clear();
        ClearWarmCacheLocked();
    }

    internal static long ReleaseCachedReferences()
    {
        lock (Gate)
        {
            // Reads the total before clearing so the caller learns how much estimated pixel memory
            // was dropped; live weakly cached images stay reusable.
            var released = _warmPixelBytes;
            ClearWarmCacheLocked();
            return released;
        }
    }

    private static void ClearWarmCacheLocked()
    {
        WarmCache.Clear();
        _warmPixelBytes = 0;
    }

    private static Drawing CreatePlaceholder()
    {
        // The frozen 1x1 transparent rectangle can be shared by every placeholder group on any
        // thread.
        var drawing = new GeometryDrawing(Brushes.Transparent, null,
            new RectangleGeometry(new Rect(0, 0, 1, 1)));
        drawing.Freeze();
        return drawing;
    }

    private static void KeepWarmLocked(string key, ImageSource image, long bytes)
    {
        // Evicts the smallest Sequence, the least recently used, until both limits allow the new
        // image. The caller passes at most MaximumWarmPixelBytes, so the loop ends by an empty
        // cache at worst. Example: holding one 1280x1280 image (6,553,600 bytes), adding a second
        // evicts it because 13,107,200 exceeds 12,582,912.
        while (WarmCache.Count >= MaximumWarmImages ||
               _warmPixelBytes + bytes > MaximumWarmPixelBytes)
        {
            var oldest = WarmCache.MinBy(pair => pair.Value.Sequence);
            WarmCache.Remove(oldest.Key);
            _warmPixelBytes -= oldest.Value.PixelBytes;
        }
        WarmCache.Add(key, new WarmImage(image, bytes, ++_warmSequence));
        _warmPixelBytes += bytes;
    }

    internal static void Shutdown()
    {
        lock (Gate)
        {
            if (_auth is not null) _auth.SessionChanged -= AccountChanged;
            _auth = null;
            ResetLocked();
            // The next Convert lazily creates a fresh client.
            _client?.Dispose();
            _client = null;
        }
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Non-URI or relative values give UnsetValue, so the binding uses its fallback.
        if (value is not Uri uri || !uri.IsAbsoluteUri) return DependencyProperty.UnsetValue;
        // This single bundled asset is loaded from the application package and frozen, bypassing
        // the download caches.
        if (uri.AbsoluteUri == "pack://application:,,,/PSPlay;component/Assets/Brand/ps-play-mark-256.png")
        {
            var bundledImage = new System.Windows.Media.Imaging.BitmapImage(uri);
            if (bundledImage.CanFreeze) bundledImage.Freeze();
            return bundledImage;
        }
        // Other URIs must meet the same path and host rules the client enforces.
        if (!ProfileThumbnailClient.Allows(uri)) return DependencyProperty.UnsetValue;

        // The converter parameter sets the width: "48" gives 48, "2000" clamps to 1280, and a
        // missing or unparsable value gives 96.
        var width = int.TryParse(System.Convert.ToString(parameter, CultureInfo.InvariantCulture),
            out var requested) ? Math.Clamp(requested, 32, 1280) : 96;
        // Captured on the calling thread so the bitmap is installed on the dispatcher that owns
        // the returned image.
        var dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;

        lock (Gate)
        {
            // Example: revision 3 and width 96 give "3|<absolute uri>|96", so each width is cached
            // separately.
            var key = _revision + "|" + uri.AbsoluteUri + "|" + width;
            if (WarmCache.TryGetValue(key, out var warm))
            {
                warm.Sequence = ++_warmSequence;
                return warm.Image;
            }
            // An unfrozen image is still loading and belongs to its creating dispatcher, so it is
            // shared only with callers on that thread.
            if (Cache.TryGetValue(key, out var reference) &&
                reference.TryGetTarget(out var cached) &&
                (cached.IsFrozen || cached.Dispatcher.CheckAccess()))
                return cached;
            // A load already running for this key, or 32 in flight, returns UnsetValue instead of
            // queueing more work.
            if (Pending.Contains(key) || Pending.Count >= 32) return DependencyProperty.UnsetValue;
            // At 128 entries dead references are pruned; if all are still alive the weak map is
            // dropped, which loses sharing but not images already bound.
            if (Cache.Count >= 128)
            {
                foreach (var stale in Cache.Where(pair => !pair.Value.TryGetTarget(out _))
                                           .Select(pair => pair.Key).ToArray())
                    Cache.Remove(stale);
                if (Cache.Count >= 128) Cache.Clear();
            }
            // PopulateAsync later swaps the group's child, and the returned DrawingImage updates
            // in place.
            var group = new DrawingGroup();
            group.Children.Add(Placeholder);
            var image = new DrawingImage(group);
            Cache[key] = new WeakReference<ImageSource>(image);
            Pending.Add(key);
            _client ??= new ProfileThumbnailClient();
            // Captured under the lock so the load can tell whether an account change happened
            // meanwhile.
            var generation = _accountGeneration;
            var cancellation = _accountLifetime.Token;
            // Not awaited: PopulateAsync catches its own exceptions and clears its own
            // bookkeeping.
            _ = PopulateAsync(_client, uri, width, key, group, image, dispatcher,
                generation, cancellation);
            return image;
        }
    }

    private static async Task PopulateAsync(ProfileThumbnailClient client, Uri uri, int width,
        string key, DrawingGroup group, DrawingImage image,
        System.Windows.Threading.Dispatcher dispatcher, long generation,
        CancellationToken cancellation)
    {
        try
        {
            var thumbnail = await client.LoadAsync(uri, width, cancellation).ConfigureAwait(false);
            if (dispatcher.HasShutdownStarted) return;
            await dispatcher.InvokeAsync(() =>
            {
                lock (Gate)
                {
                    // Re-checked on the UI thread because the account may have changed during the
                    // download; the live auth generation covers a SessionChanged not yet handled.
                    if (cancellation.IsCancellationRequested || generation != _accountGeneration ||
                        (_auth is not null && generation != _auth.CaptureAccount().Generation))
                        return;
                    // Replacing child 0 swaps the placeholder for the bitmap at its decoded pixel
                    // size.
                    group.Children[0] = new ImageDrawing(thumbnail.Bitmap,
                        new Rect(0, 0, thumbnail.Bitmap.PixelWidth, thumbnail.Bitmap.PixelHeight));
                    if (image.CanFreeze)
                    {
                        image.Freeze();
                        // Estimated at 4 bytes per pixel: 96x96 gives 36,864 bytes; only frozen
                        // images enter the warm cache.
                        var bytes = (long)thumbnail.Bitmap.PixelWidth * thumbnail.Bitmap.PixelHeight * 4;
                        if (bytes <= MaximumWarmPixelBytes)
                            KeepWarmLocked(key, image, bytes);
                    }
                }
            }, System.Windows.Threading.DispatcherPriority.Background, cancellation);
        }
        catch
        {
            // Any failure, cancellation included, drops the weak entry so a later Convert retries;
            // the placeholder already handed out stays blank.
            lock (Gate) Cache.Remove(key);
        }
        finally
        {
            lock (Gate)
            {
                // After an account change ResetLocked has already cleared Pending, so a stale load
                // leaves it alone.
                if (generation == _accountGeneration) Pending.Remove(key);
            }
        }
    }

    public object ConvertBack(object value, Type targetType, object parameter,
        CultureInfo culture) => throw new NotSupportedException();

    private sealed class WarmImage(ImageSource image, long pixelBytes, long sequence)
    {
        internal ImageSource Image { get; } = image;
        internal long PixelBytes { get; } = pixelBytes;
        /// <summary>
        /// Settable so warm hits can move the image to the back of the eviction order.
        /// </summary>
        internal long Sequence { get; set; } = sequence;
    }
}
