/*
 * Verifies a signed JSON envelope and turns its payload into a per-application routing policy,
 * rejecting anything that does not match a strict shape. Parse bounds the input and reads the
 * envelope. It then checks the payload's SHA-256 against the stated hash in fixed time, requires
 * the Ed25519 algorithm and the pinned key id, and asks the injected verifier to check the
 * signature over the decoded payload bytes. Only then does ParsePayload read the inner JSON, check
 * schema, service instance and a short validity window against the clock, and hand each assignment
 * to ParseAssignment and each rule to ParseRule, which validate hosts and public CIDR ranges.
 * Every failure surfaces as a ManagedPerAppRoutePolicyException carrying a short code built by
 * Error, and the decoded payload and signature buffers are zeroed once parsing ends.
 */
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BelneDor.Core.Distribution;

namespace BelneDor.Core.Routing;

public sealed partial class ManagedPerAppRoutePolicyParser
{
    /// <summary>
    /// Upper bound on the decoded payload, 262,144 bytes; its base64 form is at most 349,528
    /// characters, which fits inside the envelope bound below.
    /// </summary>
    private const int MaximumPayloadBytes = 262_144;
    /// <summary>
    /// Upper bound on the whole UTF-8 envelope, also used as the character limit on the base64
    /// payload string before DecodeBase64 applies its tighter check.
    /// </summary>
    private const int MaximumEnvelopeBytes = 524_288;
    /// <summary>
    /// Checks the signature over the decoded payload bytes; Parse treats a false result as an
    /// invalid signature.
    /// </summary>
    private readonly IManifestSignatureVerifier _signatureVerifier;
    /// <summary>
    /// Key id that the envelope's signature block must name exactly, compared ordinally; checked by
    /// IsKeyId at construction and copied into every verified policy.
    /// </summary>
    private readonly string _expectedKeyId;
    /// <summary>
    /// Source of the current time for the validity-window check in ParsePayload; read once per
    /// parse.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock;

