/*
 * Pings the host in Endpoint every 30 seconds while the control is loaded and visible, and
 * publishes the result through the read-only LatencyLabel, IsMeasuring and IsUnavailable. Load,
 * visibility and Endpoint changes all call Restart, which cancels the running loop and starts a
 * new one that owns a fresh token source. Before writing results, a loop checks that _probe still
 * holds its own source, so a superseded loop drops its reply.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;

namespace BelneDor.Controls;

public partial class GameServerLatencyView : UserControl
{
    /// <summary>
    /// Static, so at most four pings are in flight across every instance.
    /// </summary>
    private static readonly SemaphoreSlim ProbeSlots = new(4, 4);

    public static readonly DependencyProperty EndpointProperty =
        DependencyProperty.Register(nameof(Endpoint), typeof(string), typeof(GameServerLatencyView),
            new PropertyMetadata(string.Empty, EndpointChanged));

    private static readonly DependencyPropertyKey LatencyLabelPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(LatencyLabel), typeof(string), typeof(GameServerLatencyView),
            new PropertyMetadata("—"));

    public static readonly DependencyProperty LatencyLabelProperty = LatencyLabelPropertyKey.DependencyProperty;

    private static readonly DependencyPropertyKey IsMeasuringPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(IsMeasuring), typeof(bool), typeof(GameServerLatencyView),
            new PropertyMetadata(false));

    public static readonly DependencyProperty IsMeasuringProperty = IsMeasuringPropertyKey.DependencyProperty;

    private static readonly DependencyPropertyKey IsUnavailablePropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(IsUnavailable), typeof(bool), typeof(GameServerLatencyView),
            new PropertyMetadata(false));

    public static readonly DependencyProperty IsUnavailableProperty = IsUnavailablePropertyKey.DependencyProperty;

    /// <summary>
    /// Source of the current loop, or null; the loop that owns it disposes it.
    /// </summary>
    private CancellationTokenSource? _probe;

    public GameServerLatencyView()
    {
        InitializeComponent();
        Loaded += (_, _) => Restart();
        Unloaded += (_, _) => Stop();
        IsVisibleChanged += (_, _) => Restart();
    }

    public string Endpoint
    {
        get => (string)GetValue(EndpointProperty);
        set => SetValue(EndpointProperty, value);
    }

    public string LatencyLabel => (string)GetValue(LatencyLabelProperty);
    public bool IsMeasuring => (bool)GetValue(IsMeasuringProperty);
    public bool IsUnavailable => (bool)GetValue(IsUnavailableProperty);

    private static void EndpointChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e) =>
        ((GameServerLatencyView)sender).Restart();

    /// <summary>
    /// Needs a port of 1 to 65535 after the last colon, and trims brackets from the host.
    /// "[::1]:27015" gives "::1", while "host", "host:0" and ":80" give null.
    /// </summary>
    internal static string? ParseHost(string? endpoint)
    {
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            return null;
        }

        var portSeparator = endpoint.LastIndexOf(':');
        if (portSeparator <= 0 || !ushort.TryParse(endpoint[(portSeparator + 1)..], out var port) || port == 0)
        {
            return null;
        }

        var host = endpoint[..portSeparator].Trim('[', ']');
        return Uri.CheckHostName(host) == UriHostNameType.Unknown ? null : host;
    }

    private void Restart()
    {
        Stop();
        if (!IsLoaded || !IsVisible || ParseHost(Endpoint) is not { } host)
        {
            return;
        }

        _probe = new CancellationTokenSource();
        _ = MeasureAsync(host, _probe);
    }

    private void Stop()
    {
        // Clearing the field before Cancel lets the loop see that it is no longer current.
        var probe = _probe;
        _probe = null;
        probe?.Cancel();
    }

    private async Task MeasureAsync(string host, CancellationTokenSource owner)
    {
        var token = owner.Token;
        try
        {
            while (!token.IsCancellationRequested)
            {
                SetValue(IsMeasuringPropertyKey, true);
                // Sits outside the try, so a cancelled wait never reaches Release without having
                // acquired a slot.
                await ProbeSlots.WaitAsync(token);
                long? latency;
                try
                {
                    using var ping = new Ping();
                    // The ping timeout is 2 seconds, and WaitAsync bounds the whole call at 4
                    // seconds, throwing TimeoutException past that.
                    var reply = await ping.SendPingAsync(
                        host,
                        TimeSpan.FromSeconds(2),
                        new byte[16],
                        cancellationToken: token).WaitAsync(TimeSpan.FromSeconds(4), token);
                    latency = reply.Status == IPStatus.Success ? reply.RoundtripTime : null;
                }
                catch (Exception ex) when (
                    ex is PingException or TimeoutException or InvalidOperationException or SocketException)
                {
                    latency = null;
                }
                finally
                {
                    ProbeSlots.Release();
                }

                // A newer Restart or Stop has replaced this loop, so it leaves the shared
                // properties alone.
                if (!ReferenceEquals(_probe, owner) || token.IsCancellationRequested)
                {
                    return;
                }

                // A 42 ms reply shows "42 ms"; a failed ping shows the default dash and sets
                // IsUnavailable.
                SetValue(LatencyLabelPropertyKey, latency is { } value ? $"{value} ms" : "—");
                SetValue(IsUnavailablePropertyKey, latency is null);
                SetValue(IsMeasuringPropertyKey, false);
                await Task.Delay(TimeSpan.FromSeconds(30), token);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // A cancelled probe is not an endpoint failure.
        }
        catch (Exception)
        {
            // Only the still-current loop marks the endpoint unavailable after an unexpected
            // failure.
            if (ReferenceEquals(_probe, owner))
            {
                SetValue(IsUnavailablePropertyKey, true);
            }
        }
        finally
        {
            if (ReferenceEquals(_probe, owner))
            {
                _probe = null;
                SetValue(IsMeasuringPropertyKey, false);
            }

            // Every loop disposes the source it was given, whether it is current or not.
            owner.Dispose();
        }
    }
}
