using System.Net.NetworkInformation;
using System.Net.Sockets;
using BelneDor.Services.Api;

namespace BelneDor.Services.Beshkan;

internal sealed record BeshkanRouteMeasurement(BeshkanService Service, double Milliseconds);

/// <summary>
/// Automatic location choice: each candidate's endpoint host is pinged and the fastest answer
/// wins. A reply shows only that the host answers, not that the route itself works.
/// </summary>
internal static class BeshkanRouteProbe
{
    internal static async Task<BeshkanRouteMeasurement?> SelectAsync(IReadOnlyList<BeshkanService> candidates, CancellationToken ct)
    {
        var measured = await Task.WhenAll(candidates.Select(service => MeasureAsync(service, ct))).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        return measured.Where(item => item is not null).MinBy(item => item!.Milliseconds);
    }

    private static async Task<BeshkanRouteMeasurement?> MeasureAsync(BeshkanService service, CancellationToken ct)
    {
        // Three echoes; the best one counts, so a single lost packet does not drop a location.
        double? best = null;
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                using var ping = new Ping();
                var reply = await ping.SendPingAsync(service.Host, TimeSpan.FromSeconds(2), new byte[16], cancellationToken: ct).ConfigureAwait(false);
                if (reply.Status == IPStatus.Success && (best is null || reply.RoundtripTime < best)) best = reply.RoundtripTime;
            }
            catch (Exception ex) when (ex is PingException or SocketException or InvalidOperationException or ArgumentException)
            {
            }
        }
        return best is { } milliseconds ? new BeshkanRouteMeasurement(service, milliseconds) : null;
    }
}
