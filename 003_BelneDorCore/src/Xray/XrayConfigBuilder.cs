/*
 * Turns a validated ProxyProfile into a compact Xray JSON configuration with logging off, one or
 * two loopback SOCKS inbounds and a single upstream outbound. The three-argument BuildUtf8 does
 * the work: it checks every input first, then streams the log, inbounds and outbound sections in
 * that order through one Utf8JsonWriter into a MemoryStream. The other entry points delegate to
 * it, and Build decodes the bytes to a string. Because the output can carry credentials, the
 * stream's buffer and Build's intermediate array are wiped once their contents are copied out.
 */
using BelneDor.Core.Models;
using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;

namespace BelneDor.Core.Xray;

public sealed class XrayConfigBuilder
{
    public string Build(ProxyProfile profile, int localSocksPort)
    {
        byte[] utf8 = BuildUtf8(profile, localSocksPort);

        try
        {
            return System.Text.Encoding.UTF8.GetString(utf8);
        }
        finally
        {
            // Runs even if decoding throws; the returned string is a separate copy, so clearing
            // the array leaves it intact.
            Array.Clear(utf8);
        }
    }

    public byte[] BuildUtf8(ProxyProfile profile, int localSocksPort)
    {
        return BuildUtf8(profile, localSocksPort, authenticatedInbound: null);
    }

    public byte[] BuildUtf8(
        ProxyProfile profile,
        int localSocksPort,
        AuthenticatedSocksInbound? authenticatedInbound)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // The profile's own checks run before any output is written, so a rejected profile
        // produces no partial JSON.
        profile.Validate();
        if (localSocksPort is < 1 or > 65535)
            throw new ArgumentOutOfRangeException(nameof(localSocksPort));

        authenticatedInbound?.Validate();
        // A null inbound lifts the comparison to null, which never equals an int, so only a real
        // clash throws, e.g. both ports 1080.
        if (authenticatedInbound?.Port == localSocksPort)
        {
            throw new ArgumentException(
                "Loopback SOCKS inbounds must use distinct ports.",
                nameof(authenticatedInbound));
        }

        using var output = new MemoryStream();
        // The inner using block disposes the writer, flushing its pending bytes into the stream
        // before ToArray copies them; reading the stream inside the block could miss buffered
        // output.
        using (var writer = new Utf8JsonWriter(
                   output,
                   new JsonWriterOptions { Indented = false }))
        {
            writer.WriteStartObject();
            WriteLog(writer);
            WriteInbounds(writer, localSocksPort, authenticatedInbound);
            WriteOutbound(writer, profile);
            writer.WriteEndObject();
        }

        byte[] result = output.ToArray();
        // ToArray returned a copy, so the stream's own buffer still holds the JSON, credentials
        // included; the written range from Offset for Length bytes is zeroed.
        if (output.TryGetBuffer(out ArraySegment<byte> buffer) && buffer.Array is not null)
        {
            CryptographicOperations.ZeroMemory(
                buffer.Array.AsSpan(buffer.Offset, checked((int)output.Length)));
        }

