using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using BelneDor.Core.Models;
using BelneDor.Core.Parsing;

namespace BelneDor.Tests.Core;

public sealed class TunnelConfigurationParserTests
{
    private static string OpenVpn(string extra = "")
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var ca = new CertificateRequest("CN=Test CA", key, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        return $"client\ndev tun\nproto udp\nremote vpn.example.com 1194\nremote-cert-tls server\n{extra}\n<ca>\n{ca.ExportCertificatePem()}\n</ca>\n";
    }

    private static string WireGuard(string extra = "")
    {
        static string Key() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        return $"[Interface]\nPrivateKey = {Key()}\nAddress = 10.8.0.2/32\n{extra}\n[Peer]\nPublicKey = {Key()}\nAllowedIPs = 0.0.0.0/0\nEndpoint = wg.example.com:51820\n";
    }

    [Fact]
    public void OpenVpnAndWireGuardClientsBecomeBrokerProfiles()
    {
        var parser = new TunnelConfigurationParser();

        var openVpn = parser.ParseOpenVpn(Encoding.UTF8.GetBytes(OpenVpn()), "Office");
        var wireGuard = parser.ParseWireGuard(Encoding.UTF8.GetBytes(WireGuard()), "Home");

        Assert.Equal((TunnelProtocol.OpenVpn, ProtocolCapabilityState.NeedsBroker), (openVpn.Protocol, openVpn.Capability));
        Assert.Equal("vpn.example.com:1194 (udp)", Assert.Single(openVpn.Endpoints).ToString());
        Assert.Equal(TunnelProtocol.WireGuard, wireGuard.Protocol);
        Assert.Equal("wg.example.com:51820 (udp)", Assert.Single(wireGuard.Endpoints).ToString());
        // A stored profile passes the same rules again.
        Assert.Equal(wireGuard.Id, parser.RevalidateStored(wireGuard).Id);
    }

    [Theory]
    [InlineData(false, "up /tmp/hook.sh", "unsafe_directive")]
    [InlineData(false, "comp-lzo", "compression_rejected")]
    [InlineData(false, "ca /etc/ca.pem", "external_key_material")]
    [InlineData(true, "PostUp = iptables -F", "unsafe_directive")]
    public void ClientFilesThatRunCodeOrReadLocalFilesAreRefused(bool wireGuard, string extra, string code)
    {
        var parser = new TunnelConfigurationParser();
        var bytes = Encoding.UTF8.GetBytes(wireGuard ? WireGuard(extra) : OpenVpn(extra));

        var error = Assert.Throws<TunnelConfigurationException>(
            () => wireGuard ? parser.ParseWireGuard(bytes, "Tunnel") : parser.ParseOpenVpn(bytes, "Tunnel"));

        Assert.Equal(code, error.Code);
    }
}
