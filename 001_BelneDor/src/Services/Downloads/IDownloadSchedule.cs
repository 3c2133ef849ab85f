/*
 * Schedules that say how long to wait before a download may start: one never waits, the other
 * permits only a daily UTC window.
 */
namespace BelneDor.Services.Downloads;

public sealed class AlwaysDownloadSchedule : IDownloadSchedule
{
    public static AlwaysDownloadSchedule Instance { get; } = new();

    private AlwaysDownloadSchedule()
    {
    }

    public TimeSpan GetDelayUntilAllowed(DateTimeOffset utcNow)
    {
        return TimeSpan.Zero;
    }
}

public sealed class DailyDownloadSchedule : IDownloadSchedule
{
    public DailyDownloadSchedule(TimeOnly startUtc, TimeOnly endUtc)
    {
        StartUtc = startUtc;
        EndUtc = endUtc;
    }

    public TimeOnly StartUtc { get; }

    public TimeOnly EndUtc { get; }

    public TimeSpan GetDelayUntilAllowed(DateTimeOffset utcNow)
    {
        // An equal start and end is treated as no restriction rather than as an empty window.
        if (StartUtc == EndUtc)
        {
            return TimeSpan.Zero;
        }

        var time = TimeOnly.FromDateTime(utcNow.UtcDateTime);
        // End is exclusive; when start exceeds end the window wraps midnight, so with 22:00–06:00
        // both 23:00 and 05:00 are allowed.
        var allowed = StartUtc <= EndUtc
            ? time >= StartUtc && time < EndUtc
            : time >= StartUtc || time < EndUtc;
        if (allowed)
        {
            return TimeSpan.Zero;
        }

        // Next start is today, or tomorrow if already passed: with 09:00–17:00 at 18:00, the wait
        // is 15 hours.
        var next = new DateTimeOffset(utcNow.UtcDateTime.Date + StartUtc.ToTimeSpan(), TimeSpan.Zero);
        if (next <= utcNow)
        {
            next = next.AddDays(1);
        }

        return next - utcNow;
    }
}
