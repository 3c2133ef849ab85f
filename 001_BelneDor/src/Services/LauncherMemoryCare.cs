using System.Diagnostics;
using System.Runtime;
using System.Runtime.InteropServices;

#pragma warning disable CA1416

namespace BelneDor.Services;

/// <summary>
/// One memory-care reading. Status is "unavailable" when system memory could not be sampled.
/// </summary>
public sealed record MemoryCareSnapshot(
    int CleanupCount,
    bool SampleAvailable,
    double UsedPercent,
    long LauncherWorkingSetBytes,
    long WorkingSetReducedBytes,
    string Status);

/// <summary>
/// Samples system memory every 15 seconds while enabled. While the launcher window is in the
/// background, it cleans up once system memory use reaches the threshold or the interval has
/// passed since the last cleanup. A cleanup compacts the launcher's own heap and trims only the
/// launcher's working set; other processes are left alone.
/// </summary>
public sealed class LauncherMemoryCare : IAsyncDisposable
{
    private static readonly TimeSpan SampleInterval = TimeSpan.FromSeconds(15);
    private readonly object _sync = new();
    private readonly Timer _timer;
    private int _pressureThreshold = 80;
    private TimeSpan _cleanupInterval = TimeSpan.FromMinutes(5);
    private bool _enabled;
    private bool _background;
    private bool _disposed;
    private int _cleaning;
    private int _cleanupCount;
    private long _reducedBytes;
    private DateTimeOffset _lastCleanup = DateTimeOffset.UtcNow;

    public LauncherMemoryCare()
    {
        _timer = new Timer(_ => Tick(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    /// <summary>Raised on a thread-pool thread after every sample and cleanup.</summary>
    public event Action<MemoryCareSnapshot>? Changed;

    public void Configure(int pressureThreshold, int intervalMinutes)
    {
        lock (_sync)
        {
            _pressureThreshold = pressureThreshold;
            _cleanupInterval = TimeSpan.FromMinutes(intervalMinutes);
        }
    }

    public void SetEnabled(bool enabled)
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            _enabled = enabled;
            _lastCleanup = DateTimeOffset.UtcNow;
            var period = enabled ? SampleInterval : Timeout.InfiniteTimeSpan;
            _timer.Change(period, period);
        }
    }

    public void SetBackground(bool background)
    {
        lock (_sync)
        {
            _background = background;
        }
    }

    public void CleanNow() => Publish(Clean());

    public async ValueTask DisposeAsync()
    {
        lock (_sync)
        {
            _disposed = true;
        }

        await _timer.DisposeAsync().ConfigureAwait(false);
    }

    private void Tick()
    {
        var sample = Sample();
        bool due;
        lock (_sync)
        {
            due = _enabled && _background && sample.SampleAvailable &&
                  (sample.UsedPercent >= _pressureThreshold || DateTimeOffset.UtcNow - _lastCleanup >= _cleanupInterval);
        }

        Publish(due ? Clean() : sample);
    }

    /// <summary>
    /// A cleanup already running makes a second request return a plain sample.
    /// </summary>
    private MemoryCareSnapshot Clean()
    {
        if (Interlocked.Exchange(ref _cleaning, 1) == 1)
        {
            return Sample();
        }

        try
        {
            var before = LauncherWorkingSet();
            GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Aggressive, blocking: true, compacting: true);
            GC.WaitForPendingFinalizers();
            if (OperatingSystem.IsWindows())
            {
                using var process = Process.GetCurrentProcess();
                // Both sizes at -1 removes as many pages as possible from this process only.
                SetProcessWorkingSetSize(process.Handle, -1, -1);
            }

            var reduced = Math.Max(0, before - LauncherWorkingSet());
            lock (_sync)
            {
                _cleanupCount++;
                _reducedBytes += reduced;
                _lastCleanup = DateTimeOffset.UtcNow;
            }
        }
        finally
        {
            Volatile.Write(ref _cleaning, 0);
        }

        return Sample();
    }

    private MemoryCareSnapshot Sample()
    {
        var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        var available = OperatingSystem.IsWindows() && GlobalMemoryStatusEx(ref status);
        var workingSet = LauncherWorkingSet();
        lock (_sync)
        {
            return new MemoryCareSnapshot(
                _cleanupCount,
                available,
                available ? status.MemoryLoad : 0,
                workingSet,
                _reducedBytes,
                available ? "ok" : "unavailable");
        }
    }

    private void Publish(MemoryCareSnapshot snapshot)
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }
        }

        Changed?.Invoke(snapshot);
    }

    private static long LauncherWorkingSet()
    {
        using var process = Process.GetCurrentProcess();
        return process.WorkingSet64;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhysical;
        public ulong AvailablePhysical;
        public ulong TotalPageFile;
        public ulong AvailablePageFile;
        public ulong TotalVirtual;
        public ulong AvailableVirtual;
        public ulong AvailableExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetProcessWorkingSetSize(IntPtr process, nint minimumWorkingSetSize, nint maximumWorkingSetSize);
}