    /// <summary>
    /// Fails fast on a null verifier or a key id that IsKeyId rejects, so Parse never runs with an
    /// unusable pin; without a supplied clock the current UTC time is used.
    /// </summary>
    public ManagedPerAppRoutePolicyParser(
        IManifestSignatureVerifier signatureVerifier,
        string expectedKeyId,
        Func<DateTimeOffset>? clock = null)
    {
        _signatureVerifier = signatureVerifier ?? throw new ArgumentNullException(nameof(signatureVerifier));
        if (!IsKeyId(expectedKeyId))
        {
            throw new ArgumentException("The pinned policy key identifier is invalid.", nameof(expectedKeyId));
        }

        _expectedKeyId = expectedKeyId;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    public VerifiedManagedPerAppRoutePolicy Parse(
        ReadOnlySpan<byte> utf8Envelope,
        Guid expectedServiceInstanceId)
    {
        // Empty or oversized input and an all-zero service instance id are rejected before any
        // parsing; the instance id later has to equal the one inside the payload.
        if (utf8Envelope.Length is < 1 or > MaximumEnvelopeBytes ||
            expectedServiceInstanceId == Guid.Empty)
        {
            throw Error("invalid_per_app_policy_request");
        }

        try
        {
            // The span is copied into an array because JsonDocument parses from memory it can
            // keep, which a span cannot be.
            using var document = JsonDocument.Parse(utf8Envelope.ToArray(), JsonOptions());
            JsonElement root = document.RootElement;
            // The root must hold only the "data" member; extra or repeated members fail here
            // rather than being ignored.
            RequireExactObject(root, "data");
            JsonElement data = RequiredObject(root, "data");
            RequireExactObject(data, "signed_payload_base64",
                "signed_payload_sha256", "signature");

            // The payload string may be as long as the envelope limit, but DecodeBase64 first caps
            // it at 349,532 characters and the decoded bytes at MaximumPayloadBytes.
            byte[] payloadBytes = DecodeBase64(
                RequiredString(data, "signed_payload_base64",
                    MaximumEnvelopeBytes),
                MaximumPayloadBytes,
                "invalid_per_app_policy_payload");
            // Starts empty so the finally block can zero it even when a failure comes before the
            // signature is decoded.
            byte[] signatureBytes = [];
            try
            {
                // The stated hash must be 64 lowercase hex characters; that same string is later
                // stored on the result as the policy's hash.
                string expectedHash = RequiredLowerSha256(
                    data, "signed_payload_sha256");
                byte[] actualHash = SHA256.HashData(payloadBytes);
                byte[] expectedHashBytes = Convert.FromHexString(expectedHash);
                try
                {
                    // FixedTimeEquals takes time that does not depend on where the bytes first
                    // differ, and returns false on a length mismatch; both arrays are 32 bytes
                    // here.
                    if (!CryptographicOperations.FixedTimeEquals(
                        actualHash, expectedHashBytes))
                    {
                        throw Error(
                            "per_app_policy_payload_hash_mismatch");
                    }
                }
                finally
                {
                    // Both hash buffers are cleared whether the comparison passes or throws.
                    CryptographicOperations.ZeroMemory(actualHash);
                    CryptographicOperations.ZeroMemory(
                        expectedHashBytes);
                }

                JsonElement signature = RequiredObject(data, "signature");
                RequireExactObject(signature, "alg", "key_id", "signature");
                // Algorithm and key id share one error code; the algorithm must be exactly
                // "Ed25519" and the key id must equal the pinned one, both compared
                // case-sensitively.
                if (!string.Equals(
                    RequiredString(signature, "alg", 16),
                    "Ed25519", StringComparison.Ordinal) ||
                    !string.Equals(
                        RequiredString(signature, "key_id", 96),
                        _expectedKeyId, StringComparison.Ordinal))
                {
                    throw Error("per_app_policy_key_mismatch");
                }

                // 88 base64 characters encode exactly 64 bytes with padding, so the string limit
                // and byte limit agree; DecodeBase64 only enforces the upper bound.
                signatureBytes = DecodeBase64(
                    RequiredString(signature, "signature", 88), 64,
                    "invalid_per_app_policy_signature");
                // The exact length check catches shorter decodings that DecodeBase64 lets through;
                // the verifier is given the payload bytes, not the envelope.
                if (signatureBytes.Length != 64 ||
                    !_signatureVerifier.Verify(
                        payloadBytes, signatureBytes))
                {
                    throw Error("invalid_per_app_policy_signature");
                }

                // The inner JSON is read only after the hash and the signature have both passed.
                return ParsePayload(payloadBytes, expectedHash,
                    expectedServiceInstanceId);
            }
            finally
            {
                // Runs after ParsePayload has returned or thrown; by then the values passed to the
                // result were already extracted as strings, Guids and numbers.
                CryptographicOperations.ZeroMemory(payloadBytes);
                CryptographicOperations.ZeroMemory(signatureBytes);
            }
        }
        catch (ManagedPerAppRoutePolicyException)
        {
            throw;
        }
        catch (JsonException exception)
        {
            throw Error("invalid_per_app_policy_json", exception);
        }
        catch (FormatException exception)
        {
            throw Error("invalid_per_app_policy_encoding", exception);
        }
        catch (OverflowException exception)
        {
            throw Error("invalid_per_app_policy_number", exception);
        }
    }

    /// <summary>
    /// payloadSha256 is the already checked hex hash; it is carried into the result unchanged along
    /// with the pinned key id.
    /// </summary>
    private VerifiedManagedPerAppRoutePolicy ParsePayload(
        byte[] payloadBytes,
        string payloadSha256,
        Guid expectedServiceInstanceId)
    {
        using var document = JsonDocument.Parse(
            payloadBytes, JsonOptions());
        JsonElement payload = document.RootElement;
        // The payload must have exactly these eight members, no more and none repeated.
        RequireExactObject(payload,
            "schema", "kind", "policy_id", "revision", "service_instance_id",
            "issued_at", "expires_at", "assignments");

        // Only schema 1 and the factory's expected kind string are accepted.
        if (RequiredInt32(payload, "schema", 1, 1) != 1 ||
            !string.Equals(RequiredString(payload, "kind", 64),
                ManagedPerAppRoutePolicyFactory.ExpectedKind,
                StringComparison.Ordinal))
        {
            throw Error("unsupported_per_app_policy_schema");
        }

        Guid policyId = RequiredGuid(payload, "policy_id");
        // Revision may be any positive Int32.
        int revision = RequiredInt32(payload, "revision", 1, int.MaxValue);
        Guid serviceInstanceId = RequiredGuid(payload, "service_instance_id");
        // Binds the policy to one service instance, so a policy signed for another instance is
        // rejected even with a valid signature.
        if (serviceInstanceId != expectedServiceInstanceId)
        {
            throw Error("per_app_policy_service_mismatch");
        }

        DateTimeOffset issuedAt = RequiredTimestamp(payload, "issued_at");
        DateTimeOffset expiresAt = RequiredTimestamp(payload, "expires_at");
        DateTimeOffset now = _clock().ToUniversalTime();
        // With now at 12:00:00 UTC, issued_at must fall between 11:50:00 and 12:01:00, expires_at
        // must be after both now and issued_at, and the lifetime may be at most ten minutes, so
        // 11:55:00 to 12:05:00 passes while 11:55:00 to 12:06:00 fails.
        if (issuedAt > now.AddMinutes(1) || issuedAt < now.AddMinutes(-10) ||
            expiresAt <= now || expiresAt <= issuedAt ||
            expiresAt - issuedAt > TimeSpan.FromMinutes(10))
        {
            throw Error("per_app_policy_validity_invalid");
        }

        // Needs between one and MaximumAssignments entries; an empty list is rejected rather than
        // read as no routing.
        JsonElement assignmentNodes = RequiredArray(payload,
            "assignments", 1, ManagedPerAppRoutePolicyFactory.MaximumAssignments);
        var assignments = new List<ManagedPerAppRouteAssignment>(
            assignmentNodes.GetArrayLength());
        // These three sets enforce that no two assignments share a target id, a destination id or
        // an executable.
        var targets = new HashSet<string>(StringComparer.Ordinal);
        var destinations = new HashSet<Guid>();
        var executables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (JsonElement node in assignmentNodes.EnumerateArray())
        {
            ManagedPerAppRouteAssignment assignment =
                ParseAssignment(node);
            // Neither part can contain '/', since the slug pattern and the file-name check both
            // exclude it, so the joined key is unambiguous; the set compares it
            // case-insensitively, so "App.exe" and "app.exe" under one root conflict.
            string executableKey =
                assignment.Executable.InstallRootId + "/" +
                assignment.Executable.FileName;
            // Any repeat throws and rejects the whole policy; nothing is deduplicated silently.
            if (!targets.Add(assignment.TargetId) ||
                !destinations.Add(assignment.DestinationId) ||
                !executables.Add(executableKey))
            {
                throw Error("per_app_policy_conflict");
            }

            assignments.Add(assignment);
        }

        return new VerifiedManagedPerAppRoutePolicy(
            policyId,
            revision,
            serviceInstanceId,
            issuedAt,
            expiresAt,
            assignments.AsReadOnly(),
            payloadSha256,
            _expectedKeyId);
    }

    /// <summary>
    /// Validates one assignment object and returns it with its rules; the DNS mode and kill switch
    /// it returns can only be "route_only" and true.
    /// </summary>
    private static ManagedPerAppRouteAssignment ParseAssignment(
        JsonElement element)
    {
        RequireExactObject(element, "target_id", "destination_id", "route_id",
            "executable", "dns_mode", "kill_switch", "rules");
        // The string limit and the slug pattern both allow at most 96 characters.
        string targetId = RequiredString(element, "target_id", 96);
        if (!Slug().IsMatch(targetId))
        {
            throw Error("invalid_per_app_target_id");
        }

        Guid destinationId = RequiredGuid(element, "destination_id");
        Guid routeId = RequiredGuid(element, "route_id");
        JsonElement executableNode = RequiredObject(element, "executable");
        RequireExactObject(executableNode,
            "install_root_id", "file_name", "trust_mode",
            "publisher_cert_sha256");
        string installRootId = RequiredString(
            executableNode, "install_root_id", 96);
        string fileName = RequiredString(executableNode, "file_name", 255);
        // The name must match ExecutableName, contain no '/', '\' or ':', and come back unchanged
        // from Path.GetFileName, so it names a bare file and never a path or drive; the pattern's
        // maximum of 1 + 250 + 4 characters equals the 255 string limit.
        if (!Slug().IsMatch(installRootId) || !ExecutableName().IsMatch(fileName)
            || fileName.IndexOfAny(['/', '\\', ':']) >= 0
            || !string.Equals(Path.GetFileName(fileName), fileName,
                StringComparison.Ordinal))
        {
            throw Error("invalid_per_app_executable_rule");
        }

        string trustMode = RequiredString(
            executableNode, "trust_mode", 32);
        string? publisherSha256 = NullableLowerSha256(
            executableNode, "publisher_cert_sha256");
        // Each mode has one valid pairing: "authenticode_publisher" requires a publisher hash and
        // "local_install_receipt" requires JSON null, so a receipt entry with a hash, or a
        // publisher entry without one, fails.
        if (trustMode is not ("authenticode_publisher" or "local_install_receipt")
            || (trustMode == "authenticode_publisher") != (publisherSha256 is not null))
        {
            throw Error("invalid_per_app_executable_trust");
        }

        string dnsMode = RequiredString(element, "dns_mode", 24);
        bool killSwitch = RequiredBoolean(element, "kill_switch");
        // Any other DNS mode or a false kill switch rejects the policy, so every accepted
        // assignment fails closed.
        if (!string.Equals(dnsMode, "route_only", StringComparison.Ordinal) ||
            !killSwitch)
        {
            throw Error("per_app_policy_must_fail_closed");
        }

        JsonElement ruleNodes = RequiredArray(element, "rules",
            1, ManagedPerAppRoutePolicyFactory.MaximumRules);
        var rules = new List<ManagedRouteDestinationRule>(
            ruleNodes.GetArrayLength());
        // Identities use the value returned by ParseRule, so CIDR values that differ only in
        // letter case collide as duplicates.
        var ruleIdentities = new HashSet<string>(StringComparer.Ordinal);
        foreach (JsonElement node in ruleNodes.EnumerateArray())
        {
            ManagedRouteDestinationRule rule = ParseRule(node);
            string identity = rule.Type + ":" + rule.Value;
            if (!ruleIdentities.Add(identity))
            {
                throw Error("duplicate_per_app_destination_rule");
            }

            rules.Add(rule);
        }

        return new ManagedPerAppRouteAssignment(
            targetId,
            destinationId,
            routeId,
            new ManagedExecutablePolicy(
                installRootId,
                fileName,
                trustMode,
                publisherSha256),
            dnsMode,
            killSwitch,
            rules.AsReadOnly());
    }

    /// <summary>
    /// Reads one destination rule: a host or CIDR value, a sorted protocol list and ascending port
    /// ranges.
    /// </summary>
    private static ManagedRouteDestinationRule ParseRule(JsonElement element)
    {
        RequireExactObject(element,
            "type", "value", "protocols", "ports");
        string type = RequiredString(element, "type", 16);
        string value = RequiredString(element, "value", 253);
        // Only the host and CIDR rule types are accepted; each validator returns the value to
        // store, which for CIDR is lowercased.
        value = type switch
        {
            ManagedRouteRuleTypes.Host => ValidateHost(value),
            ManagedRouteRuleTypes.Cidr => ValidatePublicCidr(value),
            _ => throw Error("invalid_per_app_destination_rule")
        };

        JsonElement protocolNodes = RequiredArray(element, "protocols", 1, 2);
        var protocols = new List<string>(protocolNodes.GetArrayLength());
        var observedProtocols = new HashSet<string>(StringComparer.Ordinal);
        foreach (JsonElement node in protocolNodes.EnumerateArray())
        {
            // Each entry must be a string of at most four characters equal to the TCP or UDP
            // constant, and may appear once.
            string protocol = ElementString(node, 4);
            if (protocol is not (ManagedTransportProtocols.Tcp or
                ManagedTransportProtocols.Udp) ||
                !observedProtocols.Add(protocol))
            {
                throw Error("invalid_per_app_protocol");
            }

            protocols.Add(protocol);
        }

        // Sorting makes the stored order independent of the order in the JSON.
        protocols.Sort(StringComparer.Ordinal);
        JsonElement portNodes = RequiredArray(element, "ports", 1,
            ManagedPerAppRoutePolicyFactory.MaximumPortRanges);
        var ports = new List<ManagedRoutePortRange>(
            portNodes.GetArrayLength());
        // Holds the previous range's upper bound; starting at 0 lets any first range through,
        // since ports begin at 1.
        int lastExclusive = 0;
        foreach (JsonElement node in portNodes.EnumerateArray())
        {
            RequireExactObject(node, "from", "to");
            int from = RequiredInt32(node, "from", 1, 65535);
            // The lower bound for "to" is "from", so a single-port range has equal ends and a
            // reversed range is rejected.
            int to = RequiredInt32(node, "to", from, 65535);
            // Ranges must be strictly ascending and disjoint: 80-80 then 443-443 passes, 80-90
            // then 90-100 fails because 90 is not above 90, 443 then 80 fails on order, and 80-89
            // then 90-99 passes as adjacent.
            if (from <= lastExclusive)
            {
                throw Error("overlapping_per_app_port_rule");
            }

            ports.Add(new ManagedRoutePortRange(from, to));
            lastExclusive = to;
        }

        return new ManagedRouteDestinationRule(
            type,
            value,
            protocols.AsReadOnly(),
            ports.AsReadOnly());
    }

    /// <summary>
    /// Accepts only a lowercase ASCII DNS name of 4 to 253 characters with at least one dot, no
    /// trailing dot, no wildcard, not an IP literal, and not localhost or under a reserved suffix;
    /// the value is returned unchanged.
    /// </summary>
    private static string ValidateHost(string value)
    {
        if (value.Length is < 4 or > 253 || value.EndsWith('.') ||
            value.Contains('*') || value.Any(character => !char.IsAscii(character)) ||
            !string.Equals(value, value.ToLowerInvariant(), StringComparison.Ordinal) ||
            IPAddress.TryParse(value, out _) ||
            Uri.CheckHostName(value) != UriHostNameType.Dns ||
            !value.Contains('.') ||
            string.Equals(value, "localhost", StringComparison.Ordinal) ||
            value.EndsWith(".localhost", StringComparison.Ordinal) ||
            ReservedSuffixes.Any(suffix =>
                value == suffix[1..] ||
                value.EndsWith(suffix, StringComparison.Ordinal)))
        {
            throw Error("invalid_per_app_public_host");
        }

        return value;
    }

    private static string ValidatePublicCidr(string value)
    {
        // Any input without exactly one '/' fails; NumberStyles.None lets only digits through in
        // the prefix, so signs and whitespace fail too.
        string[] parts = value.Split('/');
        if (parts.Length != 2 || !IPAddress.TryParse(parts[0], out IPAddress? address) ||
            !int.TryParse(parts[1], NumberStyles.None,
                CultureInfo.InvariantCulture, out int prefix))
        {
            throw Error("invalid_per_app_public_cidr");
        }

        // Four bytes for IPv4 and sixteen for IPv6 give a maximum prefix of 32 or 128.
        byte[] bytes = address.GetAddressBytes();
        int maximumPrefix = bytes.Length * 8;
        // The base address must be public, and no excluded block may overlap any part of the
        // range.
        if (prefix is < 0 || prefix > maximumPrefix || !IsPublicAddress(address) ||
            SpansExcludedBlock(address, prefix))
        {
            throw Error("invalid_per_app_public_cidr");
        }

        int remaining = prefix;
        foreach (byte value8 in bytes)
        {
            int bits = Math.Clamp(remaining, 0, 8);
            byte mask = bits == 0 ? (byte)0 : (byte)(0xFF << (8 - bits));
            if ((value8 & mask) != value8)
            {
                throw Error("noncanonical_per_app_cidr");
            }

            remaining -= bits;
        }

        // IPAddress formatting must reproduce the input up to letter case, so other spellings of
        // the same address, such as uncompressed IPv6 zero groups, are rejected.
        string normalized = address + "/" +
                            prefix.ToString(CultureInfo.InvariantCulture);
        if (!string.Equals(normalized, value, StringComparison.OrdinalIgnoreCase))
        {
            throw Error("noncanonical_per_app_cidr");
        }

        // Lowercasing gives one stored form for IPv6 hex digits.
        return normalized.ToLowerInvariant();
    }

    /// <summary>
    /// Tests only the base address: IPv4-mapped IPv6 is judged as IPv4, other IPv6 must lie in
    /// 2000::/3 outside 2001:db8::/32, and any other byte length is not public.
    /// </summary>
    private static bool IsPublicAddress(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6)
        {
            address = address.MapToIPv4();
        }

        byte[] bytes = address.GetAddressBytes();
        if (bytes.Length == 4)
        {
            byte o1 = bytes[0];
            byte o2 = bytes[1];
            // Rejects 0/8, 10/8, 127/8, everything from 224 up, 100.64/10, 169.254/16, 172.16/12,
            // all of 192.0.x.x and 192.168.x.x, 192.2.x.x, 192.88.99/24, 198.18/15, 198.51.100/24
            // and 203.0.113/24.
            return o1 != 0 && o1 != 10 && o1 != 127 &&
                o1 < 224 &&
                !(o1 == 100 && o2 is >= 64 and <= 127) &&
                !(o1 == 169 && o2 == 254) &&
                !(o1 == 172 && o2 is >= 16 and <= 31) &&
                !(o1 == 192 && o2 is 0 or 168) &&
                !(o1 == 192 && o2 == 2) &&
                !(o1 == 192 && o2 == 88 && bytes[2] == 99) &&
                !(o1 == 198 && o2 is 18 or 19) &&
                !(o1 == 198 && o2 == 51 && bytes[2] == 100) &&
                !(o1 == 203 && o2 == 0 && bytes[2] == 113);
        }

        return bytes.Length == 16 &&
            (bytes[0] & 0xE0) == 0x20 &&
            !(bytes[0] == 0x20 && bytes[1] == 0x01 &&
                bytes[2] == 0x0D && bytes[3] == 0xB8);
    }

