/*
 * Turns a pasted proxy link into a checked ProxyProfile and rejects anything outside a narrow set
 * of accepted shapes. Parse trims the text and checks its size, then picks a parser by scheme
 * prefix: VLESS or VMess in URL form, VMess as base64 JSON, HTTP, or SOCKS5 (including Telegram
 * share links). Every successful result then goes through profile.Validate(). The URL parsers
 * share ParseQuery, DecodeComponent and RejectUnknown, while the JSON path runs DecodeBase64, then
 * ValidateFlatUniqueJson, then typed JsonElement getters. Failures found here are thrown as
 * ProxyLinkParseException with a short code and a Persian message, and the methods keep no state
 * between calls.
 */
using System.Buffers;
using System.Globalization;
using System.Text;
using System.Text.Json;
using BelneDor.Core.Models;

namespace BelneDor.Core.Parsing;

/// <summary>Strict, bounded parser for user supplied proxy links.</summary>
public sealed class ProxyLinkParser
{
    /// <summary>
    /// 64 KiB cap used for the trimmed link, for each percent-decoded component, and for both the
    /// base64 payload and its decoded bytes.
    /// </summary>
    private const int MaximumLinkCharacters = 64 * 1024;

    /// <summary>
    /// No BOM, and throwOnInvalidBytes is true, so malformed UTF-8 raises DecoderFallbackException,
    /// which the decoders turn into invalid_utf8.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    public ProxyProfile Parse(string? input)
    {
        // A null input becomes empty and is then rejected as invalid_size, the same as blank
        // input.
        var linkText = (input ?? string.Empty).Trim();
        if (linkText.Length is <= 0 or > MaximumLinkCharacters)
            throw Error("invalid_size", "طول لینک پروکسی معتبر نیست.");
        // The whole link goes through the model's presentation check before any scheme is
        // inspected.
        ProxyProfile.ValidatePresentation(
            linkText, "link", MaximumLinkCharacters, allowEmpty: false);
        var profile = linkText switch
        {
            _ when linkText.StartsWith("vless://", StringComparison.OrdinalIgnoreCase) =>
                ParseUrlProfile(linkText, ProxyProtocol.Vless),
            _ when linkText.StartsWith("vmess://", StringComparison.OrdinalIgnoreCase) =>
                ParseVmess(linkText),
            _ when linkText.StartsWith("http://", StringComparison.OrdinalIgnoreCase) =>
                ParseHttp(linkText),
            _ when IsTelegramSocksLink(linkText) ||
                   linkText.StartsWith("socks5://", StringComparison.OrdinalIgnoreCase) =>
                ParseSocks(linkText),
            _ => throw Error("unsupported_scheme", "فرمت لینک پشتیبانی نمی‌شود.")
        };
        // Runs for every branch, so each parser only has to produce a structurally filled profile.
        profile.Validate();
        return profile;
    }

