using System;
using System.Threading.Tasks;
using Xunit;

namespace DiscordProxyLauncher.Tests
{
    [Collection("microsocks")]
    public class UpstreamProxyTesterTests
    {
        private readonly Microsocks _socks;

        public UpstreamProxyTesterTests(Microsocks socks)
        {
            _socks = socks;
        }

        // Accepted credentials reach the CONNECT, which microsocks refuses here with its SOCKS code
        // (its outgoing side is bound to loopback); refused ones stop at authentication.
        [Theory]
        [InlineData(Microsocks.Password, typeof(ProxyProtocolException), "پراکسی اتصال به discord.com را رد کرد (کد SOCKS ")]
        [InlineData("wrong", typeof(ProxyAuthenticationException), "نام کاربری یا رمز پراکسی رد شد.")]
        public async Task TestReportsAuthenticationAndConnectOutcome(string password, Type errorType, string message)
        {
            Exception error = await Record.ExceptionAsync(() => UpstreamProxyTester.TestDiscordConnectionAsync(_socks.Settings(password)));

            Assert.IsType(errorType, error);
            Assert.StartsWith(message, error.Message);
        }

        [Theory]
        [InlineData("discord.com", 443, "050100030B646973636F72642E636F6D01BB")]
        [InlineData("a", 65535, "0501000301" + "61" + "FFFF")]
        [InlineData("دیسکورد.com", 443, null)]
        [InlineData("", 443, null)]
        [InlineData("discord.com", 0, null)]
        public void DomainConnectRequestFraming(string host, int port, string expectedHex)
        {
            byte[] request = null;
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
