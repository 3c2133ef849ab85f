using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace DiscordProxyLauncher.Tests
{
    [Collection("microsocks")]
    public class ProxyBridgeTests
    {
        private readonly Microsocks _socks;

        public ProxyBridgeTests(Microsocks socks)
        {
            _socks = socks;
        }

        [Fact]
        public async Task RelaysBytesBothWaysThroughTheAuthenticatedUpstream()
        {
            var messages = new ConcurrentQueue<string>();
            int echoPort = Loopback.StartEcho();
            var payload = new byte[100000];
            // The fixed seed makes the payload identical on every run; 100000 bytes span many
            // reads.
            new Random(3).NextBytes(payload);
            var echoed = new byte[payload.Length];
            int port;

            using (var bridge = new ProxyBridge())
            {
                bridge.StatusMessage += messages.Enqueue;
                bridge.Start(_socks.Settings());
                port = bridge.LocalPort;
                using (var client = new TcpClient("127.0.0.1", bridge.LocalPort) { ReceiveTimeout = 20000 })
                {
                    NetworkStream stream = client.GetStream();
                    byte[] hello = Loopback.Hex("050100" + "050100017F000001" + echoPort.ToString("X4"));
                    stream.Write(hello, 0, hello.Length);
                    // 12 bytes: the 2-byte method choice plus the 10-byte connect reply.
                    var replies = new byte[12];
                    await Socks5Protocol.ReadExactlyAsync(stream, replies, 0, replies.Length, 20000);
                    // Only the version and status bytes are compared; the bound address in the
                    // reply is not checked.
                    Assert.Equal(new byte[] { 5, 0, 5, 0 }, replies.Take(4));

                    stream.Write(payload, 0, payload.Length);
                    await Socks5Protocol.ReadExactlyAsync(stream, echoed, 0, echoed.Length, 20000);
                }
            }

            Assert.Equal(payload, echoed);
            Assert.Equal(new[] { "پراکسی محلی فقط روی 127.0.0.1:" + port + " فعال شد.", "پراکسی محلی متوقف شد." }, messages);
        }

        // Client bytes (greeting, then request to 127.0.0.1:{port}, a closed port) and every byte the bridge answers before it closes.
        [Theory]
        [InlineData("050102", "05FF")]
        [InlineData("050100" + "050200017F000001{port}", "0500" + "05070001000000000000")]
        [InlineData("050100" + "05010005", "0500" + "05080001000000000000")]
        [InlineData("050100" + "050100017F000001{port}", "0500" + "05050001000000000000")]
        [InlineData("050100" + "06010001", "0500" + "05010001000000000000")]
        public void RepliesAsSocks5WithFailureCodes(string clientHex, string expectedHex)
        {
            using (var bridge = new ProxyBridge())
            {
                bridge.Start(_socks.Settings());

                // A free port has no listener, which produces the refused case.
                byte[] answer = Loopback.Exchange(bridge.LocalPort, Loopback.Hex(clientHex.Replace("{port}", Loopback.FreePort().ToString("X4"))));

                Assert.Equal(Loopback.Hex(expectedHex), answer);
            }
        }

        [Theory]
        [InlineData(false, "احراز هویت پراکسی رد شد؛ نام کاربری و رمز را بررسی کنید.")]
        [InlineData(true, "اتصال به سرور پراکسی برقرار نشد.")]
        public void UpstreamFailureRepliesGeneralFailureAndReportsIt(bool upstreamClosed, string message)
        {
            var messages = new ConcurrentQueue<string>();
            ProxySettings settings = _socks.Settings("wrong");
            // A wrong password makes the upstream refuse authentication. The closed case keeps
            // valid credentials but points at a port with no listener.
            if (upstreamClosed)
            {
                settings = _socks.Settings();
                settings.UpstreamPort = Loopback.FreePort();
            }

            using (var bridge = new ProxyBridge())
            {
                bridge.Start(settings);
                // Subscribing after Start collects only the failure message, not the start-up one.
                bridge.StatusMessage += messages.Enqueue;

                byte[] answer = Loopback.Exchange(bridge.LocalPort, Loopback.Hex("050100" + "050100017F0000010050"));

                // Both upstream failures give the client the same general-failure reply; only the
                // reported message differs.
                Assert.Equal(Loopback.Hex("0500" + "05010001000000000000"), answer);
                Assert.Equal(new[] { message }, messages);
            }
        }
    }
}
