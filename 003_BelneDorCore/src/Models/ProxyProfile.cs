/*
 * Holds one proxy server's settings for JSON storage; display-only properties are excluded from
 * serialization. Validate checks the name and host, the port range, and then protocol-specific
 * credentials. VLESS/VMess need a UUID, and VLESS also needs a non-blank encryption value. Other
 * protocols need either no credentials or both a username and password of 1 to 255 UTF-8 bytes
 * each. WebSocket fields are checked only for that transport, followed by the optional TLS fields
 * and the fingerprint allow-list. Each failure throws ProfileValidationException with a code and a
 * localized message.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Serialization;

namespace BelneDor.Core.Models;

public sealed class ProxyProfile
{
  /// <summary>
  /// The empty string is listed, so an unset fingerprint passes. Matching is case-sensitive, so
  /// "Chrome" is rejected.
  /// </summary>
  private static readonly HashSet<string> AllowedFingerprints = new(StringComparer.Ordinal)
  {
    string.Empty, "chrome", "firefox", "safari", "ios", "android", "edge", "360", "qq", "random", "randomized"
  };

  public Guid Id { get; set; } = Guid.NewGuid();
  public string Name { get; set; } = "Proxy";
  public ProxyProtocol Protocol { get; set; } = ProxyProtocol.Socks5;
  public string Host { get; set; } = string.Empty;
  public int Port { get; set; }
  public string AuthenticationId { get; set; } = string.Empty;
  public string Password { get; set; } = string.Empty;
  public string Encryption { get; set; } = "none";
  public string Flow { get; set; } = string.Empty;
  public TransportKind Transport { get; set; } = TransportKind.Tcp;
  public TransportSecurity Security { get; set; } = TransportSecurity.None;
  public string WebSocketPath { get; set; } = "/";
  public string WebSocketHost { get; set; } = string.Empty;
  public string ServerName { get; set; } = string.Empty;
  public string Fingerprint { get; set; } = string.Empty;
  public string Alpn { get; set; } = string.Empty;
  public bool IsCloudSynced { get; set; }
  public DateTimeOffset? CloudUpdatedAt { get; set; }

  [JsonIgnore]
  public string ProtocolLabel => Protocol switch
  {
    ProxyProtocol.Vless => "VLESS",
    ProxyProtocol.Vmess => "VMess",
    ProxyProtocol.Http => "HTTP",
    _ => "SOCKS5",
  };

  [JsonIgnore]
  public string TransportLabel => Protocol is ProxyProtocol.Vless or ProxyProtocol.Vmess
    ? Transport == TransportKind.WebSocket ? "WebSocket" : "RAW / TCP"
    : "TCP";

  [JsonIgnore]
  public string SecurityLabel => Protocol is ProxyProtocol.Vless or ProxyProtocol.Vmess
    ? Security == TransportSecurity.Tls ? "TLS" : "بدون TLS"
    : ProtocolLabel;

  [JsonIgnore]
  public string EndpointLabel => $"{Host}:{Port}";

  [JsonIgnore]
  public bool HasSecurityWarning => Protocol is ProxyProtocol.Http or ProxyProtocol.Socks5 || IsBlockedInsecureVless;

  [JsonIgnore]
  public bool IsBlockedInsecureVless => Protocol == ProxyProtocol.Vless
                                        && Security == TransportSecurity.None
                                        && string.Equals(Encryption, "none", StringComparison.Ordinal)
                                        && !IsPrivateHost(Host);

  public void Validate()
  {
    // Checks run in order and the first failure throws, so a caller sees one error code at a time.
    ValidatePresentation(Name, nameof(Name), 80, false);
    ValidatePresentation(Host, nameof(Host), 253, false);
    // A host is rejected only when both the URI host-name check and IP parsing fail.
    if (Uri.CheckHostName(Host) == UriHostNameType.Unknown && !IPAddress.TryParse(Host, out _))
      throw new ProfileValidationException("invalid_host", "آدرس سرور معتبر نیست.");
    if (Port is < 1 or > 65535) throw new ProfileValidationException("invalid_port", "پورت باید بین ۱ و ۶۵۵۳۵ باشد.");
    if (Protocol is ProxyProtocol.Vless or ProxyProtocol.Vmess)
    {
      if (!Guid.TryParse(AuthenticationId, out _)) throw new ProfileValidationException("invalid_uuid", "شناسهٔ VLESS/VMess باید UUID معتبر باشد.");
      if (Protocol == ProxyProtocol.Vless && string.IsNullOrWhiteSpace(Encryption))
        throw new ProfileValidationException("missing_encryption", "مقدار encryption برای VLESS الزامی است.");
    }
    else ValidateProxyCredentials();
    // The WebSocket path and host are validated only when WebSocket transport is selected.
    // Otherwise they may hold any value.
    if (Transport == TransportKind.WebSocket)
    {
      ValidatePresentation(WebSocketPath, nameof(WebSocketPath), 2048, false);
      if (!WebSocketPath.StartsWith("/", StringComparison.Ordinal)) throw new ProfileValidationException("invalid_ws_path", "مسیر WebSocket باید با / شروع شود.");
      ValidatePresentation(WebSocketHost, nameof(WebSocketHost), 253, true);
    }
    ValidatePresentation(ServerName, nameof(ServerName), 253, true);
    ValidatePresentation(Flow, nameof(Flow), 80, true);
    ValidatePresentation(Alpn, nameof(Alpn), 80, true);
    if (!AllowedFingerprints.Contains(Fingerprint)) throw new ProfileValidationException("unsupported_fingerprint", "اثر انگشت TLS پشتیبانی نمی\u200Cشود.");
    // The SNI is optional. Its syntax is checked only when TLS is on and a name is given.
    if (Security == TransportSecurity.Tls && ServerName.Length > 0 && Uri.CheckHostName(ServerName) == UriHostNameType.Unknown && !IPAddress.TryParse(ServerName, out _))
      throw new ProfileValidationException("invalid_sni", "SNI معتبر نیست.");
  }

  private void ValidateProxyCredentials()
  {
    bool hasUsername = AuthenticationId.Length > 0;
    bool hasPassword = Password.Length > 0;
    // The username and password must be both present or both absent. An empty pair means no
    // authentication and returns early.
    if (hasUsername != hasPassword)
      throw new ProfileValidationException("incomplete_proxy_auth", "نام کاربری و رمز پروکسی باید با هم وارد شوند.");
    if (!hasUsername) return;
    // The limits are counted in UTF-8 bytes, not characters. A 100-character name made of 3-byte
    // characters is 300 bytes and fails.
    int usernameBytes = System.Text.Encoding.UTF8.GetByteCount(AuthenticationId);
    int passwordBytes = System.Text.Encoding.UTF8.GetByteCount(Password);
    if (usernameBytes is < 1 or > 255 || passwordBytes is < 1 or > 255)
      throw new ProfileValidationException("invalid_proxy_auth", "نام کاربری و رمز پروکسی باید حداکثر ۲۵۵ بایت باشند.");
  }

  /// <summary>
  /// maxLength counts UTF-16 chars. allowEmpty only skips the blank check, so whitespace-only text
  /// passes when it is set. The error code comes from the field name, for example "WebSocketPath"
  /// gives "invalid_websocketpath".
  /// </summary>
  public static void ValidatePresentation(string value, string field, int maxLength, bool allowEmpty)
  {
    if ((!allowEmpty && string.IsNullOrWhiteSpace(value)) || value.Length > maxLength)
      throw new ProfileValidationException("invalid_" + field.ToLowerInvariant(), "یکی از فیلدهای پروفایل معتبر نیست.");
    foreach (char c in value)
      if (char.IsControl(c) || IsBidiControl(c)) throw new ProfileValidationException("unsafe_text", "متن پروفایل شامل نویسهٔ کنترلی غیرمجاز است.");
  }

  /// <summary>
  /// Covers the Arabic letter mark, the left-to-right and right-to-left marks, the embeddings and
  /// overrides U+202A to U+202E, and the isolates U+2066 to U+2069. These are format characters,
  /// which char.IsControl does not report.
  /// </summary>
  private static bool IsBidiControl(char value) => value is '\u061C' or '\u200E' or '\u200F' or (>= '\u202A' and <= '\u202E') or (>= '\u2066' and <= '\u2069');

  private static bool IsPrivateHost(string host)
  {
    if (host.EndsWith(".local", StringComparison.OrdinalIgnoreCase) || host.EndsWith(".lan", StringComparison.OrdinalIgnoreCase)) return true;
    if (!IPAddress.TryParse(host, out IPAddress? address)) return false;
    if (IPAddress.IsLoopback(address) || address.IsIPv6LinkLocal || address.IsIPv6SiteLocal) return true;
    byte[] b = address.GetAddressBytes();
    // && binds tighter than ||, so each two-byte range check forms its own group.
    if (address.AddressFamily == AddressFamily.InterNetwork)
      return b[0] == 10 || b[0] == 127 || b[0] == 172 && b[1] >= 16 && b[1] <= 31 || b[0] == 192 && b[1] == 168 || b[0] == 169 && b[1] == 254;
    return b.Length == 16 && (b[0] & 0xFE) == 0xFC;
  }
}