        return result;
    }

    private static void WriteLog(Utf8JsonWriter writer)
    {
        // All Xray logging, including DNS logging, is switched off.
        writer.WritePropertyName("log");
        writer.WriteStartObject();
        writer.WriteString("access", "none");
        writer.WriteString("error", "none");
        writer.WriteString("loglevel", "none");
        writer.WriteBoolean("dnsLog", false);
        writer.WriteEndObject();
    }

    private static void WriteInbounds(
        Utf8JsonWriter writer,
        int applicationPort,
        AuthenticatedSocksInbound? authenticatedInbound)
    {
        writer.WritePropertyName("inbounds");
        writer.WriteStartArray();

        // The application inbound is always first and unauthenticated; the credential-protected
        // one follows only when supplied.
        WriteSocksInbound(writer, "belnedor-app-socks", applicationPort, null);
        if (authenticatedInbound is not null)
        {
            WriteSocksInbound(
                writer,
                "belnedor-internal-socks",
                authenticatedInbound.Port,
                authenticatedInbound);
        }

        writer.WriteEndArray();
    }

    private static void WriteSocksInbound(
        Utf8JsonWriter writer,
        string tag,
        int port,
        AuthenticatedSocksInbound? credentials)
    {
        writer.WriteStartObject();
        writer.WriteString("tag", tag);
        writer.WriteString("listen", "127.0.0.1");
        writer.WriteNumber("port", port);
        writer.WriteString("protocol", "socks");

        writer.WritePropertyName("settings");
        writer.WriteStartObject();
        // Only the authenticated inbound gets an accounts array, holding exactly one user/pass
        // pair.
        writer.WriteString("auth", credentials is null ? "noauth" : "password");
        if (credentials is not null)
        {
            writer.WritePropertyName("accounts");
            writer.WriteStartArray();
            writer.WriteStartObject();
            writer.WriteString("user", credentials.Username);
            writer.WriteString("pass", credentials.Password);
            writer.WriteEndObject();
            writer.WriteEndArray();
        }
        // UDP is enabled for the no-auth application inbound and disabled for the credentialed
        // one.
        writer.WriteBoolean("udp", credentials is null);
        writer.WriteString("ip", "127.0.0.1");
        writer.WriteEndObject();

        writer.WriteEndObject();
    }

    private static void WriteOutbound(Utf8JsonWriter writer, ProxyProfile profile)
    {
        writer.WritePropertyName("outbounds");
        writer.WriteStartArray();
        writer.WriteStartObject();
        writer.WriteString("tag", "belnedor-upstream");
        // Any protocol other than Vless, Vmess or Http, Socks5 included, is written as "socks".
        writer.WriteString(
            "protocol",
            profile.Protocol switch
            {
                ProxyProtocol.Vless => "vless",
                ProxyProtocol.Vmess => "vmess",
                ProxyProtocol.Http => "http",
                _ => "socks"
            });

        writer.WritePropertyName("settings");
        writer.WriteStartObject();
        writer.WriteString("address", profile.Host);
        writer.WriteNumber("port", profile.Port);
        if (profile.Protocol is ProxyProtocol.Socks5 or ProxyProtocol.Http)
        {
            // An empty AuthenticationId omits both user and pass; a non-empty one writes pass even
            // if Password is empty.
            if (profile.AuthenticationId.Length > 0)
            {
                writer.WriteString("user", profile.AuthenticationId);
                writer.WriteString("pass", profile.Password);
            }
        }
        else
        {
            // Encryption is written as "encryption" for Vless and as "security" for every other
            // protocol reaching this branch.
            writer.WriteString("id", profile.AuthenticationId);
            if (profile.Protocol == ProxyProtocol.Vless)
            {
                writer.WriteString("encryption", profile.Encryption);
                if (profile.Flow.Length > 0)
                    writer.WriteString("flow", profile.Flow);
            }
            else
            {
                writer.WriteString("security", profile.Encryption);
            }
        }
        writer.WriteEndObject();

        // Stream settings are written only for Vless and Vmess; SOCKS and HTTP outbounds get none.
        if (profile.Protocol is ProxyProtocol.Vless or ProxyProtocol.Vmess)
            WriteStreamSettings(writer, profile);

        writer.WriteEndObject();
        writer.WriteEndArray();
    }

    private static void WriteStreamSettings(Utf8JsonWriter writer, ProxyProfile profile)
    {
        writer.WritePropertyName("streamSettings");
        writer.WriteStartObject();
        // Any transport other than WebSocket becomes "raw", and any security other than Tls
        // becomes "none".
        writer.WriteString(
            "network",
            profile.Transport == TransportKind.WebSocket ? "websocket" : "raw");
        writer.WriteString(
            "security",
            profile.Security == TransportSecurity.Tls ? "tls" : "none");

        if (profile.Transport == TransportKind.WebSocket)
        {
            writer.WritePropertyName("wsSettings");
            writer.WriteStartObject();
            writer.WriteString("path", profile.WebSocketPath);
            if (profile.WebSocketHost.Length > 0)
                writer.WriteString("host", profile.WebSocketHost);
            writer.WriteEndObject();
        }

        if (profile.Security == TransportSecurity.Tls)
        {
            writer.WritePropertyName("tlsSettings");
            writer.WriteStartObject();
            if (profile.ServerName.Length > 0)
                writer.WriteString("serverName", profile.ServerName);
            // Certificate checking is never relaxed, whatever the profile contains.
            writer.WriteBoolean("allowInsecure", false);
            if (profile.Fingerprint.Length > 0)
                writer.WriteString("fingerprint", profile.Fingerprint);
            // Entries are trimmed and blanks dropped, so " h2, ,http/1.1" gives ["h2","http/1.1"],
            // and a blank string omits alpn entirely.
            string[] alpn = profile.Alpn.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            if (alpn.Length > 0)
            {
                writer.WritePropertyName("alpn");
                writer.WriteStartArray();
                foreach (string value in alpn) writer.WriteStringValue(value);
                writer.WriteEndArray();
            }
            writer.WriteEndObject();
        }

        writer.WriteEndObject();
    }
}
