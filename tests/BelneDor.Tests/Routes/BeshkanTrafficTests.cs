using BelneDor.Services.Beshkan;

namespace BelneDor.Tests.Routes;

public sealed class BeshkanTrafficTests
{
    [Fact]
    public void SessionTotalCarriesOverACoreRestart()
    {
        var last = new BeshkanTraffic(0, 0);
        var offset = new BeshkanTraffic(0, 0);
        // Offset (0,0) plus counters (100,400) gives a total of (100,400).
        last = BeshkanTraffic.Accumulate(offset, new BeshkanTraffic(100, 400), last);
        // The replacement Core counts from zero; the old total becomes the offset.
        offset = last;
        // After a restart the counters read zero and the offset holds the old total, so the total
        // stays (100,400).
        last = BeshkanTraffic.Accumulate(offset, new BeshkanTraffic(0, 0), last);
        Assert.Equal(new BeshkanTraffic(100, 400), last);

        // (100+20, 400+30) gives (120,430), and TotalBytes is 550.
        last = BeshkanTraffic.Accumulate(offset, new BeshkanTraffic(20, 30), last);

        Assert.Equal(new BeshkanTraffic(120, 430), last);
        Assert.Equal(550, last.TotalBytes);
    }

    [Fact]
    public void ACounterNeverGoesBackwards()
    {
        var last = new BeshkanTraffic(500, 700);

        // Each side keeps the larger value: 600 over 500 for one, 700 over 100 for the other.
        var next = BeshkanTraffic.Accumulate(new BeshkanTraffic(0, 0), new BeshkanTraffic(600, 100), last);

        Assert.Equal(new BeshkanTraffic(600, 700), next);
    }
}
