/*
 * Parses a signed PSPlayGuard policy strictly, pinned to one signature verifier and one publishing
 * key that the constructor stores. The static helpers form the validation layer: Exact checks an
 * object's property set, and Required, Text, Integer, Timestamp, Hash and NullableHash read typed
 * fields through it. Any violation throws a PsGuardException with a short code and no detail, so
 * each failure is reported only by its code.
 */
using System.Buffers;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using BelneDor.Core.Distribution;

namespace BelneDor.Core.Security;

/// <summary>Strictly parses and verifies a signed PSPlayGuard policy.</summary>
public sealed partial class PsGuardPolicyParser
{
    /// <summary>
    /// Size limits: 262,144 bytes is 256 KiB per envelope, 128 MiB per file, and 512 MiB across all
    /// files.
    /// </summary>
    public const string Domain = "PSPlayGuard.v1";
    public const int MaximumEnvelopeBytes = 262_144;
    public const int MaximumFiles = 32;
    public const int MaximumRuntimeModules = 16;
    public const long MaximumFileBytes = 128L * 1024 * 1024;
    public const long MaximumTotalBytes = 512L * 1024 * 1024;

    private IManifestSignatureVerifier verifier;
    private string publishingKeyId;

    /// <summary>Creates a parser pinned to one signature verifier and publishing key.</summary>
    public PsGuardPolicyParser(IManifestSignatureVerifier verifier, string publishingKeyId)
    {
        this.verifier = verifier;
        this.publishingKeyId = publishingKeyId;
    }

    /// <summary>
    /// Parsing is limited to 12 levels of nesting, and trailing commas and comments are rejected,
    /// so only strict JSON is accepted.
    /// </summary>
    private static JsonDocumentOptions Options() => new()
    {
        MaxDepth = 12,
        AllowTrailingCommas = false,
        CommentHandling = JsonCommentHandling.Disallow
    };

    /// <summary>
    /// Throws if the item is not an object, repeats a property, or has a property not in names.
    /// After that loop, an equal count means every listed name appeared exactly once.
    /// </summary>
    private static void Exact(JsonElement item, params string[] names)
    {
        if (item.ValueKind != JsonValueKind.Object) { throw Error("psguard_policy_invalid"); }
        HashSet<string> actual = new(StringComparer.Ordinal);
        foreach (JsonProperty property in item.EnumerateObject())
        {
            if (!actual.Add(property.Name) || !names.Contains(property.Name, StringComparer.Ordinal))
            {
                throw Error("psguard_policy_invalid");
            }
        }
        if (actual.Count != names.Length) { throw Error("psguard_policy_invalid"); }
    }

    private static JsonElement Required(JsonElement item, string name)
    {
        if (!item.TryGetProperty(name, out JsonElement value)) { throw Error("psguard_policy_invalid"); }
        return value;
    }

    /// <summary>
    /// Accepts only a non-empty JSON string of at most 196,608 characters; null, numbers and empty
    /// strings all throw.
    /// </summary>
    private static string Text(JsonElement item, string name)
    {
        JsonElement value = Required(item, name);
        return value.ValueKind == JsonValueKind.String
               && value.GetString() is { Length: > 0 and <= 196_608 } text
            ? text
            : throw Error("psguard_policy_invalid");
    }
    private static int Integer(JsonElement item, string name) =>
        Required(item, name) is { ValueKind: JsonValueKind.Number } element && element.TryGetInt32(out int value)
            ? value : throw Error("psguard_policy_invalid");

    /// <summary>
    /// Requires exactly 64 hex digits in either case and rejects a string made only of zeros; the
    /// result is lower-cased so hashes can be compared by ordinal equality.
    /// </summary>
    private static string Hash(string value)
    {
        if (!HashPattern().IsMatch(value) || !value.Any(c => c != '0'))
        {
            throw Error("psguard_policy_hash");
        }
        return value.ToLowerInvariant();
    }
    /// <summary>
    /// The property must be present: an explicit JSON null yields null, and any other value must
    /// pass Hash.
    /// </summary>
    private static string? NullableHash(JsonElement item, string name) =>
        Required(item, name).ValueKind == JsonValueKind.Null
            ? null
            : Hash(Text(item, name));

    /// <summary>
    /// The extension check ignores case, so "tool.DLL" passes, while "tool.txt" throws
    /// psguard_policy_file_type.
    /// </summary>
    private static string PathValue(string value)
    {
        string path = PortableRelativePath.Validate(value, "guard_path", false);
        if (!new[] { ".exe", ".dll", ".pbo", ".bisign" }
            .Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
        {
            throw Error("psguard_policy_file_type");
        }
        return path;
    }

    /// <summary>
    /// Only a UTC offset is accepted, so a timestamp ending in +02:00 is rejected even when it
    /// parses.
    /// </summary>
    private static DateTimeOffset Timestamp(JsonElement item, string name)
    {
        return DateTimeOffset.TryParse(
                Text(item, name),
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out DateTimeOffset value)
               && value.Offset == TimeSpan.Zero
            ? value
            : throw Error("psguard_policy_timestamp");
    }

    private static byte[] Base64(string value, int maximum)
    {
        // The length limit is checked before decoding, so a hostile service
        // response cannot create a large byte array merely by declaring an
        // unbounded JSON string.
        if (value.Length > maximum * 2 || value.Any(char.IsWhiteSpace)) { throw Error("psguard_policy_invalid"); }
        byte[] bytes = Convert.FromBase64String(value);
        // The result must re-encode to the identical text, which rejects non-canonical padding or
        // trailing bits; with maximum 3, at most 6 characters are read and at most 3 bytes kept.
        return bytes.Length <= maximum
               && Convert.ToBase64String(bytes) == value
            ? bytes
            : throw Error("psguard_policy_invalid");
    }

    private static PsGuardException Error(string code) => new(code, null);
    /// <summary>
    /// Slug: starts with a lowercase letter or digit, then up to 63 lowercase letters, digits or
    /// hyphens.
    /// </summary>
    [GeneratedRegex(@"\A[a-z0-9][a-z0-9-]{0,63}\z", RegexOptions.CultureInvariant)]
    private static partial Regex Slug();
    [GeneratedRegex(@"\A[0-9a-fA-F]{64}\z", RegexOptions.CultureInvariant)]
    private static partial Regex HashPattern();
}
