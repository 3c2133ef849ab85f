/*
 * Checks and unpacks a signed app-release response in two layers. ParseLatest reads an outer JSON
 * envelope with strict options and exact field sets. It decodes the embedded payload and signature
 * from canonical Base64. It compares the payload's SHA-256 in fixed time, then asks the injected
 * verifier to check the signature. Only after both checks pass does ParseVerifiedPayload read the
 * inner v1 or v2 release object into a VerifiedAppRelease, enforcing field sets, allowlists and
 * the optional pinned key id. Every rejection is thrown as an AppReleaseManifestException whose
 * code names the failing check, and the message is always the same generic text.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BelneDor.Core.Distribution;

/// <summary>Verifies and parses the site's Ed25519-signed app release envelopes.</summary>
public sealed class AppReleaseManifestParser
{
    /// <summary>
    /// Caps the raw envelope bytes before any parsing, and also caps the length of the Base64
    /// payload string read at the payload field.
    /// </summary>
    private const int MaximumEnvelopeBytes = 512 * 1024;
    /// <summary>
    /// Caps the decoded payload. DecodeBase64 turns this into a string limit of ((262144 + 2) / 3)
    /// * 4 + 4 = 349532 characters.
    /// </summary>
    private const int MaximumPayloadBytes = 256 * 1024;
    private readonly IManifestSignatureVerifier _signatureVerifier;
    /// <summary>
    /// When null, any well-formed signing key id in a v2 payload is accepted. When set, a v2
    /// payload must name exactly this id.
    /// </summary>
    private readonly string? _trustedKeyId;

    /// <summary>Initializes a parser whose production signing key can be pinned independently of the site.</summary>
    public AppReleaseManifestParser(IManifestSignatureVerifier signatureVerifier, string? trustedKeyId = null)
    {
        _signatureVerifier = signatureVerifier;
        // The pinned id must follow the same 1–96 character ASCII letter, digit, '-', '.', '_'
        // rule that payload key ids are checked against.
        if (trustedKeyId is not null && !IsKeyId(trustedKeyId))
        {
            throw new ArgumentException("The trusted release key id is invalid.", nameof(trustedKeyId));
        }

        _trustedKeyId = trustedKeyId;
    }

    /// <summary>Verifies a signed latest-release response, including the explicit "no update" form.</summary>
    public AppReleaseCheckResult ParseLatest(ReadOnlySpan<byte> utf8Json)
    {
        // An empty body and an oversized body are rejected alike, before any allocation or
        // parsing.
        if (utf8Json.Length is > MaximumEnvelopeBytes or 0)
        {
            throw Error("invalid_release_envelope_size");
        }

        try
        {
            // The span is copied because the document keeps a reference to its input and a span
            // cannot be stored. Nesting deeper than 8 levels throws JsonException, which ends up
            // as invalid_release_json.
            using var document = JsonDocument.Parse(utf8Json.ToArray(), JsonOptions());
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw Error("invalid_release_object");
            }
            // JsonDocument keeps duplicate property names instead of rejecting them. The whole
            // tree is therefore scanned before any lookup, so TryGetProperty never silently picks
            // one of two copies.
            RejectNestedDuplicates(root);

            if (!root.TryGetProperty("update_available", out var updateAvailable) ||
                updateAvailable.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            {
                throw Error("invalid_update_available");
            }
            // The "no update" form must contain update_available and nothing else. For example,
            // {"update_available":false,"x":1} fails as unknown_release_field.
            if (updateAvailable.ValueKind == JsonValueKind.False)
            {
                RequireExactObject(root, ["update_available"]);
                return new AppReleaseCheckResult(false, null);
            }
            RequireExactObject(
                root,
                [
                    "update_available", "signed_payload_base64", "signed_payload_sha256",
                    "signature_ed25519"
                ]);

            // This check only bounds the string. DecodeBase64 below applies the tighter payload
            // limit.
            var payloadBase64 = RequiredString(root, "signed_payload_base64", MaximumEnvelopeBytes);
            var expectedPayloadHash = RequiredLowerSha256(root, "signed_payload_sha256");
            // A 64-byte signature encodes to 88 characters, so 128 leaves room while still
            // bounding input. DecodeBase64 accepts 1–64 bytes, so the exact length is checked
            // below.
            var signatureBase64 = RequiredString(root, "signature_ed25519", 128);
            var payload = DecodeBase64(payloadBase64, MaximumPayloadBytes, "invalid_signed_payload");
            var signature = DecodeBase64(signatureBase64, 64, "invalid_signature");
            try
            {
                if (signature.Length != 64)
                {
                    throw Error("invalid_signature");
                }
                // The hash of the decoded bytes must match the declared lowercase hex digest. The
                // comparison takes the same time wherever the bytes differ, and both buffers are
                // zeroed afterwards even when the comparison throws.
                var payloadHash = SHA256.HashData(payload);
                var expectedHashBytes = Convert.FromHexString(expectedPayloadHash);
                try
                {
                    if (!CryptographicOperations.FixedTimeEquals(payloadHash, expectedHashBytes))
                    {
                        throw Error("signed_payload_hash_mismatch");
                    }
                }
                finally
                {
                    Array.Clear(payloadHash);
                    Array.Clear(expectedHashBytes);
                }
                // The signature covers the exact decoded payload bytes, so the payload JSON is
                // parsed only after both the hash and the signature have passed.
                if (!_signatureVerifier.Verify(payload, signature))
                {
                    throw Error("invalid_signature");
                }
                // The verified hex digest travels with the release, which exposes it as
                // SignedPayloadSha256.
                return new AppReleaseCheckResult(true, ParseVerifiedPayload(payload, expectedPayloadHash));
            }
            finally
            {
                // Both decoded buffers are zeroed on every exit path. By this point the payload
                // document has been disposed and its strings already copied out.
                Array.Clear(payload);
                Array.Clear(signature);
            }
        }
        catch (JsonException)
        {
            // JSON errors from both the envelope and the inner payload land here, because
            // ParseVerifiedPayload runs inside this try.
            throw Error("invalid_release_json");
        }
    }

    /// <summary>Verifies a signed latest-release response whose result is expected to be an update.</summary>
    public VerifiedAppRelease ParseAvailable(ReadOnlySpan<byte> utf8Json)
    {
        // Converts a valid "no update" answer into an error for callers that require a release.
        return ParseLatest(utf8Json).Release ?? throw Error("update_not_available");
    }

    /// <summary>
    /// The schema string chooses one of two exact field sets. v1 names the minimum-version and
    /// force fields differently and has no rollout or key id, so it gets rollout 100 and a null key
    /// id.
    /// </summary>
    private VerifiedAppRelease ParseVerifiedPayload(byte[] payload, string payloadHash)
    {
        using var document = JsonDocument.Parse(payload, JsonOptions());
        var root = document.RootElement;
        var schema = RequiredString(root, "schema", 64);
        var v2 = string.Equals(schema, "ps-play-app-release/v2", StringComparison.Ordinal);
        if (!v2 && !string.Equals(schema, "ps-play-app-release/v1", StringComparison.Ordinal))
        {
            throw Error("unsupported_release_schema");
        }
        // Because every listed field is proven present here, the GetProperty calls below cannot
        // fail on a missing key.
        RequireExactObject(root, v2
            ? [
                "schema", "id", "platform", "channel", "version", "minimum_supported_version",
                "force_update", "rollout_percentage", "signing_key_id", "installer",
                "release_notes_fa", "release_notes_en", "published_at"
            ]
            : [
                "schema", "id", "platform", "channel", "version", "minimum_launcher_version",
                "mandatory", "installer", "release_notes_fa", "release_notes_en", "published_at"
            ]);
        // Format "D" requires the 36-character hyphenated form, and the all-zero GUID is refused.
        if (!Guid.TryParseExact(RequiredString(root, "id", 36), "D", out var releaseId) || releaseId == Guid.Empty)
        {
            throw Error("invalid_release_id");
        }
        var platform = RequiredString(root, "platform", 32);
        if (!string.Equals(platform, "windows-x64", StringComparison.Ordinal))
        {
            throw Error("unsupported_release_platform");
        }
        var channel = RequiredString(root, "channel", 16);
        if (channel is not ("stable" or "beta" or "preview" or "community" or "public-preview"))
        {
            throw Error("invalid_release_channel");
        }
        var version = RequiredSemanticVersion(root, "version");
        var minimum = RequiredSemanticVersion(root, v2 ? "minimum_supported_version" : "minimum_launcher_version");
        // A release whose minimum supported version sorts above its own version is rejected.
        if (SemanticVersionComparer.Compare(minimum, version) > 0)
        {
            throw Error("invalid_minimum_supported_version");
        }
        // v1's "mandatory" and v2's "force_update" feed the same flag and must be JSON booleans,
        // not strings or numbers.
        var forceField = v2 ? "force_update" : "mandatory";
        var forceElement = root.GetProperty(forceField);
        if (forceElement.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            throw Error("invalid_force_update");
        }
        var forceUpdate = forceElement.GetBoolean();
        var rolloutPercentage = 100;
        string? signingKeyId = null;
        if (v2)
        {
            var rollout = root.GetProperty("rollout_percentage");
            // TryGetInt32 fails for values that don't fit an integer, such as 50.5, and the range
            // check then limits it to 0–100.
            if (rollout.ValueKind != JsonValueKind.Number || !rollout.TryGetInt32(out rolloutPercentage) ||
                rolloutPercentage is < 0 or > 100)
            {
                throw Error("invalid_rollout_percentage");
            }
            signingKeyId = RequiredString(root, "signing_key_id", 96);
            if (!IsKeyId(signingKeyId))
            {
                throw Error("invalid_signing_key_id");
            }
            // The pinned key is compared only in the v2 branch, since v1 payloads carry no key id.
            if (_trustedKeyId is not null && !string.Equals(signingKeyId, _trustedKeyId, StringComparison.Ordinal))
            {
                throw Error("unknown_signing_key");
            }
        }
        var installer = ParseInstaller(root.GetProperty("installer"));
        var notesFa = NullableDisplayString(root, "release_notes_fa", 16 * 1024);
        var notesEn = NullableDisplayString(root, "release_notes_en", 16 * 1024);
        var publishedAt = ParseTimestamp(RequiredString(root, "published_at", 64));
        return new VerifiedAppRelease(
            schema, releaseId, platform, channel, version, minimum, forceUpdate, rolloutPercentage,
            signingKeyId, installer, notesFa, notesEn, publishedAt, payloadHash);
    }

    private static bool IsKeyId(string value)
    {
        // Example: "release-2.key_A" passes, while an empty string, a 97-character id or "a/b"
        // fails.
        return value.Length is >= 1 and <= 96 &&
            value.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_');
    }

    /// <summary>
    /// The installer object must hold exactly url, size_bytes and sha256. Its URL must be absolute
    /// HTTPS on port 443 with no user info, query or fragment, and both its host and path must pass
    /// the allowlists.
    /// </summary>
    private static PackageFile ParseInstaller(JsonElement installer)
    {
        RequireExactObject(installer, ["url", "size_bytes", "sha256"]);
        if (!Uri.TryCreate(RequiredString(installer, "url", 2048), UriKind.Absolute, out var url) ||
            !string.Equals(url.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(url.IdnHost) || url.Port != 443 || url.UserInfo.Length > 0 ||
            url.Query.Length > 0 || url.Fragment.Length > 0 ||
            !IsAllowedInstallerHost(url.IdnHost) ||
            !IsAllowedInstallerPath(url.AbsolutePath))
        {
            throw Error("invalid_installer_url");
        }
        var sizeElement = installer.GetProperty("size_bytes");
        // Size must be an integer from 1 to 4294967296 bytes, so zero, negatives and fractions are
        // refused.
        if (sizeElement.ValueKind != JsonValueKind.Number || !sizeElement.TryGetInt64(out var sizeBytes) ||
            sizeBytes is < 1 or > 4294967296)
        {
            throw Error("invalid_installer_size");
        }
        var sha256 = RequiredLowerSha256(installer, "sha256");
        // The package always gets a fixed local file name, exactly one mirror (the verified URL)
        // and no compression, regardless of the downloaded file's name.
        return new PackageFile("PSPlay-Setup.exe", sizeBytes, sha256, [url], PackageCompression.None);
    }

    public static bool IsAllowedInstallerHost(string host)
    {
        // The compared host is the IDN (ASCII) form of the URL host, and case is ignored.
        return string.Equals(host, "updates.example", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(host, "downloads.updates.example", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsAllowedInstallerPath(string path)
    {
        // Example: "/downloads/a.exe" passes with the file name "a.exe" at the minimum length of
        // 5. "/downloads/x/a.exe" fails because '/' is outside the allowed character set.
        if (!path.StartsWith("/downloads/", StringComparison.Ordinal) ||
            !path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var fileName = path["/downloads/".Length..];
        return fileName.Length is >= 5 and <= 180 &&
            fileName.All(character => char.IsAsciiLetterOrDigit(character) ||
                character is '-' or '.' or '_');
    }

    /// <summary>
    /// Unique names that all come from the allowed set, with counts equal, prove that every
    /// required field is present. For example, two of four fields gives missing_release_field.
    /// Values are also scanned for nested duplicates.
    /// </summary>
    private static void RequireExactObject(JsonElement element, HashSet<string> fields)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            throw Error("invalid_release_object");
        }
        var properties = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in element.EnumerateObject())
        {
            if (!properties.Add(property.Name))
            {
                throw Error("duplicate_release_field");
            }
            if (!fields.Contains(property.Name))
            {
                throw Error("unknown_release_field");
            }
            RejectNestedDuplicates(property.Value);
        }
        if (properties.Count != fields.Count)
        {
            throw Error("missing_release_field");
        }
    }

    /// <summary>
    /// Recurses through objects and arrays, so a duplicate name at any depth fails, even inside
    /// array elements. Scalars end the recursion.
    /// </summary>
    private static void RejectNestedDuplicates(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var properties = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in element.EnumerateObject())
            {
                if (!properties.Add(property.Name))
                {
                    throw Error("duplicate_release_field");
                }
                RejectNestedDuplicates(property.Value);
            }
            return;
        }
        if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in element.EnumerateArray())
            {
                RejectNestedDuplicates(item);
            }
        }
    }

    /// <summary>
    /// Missing fields, non-strings, empty strings, overlong strings and strings with control
    /// characters all fail with "invalid_" plus the field name.
    /// </summary>
    private static string RequiredString(JsonElement element, string field, int maximumLength)
    {
        if (!element.TryGetProperty(field, out var value) || value.ValueKind != JsonValueKind.String)
        {
            throw Error("invalid_" + field);
        }
        var result = value.GetString() ?? string.Empty;
        if (result.Length is < 1 || result.Length > maximumLength || result.Any(char.IsControl))
        {
            throw Error("invalid_" + field);
        }
        return result;
    }

    /// <summary>
    /// The field must exist, as RequireExactObject guarantees beforehand. JSON null and empty
    /// strings are allowed, and among control characters only tab, newline and carriage return are.
    /// </summary>
    private static string? NullableDisplayString(JsonElement element, string field, int maximumLength)
    {
        var value = element.GetProperty(field);
        if (value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }
        if (value.ValueKind != JsonValueKind.String)
        {
            throw Error("invalid_" + field);
        }
        var result = value.GetString() ?? string.Empty;
        if (result.Length > maximumLength ||
            result.Any(character => char.IsControl(character) &&
                character is not ('\t' or '\n' or '\r')))
        {
            throw Error("invalid_" + field);
        }
        return result;
    }

    private static string RequiredSemanticVersion(JsonElement element, string field)
    {
        var value = RequiredString(element, field, 64);
        if (!SemanticVersionComparer.IsValid(value))
        {
            throw Error("invalid_" + field);
        }
        return value;
    }

    private static string RequiredLowerSha256(JsonElement element, string field)
    {
        var value = RequiredString(element, field, 64);
        // Only 64 lowercase hex characters are accepted, so an uppercase digest is rejected rather
        // than normalized.
        if (value.Length != 64 || value.Any(character =>
                character is not (>= '0' and <= '9' or >= 'a' and <= 'f')))
        {
            throw Error("invalid_" + field);
        }
        return value;
    }

    private static byte[] DecodeBase64(string value, int maximumBytes, string code)
    {
        // Whitespace is refused, and overlong text is refused before decoding. The round-trip
        // comparison rejects any text that does not re-encode identically, such as non-zero
        // padding bits, so each byte sequence has a single accepted form.
        if (value.Any(char.IsWhiteSpace) || value.Length > ((maximumBytes + 2) / 3) * 4 + 4)
        {
            throw Error(code);
        }
        try
        {
            var bytes = Convert.FromBase64String(value);
            if (bytes.Length < 1 || bytes.Length > maximumBytes ||
                !string.Equals(Convert.ToBase64String(bytes), value, StringComparison.Ordinal))
            {
                // A decoded buffer that fails the checks is zeroed before the error is thrown.
                Array.Clear(bytes);
                throw Error(code);
            }
            return bytes;
        }
        catch (FormatException)
        {
            throw Error(code);
        }
    }

    private static DateTimeOffset ParseTimestamp(string value)
    {
        // K accepts either 'Z' or an explicit offset. The second pattern allows one to seven
        // fractional-second digits, and anything else, including a missing offset marker, is
        // rejected.
        if (!DateTimeOffset.TryParseExact(
            value,
            ["yyyy-MM-dd'T'HH:mm:ssK", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK"],
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var parsed))
        {
            throw Error("invalid_published_at");
        }
        return parsed;
    }

    /// <summary>
    /// The options forbid trailing commas and comments and cap nesting depth at 8.
    /// </summary>
    private static JsonDocumentOptions JsonOptions() =>
        new()
        {
            AllowTrailingCommas = false,
            CommentHandling = JsonCommentHandling.Disallow,
            MaxDepth = 8
        };

    /// <summary>
    /// The message is the same for every failure, so only Code tells callers which check failed.
    /// </summary>
    private static AppReleaseManifestException Error(string code) =>
        new(code, "The signed app release manifest is invalid.");
}
