using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BelneDor.Core.Distribution;

/// <summary>
/// Authenticates and strictly parses a Config Service server mod set. As in DownloadManifestParser,
/// the digest and the Ed25519 signature are checked against the transmitted payload octets before
/// those bytes are parsed. The signed payload names the publishing key id, which must equal the
/// pinned one, and the server and game it was issued for.
/// </summary>
public sealed partial class ServerModManifestParser
{
    /// <summary>
    /// A 512 KiB payload is at most 699,056 Base64 characters, so it fits inside a 1 MiB envelope.
    /// </summary>
    private const int MaximumEnvelopeBytes = 1024 * 1024;
    private const int MaximumPayloadBytes = 512 * 1024;
    private const int MaximumMods = 128;
    private readonly IManifestSignatureVerifier _signatureVerifier;
    private readonly string _keyId;
    private readonly Func<DateTimeOffset> _clock;

    /// <summary>Initializes a parser pinned to one verifier and publishing key id.</summary>
    public ServerModManifestParser(IManifestSignatureVerifier signatureVerifier, string keyId, Func<DateTimeOffset>? clock = null)
    {
        _signatureVerifier = signatureVerifier ?? throw new ArgumentNullException(nameof(signatureVerifier));
        // The pattern allows 1 to 96 characters, the same bound used when reading
        // publishing_key_id.
        if (keyId is null || !KeyId().IsMatch(keyId))
            throw new ArgumentException("The pinned mod set key id is invalid.", nameof(keyId));
        _keyId = keyId;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Verifies one envelope {signed_payload_base64, signed_payload_sha256, signature_ed25519} and
    /// returns the set only when it was issued for this server and game and has not expired.
    /// </summary>
    public VerifiedServerModSet Parse(ReadOnlySpan<byte> utf8Json, Guid expectedServerId, string expectedGameSlug)
    {
        // Empty and oversized input is rejected before any parsing.
        if (utf8Json.Length is < 1 or > MaximumEnvelopeBytes || expectedServerId == Guid.Empty)
            throw Error("invalid_mod_set_request");
        try
        {
            // The span is copied because the document keeps a reference to its input memory, which
            // a span cannot provide.
            using var document = JsonDocument.Parse(utf8Json.ToArray(), Options());
            var root = document.RootElement;
            Exact(root, "signed_payload_base64", "signed_payload_sha256", "signature_ed25519");
            // The string is bounded only by the envelope size; decoding then caps the payload at
            // 512 KiB.
            var payload = DecodeBase64(Text(root, "signed_payload_base64", MaximumEnvelopeBytes), MaximumPayloadBytes, "invalid_signed_payload");
            // Starts empty so the finally block can clear it when failure comes before the
            // signature is decoded.
            byte[] signature = [];
            try
            {
                var payloadSha256 = Sha256(root, "signed_payload_sha256");
                var actualHash = SHA256.HashData(payload);
                // The digest field was checked as 64 hex characters, so this yields 32 bytes, the
                // length of a SHA-256 hash.
                var expectedHash = Convert.FromHexString(payloadSha256);
                try
                {
                    // The digest is checked before the verifier runs and fails with its own code.
                    if (!CryptographicOperations.FixedTimeEquals(actualHash, expectedHash))
                        throw Error("signed_payload_hash_mismatch");
                }
                finally
                {
                    Array.Clear(actualHash);
                    Array.Clear(expectedHash);
                }
                // A 64-byte signature is 88 Base64 characters, which is within the 128-character
                // read limit.
                signature = DecodeBase64(Text(root, "signature_ed25519", 128), 64, "invalid_signature");
                // The decoder accepts 1 to 64 bytes, so the exact length is checked here.
                if (signature.Length != 64 || !_signatureVerifier.Verify(payload, signature))
                    throw Error("invalid_signature");
                return ParsePayload(payload, payloadSha256, expectedServerId, expectedGameSlug);
            }
            finally
            {
                // Only parsed values leave this method; the raw payload and signature bytes are
                // wiped.
                Array.Clear(payload);
                Array.Clear(signature);
            }
        }
        catch (JsonException exception)
        {
            // Failures already raised by Error propagate unchanged; only JSON syntax errors are
            // wrapped here.
            throw Error("invalid_mod_set_json", exception);
        }
    }

    private VerifiedServerModSet ParsePayload(byte[] payload, string payloadSha256, Guid expectedServerId, string expectedGameSlug)
    {
        using var document = JsonDocument.Parse(payload, Options());
        var root = document.RootElement;
        Exact(root, "schema", "kind", "publishing_key_id", "server_id", "game_slug", "revision", "issued_at",
            "expires_at", "required_game_build", "set_sha256", "mods");
        // Schema 0 or below fails as invalid_schema. Any other number except 2 is unsupported.
        if (Integer(root, "schema", 1, int.MaxValue) != 2 || Text(root, "kind", 32) != "server_mod_set")
            throw Error("unsupported_mod_set_schema");
        // The key id inside the signed bytes must name the pinned key, not just verify under it.
        if (!string.Equals(Text(root, "publishing_key_id", 96), _keyId, StringComparison.Ordinal))
            throw Error("unknown_signing_key");
        var serverId = Id(root, "server_id");
        var gameSlug = Matching(root, "game_slug", 64, Slug());
        if (serverId != expectedServerId || !string.Equals(gameSlug, expectedGameSlug, StringComparison.Ordinal))
            throw Error("mod_set_target_mismatch");
        var revision = Integer(root, "revision", 1, int.MaxValue);
        var issuedAt = Timestamp(root, "issued_at");
        var expiresAt = Timestamp(root, "expires_at");
        // One minute of clock skew is allowed for the issue time; the expiry instant is expired.
        var now = _clock();
        // For example, with now at 12:00:00, an issue time of 12:00:59 is accepted and 12:01:01 is
        // rejected. An expiry of exactly 12:00:00 is rejected.
        if (issuedAt > now.AddMinutes(1) || expiresAt <= now || expiresAt <= issuedAt)
            throw Error("mod_set_expired");
        var requiredGameBuild = Matching(root, "required_game_build", 64, Token());
        var setSha256 = Sha256(root, "set_sha256");
        // An empty mods array is accepted.
        var mods = ParseMods(Required(root, "mods"));
        return new VerifiedServerModSet(serverId, gameSlug, revision, issuedAt, expiresAt, requiredGameBuild,
            setSha256, mods, payloadSha256, _keyId);
    }

    private static IReadOnlyList<ServerModEntry> ParseMods(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Array || element.GetArrayLength() > MaximumMods)
            throw Error("invalid_mods");
        var mods = new List<ServerModEntry>();
        var slugs = new HashSet<string>(StringComparer.Ordinal);
        // Folder names collide without case, as they would on a Windows game folder.
        var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var artifacts = new HashSet<Guid>();
        foreach (var item in element.EnumerateArray())
        {
            Exact(item, "order", "slug", "display_name_fa", "display_name_en", "folder", "version",
                "archive_size_bytes", "archive_sha256", "content_size_bytes", "content_file_count", "content_sha256",
                "content_digest_algorithm", "artifact_id", "artifact_version", "artifact_channel");
            // The load order is the array order, numbered from 1 without gaps.
            var order = Integer(item, "order", 1, MaximumMods);
            // For example, the third item must carry order 3. A repeated or skipped number fails.
            if (order != mods.Count + 1) throw Error("invalid_mod_order");
            var mod = new ServerModEntry(
                order,
                Matching(item, "slug", 64, Slug()),
                Text(item, "display_name_fa", 160),
                Text(item, "display_name_en", 160),
                Matching(item, "folder", 64, Folder()),
                Matching(item, "version", 64, Token()),
                Integer64(item, "archive_size_bytes", 100L * 1024 * 1024 * 1024),
                Sha256(item, "archive_sha256"),
                Integer64(item, "content_size_bytes", long.MaxValue),
                Integer(item, "content_file_count", 1, 1_000_000),
                Sha256(item, "content_sha256"),
                Matching(item, "content_digest_algorithm", 64, Token()),
                Id(item, "artifact_id"),
                Text(item, "artifact_version", 64),
                Matching(item, "artifact_channel", 16, Channel()));
            if (!SemanticVersionComparer.IsValid(mod.ArtifactVersion)) throw Error("invalid_artifact_version");
            // Slugs and artifact ids must be unique as well as folders, so no two entries can name
            // the same mod.
            if (!slugs.Add(mod.Slug) || !folders.Add(mod.Folder) || !artifacts.Add(mod.ArtifactId))
                throw Error("duplicate_mod");
            mods.Add(mod);
        }
        return mods.AsReadOnly();
    }