    /// <summary>
    /// Accepts two VMess shapes: the URL form, which has user info before '@', and the
    /// base64-encoded JSON object form.
    /// </summary>
    private static ProxyProfile ParseVmess(string link)
    {
        var payload = link["vmess://".Length..];
        // A '@' in the payload marks the URL form, which is parsed like VLESS but with VMess
        // cipher rules.
        if (payload.Contains('@')) return ParseUrlProfile(link, ProxyProtocol.Vmess);

        var decoded = DecodeBase64(payload);
        try
        {
            // Rejects duplicate top-level keys and any nesting before the document is built, so
            // each lookup below sees exactly one value per field.
            ValidateFlatUniqueJson(decoded);
            using var document = JsonDocument.Parse(decoded, new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 4
            });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw Error("invalid_vmess_json", "ساختار VMess معتبر نیست.");
            // This is a closed list of keys, and any other top-level key fails as
            // unsupported_vmess_field.
            var allowedFields = new HashSet<string>(StringComparer.Ordinal)
            {
                "v", "ps", "add", "port", "id", "aid", "scy", "net", "type", "host",
                "path", "tls", "sni", "fp", "alpn"
            };
            foreach (var property in root.EnumerateObject())
            {
                if (!allowedFields.Contains(property.Name))
                    throw Error("unsupported_vmess_field",
                        "فیلد VMess پشتیبانی نمی‌شود: " + property.Name);
            }
            // An absent or null aid counts as 0. A numeric string such as "0" is also accepted,
            // and any non-zero value is refused.
            if (GetOptionalInt(root, "aid", 0) != 0)
                throw Error("legacy_alter_id",
                    "پروفایل‌های قدیمی VMess با alterId غیرصفر پشتیبانی نمی‌شوند.");
            // net defaults to tcp. A numeric value would come back as raw text and then fail in
            // ParseTransport.
            var transport = ParseTransport(GetOptionalString(root, "net", "tcp"));
            var security = GetOptionalString(root, "tls", string.Empty);
            var profile = new ProxyProfile
            {
                Protocol = ProxyProtocol.Vmess,
                Name = CleanName(GetOptionalString(root, "ps", "VMess"), "VMess"),
                Host = GetRequiredString(root, "add"),
                Port = GetRequiredInt(root, "port"),
                AuthenticationId = GetRequiredString(root, "id"),
                Encryption = ParseVmessCipher(GetOptionalString(root, "scy", "auto")),
                Transport = transport,
                Security = ParseSecurity(security),
                WebSocketHost = GetOptionalString(root, "host", string.Empty),
                WebSocketPath = NormalizePath(GetOptionalString(root, "path", "/")),
                ServerName = GetOptionalString(root, "sni", string.Empty),
                Fingerprint = GetOptionalString(root, "fp", string.Empty),
                Alpn = GetOptionalString(root, "alpn", string.Empty)
            };
            // The header type is checked after the profile is built but before it is returned, so
            // a custom header still fails the whole parse.
            var header = GetOptionalString(root, "type", "none");
            if (header is not ("" or "none"))
                throw Error("unsupported_header", "هدر سفارشی TCP در این نسخه پشتیبانی نمی‌شود.");
            return profile;
        }
        catch (JsonException)
        {
            // JsonException from either the pre-scan reader or JsonDocument is reported as
            // invalid_vmess_json. ProxyLinkParseException thrown inside the try is not a
            // JsonException, so it passes through unchanged.
            throw Error("invalid_vmess_json", "JSON لینک VMess معتبر نیست.");
        }
        finally { Array.Clear(decoded); }
    }

    private static ProxyProfile ParseUrlProfile(string link, ProxyProtocol protocol)
    {
        // The scheme must match the requested protocol, so this method never accepts a VLESS link
        // as VMess or the reverse.
        if (!Uri.TryCreate(link, UriKind.Absolute, out var uri) ||
            !string.Equals(uri.Scheme, protocol == ProxyProtocol.Vless ? "vless" : "vmess",
                StringComparison.OrdinalIgnoreCase))
        {
            throw Error("invalid_uri", "لینک پروکسی معتبر نیست.");
        }
        // For these schemes Uri has no default port, so a link without an explicit port reports -1
        // and fails here.
        if (uri.Port is < 1 or > 65535 || string.IsNullOrWhiteSpace(uri.IdnHost))
            throw Error("invalid_endpoint", "آدرس یا پورت پروکسی معتبر نیست.");
        // The user info is the bare identifier. A ':' would mean a user:password pair, which these
        // protocols do not use.
        var identity = DecodeComponent(uri.UserInfo);
        if (identity.Contains(':', StringComparison.Ordinal))
            throw Error("invalid_userinfo", "شناسهٔ پروفایل معتبر نیست.");
        var query = ParseQuery(uri.Query);
        var allowed = new HashSet<string>(StringComparer.Ordinal)
        {
            "type", "security", "encryption", "sni", "host", "path", "fp", "alpn",
            "flow", "headerType", "packetEncoding"
        };
        RejectUnknown(query, allowed);
        // packetEncoding is allowed only on VLESS and only with the exact value xudp. On VMess any
        // value fails.
        if (query.TryGetValue("packetEncoding", out var packetEncoding) &&
            (protocol != ProxyProtocol.Vless || packetEncoding != "xudp"))
        {
            throw Error("unsupported_packet_encoding",
                "فقط کدگذاری xudp برای VLESS پشتیبانی می‌شود.");
        }
        var transport = ParseTransport(Get(query, "type", "tcp"));
        var security = ParseSecurity(Get(query, "security", "none"));
        // For VLESS the raw value is kept and must equal "none" below. For VMess it is mapped
        // through the cipher list, with "auto" as the default.
        var encryption = protocol == ProxyProtocol.Vless
            ? Get(query, "encryption", "none")
            : ParseVmessCipher(Get(query, "encryption", "auto"));
        if (protocol == ProxyProtocol.Vless &&
            !string.Equals(encryption, "none", StringComparison.Ordinal))
            throw Error("unsupported_vless_encryption",
                "VLESS Encryption پیشرفته هنوز در این نسخه فعال نیست.");
        var header = Get(query, "headerType", "none");
        if (header is not ("" or "none"))
            throw Error("unsupported_header", "هدر سفارشی TCP در این نسخه پشتیبانی نمی‌شود.");
        return new ProxyProfile
        {
            Protocol = protocol,
            Name = CleanName(uri.Fragment.Length > 1 ? DecodeComponent(uri.Fragment[1..]) :
                protocol == ProxyProtocol.Vless ? "VLESS" : "VMess", protocol.ToString()),
            Host = uri.IdnHost,
            Port = uri.Port,
            AuthenticationId = identity,
            Encryption = encryption,
            Transport = transport,
            Security = security,
            ServerName = Get(query, "sni", string.Empty),
            WebSocketHost = Get(query, "host", string.Empty),
            WebSocketPath = NormalizePath(Get(query, "path", "/")),
            Fingerprint = Get(query, "fp", string.Empty),
            Alpn = Get(query, "alpn", string.Empty),
            Flow = Get(query, "flow", string.Empty)
        };
    }

    private static ProxyProfile ParseSocks(string link)
    {
        if (link.StartsWith("socks5://", StringComparison.OrdinalIgnoreCase))
        {
            // An absent port shows up as -1 for socks5, so it fails the range check.
            if (!Uri.TryCreate(link, UriKind.Absolute, out var socksUri) ||
                socksUri.Port is < 1 or > 65535)
            {
                throw Error("invalid_socks_uri", "لینک SOCKS5 معتبر نیست.");
            }
            var accountName = string.Empty;
            var accountPassword = string.Empty;
            if (socksUri.UserInfo.Length > 0)
            {
                // The split is at the first ':', so "a:b:c" gives user "a" and password "b:c". A
                // user with no ':' is refused as incomplete_socks_auth.
                var separator = socksUri.UserInfo.IndexOf(':');
                if (separator < 0)
                    throw Error("incomplete_socks_auth", "نام کاربری و رمز SOCKS5 باید با هم وارد شوند.");
                accountName = DecodeComponent(socksUri.UserInfo[..separator]);
                accountPassword = DecodeComponent(socksUri.UserInfo[(separator + 1)..]);
            }
            return new ProxyProfile
            {
                Protocol = ProxyProtocol.Socks5,
                Name = CleanName(socksUri.Fragment.Length > 1
                    ? DecodeComponent(socksUri.Fragment[1..]) : "SOCKS5", "SOCKS5"),
                Host = socksUri.IdnHost,
                Port = socksUri.Port,
                AuthenticationId = accountName,
                Password = accountPassword
            };
        }
        // Telegram form: only the query is read, and host, path and fragment are ignored.
        if (!Uri.TryCreate(link, UriKind.Absolute, out var uri))
            throw Error("invalid_socks_uri", "لینک SOCKS5 معتبر نیست.");
        var query = ParseQuery(uri.Query);
        RejectUnknown(query, new HashSet<string>(StringComparer.Ordinal)
        { "server", "port", "user", "pass" });
        return new ProxyProfile
        {
            Protocol = ProxyProtocol.Socks5,
            Name = "SOCKS5",
            Host = Require(query, "server"),
            Port = ParsePort(Require(query, "port")),
            AuthenticationId = Get(query, "user", string.Empty),
            Password = Get(query, "pass", string.Empty)
        };
    }

    private static ProxyProfile ParseHttp(string link)
    {
        if (!Uri.TryCreate(link, UriKind.Absolute, out var uri) ||
            !string.Equals(uri.Scheme, "http", StringComparison.OrdinalIgnoreCase) ||
            uri.Port is < 1 or > 65535 || string.IsNullOrWhiteSpace(uri.IdnHost) ||
            uri.AbsolutePath is not "" and not "/" || uri.Query.Length > 0)
        {
            throw Error("invalid_http_proxy_uri", "لینک پروکسی HTTP معتبر نیست.");
        }
        var username = string.Empty;
        var password = string.Empty;
        if (uri.UserInfo.Length > 0)
        {
            // This uses the same split rule as SOCKS5: a username without a ':' is an error, and
            // the password may itself contain ':'.
            var separator = uri.UserInfo.IndexOf(':');
            if (separator < 0)
                throw Error("incomplete_proxy_auth", "نام کاربری و رمز پروکسی باید با هم وارد شوند.");
            username = DecodeComponent(uri.UserInfo[..separator]);
            password = DecodeComponent(uri.UserInfo[(separator + 1)..]);
        }
        return new ProxyProfile
        {
            Protocol = ProxyProtocol.Http,
            Name = CleanName(uri.Fragment.Length > 1 ? DecodeComponent(uri.Fragment[1..]) : "HTTP", "HTTP"),
            Host = uri.IdnHost,
            Port = uri.Port,
            AuthenticationId = username,
            Password = password
        };
    }

    private static bool IsTelegramSocksLink(string link)
    {
        if (!Uri.TryCreate(link, UriKind.Absolute, out var uri)) return false;
        // && binds tighter than ||, so there are two alternatives: https on t.me or telegram.me
        // with path /socks, or the tg scheme with host socks.
        return string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase) &&
                   (string.Equals(uri.IdnHost, "t.me", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(uri.IdnHost, "telegram.me", StringComparison.OrdinalIgnoreCase)) &&
                   string.Equals(uri.AbsolutePath, "/socks", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(uri.Scheme, "tg", StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(uri.Host, "socks", StringComparison.OrdinalIgnoreCase);
    }

    private static Dictionary<string, string> ParseQuery(string queryText)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        // Uri.Query keeps the leading '?', and removing it leaves the raw pairs.
        var query = queryText.StartsWith('?') ? queryText[1..] : queryText;
        if (query.Length == 0) return values;
        // StringSplitOptions.None keeps empty segments, so "a=1&&b=2" or a trailing '&' fails as
        // empty_query_field.
        foreach (var pair in query.Split('&', StringSplitOptions.None))
        {
            if (pair.Length == 0)
                throw Error("empty_query_field", "پارامتر خالی در لینک مجاز نیست.");
            // A pair without '=' becomes a key with an empty value.
            var separator = pair.IndexOf('=');
            var key = DecodeComponent(separator < 0 ? pair : pair[..separator]);
            var value = DecodeComponent(separator < 0 ? string.Empty : pair[(separator + 1)..]);
            // Keys are compared after decoding, so "a=1&%61=2" counts as a duplicate. An empty
            // decoded key is refused as well.
            if (key.Length == 0 || !values.TryAdd(key, value))
                throw Error("duplicate_query_field", "پارامتر تکراری یا خالی در لینک مجاز نیست.");
        }
        return values;
    }

    private static string DecodeComponent(string input)
    {
        // One UTF-16 unit encodes to at most 3 UTF-8 bytes, and an escape turns 3 chars into 1
        // byte, so 4 bytes per char plus one always fits.
        var bytes = ArrayPool<byte>.Shared.Rent(input.Length * 4 + 1);
        try
        {
            var count = 0;
            for (var index = 0; index < input.Length; index++)
            {
                if (input[index] == '%')
                {
                    // Two characters must follow '%'. For example "%41" gives byte 0x41, while
                    // "%4" at the end of the text fails as invalid_escape.
                    if (index + 2 >= input.Length ||
                        !byte.TryParse(input.AsSpan(index + 1, 2), NumberStyles.HexNumber,
                            CultureInfo.InvariantCulture, out var value))
                    {
                        throw Error("invalid_escape", "کدگذاری درصدی لینک معتبر نیست.");
                    }
                    bytes[count++] = value;
                    index += 2;
                }
                else count += StrictUtf8.GetBytes(input.AsSpan(index, 1), bytes.AsSpan(count));
            }
            // Percent-decoded bytes must form valid UTF-8: "%C3%A9" gives é, but "%FF" alone
            // throws and becomes invalid_utf8.
            var result = StrictUtf8.GetString(bytes, 0, count);
            ProxyProfile.ValidatePresentation(
                result, "component", MaximumLinkCharacters, allowEmpty: true);
            return result;
        }
        catch (DecoderFallbackException)
        {
            throw Error("invalid_utf8", "متن لینک UTF-8 معتبر نیست.");
        }
        finally
        {
            // Cleared before going back to the shared pool, so decoded text such as passwords does
            // not stay in a buffer that other callers will rent.
            Array.Clear(bytes);
            ArrayPool<byte>.Shared.Return(bytes);
        }
    }

    private static byte[] DecodeBase64(string payload)
    {
        if (payload.Length is <= 0 or > MaximumLinkCharacters)
            throw Error("invalid_base64_size", "دادهٔ VMess بیش از حد بزرگ یا خالی است.");
        // Maps the URL-safe base64 alphabet to the standard one before decoding.
        var normalized = payload.Replace('-', '+').Replace('_', '/');
        // Pads to a multiple of 4. A length of 10 gives (4 - 2) % 4 = 2 '=' characters, and a
        // length of 8 gives 0. A length with remainder 1 gets three '=' characters, and decoding
        // that fails as invalid_base64.
        var padding = (4 - normalized.Length % 4) % 4;
        normalized += new string('=', padding);
        try
        {
            var decoded = Convert.FromBase64String(normalized);
            if (decoded.Length > MaximumLinkCharacters)
                throw Error("invalid_base64_size", "دادهٔ VMess بیش از حد بزرگ است.");
            // The decoded string is thrown away, because this call only checks that the bytes are
            // valid UTF-8 before the JSON readers see them.
            StrictUtf8.GetString(decoded);
            return decoded;
        }
        catch (FormatException)
        {
            throw Error("invalid_base64", "Base64 لینک VMess معتبر نیست.");
        }
        catch (DecoderFallbackException)
        {
            throw Error("invalid_utf8", "JSON لینک VMess UTF-8 معتبر نیست.");
        }
    }

    /// <summary>
    /// Makes one forward pass, with the root object at depth 1. Any object or array inside it
    /// raises the depth to 2 and fails. For example {"a":1,"a":2} fails as a duplicate, and
    /// {"a":{}} fails as nested. A top-level scalar passes here and is rejected later by the
    /// ValueKind check.
    /// </summary>
    private static void ValidateFlatUniqueJson(ReadOnlySpan<byte> json)
    {
        var reader = new Utf8JsonReader(json, new JsonReaderOptions
        {
            AllowTrailingCommas = false,
            CommentHandling = JsonCommentHandling.Disallow,
            MaxDepth = 4
        });
        var keys = new HashSet<string>(StringComparer.Ordinal);
        var depth = 0;
        string? propertyName = null;
        while (reader.Read())
        {
            switch (reader.TokenType)
            {
                case JsonTokenType.StartObject or JsonTokenType.StartArray: depth++; break;
                case JsonTokenType.EndObject or JsonTokenType.EndArray: depth--; break;
                case JsonTokenType.PropertyName when depth == 1:
                    propertyName = reader.GetString() ?? string.Empty;
                    if (!keys.Add(propertyName))
                        throw Error("duplicate_json_field", "فیلد تکراری در VMess مجاز نیست.");
                    break;
            }
            if (depth > 1)
                throw Error("nested_vmess_json", "ساختار تو‌در‌توی VMess پشتیبانی نمی‌شود.");
        }
    }

    /// <summary>
    /// Matching is case-sensitive, and an empty value maps to Raw, the same as tcp.
    /// </summary>
    private static TransportKind ParseTransport(string value) => value switch
    {
        "" or "tcp" or "raw" => TransportKind.Raw,
        "ws" or "websocket" => TransportKind.WebSocket,
        _ => throw Error("unsupported_transport", "فقط TCP/RAW و WebSocket پشتیبانی می‌شوند.")
    };

    private static TransportSecurity ParseSecurity(string value) => value switch
    {
        "" or "none" => TransportSecurity.None,
        "tls" => TransportSecurity.Tls,
        _ => throw Error("unsupported_security", "فقط TLS یا حالت بدون TLS پشتیبانی می‌شود.")
    };

    /// <summary>
    /// An empty value is normalized to "auto", and only these three cipher names pass.
    /// </summary>
    private static string ParseVmessCipher(string value) => value switch
    {
        "" or "auto" => "auto",
        "aes-128-gcm" => "aes-128-gcm",
        "chacha20-poly1305" => "chacha20-poly1305",
        _ => throw Error("unsupported_cipher", "رمزنگاری VMess پشتیبانی نمی‌شود.")
    };

    private static string NormalizePath(string? value) =>
        string.IsNullOrEmpty(value) ? "/" : value;
    /// <summary>
    /// Trims the name and returns the fallback if nothing is left. Only a supplied name goes
    /// through the 80-character presentation check.
    /// </summary>
    private static string CleanName(string? value, string fallback)
    {
        var result = (value ?? string.Empty).Trim();
        if (result.Length == 0) return fallback;
        ProxyProfile.ValidatePresentation(
            result, "name", 80, allowEmpty: false);
        return result;
    }

    /// <summary>
    /// Reports the first unknown key in the dictionary's enumeration order.
    /// </summary>
    private static void RejectUnknown(Dictionary<string, string> query, HashSet<string> allowed)
    {
        foreach (var key in query.Keys)
            if (!allowed.Contains(key))
                throw Error("unsupported_field", "پارامتر پشتیبانی نمی‌شود: " + key);
    }

    /// <summary>
    /// A key that is present but empty returns "", not the fallback. For example "type=" gives "",
    /// which ParseTransport maps to Raw.
    /// </summary>
    private static string Get(Dictionary<string, string> query, string key, string fallback) =>
        query.TryGetValue(key, out var value) ? value : fallback;

    private static string Require(Dictionary<string, string> query, string key)
    {
        // An empty value counts as missing.
        if (!query.TryGetValue(key, out var value) || value.Length <= 0)
            throw Error("missing_field", "فیلد " + key + " وجود ندارد.");
        return value;
    }

    private static string GetRequiredString(JsonElement root, string name)
    {
        var value = GetOptionalString(root, name, string.Empty);
        if (value.Length <= 0) throw Error("missing_field", "فیلد " + name + " وجود ندارد.");
        return value;
    }

    /// <summary>
    /// A number is returned as its raw JSON text, so "add": 1 becomes "1". Booleans, arrays and
    /// objects fail as invalid_field_type.
    /// </summary>
    private static string GetOptionalString(JsonElement root, string name, string fallback)
    {
        if (!root.TryGetProperty(name, out var element) || element.ValueKind == JsonValueKind.Null)
            return fallback;
        return element.ValueKind switch
        {
            JsonValueKind.String => element.GetString() ?? fallback,
            JsonValueKind.Number => element.GetRawText(),
            _ => throw Error("invalid_field_type", "نوع فیلد " + name + " معتبر نیست.")
        };
    }

    private static int GetRequiredInt(JsonElement root, string name)
    {
        // -1 is the absent sentinel, so any negative value is also reported as missing_field.
        var value = GetOptionalInt(root, name, -1);
        if (value < 0) throw Error("missing_field", "فیلد " + name + " وجود ندارد.");
        return value;
    }

    private static int GetOptionalInt(JsonElement root, string name, int fallback)
    {
        if (!root.TryGetProperty(name, out var element) || element.ValueKind == JsonValueKind.Null)
            return fallback;
        // The number must be a whole int32 value, so 1.5 or 3000000000 falls through to
        // invalid_integer.
        if (element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out var number))
            return number;
        // NumberStyles.None allows digits only, so "443" passes while " 443", "+443" and "-1"
        // fail.
        if (element.ValueKind == JsonValueKind.String &&
            int.TryParse(element.GetString(), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out number))
        {
            return number;
        }
        throw Error("invalid_integer", "فیلد " + name + " باید عدد صحیح باشد.");
    }

    private static int ParsePort(string value)
    {
        if (!int.TryParse(value, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var port) ||
            port is < 1 or > 65535)
            throw Error("invalid_port", "پورت معتبر نیست.");
        return port;
    }
    /// <summary>
    /// Returns the exception instead of throwing it, so call sites can write throw Error(...)
    /// inside switch arms and conditions.
    /// </summary>
    private static ProxyLinkParseException Error(string code, string message) =>
        new(code, message);
}

/// <summary>Stable parse exception carrying a non-sensitive error code.</summary>
public sealed class ProxyLinkParseException : Exception
{
    /// <summary>
    /// The code is kept apart from the localized message, so callers can branch on it without
    /// parsing text.
    /// </summary>
    public ProxyLinkParseException(string code, string message) : base(message) { Code = code; }
    public string Code { get; }
}
