using System.ComponentModel;
using System.Runtime.InteropServices;

namespace BelneDor.Services.Social;

/// <summary>
/// Turns presence Away once the user has given no input for the threshold, and back when input
/// returns. Input is measured session-wide, so playing a game or working in another window counts.
/// </summary>
public sealed class SocialPresenceIdleMonitor : IDisposable
{
    private readonly SocialPresenceStateController _presence;
    private readonly IUserIdleTimeSource _idle;
    private readonly TimeSpan _awayAfter;
    private readonly Timer _timer;
    private int _disposed;

    public SocialPresenceIdleMonitor(SocialPresenceStateController presence, IUserIdleTimeSource idle)
        : this(presence, idle, TimeSpan.FromMinutes(10), TimeSpan.FromSeconds(15))
    {
    }

    internal SocialPresenceIdleMonitor(
        SocialPresenceStateController presence,
        IUserIdleTimeSource idle,
        TimeSpan awayAfter,
        TimeSpan checkInterval)
    {
        _presence = presence ?? throw new ArgumentNullException(nameof(presence));
        _idle = idle ?? throw new ArgumentNullException(nameof(idle));
        _awayAfter = awayAfter;
        _timer = new Timer(_ => Check(), null, checkInterval, checkInterval);
    }

    /// <summary>
    /// Activating the launcher window is input, so Away ends at once; losing it is checked against
    /// the idle time like any tick.
    /// </summary>
    public void SetWindowActive(bool active)
    {
        if (Volatile.Read(ref _disposed) != 0) return;
        if (active) _presence.SetAway(false);
        else Check();
    }

    private void Check()
    {
        if (Volatile.Read(ref _disposed) != 0) return;
        try
        {
            _presence.SetAway(_idle.GetIdleTime() >= _awayAfter);
        }
        catch
        {
            // An unreadable idle time leaves presence as it is until the next tick.
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _timer.Dispose();
    }
}

/// <summary>Session-wide idle time from the last input Windows recorded (GetLastInputInfo).</summary>
public sealed class WindowsUserIdleTimeSource : IUserIdleTimeSource
{
    public TimeSpan GetIdleTime()
    {
        var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        if (!GetLastInputInfo(ref info)) throw new Win32Exception(Marshal.GetLastWin32Error());
        // Both are 32-bit millisecond tick counts; unsigned subtraction stays right across the
        // 49.7-day wrap.
        return TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - info.Time));
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);
}
