/*
 * Loads the embedded mod-identity bundle and returns it along with a lookup of its mods keyed by
 * folder, for use by the rest of the partial class. The stream is read under a byte cap and
 * deserialized as strict snake_case JSON. Each mod and file entry is then checked, and every
 * file's base64 payload is decoded and compared with its hash. Every rejection, whether from a
 * check or from a parse, decode or read failure, surfaces as the single error code
 * "dayz_mod_identity_resource_invalid".
 */
using System.Security.Cryptography;
using System.Text.Json;
using BelneDor.Core.Distribution;
using BelneDor.Services.Downloads;

namespace BelneDor.Services.Games;

internal sealed partial class EmbeddedDayZModIdentityRepair
{
    /// <summary>
    /// Names map to snake_case. A JSON member with no matching property raises JsonException, which
    /// Load reports as an invalid resource.
    /// </summary>
    private static readonly JsonSerializerOptions BundleJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
    };

    /// <summary>
    /// Reads and checks the identity bundle: schema 1, one server, each mod once by folder with an
    /// absolute https archive URL, and every metadata payload matching its SHA-256. Anything else
    /// fails as an invalid resource.
    /// </summary>
    private static (Bundle, Dictionary<string, Definition>) Load(Stream resource)
    {
        try
        {
            // A seekable stream that is known to be too long is rejected before any bytes are
            // read.
            if (resource.CanSeek && resource.Length > MaximumResourceBytes)
                throw new DayZModManagerException("dayz_mod_identity_resource_invalid");
            // The buffer is one byte larger than the cap, so the cap also holds for streams that
            // cannot report a length. With a cap of N, an N-byte stream reads N bytes and passes,
            // while anything longer fills all N+1 bytes and is rejected.
            var bytes = new byte[MaximumResourceBytes + 1];
            var length = resource.ReadAtLeast(bytes, bytes.Length, throwOnEndOfStream: false);
            if (length > MaximumResourceBytes) throw new DayZModManagerException("dayz_mod_identity_resource_invalid");
            var bundle = JsonSerializer.Deserialize<Bundle>(bytes.AsSpan(0, length), BundleJson);
            // A missing or null document fails the pattern. The mod count is capped at 128.
            if (bundle is not { SchemaVersion: 1, Mods: not null } || bundle.ServerId == Guid.Empty || bundle.Mods.Length > 128)
                throw new DayZModManagerException("dayz_mod_identity_resource_invalid");
            var mods = new Dictionary<string, Definition>(StringComparer.Ordinal);
            foreach (var mod in bundle.Mods)
            {
                // TryAdd is the last check, so it runs only on an entry that passed all the
                // others, and it rejects a repeated folder. Folders are compared ordinally, so
                // folders that differ only in case are both kept. A binary path must be "addons/"
                // followed by a bare file name: "addons/a.pbo" passes, but "addons/x/a.pbo" fails
                // because GetFileName yields "a.pbo", not "x/a.pbo".
                if (mod is not { Files: not null, Binaries: not null } || mod.ArtifactId == Guid.Empty ||
                    !QuickZipRelativePath.IsModFolder(mod.Folder) || !SemanticVersionComparer.IsValid(mod.Version) ||
                    !Uri.TryCreate(mod.DownloadUrl, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps ||
                    mod.ArchiveBytes is <= 0 || mod.Files.Length is < 1 or > 32 ||
                    mod.Binaries.Any(static binary => binary is null || binary.Bytes < 1 || !ValidHash(binary.Sha256) ||
                        !binary.Relative.StartsWith("addons/", StringComparison.Ordinal) ||
                        Path.GetFileName(binary.Relative) != binary.Relative["addons/".Length..]) ||
                    !mods.TryAdd(mod.Folder, mod))
                    throw new DayZModManagerException("dayz_mod_identity_resource_invalid");
                // Stores the parsed absolute form of the URL in place of the raw text.
                mod.DownloadUrl = url.AbsoluteUri;
                foreach (var file in mod.Files)
                {
                    // A file name must be 1 to 120 characters, contain no directory part and not
                    // start with a dot.
                    if (file is null || !ValidHash(file.Sha256) || file.Name.Length is < 1 or > 120 ||
                        Path.GetFileName(file.Name) != file.Name || file.Name.StartsWith('.'))
                        throw new DayZModManagerException("dayz_mod_identity_resource_invalid");
                    // The decoded bytes are kept on the entry, so callers read the payload from
                    // the returned bundle.
                    file.Payload = Convert.FromBase64String(file.Base64);
                    // ValidHash has already passed, so the hex converts. FixedTimeEquals returns
                    // false when the lengths differ, which also rejects a hash of the wrong
                    // length.
                    if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(file.Payload), Convert.FromHexString(file.Sha256)))
                        throw new DayZModManagerException("dayz_mod_identity_resource_invalid");
                }
            }
            return (bundle, mods);
        }
        catch (Exception exception) when (exception is JsonException or FormatException or IOException
            or ArgumentException or NotSupportedException)
        {
            // Only the listed parse, decode, read and argument failures are wrapped here. A
            // DayZModManagerException thrown inside the try passes through unchanged.
            throw new DayZModManagerException("dayz_mod_identity_resource_invalid", exception);
        }
    }
}
