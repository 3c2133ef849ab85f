/*
 * Checks OpenVPN and WireGuard client configurations supplied as raw bytes against fixed
 * allow-lists, and turns an accepted one into a TunnelProfile holding the decoded text and its
 * endpoints. Both parse methods take the same path: Decode checks size, strict UTF-8 and control
 * characters, ValidateDisplayName checks the name, the text is split on newlines, and each line is
 * checked in turn. Any rejection throws TunnelConfigurationException with a short code from Error.
 * RevalidateStored encodes a stored profile's text back to bytes, runs it through the matching
 * parser, then checks the profile's identity and managed metadata and copies them across. The
 * class keeps no instance state, and its static lookup sets are only read.
 */
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using BelneDor.Core.Models;

namespace BelneDor.Core.Parsing;

public sealed class TunnelConfigurationParser
{
    /// <summary>
    /// Decode rejects input of zero bytes or of more than these 262,144 bytes, before any decoding
    /// work is done.
    /// </summary>
    public const int MaximumConfigurationBytes = 256 * 1024;

    /// <summary>
    /// With throwOnInvalidBytes set, GetString throws DecoderFallbackException on malformed UTF-8
    /// instead of substituting U+FFFD, which Decode turns into invalid_utf8.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(
        encoderShouldEmitUTF8Identifier: false,
        throwOnInvalidBytes: true);

    /// <summary>
    /// Transport names accepted by proto and by the optional fourth token of remote; matching
    /// ignores case, and the stored endpoint transport is lowercased afterwards.
    /// </summary>
    private static readonly HashSet<string> OpenVpnTransports = new(StringComparer.OrdinalIgnoreCase)
    {
        "udp", "udp4", "udp6", "tcp-client", "tcp4-client", "tcp6-client"
    };

    /// <summary>
    /// Checked on the first token of every directive line before the switch, so these names fail
    /// with unsafe_directive rather than falling through to the unsupported_directive default.
    /// </summary>
    private static readonly HashSet<string> UnsafeOpenVpnDirectives = new(StringComparer.OrdinalIgnoreCase)
    {
        "include", "config", "script-security", "plugin", "up", "down", "route-up",
        "route-pre-down", "ipchange", "client-connect", "client-disconnect", "learn-address",
        "tls-verify", "auth-user-pass-verify", "management", "management-client",
        "management-external-key", "management-external-cert", "management-query-passwords",
        "management-hold", "management-signal", "setenv", "setenv-safe", "daemon", "log",
        "log-append", "status", "writepid", "chroot", "user", "group", "cd", "tmp-dir"
    };

    /// <summary>
    /// Tag names allowed in the &lt;name&gt;...&lt;/name&gt; form; each may appear at most once per
    /// configuration.
    /// </summary>
    private static readonly HashSet<string> InlineBlockNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "ca", "cert", "key", "tls-auth", "tls-crypt"
    };

    /// <summary>
    /// Used for cipher, data-ciphers-fallback and each colon-separated entry of data-ciphers.
    /// </summary>
    private static readonly HashSet<string> Ciphers = new(StringComparer.OrdinalIgnoreCase)
    {
        "AES-128-GCM", "AES-256-GCM", "CHACHA20-POLY1305", "AES-128-CBC", "AES-256-CBC"
    };

    /// <summary>
    /// Rejected in any section as soon as the line is read, before the per-section allow-lists run
    /// after the loop.
    /// </summary>
    private static readonly HashSet<string> UnsafeWireGuardKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "PreUp", "PostUp", "PreDown", "PostDown", "SaveConfig"
    };

    /// <summary>
    /// Applies to each raw line before trimming, and also caps the hex length inside a static key
    /// block.
    /// </summary>
    private const int MaximumLineCharacters = 8192;

    /// <summary>
    /// Reads the file in one pass as a small state machine: while inlineName is set, lines are
    /// collected as a block body; otherwise a line is a comment, an opening tag or a tokenized
    /// directive. Every directive must match a case in the switch, so anything not listed is
    /// rejected. The required client, TUN device, remote and CA block are checked only after the
    /// last line.
    /// </summary>
    public TunnelProfile ParseOpenVpn(ReadOnlySpan<byte> bytes, string displayName)
    {
        var text = Decode(bytes);
        ValidateDisplayName(displayName);
        var lines = SplitLines(text);
        var endpoints = new List<TunnelEndpoint>();
        var sawClient = false;
        var sawTun = false;
        // The transport is captured when each remote line is read, so proto affects only remotes
        // after it; "remote h 1194" followed by "proto tcp-client" leaves that endpoint on udp.
        var globalTransport = "udp";
        string? inlineName = null;
        var inlineBody = new StringBuilder();
        // Holds only blocks that have closed successfully; used to refuse a second block of the
        // same name and to require ca at the end.
        var namedBlocks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var rawLine in lines)
        {
            if (rawLine.Length > MaximumLineCharacters)
                throw Error("line_too_long", "A configuration line is too long.");
            var line = rawLine.Trim();
            // Inside a block every line, blank or '#' lines included, is body text until a line
            // starting with "</"; the untrimmed line is kept.
            if (inlineName is not null)
            {
                // Any closing tag must name the open block, ignoring case, so "</cert>" inside
                // <ca> is an error rather than body text.
                if (line.StartsWith("</", StringComparison.Ordinal))
                {
                    var expectedClosing = "</" + inlineName + ">";
                    if (!string.Equals(line, expectedClosing, StringComparison.OrdinalIgnoreCase))
                        throw Error("invalid_inline_block", "An inline OpenVPN block is malformed.");
                    // The body is validated before the name is recorded, so a malformed block
                    // throws without being counted.
                    ValidateInlineBlock(inlineName, inlineBody.ToString());
                    namedBlocks.Add(inlineName);
                    inlineName = null;
                    inlineBody.Clear();
                }
                else inlineBody.AppendLine(rawLine);
                continue;
            }
            if (line.Length == 0 || line.StartsWith('#') || line.StartsWith(';')) continue;
            // Only a trimmed line wrapped entirely in angle brackets is taken as an opening tag; a
            // stray closing tag here fails.
            if (line.StartsWith('<') && line.EndsWith('>'))
            {
                if (line.StartsWith("</", StringComparison.Ordinal))
                    throw Error("invalid_inline_block", "An inline OpenVPN block is malformed.");
                var name = line[1..^1].Trim();
                // Add both detects a duplicate and inserts; the Remove below undoes the insert so
                // the name is recorded only when the block closes.
                if (!InlineBlockNames.Contains(name) || !namedBlocks.Add(name))
                    throw Error("invalid_inline_block", "An inline OpenVPN block is unsupported or duplicated.");
                namedBlocks.Remove(name);
                inlineName = name;
                continue;
            }
            // Tokenize strips quotes and throws above 16 tokens, so the directive's own token
            // counts toward that cap.
            var tokens = Tokenize(line);
            if (tokens.Length == 0) continue;
            var directive = tokens[0];
            if (UnsafeOpenVpnDirectives.Contains(directive))
                throw Error("unsafe_directive", $"The OpenVPN directive '{directive}' is not allowed.");
            switch (directive.ToLowerInvariant())
            {
                case "client":
                    RequireCount(tokens, 1, directive);
                    sawClient = true;
                    break;
                case "dev":
                    RequireCount(tokens, 2, directive);
                    if (!string.Equals(tokens[1], "tun", StringComparison.OrdinalIgnoreCase))
                        throw Error("unsupported_device", "Only a TUN OpenVPN device is supported.");
                    sawTun = true;
                    break;
                case "dev-type":
                    RequireCount(tokens, 2, directive);
                    if (!string.Equals(tokens[1], "tun", StringComparison.OrdinalIgnoreCase))
                        throw Error("unsupported_device", "Only a TUN OpenVPN device is supported.");
                    sawTun = true;
                    break;
                case "proto":
                    RequireCount(tokens, 2, directive);
                    globalTransport = ValidateTransport(tokens[1]);
                    break;
                case "remote":
                    // Takes "remote host port" or "remote host port transport", e.g. "remote h 443
                    // tcp-client".
                    if (tokens.Length is < 3 or > 4) throw Error("invalid_remote", "OpenVPN remote requires host, numeric port and an optional client transport.");
                    var host = ValidateHost(tokens[1]);
                    var port = ParseInteger(tokens[2], 1, 65535, "invalid_remote_port");
                    var endpointTransport = tokens.Length == 4 ? ValidateTransport(tokens[3]) : globalTransport;
                    // The cap is checked after host and port parse, so a malformed 17th remote
                    // reports its own error first; at most 16 endpoints are kept.
                    if (endpoints.Count >= 16) throw Error("too_many_remotes", "Too many OpenVPN remote endpoints were supplied.");
                    endpoints.Add(new TunnelEndpoint
                    {
                        Host = host,
                        Port = port,
                        Transport = endpointTransport.ToLowerInvariant()
                    });
                    break;
                case "auth-user-pass":
                    // Accepted only with no argument; "auth-user-pass creds.txt" yields
                    // external_credential_file.
                    RequireCount(tokens, 1, directive, "external_credential_file");
                    break;
                case "key":
                case "tls-auth":
                case "ca":
                case "cert":
                case "tls-crypt":
                    // These directives pass only as "name [inline]"; the key material itself must
                    // arrive through the tag form.
                    if (tokens.Length != 2 || !string.Equals(tokens[1], "[inline]", StringComparison.OrdinalIgnoreCase))
                        throw Error("external_key_material", "External certificate and key paths are not allowed; use an inline block.");
                    break;
                case "nobind":
                case "pull":
                case "persist-key":
                case "persist-tun":
                case "auth-nocache":
                case "route-nopull":
                case "tls-client":
                case "remote-random":
                case "remote-random-hostname":
                case "mute-replay-warnings":
                case "fast-io":
                case "block-outside-dns":
                    // Flag directives take no arguments, so the token count must be exactly one.
                    RequireCount(tokens, 1, directive);
                    break;
                case "remote-cert-tls":
                    RequireCount(tokens, 2, directive);
                    if (!string.Equals(tokens[1], "server", StringComparison.OrdinalIgnoreCase))
                        throw Error("invalid_remote_certificate_role", "Only a server certificate may be accepted.");
                    break;
                case "auth":
                    RequireCount(tokens, 2, directive);
                    // This comparison is ordinal, unlike most others in the switch, so "sha256" is
                    // refused.
                    if (tokens[1] is not "SHA256" and not "SHA384" and not "SHA512")
                        throw Error("unsupported_auth", "The OpenVPN authentication digest is not allowed.");
                    break;
                case "cipher":
                case "data-ciphers-fallback":
                    RequireCount(tokens, 2, directive);
                    ValidateCipher(tokens[1]);
                    break;
                case "data-ciphers":
                    RequireCount(tokens, 2, directive);
                    // Empty entries are dropped, so "AES-256-GCM::CHACHA20-POLY1305" yields two
                    // names; one to eight names are allowed.
                    var ciphers = tokens[1].Split(':', StringSplitOptions.RemoveEmptyEntries);
                    if (ciphers.Length is < 1 or > 8) throw Error("unsupported_cipher", "The OpenVPN cipher list is invalid.");
                    foreach (var cipher in ciphers) ValidateCipher(cipher);
                    break;
                case "tls-version-min":
                    RequireCount(tokens, 2, directive);
                    // Matched exactly as text: "1.2" and "1.3" pass, "1.2.0" does not.
                    if (tokens[1] is not "1.2" and not "1.3")
                        throw Error("unsupported_tls_version", "OpenVPN TLS must be version 1.2 or newer.");
                    break;
                case "key-direction":
                    RequireCount(tokens, 2, directive);
                    // The parsed number is discarded; these calls exist only to enforce the range.
                    ParseInteger(tokens[1], 0, 1, "invalid_key_direction");
                    break;
                case "verb":
                    RequireCount(tokens, 2, directive);
                    ParseInteger(tokens[1], 0, 6, "invalid_verbosity");
                    break;
                case "mute":
                    RequireCount(tokens, 2, directive);
                    ParseInteger(tokens[1], 0, 100, "invalid_mute");
                    break;
                case "resolv-retry":
                case "connect-retry-max":
                case "connect-timeout":
                    RequireCount(tokens, 2, directive);
                    ParseInteger(tokens[1], 0, 86400, "invalid_retry_value");
                    break;
                case "connect-retry":
                    // One or two values, each from 1 to 86400.
                    if (tokens.Length is < 2 or > 3) throw Error("invalid_connect_retry", "OpenVPN connect-retry is invalid.");
                    ParseInteger(tokens[1], 1, 86400, "invalid_connect_retry");
                    if (tokens.Length == 3) ParseInteger(tokens[2], 1, 86400, "invalid_connect_retry");
                    break;
                case "sndbuf":
                case "rcvbuf":
                    RequireCount(tokens, 2, directive);
                    ParseInteger(tokens[1], 0, 16777216, "invalid_buffer_size");
                    break;
                case "mssfix":
                // mssfix and tun-mtu share the same 576 to 9000 range.
                case "tun-mtu": RequireCount(tokens, 2, directive); ParseInteger(tokens[1], 576, 9000, "invalid_mtu"); break;
                case "explicit-exit-notify":
                    // Zero or one argument; when present it must be 1 to 5.
                    if (tokens.Length > 2) throw Error("invalid_exit_notify", "OpenVPN explicit-exit-notify is invalid.");
                    if (tokens.Length == 2) ParseInteger(tokens[1], 1, 5, "invalid_exit_notify");
                    break;
                case "verify-x509-name":
                    // The name must be 1 to 253 characters with no control characters; the
                    // optional type is matched case-sensitively against name, name-prefix or
                    // subject.
                    if (tokens.Length is < 2 or > 3 || tokens[1].Length is < 1 or > 253 ||
                        tokens[1].Any(char.IsControl) || (tokens.Length == 3 && tokens[2] is not ("name" or "name-prefix" or "subject")))
                        throw Error("invalid_x509_name", "OpenVPN certificate name validation is invalid.");
                    break;
                case "redirect-gateway":
                    // Up to three flags from def1, bypass-dhcp and ipv6; a bare redirect-gateway
                    // passes.
                    if (tokens.Length > 4 || tokens.Skip(1).Any(flag => flag is not ("def1" or "bypass-dhcp" or "ipv6")))
                        throw Error("invalid_redirect_gateway", "OpenVPN redirect-gateway flags are invalid.");
                    break;
                case "dhcp-option":
                    RequireCount(tokens, 3, directive);
                    // Only the form "dhcp-option DNS address" passes, with the address parsed as
                    // an IP literal.
                    if (!string.Equals(tokens[1], "DNS", StringComparison.OrdinalIgnoreCase) ||
                        !IPAddress.TryParse(tokens[2], out _))
                        throw Error("invalid_dhcp_option", "Only a literal DNS address is accepted in dhcp-option.");
                    break;
                case "compress":
                case "comp-lzo":
                    // Compression directives get their own code instead of the generic
                    // unsupported_directive.
                    throw Error("compression_rejected", "OpenVPN compression is not accepted.");
                default:
                    throw Error("unsupported_directive", $"The OpenVPN directive '{directive}' is not supported.");
            }
        }

        // These checks run in this order, so a file with several faults reports an unclosed block
        // before a missing client, TUN device or remote, and those before a missing CA.
        if (inlineName is not null) throw Error("invalid_inline_block", "An inline OpenVPN block is not closed.");
        if (!sawClient || !sawTun || endpoints.Count == 0)
            throw Error("incomplete_openvpn", "OpenVPN client, TUN device and at least one remote are required.");
        // Only ca is mandatory; cert and key blocks are optional.
        if (!namedBlocks.Contains("ca")) throw Error("missing_ca", "An inline CA certificate is required.");
        // The stored text is the decoded form, without a leading BOM and with all line endings
        // turned into "\n".
        return CreateProfile(displayName, TunnelProtocol.OpenVpn, text, endpoints);
    }

    /// <summary>
    /// Reads an INI-style file in which one [Interface] section must precede one or more [Peer]
    /// sections, storing each key=value pair in a case-insensitive dictionary for its section.
    /// Contents are validated only after all lines are read: interface values first, then peer
    /// count, then each peer, whose endpoint becomes one TunnelEndpoint.
    /// </summary>
    public TunnelProfile ParseWireGuard(ReadOnlySpan<byte> bytes, string displayName)
    {
        var text = Decode(bytes);
        ValidateDisplayName(displayName);
        var lines = SplitLines(text);
        string? section = null;
        var sawInterface = false;
        var interfaceValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var peers = new List<Dictionary<string, string>>();
        foreach (var rawLine in lines)
        {
            if (rawLine.Length > MaximumLineCharacters)
                throw Error("line_too_long", "A configuration line is too long.");
            // Everything from the first '#' is dropped before trimming, even in the middle of a
            // value.
            var line = StripWireGuardComment(rawLine).Trim();
            if (line.Length == 0) continue;
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                // Section names match case-insensitively and are then set to the canonical
                // spelling, so the ordinal comparison further down finds "Interface".
                section = line[1..^1].Trim();
                if (string.Equals(section, "Interface", StringComparison.OrdinalIgnoreCase))
                {
                    // A second Interface header, or one appearing after any Peer, is rejected.
                    if (sawInterface || peers.Count > 0)
                        throw Error("duplicate_interface", "WireGuard must contain one Interface section before all peers.");
                    sawInterface = true;
                    section = "Interface";
                }
                else if (string.Equals(section, "Peer", StringComparison.OrdinalIgnoreCase))
                {
                    // The check uses interfaceValues.Count rather than sawInterface, so an empty
                    // [Interface] followed by [Peer] fails with missing_interface.
                    if (interfaceValues.Count == 0) throw Error("missing_interface", "WireGuard Interface must precede Peer sections.");
                    peers.Add(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
                    section = "Peer";
                }
                else throw Error("unsupported_section", "The WireGuard section is not supported.");
                continue;
            }
            var separator = line.IndexOf('=');
            // separator <= 0 catches both a missing '=' and a line starting with '='; a null
            // section means a setting before any header.
            if (separator <= 0 || section is null) throw Error("invalid_wireguard_line", "A WireGuard setting is malformed.");
            // Splitting at the first '=' keeps padding in values, so "PublicKey = abc...=" keeps
            // the trailing '='.
            var key = line[..separator].Trim();
            var value = line[(separator + 1)..].Trim();
            if (key.Length == 0 || value.Length == 0) throw Error("invalid_wireguard_line", "A WireGuard setting is malformed.");
            if (UnsafeWireGuardKeys.Contains(key)) throw Error("unsafe_directive", $"The WireGuard setting '{key}' is not allowed.");
            var destination = section == "Interface" ? interfaceValues : peers[^1];
            // Duplicate keys are refused within one section, ignoring case; the same key in two
            // different peers is fine.
            if (!destination.TryAdd(key, value)) throw Error("duplicate_wireguard_key", "A WireGuard key is duplicated.");
        }
        ValidateWireGuardInterface(interfaceValues);
        // Between one and 32 peers, checked after the interface so interface errors are reported
        // first.
        if (peers.Count is < 1 or > 32) throw Error("invalid_peer_count", "WireGuard requires between one and 32 peers.");
        var endpoints = new List<TunnelEndpoint>();
        foreach (var peer in peers) endpoints.Add(ValidateWireGuardPeer(peer));
        return CreateProfile(displayName, TunnelProtocol.WireGuard, text, endpoints);
    }

    /// <summary>
    /// Re-checks a persisted profile by reparsing its stored text under its stored name, so only a
    /// profile still valid under the current rules is returned. The parser builds a fresh profile;
    /// this method then carries over Id, import time and, for managed profiles, the credential
    /// metadata after checking it, and refuses managed-only fields on a local profile.
    /// </summary>
    public TunnelProfile RevalidateStored(TunnelProfile profile)
    {
        // Capability must be NeedsBroker, the value CreateProfile sets; Enum.IsDefined limits
        // Protocol to declared values before the choice of parser below.
        if (profile.Id == Guid.Empty || profile.Capability != ProtocolCapabilityState.NeedsBroker ||
            !Enum.IsDefined(profile.Protocol) || profile.SensitiveConfiguration is null ||
            profile.ImportedAtUtc == default)
            throw Error("invalid_stored_profile", "The stored tunnel profile is invalid.");
        // The byte copy exists only for the parser and is cleared in the finally block even when
        // parsing throws; the stored string itself is untouched.
        var bytes = StrictUtf8.GetBytes(profile.SensitiveConfiguration);
        try
        {
            // Any defined protocol other than OpenVpn is parsed as WireGuard.
            var parsed = profile.Protocol == TunnelProtocol.OpenVpn
                ? ParseOpenVpn(bytes, profile.Name)
                : ParseWireGuard(bytes, profile.Name);
            // CreateProfile leaves Id and ImportedAtUtc unset, so they are restored from the
            // stored profile.
            parsed.Id = profile.Id;
            parsed.ImportedAtUtc = profile.ImportedAtUtc;
            if (profile.IsManaged)
            {
                // Every managed id must be present and non-empty, the version must lie from 1 to
                // 1,000,000 (a null version also fails), and the recipient id must be non-empty.
                if (profile.ManagedCredentialId is null || profile.ManagedCredentialId == Guid.Empty ||
                    profile.ManagedServiceInstanceId is null || profile.ManagedServiceInstanceId == Guid.Empty ||
                    profile.ManagedDeviceKeyId is null || profile.ManagedDeviceKeyId == Guid.Empty ||
                    profile.ManagedCredentialVersion is not > 0 or > 1_000_000 ||
                    string.IsNullOrEmpty(profile.ManagedRecipientPublicId))
                    throw Error("invalid_stored_profile", "The managed tunnel metadata is invalid.");
                Core.Sync.ManagedCredentialIdentity.ValidatePublicId(
                    profile.ManagedRecipientPublicId, nameof(profile.ManagedRecipientPublicId));
                // A managed profile's own Id must equal its credential id.
                if (profile.Id != profile.ManagedCredentialId.Value)
                    throw Error("invalid_stored_profile", "The managed tunnel identity is invalid.");
                parsed.IsManaged = true;
                parsed.ManagedCredentialId = profile.ManagedCredentialId;
                parsed.ManagedServiceInstanceId = profile.ManagedServiceInstanceId;
                parsed.ManagedDeviceKeyId = profile.ManagedDeviceKeyId;
                parsed.ManagedCredentialVersion = profile.ManagedCredentialVersion;
                parsed.ManagedRecipientPublicId = profile.ManagedRecipientPublicId;
            }
            else if (profile.ManagedCredentialId is not null || profile.ManagedServiceInstanceId is not null ||
                profile.ManagedDeviceKeyId is not null || profile.ManagedCredentialVersion is not null ||
                profile.ManagedRecipientPublicId is not null)
                throw Error("invalid_stored_profile", "A local tunnel contains managed-only metadata.");
            return parsed;
        }
        finally
        {
            // Zeroes the encoded copy so the configuration bytes do not stay in this array after
            // the call.
            Array.Clear(bytes);
        }
    }

    /// <summary>
    /// Builds the profile from parsed parts with Capability fixed to NeedsBroker; Id and
    /// ImportedAtUtc are left at their defaults.
    /// </summary>
    private static TunnelProfile CreateProfile(
        string name,
        TunnelProtocol protocol,
        string configuration,
        List<TunnelEndpoint> endpoints)
    {
        return new TunnelProfile
        {
            Name = name,
            Protocol = protocol,
            Capability = ProtocolCapabilityState.NeedsBroker,
            SensitiveConfiguration = configuration,
            Endpoints = endpoints
        };
    }

    /// <summary>
    /// Checks size, decodes strictly, drops one leading BOM, rejects unsafe characters and
    /// normalizes line endings, in that order.
    /// </summary>
    private static string Decode(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length is < 1 or > MaximumConfigurationBytes)
            throw Error("invalid_size", "The tunnel configuration size is invalid.");
        try
        {
            var decoded = StrictUtf8.GetString(bytes);
            // Only the first character is examined, so exactly one leading U+FEFF is removed.
            if (decoded.Length > 0 && decoded[0] == '\uFEFF') decoded = decoded[1..];
            foreach (var ch in decoded)
            {
                // Tab, LF and CR are the only control characters kept; NUL, other C0 and C1
                // controls, and bidirectional formatting characters all fail.
                if (ch == '\0' || (char.IsControl(ch) && ch is not '\t' and not '\n' and not '\r') || IsBidiControl(ch))
                    throw Error("unsafe_text", "The tunnel configuration contains an unsafe control character.");
            }
            // CRLF is replaced before lone CR, so "a\r\nb\rc" becomes "a\nb\nc" without doubled
            // breaks.
            return decoded.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
        }
        catch (DecoderFallbackException)
        {
            // Only the strict decoder's exception is mapped here; the unsafe_text error thrown
            // inside the try passes through unchanged.
            throw Error("invalid_utf8", "The tunnel configuration must be valid UTF-8.");
        }
    }

    private static string[] SplitLines(string value)
    {
        // A trailing newline produces a final empty line, which both parsers skip as blank.
        return value.Split('\n');
    }

    private static void ValidateDisplayName(string name)
    {
        // Names must be 1 to 80 characters, not whitespace-only, and free of control, bidi, '/'
        // and '\' characters.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 80 ||
            name.Any(character => char.IsControl(character) || IsBidiControl(character) || character is '/' or '\\'))
            throw Error("invalid_name", "The tunnel profile name is invalid.");
    }

    /// <summary>
    /// Splits on whitespace, with single or double quotes grouping text and being removed; there is
    /// no escape character and the other quote kind is literal inside a quote. For example,
    /// "verify-x509-name 'CN=a b' name" gives three tokens, and an empty "" adds no token.
    /// </summary>
    private static string[] Tokenize(string line)
    {
        var tokens = new List<string>();
        var current = new StringBuilder();
        char quote = '\0';
        foreach (var character in line)
        {
            if (quote != '\0')
            {
                if (character == quote) quote = '\0';
                else current.Append(character);
            }
            else if (character is '"' or '\'') quote = character;
            else if (char.IsWhiteSpace(character))
            {
                if (current.Length > 0) { tokens.Add(current.ToString()); current.Clear(); }
            }
            else current.Append(character);
        }
        // An unmatched quote fails the whole line.
        if (quote != '\0') throw Error("invalid_quote", "An OpenVPN quoted value is not closed.");
        if (current.Length > 0) tokens.Add(current.ToString());
        if (tokens.Count > 16) throw Error("too_many_arguments", "An OpenVPN directive has too many arguments.");
        return tokens.ToArray();
    }

    /// <summary>
    /// A ca block may hold several certificates, cert exactly one; key accepts one block of any of
    /// four PEM labels, each tried in turn; tls-auth and tls-crypt need an OpenVPN static key.
    /// </summary>
    private static void ValidateInlineBlock(string name, string body)
    {
        var valid = name.ToLowerInvariant() switch
        {
            "ca" or "cert" => ValidatePemBlocks(body, "CERTIFICATE", name.Equals("ca", StringComparison.OrdinalIgnoreCase)),
            "key" => ValidatePemBlocks(body, "PRIVATE KEY", false) || ValidatePemBlocks(body, "ENCRYPTED PRIVATE KEY", false) ||
                ValidatePemBlocks(body, "RSA PRIVATE KEY", false) || ValidatePemBlocks(body, "EC PRIVATE KEY", false),
            "tls-auth" or "tls-crypt" => ValidateStaticOpenVpnKey(body),
            _ => false
        };
        if (!valid) throw Error("invalid_inline_block", "Inline OpenVPN key material is malformed.");
    }

    /// <summary>
    /// Walks the body block by block and returns false, never throwing, on any problem: text other
    /// than whitespace around blocks, a missing END marker, bad base64, a decoded size outside 3 to
    /// 131072 bytes, a certificate that does not load, or a second block when only one is allowed.
    /// An empty body returns false.
    /// </summary>
    private static bool ValidatePemBlocks(string body, string label, bool allowMultiple)
    {
        var begin = "-----BEGIN " + label + "-----";
        var end = "-----END " + label + "-----";
        var index = 0;
        var blocks = 0;
        while (index < body.Length)
        {
            var start = body.IndexOf(begin, index, StringComparison.Ordinal);
            // No further BEGIN marker: success only if at least one block was read and the rest is
            // whitespace.
            if (start < 0) return blocks > 0 && body[index..].All(char.IsWhiteSpace);
            // Anything but whitespace before a BEGIN marker fails, so PEM files carrying text
            // headers are refused.
            if (!body[index..start].All(char.IsWhiteSpace)) return false;
            var contentStart = start + begin.Length;
            var stop = body.IndexOf(end, contentStart, StringComparison.Ordinal);
            if (stop < 0) return false;
            // Whitespace is removed so line-wrapped base64 is joined before decoding.
            var content = string.Concat(body[contentStart..stop].Where(character => !char.IsWhiteSpace(character)));
            if (content.Length == 0) return false;
            try
            {
                var decoded = Convert.FromBase64String(content);
                try
                {
                    if (decoded.Length is < 3 or > 131072) return false;
                    if (string.Equals(label, "CERTIFICATE", StringComparison.Ordinal))
                    {
                        // Only CERTIFICATE blocks are parsed as X.509; key blocks are checked as
                        // base64 and size only.
                        try { using var certificate = X509CertificateLoader.LoadCertificate(decoded); }
                        catch (CryptographicException) { return false; }
                    }
                }
                finally { Array.Clear(decoded); }
            }
            catch (FormatException) { return false; }
            blocks++;
            if (!allowMultiple && blocks > 1) return false;
            // The search resumes after the END marker, so consecutive blocks are read in order.
            index = stop + end.Length;
        }
        return blocks > 0;
    }

    /// <summary>
    /// Takes the first BEGIN marker and the first END after it; lines outside them may only be
    /// blank or '#' comments. The hex between them, whitespace removed, must have an even length
    /// from 64 to 8192, so 512 hex digits pass and 63 fail.
    /// </summary>
    private static bool ValidateStaticOpenVpnKey(string body)
    {
        const string begin = "-----BEGIN OpenVPN Static key V1-----";
        const string end = "-----END OpenVPN Static key V1-----";
        var start = body.IndexOf(begin, StringComparison.Ordinal);
        var stop = start < 0 ? -1 : body.IndexOf(end, start + begin.Length, StringComparison.Ordinal);
        if (start < 0 || stop < 0) return false;
        var outside = body[..start] + body[(stop + end.Length)..];
        // A second marker pair would fall outside the first and so fails as non-comment text.
        if (outside.Split('\n').Any(line => line.Trim().Length > 0 && !line.TrimStart().StartsWith('#'))) return false;
        var hex = string.Concat(body[(start + begin.Length)..stop].Where(character => !char.IsWhiteSpace(character)));
        return hex.Length is >= 64 and <= MaximumLineCharacters && hex.Length % 2 == 0 && hex.All(Uri.IsHexDigit);
    }

    private static string ValidateTransport(string value)
    {
        if (!OpenVpnTransports.Contains(value))
            throw Error("unsupported_transport", "Only UDP or TCP client transports are accepted.");
        // Returns the value in its original case; the remote case lowercases it when storing.
        return value;
    }

    private static void ValidateCipher(string value)
    {
        if (!Ciphers.Contains(value))
            throw Error("unsupported_cipher", "The OpenVPN cipher is not allowed.");
    }

    /// <summary>
    /// Brackets are removed, and '%' zone ids, whitespace and control characters are rejected. An
    /// IP literal comes back in IPAddress's own text form, so "[2001:db8:0:0::1]" gives
    /// "2001:db8::1"; anything else is converted by IdnMapping to ASCII, must be a DNS-style name
    /// without "..", and is lowercased.
    /// </summary>
    private static string ValidateHost(string value)
    {
        var host = value;
        if (host.StartsWith('[') && host.EndsWith(']')) host = host[1..^1];
        if (host.Length is < 1 or > 253 || host.Contains('%') ||
            host.Any(character => char.IsControl(character) || char.IsWhiteSpace(character)))
            throw Error("invalid_endpoint_host", "A tunnel endpoint host is invalid.");
        if (IPAddress.TryParse(host, out var address)) return address.ToString();
        try
        {
            var ascii = new IdnMapping().GetAscii(host);
            if (Uri.CheckHostName(ascii) != UriHostNameType.Dns || ascii.Contains("..", StringComparison.Ordinal))
                throw Error("invalid_endpoint_host", "A tunnel endpoint host is invalid.");
            return ascii.ToLowerInvariant();
        }
        catch (ArgumentException) { throw Error("invalid_endpoint_host", "A tunnel endpoint host is invalid."); }
    }

    /// <summary>
    /// NumberStyles.None allows only digits, so "-1", "+5", " 5" and "1,000" fail, as does a value
    /// too large for int; both bounds are inclusive.
    /// </summary>
    private static int ParseInteger(string value, int minimum, int maximum, string code)
    {
        if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) ||
            parsed < minimum || parsed > maximum)
            throw Error(code, "A numeric tunnel setting is outside the allowed range.");
        return parsed;
    }

    /// <summary>
    /// The count includes the directive token itself, so a flag with no arguments needs 1.
    /// </summary>
    private static void RequireCount(string[] tokens, int count, string directive, string code = "invalid_directive_arguments")
    {
        if (tokens.Length != count)
            throw Error(code, $"The OpenVPN directive '{directive}' has invalid arguments.");
    }

    /// <summary>
    /// Cuts at the first '#' with no quoting, so a value cannot contain '#'.
    /// </summary>
    private static string StripWireGuardComment(string line)
    {
        var comment = line.IndexOf('#');
        return comment >= 0 ? line[..comment] : line;
    }

    /// <summary>
    /// Only five interface keys are accepted; PrivateKey and Address are required, DNS must be one
    /// to eight IP literals without zone ids, and ListenPort and MTU are range-checked when
    /// present.
    /// </summary>
    private static void ValidateWireGuardInterface(Dictionary<string, string> values)
    {
        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "PrivateKey", "Address", "DNS", "ListenPort", "MTU" };
        RejectUnknownWireGuard(values, allowed);
        ValidateKey(GetRequired(values, "PrivateKey"), "invalid_private_key");
        // requireHostAddress refuses a /0 prefix for Address, which AllowedIPs still accepts.
        ValidateNetworks(GetRequired(values, "Address"), true, "invalid_interface_address");
        if (values.TryGetValue("DNS", out var dns))
        {
            var servers = SplitCommaList(dns);
            if (servers.Length is < 1 or > 8 || servers.Any(address => address.Contains('%') || !IPAddress.TryParse(address, out _)))
                throw Error("invalid_dns", "WireGuard DNS entries must be IP literals.");
        }
        if (values.TryGetValue("ListenPort", out var listenPort)) ParseInteger(listenPort, 1, 65535, "invalid_listen_port");
        if (values.TryGetValue("MTU", out var mtu)) ParseInteger(mtu, 576, 9000, "invalid_mtu");
    }

    /// <summary>
    /// Checks a peer against its allow-list and required keys, then returns its Endpoint as the
    /// peer's only output, so a missing Endpoint is reported after key and network errors.
    /// </summary>
    private static TunnelEndpoint ValidateWireGuardPeer(Dictionary<string, string> values)
    {
        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "PublicKey", "PresharedKey", "AllowedIPs", "Endpoint", "PersistentKeepalive" };
        RejectUnknownWireGuard(values, allowed);
        ValidateKey(GetRequired(values, "PublicKey"), "invalid_public_key");
        if (values.TryGetValue("PresharedKey", out var preshared)) ValidateKey(preshared, "invalid_preshared_key");
        ValidateNetworks(GetRequired(values, "AllowedIPs"), false, "invalid_allowed_ips");
        if (values.TryGetValue("PersistentKeepalive", out var keepalive)) ParseInteger(keepalive, 0, 65535, "invalid_keepalive");
        return ParseWireGuardEndpoint(GetRequired(values, "Endpoint"));
    }

    /// <summary>
    /// Bracketed form "[fd00::1]:51820" gives host "fd00::1" and port "51820"; otherwise exactly
    /// one colon is allowed, so an unbracketed IPv6 address is rejected. The endpoint is always
    /// UDP.
    /// </summary>
    private static TunnelEndpoint ParseWireGuardEndpoint(string value)
    {
        string host;
        string portText;
        if (value.StartsWith('['))
        {
            var end = value.IndexOf(']');
            // end <= 1 refuses "[]", end + 2 >= Length needs at least one port digit, and the
            // character after ']' must be ':'.
            if (end <= 1 || end + 2 >= value.Length || value[end + 1] != ':') throw Error("invalid_endpoint", "A WireGuard endpoint is invalid.");
            host = value[1..end]; portText = value[(end + 2)..];
        }
        else
        {
            var separator = value.LastIndexOf(':');
            if (separator <= 0 || value.IndexOf(':') != separator) throw Error("invalid_endpoint", "A WireGuard endpoint is invalid.");
            host = value[..separator]; portText = value[(separator + 1)..];
        }
        return new TunnelEndpoint
        {
            Host = ValidateHost(host),
            Port = ParseInteger(portText, 1, 65535, "invalid_endpoint_port"),
            Transport = "udp"
        };
    }

    private static void ValidateKey(string value, string code)
    {
        // 44 characters is the padded base64 length of 32 bytes; the decoded key must be exactly
        // 32 bytes and not all zero.
        if (value.Length != 44 || value.Any(char.IsWhiteSpace)) throw Error(code, "A WireGuard key is invalid.");
        try
        {
            var decoded = Convert.FromBase64String(value);
            // The decoded key bytes are zeroed whether the checks pass or throw.
            try { if (decoded.Length != 32 || decoded.All(item => item == 0)) throw Error(code, "A WireGuard key is invalid."); }
            finally { Array.Clear(decoded); }
        }
        catch (FormatException) { throw Error(code, "A WireGuard key is invalid."); }
    }

    /// <summary>
    /// Each comma-separated entry must be "address/prefix", with the last '/' splitting them; 1 to
    /// 64 entries are allowed.
    /// </summary>
    private static void ValidateNetworks(string value, bool requireHostAddress, string code)
    {
        var networks = SplitCommaList(value);
        if (networks.Length is < 1 or > 64) throw Error(code, "A WireGuard network list is invalid.");
        foreach (var network in networks)
        {
            var slash = network.LastIndexOf('/');
            if (slash <= 0 || network[..slash].Contains('%') ||
                !IPAddress.TryParse(network[..slash], out var address) ||
                !int.TryParse(network[(slash + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var prefix))
                throw Error(code, "A WireGuard network is invalid.");
            // Any non-IPv4 address gets the IPv6 limit of 128.
            var maximum = address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? 32 : 128;
            if (prefix < 0 || prefix > maximum || (requireHostAddress && prefix == 0))
                throw Error(code, "A WireGuard network prefix is invalid.");
        }
    }

    private static string[] SplitCommaList(string value)
    {
        // Entries are trimmed; one empty entry empties the whole result so that callers reject the
        // list.
        var items = value.Split(',', StringSplitOptions.TrimEntries);
        return items.Any(string.IsNullOrWhiteSpace) ? Array.Empty<string>() : items;
    }

    private static string GetRequired(Dictionary<string, string> values, string key)
    {
        // Error codes are built from the key, e.g. "missing_privatekey" or "missing_endpoint".
        if (!values.TryGetValue(key, out var value) || value.Length == 0)
            throw Error("missing_" + key.ToLowerInvariant(), $"WireGuard {key} is required.");
        return value;
    }

    private static void RejectUnknownWireGuard(Dictionary<string, string> values, HashSet<string> allowed)
    {
        // Reports one key outside the allow-list, compared case-insensitively.
        var unknown = values.Keys.FirstOrDefault(key => !allowed.Contains(key));
        if (unknown is not null) throw Error("unsupported_wireguard_key", $"The WireGuard setting '{unknown}' is not supported.");
    }

    private static bool IsBidiControl(char value)
    {
        // Arabic letter mark, LRM, RLM, the embedding and override range U+202A–U+202E and the
        // isolate range U+2066–U+2069.
        return value is '\u061C' or '\u200E' or '\u200F' or (>= '\u202A' and <= '\u202E') or (>= '\u2066' and <= '\u2069');
    }

    /// <summary>
    /// Returns instead of throwing so call sites read "throw Error(...)" and the compiler sees each
    /// path end.
    /// </summary>
    private static TunnelConfigurationException Error(string code, string message)
    {
        return new TunnelConfigurationException(code, message);
    }
}