    /// <summary>
    /// Compares the range with each excluded block on the shorter of the two prefixes, since two
    /// prefixes overlap exactly when they agree on that many leading bits.
    /// </summary>
    private static bool SpansExcludedBlock(IPAddress address, int prefix)
    {
        // A range is public only if no excluded block overlaps any part of it, not just its
        // first address. Mapped ranges are checked against the IPv4 blocks.
        if (address.IsIPv4MappedToIPv6)
        {
            if (prefix < 96)
            {
                return true;
            }

            address = address.MapToIPv4();
            prefix -= 96;
        }

        byte[] bytes = address.GetAddressBytes();
        if (bytes.Length == 16)
        {
            // Below /3 the range leaves 2000::/3. At /3 or longer, the base address, already
            // required to be in 2000::/3, fixes those bits, so only the documentation block
            // remains: 2001::/16 agrees with 2001:db8 on its first 16 bits and is rejected.
            return prefix < 3 ||
                SharesPrefix(bytes, new byte[] { 0x20, 0x01, 0x0D, 0xB8 }, Math.Min(prefix, 32));
        }

        foreach ((byte[] network, int blockPrefix) in ExcludedIPv4Blocks)
        {
            if (SharesPrefix(bytes, network, Math.Min(prefix, blockPrefix)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Compares leading bits, most significant first within each byte; a count of zero always
    /// returns true.
    /// </summary>
    private static bool SharesPrefix(byte[] left, byte[] right, int bits)
    {
        for (int i = 0; i < bits; i++)
        {
            int mask = 0x80 >> (i % 8);
            if ((left[i / 8] & mask) != (right[i / 8] & mask))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Trailing commas and comments are refused and nesting is capped at 10; the deepest accepted
    /// payload shape, from the root to a port range, is seven containers deep.
    /// </summary>
    private static JsonDocumentOptions JsonOptions() => new()
    {
        AllowTrailingCommas = false,
        CommentHandling = JsonCommentHandling.Disallow,
        MaxDepth = 10
    };

    /// <summary>
    /// Names match ordinally; JsonDocument keeps repeated names, so the observed set is what
    /// catches a duplicate, and the final comparison catches a missing member.
    /// </summary>
    private static void RequireExactObject(
        JsonElement element,
        params string[] properties)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            throw Error("invalid_per_app_policy_object");
        }

        var expected = new HashSet<string>(properties, StringComparer.Ordinal);
        var observed = new HashSet<string>(StringComparer.Ordinal);
        foreach (JsonProperty property in element.EnumerateObject())
        {
            if (!expected.Contains(property.Name) ||
                !observed.Add(property.Name))
            {
                throw Error("unknown_or_duplicate_per_app_policy_field");
            }
        }

        if (!observed.SetEquals(expected))
        {
            throw Error("missing_per_app_policy_field");
        }
    }

    private static JsonElement RequiredObject(
        JsonElement element,
        string property)
    {
        if (!element.TryGetProperty(property, out JsonElement value) ||
            value.ValueKind != JsonValueKind.Object)
        {
            throw Error("invalid_per_app_policy_object");
        }

        return value;
    }

    /// <summary>
    /// Both length bounds are inclusive.
    /// </summary>
    private static JsonElement RequiredArray(
        JsonElement element,
        string property,
        int minimum,
        int maximum)
    {
        if (!element.TryGetProperty(property, out JsonElement value) ||
            value.ValueKind != JsonValueKind.Array ||
            value.GetArrayLength() < minimum ||
            value.GetArrayLength() > maximum)
        {
            throw Error("invalid_per_app_policy_array");
        }

        return value;
    }

    /// <summary>
    /// Length is counted in UTF-16 characters; control characters and bidirectional formatting
    /// marks are refused in every string read this way.
    /// </summary>
    private static string RequiredString(
        JsonElement element,
        string property,
        int maximum)
    {
        if (!element.TryGetProperty(property, out JsonElement value) ||
            value.ValueKind != JsonValueKind.String)
        {
            throw Error("invalid_per_app_policy_string");
        }

        string result = value.GetString() ?? string.Empty;
        if (result.Length is < 1 || result.Length > maximum ||
            result.Any(IsUnsafeCharacter))
        {
            throw Error("invalid_per_app_policy_string");
        }

        return result;
    }

    /// <summary>
    /// Applies the same checks as RequiredString to a bare array element rather than a named
    /// property.
    /// </summary>
    private static string ElementString(JsonElement element, int maximum)
    {
        if (element.ValueKind != JsonValueKind.String)
        {
            throw Error("invalid_per_app_policy_string");
        }

        string result = element.GetString() ?? string.Empty;
        if (result.Length is < 1 || result.Length > maximum ||
            result.Any(IsUnsafeCharacter))
        {
            throw Error("invalid_per_app_policy_string");
        }

        return result;
    }

    private static int RequiredInt32(
        JsonElement element,
        string property,
        int minimum,
        int maximum)
    {
        // Non-numbers and numbers that do not fit an Int32 fail alongside values outside the
        // inclusive bounds.
        if (!element.TryGetProperty(property, out JsonElement value) ||
            value.ValueKind != JsonValueKind.Number ||
            !value.TryGetInt32(out int result) ||
            result < minimum || result > maximum)
        {
            throw Error("invalid_per_app_policy_number");
        }

        return result;
    }

    private static bool RequiredBoolean(JsonElement element, string property)
    {
        // Only JSON true or false count; the strings "true" and "false" fail.
        if (!element.TryGetProperty(property, out JsonElement value) ||
            value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            throw Error("invalid_per_app_policy_boolean");
        }

        return value.GetBoolean();
    }

    private static Guid RequiredGuid(JsonElement element, string property)
    {
        string value = RequiredString(element, property, 36);
        // Only the hyphenated 8-4-4-4-12 form with lowercase hex passes, because the value must
        // equal the "D" formatting of the parsed Guid; braces, uppercase and the all-zero Guid
        // fail.
        if (!Guid.TryParseExact(value, "D", out Guid result) ||
            result == Guid.Empty ||
            !string.Equals(result.ToString("D"), value, StringComparison.Ordinal))
        {
            throw Error("invalid_per_app_policy_id");
        }

        return result;
    }

    private static DateTimeOffset RequiredTimestamp(
        JsonElement element,
        string property)
    {
        // The 'Z' is a quoted literal, so AssumeUniversal is what makes the value UTC; the round
        // trip then rejects anything that does not format back identically, leaving exactly 20
        // characters with no fractional seconds.
        const string format = "yyyy-MM-dd'T'HH:mm:ss'Z'";
        string value = RequiredString(element, property, 20);
        if (!DateTimeOffset.TryParseExact(value, format,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out DateTimeOffset result) ||
            result.Offset != TimeSpan.Zero ||
            !string.Equals(value, result.ToString(format,
                CultureInfo.InvariantCulture), StringComparison.Ordinal))
        {
            throw Error("invalid_per_app_policy_timestamp");
        }

        return result;
    }

    private static string RequiredLowerSha256(
        JsonElement element,
        string property)
    {
        string value = RequiredString(element, property, 64);
        if (!IsLowerSha256(value))
        {
            throw Error("invalid_per_app_policy_sha256");
        }

        return value;
    }

    /// <summary>
    /// Unlike RequiredString, this allows JSON null and returns null; the member must still be
    /// present, and a present string must be 64 lowercase hex digits.
    /// </summary>
    private static string? NullableLowerSha256(
        JsonElement element,
        string property)
    {
        if (!element.TryGetProperty(property, out JsonElement value))
        {
            throw Error("missing_per_app_policy_field");
        }

        if (value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        if (value.ValueKind != JsonValueKind.String)
        {
            throw Error("invalid_per_app_policy_sha256");
        }

        string result = value.GetString() ?? string.Empty;
        if (!IsLowerSha256(result))
        {
            throw Error("invalid_per_app_policy_sha256");
        }

        return result;
    }

    private static byte[] DecodeBase64(
        string value,
        int maximumBytes,
        string code)
    {
        // Whitespace is rejected up front because Convert.FromBase64String would otherwise skip
        // it; the length cap rejects oversized input before decoding, e.g. 92 characters for a
        // 64-byte limit.
        if (value.Any(char.IsWhiteSpace) ||
            value.Length > (maximumBytes + 2) / 3 * 4 + 4)
        {
            throw Error(code);
        }

        byte[] result = Convert.FromBase64String(value);
        // Re-encoding must give back the exact input, which rules out other encodings of the same
        // bytes; rejected buffers are zeroed before the throw, and a FormatException from decoding
        // reaches Parse's catch.
        if (result.Length is < 1 || result.Length > maximumBytes ||
            !string.Equals(Convert.ToBase64String(result), value,
                StringComparison.Ordinal))
        {
            CryptographicOperations.ZeroMemory(result);
            throw Error(code);
        }

        return result;
    }

    /// <summary>
    /// Allows 1 to 96 ASCII letters, digits, '-', '.' or '_'.
    /// </summary>
    private static bool IsKeyId(string value)
    {
        return value.Length is >= 1 and <= 96 &&
            value.All(character => char.IsAsciiLetterOrDigit(character) ||
                character is '-' or '.' or '_');
    }

    /// <summary>
    /// Requires exactly 64 characters from 0-9 and a-f; uppercase hex fails.
    /// </summary>
    private static bool IsLowerSha256(string value)
    {
        return value.Length == 64 &&
            value.All(character =>
                character is >= '0' and <= '9' or >= 'a' and <= 'f');
    }

    /// <summary>
    /// Besides control characters, refuses the Arabic letter mark, the left-to-right and
    /// right-to-left marks, the embedding and override controls and the isolate controls, which can
    /// make displayed text differ from its stored order.
    /// </summary>
    private static bool IsUnsafeCharacter(char value)
    {
        return char.IsControl(value) ||
            value is '\u061C' or '\u200E' or '\u200F' or
                '\u202A' or '\u202B' or '\u202C' or '\u202D' or '\u202E' or
                '\u2066' or '\u2067' or '\u2068' or '\u2069';
    }

    /// <summary>
    /// Every rejection goes through here, so callers see one exception type whose code names the
    /// failed check, with any wrapped exception kept as the inner one.
    /// </summary>
    private static ManagedPerAppRoutePolicyException Error(
        string code,
        Exception? inner = null)
    {
        return new ManagedPerAppRoutePolicyException(code, inner);
    }

    /// <summary>
    /// Matches 1 to 96 characters of lowercase letters, digits, '_' or '-', starting with a letter
    /// or digit; \A and \z anchor the whole string, so a trailing newline fails.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(
        @"\A[a-z0-9][a-z0-9_-]{0,95}\z",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex Slug();

    /// <summary>
    /// Case-sensitive, so the name must end in lowercase ".exe"; "APP.EXE" fails while "My App
    /// 2.exe" passes.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(
        @"\A[A-Za-z0-9][A-Za-z0-9._ -]{0,250}\.exe\z",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex ExecutableName();

    /// <summary>
    /// Each suffix blocks names under it and, via suffix[1..], the bare label itself, e.g. both
    /// "api.test" and "test".
    /// </summary>
    private static readonly string[] ReservedSuffixes =
    [
        ".localhost", ".local", ".internal", ".home",
        ".lan", ".test", ".invalid", ".example", ".onion"
    ];

    private static readonly (byte[] Network, int Prefix)[] ExcludedIPv4Blocks =
    [
        (new byte[] { 0, 0, 0, 0 }, 8),
        (new byte[] { 10, 0, 0, 0 }, 8),
        (new byte[] { 127, 0, 0, 0 }, 8),
        (new byte[] { 224, 0, 0, 0 }, 3),
        (new byte[] { 100, 64, 0, 0 }, 10),
        (new byte[] { 169, 254, 0, 0 }, 16),
        (new byte[] { 172, 16, 0, 0 }, 12),
        (new byte[] { 192, 0, 0, 0 }, 16),
        (new byte[] { 192, 168, 0, 0 }, 16),
        (new byte[] { 192, 2, 0, 0 }, 16),
        (new byte[] { 192, 88, 99, 0 }, 24),
        (new byte[] { 198, 18, 0, 0 }, 15),
        (new byte[] { 198, 51, 100, 0 }, 24),
        (new byte[] { 203, 0, 113, 0 }, 24)
    ];
}
