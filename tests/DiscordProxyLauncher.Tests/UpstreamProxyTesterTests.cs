using System;
using System.Threading.Tasks;
using Xunit;

namespace DiscordProxyLauncher.Tests
{
    public class UpstreamProxyTesterTests
    {
        // The upstream is a loopback SOCKS5 peer that answers every CONNECT with the given code: accepted
        // credentials reach a CONNECT per host until one is refused; refused ones stop at authentication.
        [Theory]
        [InlineData(Microsocks.Password, 0, null, null, "discord.com:443 updates.discord.com:443")]
        [InlineData(Microsocks.Password, 5, typeof(ProxyProtocolException), "پراکسی اتصال به discord.com را رد کرد (کد SOCKS 5).", "discord.com:443")]
        [InlineData("wrong", 0, typeof(ProxyAuthenticationException), "نام کاربری یا رمز پراکسی رد شد.", "")]
        public async Task TestReportsAuthenticationAndConnectOutcome(string password, byte connectReply, Type errorType, string message, string targets)
        {
            // The peer is disposed after each row, so its listener does not outlive the test.
            using (var peer = new Socks5Peer(connectReply))
            {
                Exception error = await Record.ExceptionAsync(() => UpstreamProxyTester.TestDiscordConnectionAsync(peer.Settings(password)));

                Assert.Equal(errorType, error == null ? null : error.GetType());
                Assert.Equal(message, error == null ? null : error.Message);
                // Targets are recorded in order, so a refused CONNECT to discord.com shows that
                // updates.discord.com was never tried.
                Assert.Equal(targets, string.Join(" ", peer.Targets));
            }
        }

        /// <summary>
        /// Expected bytes cover the whole request. Null rows must throw ArgumentOutOfRangeException
        /// for a non-ASCII host, an empty host and port 0. A one-letter host and port 65535 are the
        /// accepted bounds.
        /// </summary>
        [Theory]
        [InlineData("discord.com", 443, "050100030B646973636F72642E636F6D01BB")]
        [InlineData("a", 65535, "0501000301" + "61" + "FFFF")]
        [InlineData("دیسکورد.com", 443, null)]
        [InlineData("", 443, null)]
        [InlineData("discord.com", 0, null)]
        public void DomainConnectRequestFraming(string host, int port, string expectedHex)
        {
            byte[] request = null;
            // The assignment sits inside the lambda so the bytes are kept when no exception is
            // thrown.
            Exception error = Record.Exception(() => request = Socks5Protocol.CreateDomainConnectRequest(host, port));

            if (expectedHex == null)
            {
                Assert.IsType<ArgumentOutOfRangeException>(error);
            }
            else
            {
                Assert.Equal(Loopback.Hex(expectedHex), request);
            }
        }
    }
}
