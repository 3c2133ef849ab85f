using System.Text.Json;
using BelneDor.Core.Models;
using BelneDor.Core.Parsing;
using BelneDor.Core.Xray;

namespace BelneDor.Tests.Core;

public sealed class ProxyLinkParserTests
{
    private const string Id = "3f2504e0-4f89-41d3-9a0c-0305e82c3301";

    [Fact]
    public void VlessLinkBecomesValidatedProfile()
    {
        var profile = new ProxyLinkParser().Parse(
            $"vless://{Id}@proxy.example.com:443?type=ws&security=tls&sni=proxy.example.com&path=%2Fws#Home");

        Assert.Equal((ProxyProtocol.Vless, TransportKind.WebSocket, TransportSecurity.Tls), (profile.Protocol, profile.Transport, profile.Security));
        Assert.Equal(("proxy.example.com", 443, "/ws", "Home"), (profile.Host, profile.Port, profile.WebSocketPath, profile.Name));
        Assert.False(profile.HasSecurityWarning);
    }

    [Fact]
    public void WebSocketProfileSelectsItsTransportInTheCoreConfig()
    {
        var profile = new ProxyLinkParser().Parse(
            $"vless://{Id}@proxy.example.com:443?type=ws&security=tls&sni=proxy.example.com&path=%2Fws");

        using var config = JsonDocument.Parse(new XrayConfigBuilder().Build(profile, 1080));
        var stream = config.RootElement.GetProperty("outbounds")[0].GetProperty("streamSettings");

        Assert.Equal("websocket", stream.GetProperty("network").GetString());
        Assert.Equal("/ws", stream.GetProperty("wsSettings").GetProperty("path").GetString());
    }

    [Theory]
    [InlineData("vless://" + Id + "@proxy.example.com:443?encryption=aes-128-gcm", "unsupported_vless_encryption")]
    [InlineData("vless://" + Id + "@proxy.example.com:443?type=grpc", "unsupported_transport")]
    [InlineData("vless://" + Id + "@proxy.example.com:443?type=ws&type=tcp", "duplicate_query_field")]
    [InlineData("ftp://proxy.example.com:21", "unsupported_scheme")]
    public void UnsupportedOrMalformedLinksAreRefused(string link, string code)
    {
        var error = Assert.Throws<ProxyLinkParseException>(() => new ProxyLinkParser().Parse(link));

        Assert.Equal(code, error.Code);
    }
}
