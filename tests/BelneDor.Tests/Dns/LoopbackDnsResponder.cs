using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace BelneDor.Tests.Dns;

/// <summary>
/// A DNS server on a loopback address, port 53, over UDP and TCP. When answering, it echoes the
/// question with the response bit and NOERROR; otherwise it reads queries and never replies.
/// </summary>
internal sealed class LoopbackDnsResponder : IAsyncDisposable
{
    /// <summary>Test collection of the classes that bind port 53, so they never run at once.</summary>
    public const string Port53 = "Loopback DNS port 53";

    private readonly Socket _udp;
    private readonly TcpListener _tcp;
    private readonly bool _answers;
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _loops;

    public LoopbackDnsResponder(IPAddress address, bool answers)
    {
        _answers = answers;
        _udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        _udp.Bind(new IPEndPoint(address, 53));
        _tcp = new TcpListener(address, 53);
        _tcp.Start();
        _loops = Task.WhenAll(ServeUdpAsync(), ServeTcpAsync());
    }

    private static byte[] Reply(byte[] query)
    {
        var reply = (byte[])query.Clone();
        BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(2), 0x8180);
        return reply;
    }

    private async Task ServeUdpAsync()
    {
        var buffer = new byte[512];
        try
        {
            while (true)
            {
                var received = await _udp.ReceiveFromAsync(buffer, new IPEndPoint(IPAddress.Any, 0), _stop.Token);
                if (_answers)
                {
                    await _udp.SendToAsync(Reply(buffer[..received.ReceivedBytes]), received.RemoteEndPoint, _stop.Token);
                }
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or SocketException or ObjectDisposedException)
        {
        }
    }

    private async Task ServeTcpAsync()
    {
        var clients = new List<TcpClient>();
        try
        {
            while (true)
            {
                var client = await _tcp.AcceptTcpClientAsync(_stop.Token);
                clients.Add(client);
                if (!_answers)
                {
                    continue;
                }

                var stream = client.GetStream();
                var length = new byte[2];
                await stream.ReadExactlyAsync(length, _stop.Token);
                var query = new byte[BinaryPrimitives.ReadUInt16BigEndian(length)];
                await stream.ReadExactlyAsync(query, _stop.Token);
                await stream.WriteAsync(length, _stop.Token);
                await stream.WriteAsync(Reply(query), _stop.Token);
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or SocketException or IOException or ObjectDisposedException)
        {
        }
        finally
        {
            clients.ForEach(client => client.Dispose());
        }
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _udp.Dispose();
        _tcp.Stop();
        await _loops;
        _stop.Dispose();
    }
}