    /// <summary>
    /// Every listed name must appear exactly once and nothing else may, so no lookup can pick one of
    /// two duplicates.
    /// </summary>
    private static void Exact(JsonElement element, params string[] names)
    {
        if (element.ValueKind != JsonValueKind.Object) throw Error("invalid_mod_set_object");
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in element.EnumerateObject())
        {
            // Names compare ordinally, so "Mods" counts as unknown rather than as "mods".
            if (!names.Contains(property.Name, StringComparer.Ordinal) || !seen.Add(property.Name))
                throw Error("unknown_or_duplicate_mod_set_field");
        }
        // Every seen name is listed and unique, so equal counts mean nothing is missing. This
        // holds only when the names passed in are distinct.
        if (seen.Count != names.Length) throw Error("missing_mod_set_field");
    }

    private static JsonElement Required(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) ? value : throw Error("missing_mod_set_field");

    /// <summary>Empty strings and strings with control characters are rejected.</summary>
    private static string Text(JsonElement element, string name, int maximumLength)
    {
        var value = Required(element, name);
        // Length counts UTF-16 code units.
        if (value.ValueKind != JsonValueKind.String || value.GetString() is not { Length: > 0 } text ||
            text.Length > maximumLength || text.Any(char.IsControl))
            throw Error("invalid_" + name);
        return text;
    }

    private static string Matching(JsonElement element, string name, int maximumLength, Regex pattern)
    {
        var text = Text(element, name, maximumLength);
        return pattern.IsMatch(text) ? text : throw Error("invalid_" + name);
    }

    private static int Integer(JsonElement element, string name, int minimum, int maximum)
    {
        var value = Required(element, name);
        return value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var result) && result >= minimum && result <= maximum
            ? result : throw Error("invalid_" + name);
    }

    private static long Integer64(JsonElement element, string name, long maximum)
    {
        var value = Required(element, name);
        return value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var result) && result >= 1 && result <= maximum
            ? result : throw Error("invalid_" + name);
    }

    private static Guid Id(JsonElement element, string name) =>
        Guid.TryParseExact(Text(element, name, 36), "D", out var id) && id != Guid.Empty ? id : throw Error("invalid_" + name);

    /// <summary>Exactly 64 lowercase hex characters.</summary>
    private static string Sha256(JsonElement element, string name)
    {
        var text = Text(element, name, 64);
        // Uppercase hex is rejected, so each digest has exactly one accepted spelling.
        return text.Length == 64 && text.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f')
            ? text : throw Error("invalid_" + name);
    }

    private static DateTimeOffset Timestamp(JsonElement element, string name) =>
        DateTimeOffset.TryParseExact(Text(element, name, 64),
            ["yyyy-MM-dd'T'HH:mm:ssK", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK"],
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var value)
            ? value : throw Error("invalid_" + name);

    /// <summary>
    /// The length is bounded before decoding, and only the canonical Base64 form of a byte string is
    /// accepted.
    /// </summary>
    private static byte[] DecodeBase64(string value, int maximumBytes, string code)
    {
        // For example, 64 bytes allows up to 92 characters: 22 groups of 4, plus 4 spare.
        if (value.Any(char.IsWhiteSpace) || value.Length > ((maximumBytes + 2) / 3) * 4 + 4) throw Error(code);
        try
        {
            var bytes = Convert.FromBase64String(value);
            if (bytes.Length < 1 || bytes.Length > maximumBytes ||
                !string.Equals(Convert.ToBase64String(bytes), value, StringComparison.Ordinal))
            {
                // Wiped before throwing, so rejected input is not left in memory.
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

    private static JsonDocumentOptions Options() =>
        new() { AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow, MaxDepth = 8 };

    /// <summary>Every failure carries the same message; the code tells failures apart.</summary>
    private static ServerModManifestException Error(string code, Exception? inner = null) =>
        new(code, "The signed server mod set is invalid.", inner);

    [GeneratedRegex("\\A[A-Za-z0-9._-]{1,96}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex KeyId();

    /// <summary>
    /// 2 to 64 characters, beginning with a lowercase letter or digit.
    /// </summary>
    [GeneratedRegex("\\A[a-z0-9][a-z0-9-]{1,63}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex Slug();

    /// <summary>DayZ mod folders such as "@CF".</summary>
    [GeneratedRegex("\\A@[A-Za-z0-9][A-Za-z0-9._-]{0,62}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex Folder();

    /// <summary>Version, build and algorithm names: letters, digits and . + _ -.</summary>
    [GeneratedRegex("\\A[A-Za-z0-9][A-Za-z0-9.+_-]{0,63}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex Token();

    /// <summary>
    /// 2 to 16 characters, beginning with a lowercase letter.
    /// </summary>
    [GeneratedRegex("\\A[a-z][a-z0-9-]{1,15}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex Channel();
}
