/*
 * Turns one UTF-8 catalog entry into a VerifiedDownloadManifest by validating an outer JSON
 * object, checking its embedded signed payload and then parsing that payload as the authoritative
 * inner object. Parse applies size and JSON limits and enforces an exact field set on the outer
 * object. It strictly decodes the base64 payload and signature, compares the payload's SHA-256
 * with the declared digest, and asks the injected verifier to check the Ed25519 signature before
 * any payload byte is interpreted. ParseVerifiedPayload then validates the inner fields and
 * requires every duplicated outer field to agree with it. It takes only display data, meaning the
 * game object and release notes, from the unsigned outer object. Every failure is raised as a
 * DownloadManifestException carrying a short reason code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BelneDor.Core.Distribution;

/// <summary>
/// A deterministic, strict validation failure for a download manifest.
/// </summary>
public sealed class DownloadManifestException : Exception
{
    /// <summary>
    /// Initializes a validation failure.
    /// </summary>
    public DownloadManifestException(string code, string message) : base(message)
    {
        // The code is a fixed token such as "invalid_json" or "invalid_channel" that callers can
        // branch on, while the message is only human-readable text.
        Code = code;
    }

    /// <summary>
    /// Gets a stable origin-neutral reason code.
    /// </summary>
    public string Code { get; }
}

/// <summary>
/// Authenticates and strictly parses a bounded catalog entry. The signature is checked against the
/// transmitted payload octets before those bytes are parsed as the verified inner object.
/// </summary>
public sealed partial class DownloadManifestParser
{
    /// <summary>
    /// Upper bound on the raw outer entry, which is 2 MiB or 2,097,152 bytes, checked before any
    /// JSON parsing happens.
    /// </summary>
    private const int MaximumCatalogEntryBytes = 2 * 1024 * 1024;
    /// <summary>
    /// Upper bound on the decoded signed payload (1 MiB), enforced both through a base64 length
    /// precheck and after decoding.
    /// </summary>
    private const int MaximumSignedPayloadBytes = 1024 * 1024;
    /// <summary>
    /// The same verifier instance is used for every Parse call on this parser.
    /// </summary>
    private readonly IManifestSignatureVerifier _signatureVerifier;

    /// <summary>
    /// Initializes a parser using one pinned verifier.
    /// </summary>
    public DownloadManifestParser(IManifestSignatureVerifier signatureVerifier)
    {
        _signatureVerifier = signatureVerifier;
    }

    /// <summary>
    /// Parses and authenticates one entry from the verified catalog cache.
    /// </summary>
    public VerifiedDownloadManifest Parse(ReadOnlySpan<byte> utf8Json)
    {
        // Empty and oversized inputs are rejected up front, so the JSON reader never sees them.
        if (utf8Json.Length > MaximumCatalogEntryBytes || utf8Json.Length == 0)
            throw Error("invalid_manifest_size", "The download catalog entry size is invalid.");

        try
        {
            // JsonDocument keeps referring to the buffer it parses, so the span is copied into an
            // array that lives as long as the document.
            using var document = JsonDocument.Parse(utf8Json.ToArray(), JsonOptions());
            var root = document.RootElement;
            RequireObject(root, "invalid_manifest");
            // Duplicates are rejected across the whole tree before any lookup, because a property
            // lookup would otherwise resolve to only one of the duplicate values.
            RejectDuplicateProperties(root);
            var outerSchema = GetRequiredInt32(root, "schema");
            // Only schemas 1 and 2 exist, and the schema number decides whether a "kind" field is
            // required.
            if (outerSchema is not (1 or 2))
                throw Error("unsupported_schema", "The download manifest schema is not supported.");
            var expected = new HashSet<string>(StringComparer.Ordinal)
            {
                "schema", "artifact_id", "game", "channel", "version", "minimum_launcher_version", "files", "install_steps",
                "signature_ed25519", "published_at", "release_notes", "signed_payload_base64", "signed_payload_sha256"
            };
            // A schema 1 entry that carries "kind" fails as an unknown field, and a schema 2 entry
            // without it fails as a missing field.
            if (outerSchema == 2)
                expected.Add("kind");
            RequireExactProperties(root, expected);
            // Called here only so that an invalid kind fails early; the result is discarded and
            // derived again from the signed payload.
            ParseArtifactKind(root, outerSchema);

            var signedPayload = DecodeBase64Strict(GetRequiredString(root, "signed_payload_base64"), MaximumSignedPayloadBytes, "signed_payload");
            // The decoder only caps the signature at 64 bytes, so the exact-length check follows
            // separately.
            var signature = DecodeBase64Strict(GetRequiredString(root, "signature_ed25519"), 64, "signature");
            try
            {
                if (signature.Length != 64)
                    throw Error("invalid_signature", "The Ed25519 signature is malformed.");

                // The digest check runs before the signature check and uses the already-decoded
                // payload bytes.
                var computedHash = SHA256.HashData(signedPayload);
                try
                {
                    var expectedHash = ParseSha256(GetRequiredString(root, "signed_payload_sha256"), "signed_payload_sha256");
                    try
                    {
                        // Both arrays are 32 bytes long, and the comparison time does not depend
                        // on where the first differing byte is.
                        if (!CryptographicOperations.FixedTimeEquals(computedHash, expectedHash))
                            throw Error("signed_payload_hash_mismatch", "The signed payload digest does not match.");
                    }
                    finally
                    {
                        Array.Clear(expectedHash);
                    }
                }
                finally
                {
                    Array.Clear(computedHash);
                }

                // The verifier receives exactly the octets that ParseVerifiedPayload will parse
                // next, so nothing unverified reaches the inner parser.
                var verified = _signatureVerifier.Verify(signedPayload, signature);
                if (!verified)
                    throw Error("invalid_signature", "The download manifest signature is invalid.");
                return ParseVerifiedPayload(signedPayload, root);
            }
            finally
            {
                // These buffers are cleared only after ParseVerifiedPayload has returned; the
                // manifest it builds holds strings and lists, not these arrays.
                Array.Clear(signedPayload);
                Array.Clear(signature);
            }
        }
        catch (JsonException)
        {
            // ParseVerifiedPayload runs inside this try, so malformed inner JSON is also reported
            // as invalid_json, while DownloadManifestException passes through unchanged.
            throw Error("invalid_json", "The download manifest is not valid bounded JSON.");
        }
    }

    /// <summary>
    /// Parses the authenticated payload and cross-checks the unsigned outer object against it; all
    /// package data in the result comes from the payload.
    /// </summary>
    private static VerifiedDownloadManifest ParseVerifiedPayload(byte[] signedPayload, JsonElement outer)
    {
        using var document = JsonDocument.Parse(signedPayload, JsonOptions());
        var root = document.RootElement;
        RequireObject(root, "invalid_signed_payload");
        RejectDuplicateProperties(root);
        var schema = GetRequiredInt32(root, "schema");
        if (schema is not (1 or 2))
            throw Error("unsupported_schema", "The signed payload schema is not supported.");
        // Unlike the outer object, the inner object names the game only by "game_slug" and has no
        // signature, digest, game display or release notes fields.
        var expected = new HashSet<string>(StringComparer.Ordinal)
        {
            "schema", "artifact_id", "game_slug", "channel", "version", "minimum_launcher_version", "files", "install_steps", "published_at"
        };
        if (schema == 2)
            expected.Add("kind");
        RequireExactProperties(root, expected);

        var artifactKind = ParseArtifactKind(root, schema);
        var artifactId = ParseGuid(GetRequiredString(root, "artifact_id"), "artifact_id");
        // A null slug is allowed, and ParseDisplayGame then requires the outer game to have a null
        // slug too.
        var gameSlug = GetNullableString(root, "game_slug", 64);
        // The slug pattern requires 2 to 64 characters, so a single-character slug such as "a"
        // fails even though it fits the length cap.
        if (gameSlug is not null && !Slug().IsMatch(gameSlug)) throw Error("invalid_game_slug", "The signed game slug is invalid.");
        var channel = GetRequiredString(root, "channel");
        // Channel length is limited only by its pattern, which allows 2 to 16 characters.
        if (!Channel().IsMatch(channel)) throw Error("invalid_channel", "The download channel is invalid.");
        var version = ValidateVersion(GetRequiredString(root, "version"), "version");
        var minimumLauncher = GetNullableString(root, "minimum_launcher_version", 48);
        if (minimumLauncher is not null) minimumLauncher = ValidateVersion(minimumLauncher, "minimum_launcher_version");
        var publishedAt = ParseNullableTimestamp(root, "published_at");
        var files = ParseFiles(GetRequired(root, "files"));
        // Steps are parsed after files because extract and copy steps must name a file from that
        // list.
        var steps = ParseSteps(GetRequired(root, "install_steps"), files);

        // Every outer field that the payload also carries must match exactly, using ordinal string
        // comparison. Timestamps are compared with DateTimeOffset equality, which compares UTC
        // instants, so the same instant written with different offsets still matches. The outer
        // "files" and "install_steps" only have to be present, and their contents are never read.
        if (GetRequiredInt32(outer, "schema") != schema
            || ParseArtifactKind(outer, schema) != artifactKind
            || ParseGuid(GetRequiredString(outer, "artifact_id"), "artifact_id") != artifactId
            || !string.Equals(GetRequiredString(outer, "channel"), channel, StringComparison.Ordinal)
            || !string.Equals(GetRequiredString(outer, "version"), version, StringComparison.Ordinal)
            || !string.Equals(GetNullableString(outer, "minimum_launcher_version", 48), minimumLauncher, StringComparison.Ordinal)
            || ParseNullableTimestamp(outer, "published_at") != publishedAt)
            throw Error("outer_manifest_mismatch", "Unsigned catalog fields disagree with the verified payload.");

        // The game object exists only in the outer entry, so its slug is tied to the signed slug;
        // a null game and a null slug count as agreeing.
        var displayGame = ParseDisplayGame(GetRequired(outer, "game"));
        if (!string.Equals(displayGame?.Slug, gameSlug, StringComparison.Ordinal))
            throw Error("outer_game_mismatch", "The display game disagrees with the signed game slug.");
        // Release notes are unsigned, may be empty, are limited to 16 KiB, and may contain tab,
        // line feed and carriage return, which GetString would reject.
        var releaseNotes = GetNullableDisplayText(outer, "release_notes", 16 * 1024);
        var signedPayloadSha256 = GetRequiredString(outer, "signed_payload_sha256").ToLowerInvariant();
        return new VerifiedDownloadManifest(
            schema,
            artifactKind,
            artifactId,
            gameSlug,
            channel,
            version,
            minimumLauncher,
            files,
            steps,
            publishedAt,
            signedPayloadSha256,
            displayGame,
            releaseNotes);
    }

    /// <summary>
    /// Schema 1 always means a game package without reading "kind". Schema 2 accepts only the exact
    /// string "server_mod".
    /// </summary>
    private static PackageArtifactKind ParseArtifactKind(JsonElement element, int schema)
    {
        return schema switch
        {
            1 => PackageArtifactKind.GamePackage,
            2 => string.Equals(GetRequiredString(element, "kind"), "server_mod", StringComparison.Ordinal)
                ? PackageArtifactKind.ServerMod
                : throw Error("invalid_artifact_kind", "A schema 2 artifact must be a server mod."),
            _ => throw Error("unsupported_schema", "The download manifest schema is not supported."),
        };
    }

    private static IReadOnlyList<PackageFile> ParseFiles(JsonElement element)
    {
        // A file list must hold between 1 and 128 entries.
        if (element.ValueKind != JsonValueKind.Array || element.GetArrayLength() is < 1 or > 128)
            throw Error("invalid_files", "The signed file list is invalid.");
        var files = new List<PackageFile>();
        // Names collide regardless of case, so "Data.zip" and "data.zip" are rejected as
        // duplicates.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in element.EnumerateArray())
        {
            RequireObject(item, "invalid_file");
            RequireExactProperties(item, new HashSet<string>(StringComparer.Ordinal)
            {
                "name", "size_bytes", "sha256", "mirrors", "compression"
            });
            var name = PortableRelativePath.Validate(GetRequiredString(item, "name"), "file_name");
            if (!names.Add(name)) throw Error("duplicate_file", "The manifest contains a case-colliding file name.");
            var size = GetRequiredInt64(item, "size_bytes");
            // Valid sizes run from 1 byte up to 100 GiB, which is 107,374,182,400 bytes.
            if (size is < 1 or > 100L * 1024 * 1024 * 1024) throw Error("invalid_file_size", "A package file size is invalid.");
            var sha = GetRequiredString(item, "sha256");
            // The hex digest is decoded only to validate its format; the bytes are cleared
            // immediately, and the hex string itself is stored.
            Array.Clear(ParseSha256(sha, "file_sha256"));
            var mirrors = ParseMirrors(GetRequired(item, "mirrors"));
            var compression = GetRequiredString(item, "compression") switch
            {
                "zip" => PackageCompression.Zip,
                "none" => PackageCompression.None,
                _ => throw Error("unsupported_compression", "The package compression is not supported."),
            };
            files.Add(new PackageFile(name, size, sha, mirrors, compression));
        }
        return files;
    }

    private static IReadOnlyList<Uri> ParseMirrors(JsonElement element)
    {
        // Each file needs between 1 and 8 mirrors.
        if (element.ValueKind != JsonValueKind.Array || element.GetArrayLength() is < 1 or > 8)
            throw Error("invalid_mirrors", "The mirror list is invalid.");
        var mirrors = new List<Uri>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in element.EnumerateArray())
        {
            // Passing "mirror" as the field name makes a non-string or control-character item fail
            // with the code "invalid_mirror".
            var value = GetString(item, "mirror");
            // A mirror must be an absolute HTTPS URL of at most 2048 characters, with a non-blank
            // host, no user info and no fragment.
            if (value.Length > 2048 || !Uri.TryCreate(value, UriKind.Absolute, out var parsed)
                || !string.Equals(parsed.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal)
                || string.IsNullOrWhiteSpace(parsed.IdnHost) || parsed.UserInfo.Length != 0 || parsed.Fragment.Length != 0)
                throw Error("invalid_mirror", "Mirrors must be credential-free HTTPS URLs.");
            // Duplicates are detected on the canonical AbsoluteUri, so URLs that differ only in
            // host case or an explicit default port collide.
            if (!seen.Add(parsed.AbsoluteUri)) throw Error("duplicate_mirror", "The mirror list contains a duplicate URL.");
            mirrors.Add(parsed);
        }
        return mirrors;
    }

    private static IReadOnlyList<PackageInstallStep> ParseSteps(JsonElement element, IReadOnlyList<PackageFile> files)
    {
        // An install plan must contain between 1 and 32 steps.
        if (element.ValueKind != JsonValueKind.Array || element.GetArrayLength() is < 1 or > 32)
            throw Error("invalid_install_steps", "The install step list is invalid.");
        // The lookup set uses the same case-insensitive rule as ParseFiles, so a source matches
        // its file regardless of case.
        var fileNames = new HashSet<string>(files.Select(static file => file.Name), StringComparer.OrdinalIgnoreCase);
        var steps = new List<PackageInstallStep>();
        foreach (var item in element.EnumerateArray())
        {
            RequireObject(item, "invalid_install_step");
            RequireExactProperties(item, new HashSet<string>(StringComparer.Ordinal) { "type", "source", "target" });
            var action = GetRequiredString(item, "type") switch
            {
                "extract_zip" => PackageInstallAction.ExtractZip,
                "copy" => PackageInstallAction.Copy,
                "register_portable" => PackageInstallAction.RegisterPortable,
                _ => throw Error("unsupported_install_action", "The install action is not allowlisted."),
            };
            var source = PortableRelativePath.Validate(GetRequiredString(item, "source"), "install_source");
            // Only the target may be ".", for example to install into the destination root.
            var target = PortableRelativePath.Validate(GetRequiredString(item, "target"), "install_target", allowDot: true);
            // Because file names are unique ignoring case, Single always finds exactly one match
            // once Contains has succeeded. A "register_portable" source is not checked against the
            // file list.
            if (action == PackageInstallAction.ExtractZip
                && (!fileNames.Contains(source) || files.Single(file => file.Name.Equals(source, StringComparison.OrdinalIgnoreCase)).Compression != PackageCompression.Zip))
                throw Error("invalid_extract_source", "An extract step must reference a signed ZIP file.");
            // A copy source must be a listed file whose compression is "none".
            if (action == PackageInstallAction.Copy
                && (!fileNames.Contains(source) || files.Single(file => file.Name.Equals(source, StringComparison.OrdinalIgnoreCase)).Compression != PackageCompression.None))
                throw Error("invalid_copy_source", "A copy step must reference a signed uncompressed file.");
            steps.Add(new PackageInstallStep(action, source, target));
        }
        return steps;
    }

    private static PackageGameDisplay? ParseDisplayGame(JsonElement element)
    {
        // A JSON null game is allowed and yields no display game.
        if (element.ValueKind == JsonValueKind.Null) return null;
        RequireObject(element, "invalid_game");
        RequireExactProperties(element, new HashSet<string>(StringComparer.Ordinal) { "id", "slug", "name_fa", "name_en" });
        var id = GetNullableInt64(element, "id");
        var slug = GetNullableString(element, "slug", 64);
        var nameFa = GetNullableString(element, "name_fa", 160);
        var nameEn = GetNullableString(element, "name_en", 160);
        ValidateDisplayText(nameFa);
        ValidateDisplayText(nameEn);
        return new PackageGameDisplay(id, slug, nameFa, nameEn);
    }

    private static void ValidateDisplayText(string? value)
    {
        // Tab, line feed and carriage return are allowed, and every other control character is
        // rejected.
        if (value is not null && value.Any(static character => char.IsControl(character) && character != '\t' && character != '\n' && character != '\r'))
            throw Error("invalid_display_text", "Catalog display text contains a control character.");
    }

    /// <summary>
    /// Walks the whole tree recursively; the recursion depth stays within the MaxDepth of 16 that
    /// the reader already enforces.
    /// </summary>
    private static void RejectDuplicateProperties(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in element.EnumerateObject())
            {
                if (!names.Add(property.Name)) throw Error("duplicate_json_property", "The manifest contains a duplicate JSON property.");
                RejectDuplicateProperties(property.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in element.EnumerateArray()) RejectDuplicateProperties(item);
        }
    }

    /// <summary>
    /// Names not in the allowed set fail as soon as they appear in document order; afterwards, one
    /// allowed name that never appeared is reported as missing.
    /// </summary>
    private static void RequireExactProperties(JsonElement element, HashSet<string> allowed)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in element.EnumerateObject())
        {
            if (!allowed.Contains(property.Name)) throw Error("unknown_manifest_field", $"The manifest field '{property.Name}' is not supported.");
            seen.Add(property.Name);
        }
        var missing = allowed.FirstOrDefault(property => !seen.Contains(property));
        if (missing is not null) throw Error("missing_manifest_field", $"The manifest field '{missing}' is required.");
    }

    private static void RequireObject(JsonElement element, string code)
    {
        if (element.ValueKind != JsonValueKind.Object) throw Error(code, "A manifest object is invalid.");
    }

    private static JsonElement GetRequired(JsonElement element, string property)
    {
        return element.TryGetProperty(property, out var value)
            ? value
            : throw Error("missing_manifest_field", $"The manifest field '{property}' is required.");
    }

    private static string GetRequiredString(JsonElement element, string property)
    {
        return GetString(GetRequired(element, property), property);
    }

    private static string GetString(JsonElement element, string field)
    {
        // The field name is built into the error code, so an invalid channel raises
        // "invalid_channel".
        if (element.ValueKind != JsonValueKind.String) throw Error($"invalid_{field}", "A manifest string field is invalid.");
        var value = element.GetString();
        // Empty strings and strings containing any control character, including tab and newline,
        // are rejected.
        if (string.IsNullOrEmpty(value) || value.Any(char.IsControl)) throw Error($"invalid_{field}", "A manifest string field is invalid.");
        return value;
    }

    private static string? GetNullableString(JsonElement element, string property, int maximumLength)
    {
        var value = GetRequired(element, property);
        if (value.ValueKind == JsonValueKind.Null) return null;
        var text = GetString(value, property);
        // The length limit counts UTF-16 code units, not bytes.
        if (text.Length > maximumLength) throw Error($"invalid_{property}", "A manifest string field is too long.");
        return text;
    }

    private static string? GetNullableDisplayText(JsonElement element, string property, int maximumLength)
    {
        var value = GetRequired(element, property);
        if (value.ValueKind == JsonValueKind.Null) return null;
        if (value.ValueKind != JsonValueKind.String) throw Error($"invalid_{property}", "A manifest display field is invalid.");
        var text = value.GetString() ?? string.Empty;
        if (text.Length > maximumLength || text.Any(static character => char.IsControl(character) && character != '\t' && character != '\n' && character != '\r'))
            throw Error($"invalid_{property}", "A manifest display field is invalid.");
        return text;
    }

    private static int GetRequiredInt32(JsonElement element, string property)
    {
        var value = GetRequired(element, property);
        // A value with a fractional part or outside the Int32 range fails TryGetInt32 and is
        // reported as an invalid field.
        return value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var result)
            ? result : throw Error($"invalid_{property}", "A manifest integer field is invalid.");
    }

    private static long GetRequiredInt64(JsonElement element, string property)
    {
        var value = GetRequired(element, property);
        return value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var result)
            ? result : throw Error($"invalid_{property}", "A manifest integer field is invalid.");
    }

    private static long? GetNullableInt64(JsonElement element, string property)
    {
        var value = GetRequired(element, property);
        if (value.ValueKind == JsonValueKind.Null) return null;
        return value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var result)
            ? result : throw Error($"invalid_{property}", "A manifest integer field is invalid.");
    }

    private static Guid ParseGuid(string value, string field)
    {
        // Format "D" accepts only the 36-character hyphenated form without braces, and the nil
        // GUID is also rejected.
        var guid = Guid.TryParseExact(value, "D", out var parsed) ? parsed : Guid.Empty;
        return guid == Guid.Empty ? throw Error($"invalid_{field}", "A manifest UUID is invalid.") : guid;
    }

    private static string ValidateVersion(string value, string field)
    {
        if (!SemanticVersionComparer.IsValid(value)) throw Error($"invalid_{field}", "A manifest version is invalid.");
        return value;
    }

    private static DateTimeOffset? ParseNullableTimestamp(JsonElement element, string property)
    {
        var value = GetNullableString(element, property, 64);
        if (value is null) return null;
        // Timestamps must use second precision or up to seven fractional digits, and the K
        // specifier reads the zone designator; the invariant culture keeps parsing independent of
        // the machine's locale.
        return DateTimeOffset.TryParseExact(
            value,
            ["yyyy-MM-dd'T'HH:mm:ssK", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK"],
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var timestamp)
            ? timestamp : throw Error($"invalid_{property}", "A manifest timestamp is invalid.");
    }

    private static byte[] DecodeBase64Strict(string value, int maximumBytes, string field)
    {
        // Whitespace is rejected before decoding because the base64 decoder would skip it. The
        // length bound is about four times a third of the byte limit plus slack; for 64 bytes it
        // is (66 / 3) * 4 + 4 = 92 characters.
        if (value.Any(char.IsWhiteSpace) || value.Length > ((maximumBytes + 2) / 3) * 4 + 4)
            throw Error($"invalid_{field}", "A manifest base64 field is invalid.");
        try
        {
            var decoded = Convert.FromBase64String(value);
            // Re-encoding must reproduce the input exactly, which rejects non-canonical forms such
            // as nonzero unused padding bits, and empty results fail as well.
            if (decoded.Length == 0 || decoded.Length > maximumBytes || !string.Equals(Convert.ToBase64String(decoded), value, StringComparison.Ordinal))
            {
                Array.Clear(decoded);
                throw Error($"invalid_{field}", "A manifest base64 field is invalid.");
            }
            return decoded;
        }
        catch (FormatException)
        {
            throw Error($"invalid_{field}", "A manifest base64 field is invalid.");
        }
    }

    private static byte[] ParseSha256(string value, string field)
    {
        // Only exactly 64 lowercase hex digits are accepted, so uppercase digests fail; the result
        // is always 32 bytes.
        if (value.Length != 64 || value.Any(static character => character is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))))
            throw Error($"invalid_{field}", "A manifest SHA-256 field is invalid.");
        return Convert.FromHexString(value);
    }

    private static JsonDocumentOptions JsonOptions()
    {
        // Comments and trailing commas become JsonException, which Parse reports as invalid_json,
        // and nesting deeper than 16 levels fails the same way.
        return new JsonDocumentOptions { AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow, MaxDepth = 16 };
    }

    private static DownloadManifestException Error(string code, string message)
    {
        return new DownloadManifestException(code, message);
    }

    /// <summary>
    /// The pattern needs a lowercase letter or digit first, then 1 to 63 characters drawn from
    /// lowercase letters, digits and hyphens.
    /// </summary>
    [GeneratedRegex("\\A[a-z0-9][a-z0-9-]{1,63}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex Slug();

    /// <summary>
    /// The pattern needs a lowercase letter first, then 1 to 15 characters drawn from lowercase
    /// letters, digits and hyphens.
    /// </summary>
    [GeneratedRegex("\\A[a-z][a-z0-9-]{1,15}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex Channel();
}
