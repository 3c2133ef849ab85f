using BelneDor.Services.Social;

namespace BelneDor.Tests.Social;

public sealed class SocialPresenceIdleMonitorTests
{
    [Fact]
    public async Task PresenceTurnsAwayAfterTheIdleThresholdAndBackOnInput()
    {
        var presence = new SocialPresenceStateController();
        var idle = new SettableIdleTime { Idle = TimeSpan.FromMinutes(9) };
        // Ten-minute threshold, checked every 20 milliseconds.
        using var monitor = new SocialPresenceIdleMonitor(presence, idle, TimeSpan.FromMinutes(10), TimeSpan.FromMilliseconds(20));
        var changed = new SemaphoreSlim(0);
        // Each state change releases one count, so each wait consumes exactly one transition.
        presence.StateChanged += (_, _) => changed.Release();

        // Nine minutes of idle time across several checks must leave presence online.
        await Task.Delay(100);
        Assert.Equal(SocialPresenceState.Online, presence.CurrentState);

        // Exactly ten minutes already counts as away, so the threshold is inclusive.
        idle.Idle = TimeSpan.FromMinutes(10);
        Assert.True(await changed.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Equal(SocialPresenceState.Away, presence.CurrentState);

        idle.Idle = TimeSpan.FromSeconds(1);
        Assert.True(await changed.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Equal(SocialPresenceState.Online, presence.CurrentState);
    }

    private sealed class SettableIdleTime : IUserIdleTimeSource
    {
        public TimeSpan Idle { get; set; }

        public TimeSpan GetIdleTime() => Idle;
    }
}
