/*
 * Checks that the upstream proxy accepts the credentials and opens CONNECT tunnels to two fixed
 * hosts on port 443, stopping at the first failure. Each host gets its own connection, which the
 * using block closes once the reply is read, and no data is sent through the tunnel.
 */
using System;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace DiscordProxyLauncher
{
    internal static class UpstreamProxyTester
    {
        public static async Task TestDiscordConnectionAsync(ProxySettings settings)
        {
            settings.Validate();
            await TestDestinationAsync(settings, "discord.com").ConfigureAwait(false);
            await TestDestinationAsync(settings, "updates.discord.com").ConfigureAwait(false);
        }

        private static async Task TestDestinationAsync(ProxySettings settings, string host)
        {
            using (TcpClient client = await Socks5Protocol.ConnectAndAuthenticateUpstreamAsync(settings).ConfigureAwait(false))
            {
                NetworkStream stream = client.GetStream();
                byte[] request = Socks5Protocol.CreateDomainConnectRequest(host, 443);
                await Socks5Protocol.WriteAsync(stream, request, Socks5Protocol.HandshakeTimeoutMilliseconds).ConfigureAwait(false);
                SocksReply reply = await Socks5Protocol.ReadReplyAsync(stream).ConfigureAwait(false);
                // Any non-zero SOCKS reply code counts as failure, and the code is included in the
                // message.
                if (reply.ReplyCode != 0x00)
                {
                    throw new ProxyProtocolException("پراکسی اتصال به " + host + " را رد کرد (کد SOCKS " + reply.ReplyCode + ").");
                }
            }
        }
    }
}
