/*
 * Builds the signed-manifest and policy parsers from public keys and key ids embedded in the
 * assembly as AssemblyMetadata attributes. Each factory returns null instead of throwing when its
 * key or key id is absent, repeated, malformed, or rejected by the parser's constructor. Callers
 * must therefore treat null as meaning no parser could be built. Key text must be canonical base64
 * that decodes to exactly 32 bytes, and it is passed to Ed25519ManifestSignatureVerifier.
 */
using System.Reflection;
using System.Security.Cryptography;
using BelneDor.Core.Distribution;
using BelneDor.Core.Security;

namespace BelneDor.Services.Api;

internal static class PinnedPublishingTrust
{
    private const string DownloadKeyMetadata = "PSPlay.DownloadPublishingPublicKeyBase64";
    private const string ModSetKeyMetadata = "PSPlay.ModSetPublishingPublicKeyBase64";
    private const string ModSetKeyIdMetadata = "PSPlay.ModSetPublishingKeyId";
    private const string AppReleaseKeyMetadata = "PSPlay.AppReleasePublishingPublicKeyBase64";
    private const string AppReleaseKeyIdMetadata = "PSPlay.AppReleasePublishingKeyId";
    private const string GuardKeyMetadata = "PSPlay.GuardPublishingPublicKeyBase64";
    private const string GuardKeyIdMetadata = "PSPlay.GuardPublishingKeyId";

    /// <summary>
    /// Key ids must be 1 to 96 characters long. The download parser takes no key id, unlike the
    /// other three.
    /// </summary>
    public static AppReleaseManifestParser? CreateAppReleaseManifestParser()
    {
        if (!TryCreateVerifier(AppReleaseKeyMetadata, out var verifier))
        {
            return null;
        }

        var keyId = Metadata(AppReleaseKeyIdMetadata);
        if (keyId is null || keyId.Length is < 1 or > 96)
        {
            return null;
        }

        try
        {
            return new AppReleaseManifestParser(verifier, keyId);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    public static DownloadManifestParser? CreateDownloadManifestParser()
    {
        return TryCreateVerifier(DownloadKeyMetadata, out var verifier)
            ? new DownloadManifestParser(verifier)
            : null;
    }

    public static PsGuardPolicyParser? CreatePsGuardPolicyParser()
    {
        if (!TryCreateVerifier(GuardKeyMetadata, out var verifier))
        {
            return null;
        }

        var keyId = Metadata(GuardKeyIdMetadata);
        if (keyId is null || keyId is not { Length: >= 1 and <= 96 })
        {
            return null;
        }

        try
        {
            return new PsGuardPolicyParser(verifier, keyId);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    public static ServerModManifestParser? CreateServerModManifestParser()
    {
        if (!TryCreateVerifier(ModSetKeyMetadata, out var verifier))
        {
            return null;
        }

        var keyId = Metadata(ModSetKeyIdMetadata);
        if (keyId is null || keyId is not { Length: >= 1 and <= 96 })
        {
            return null;
        }

        try
        {
            return new ServerModManifestParser(verifier, keyId);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    private static bool TryCreateVerifier(
        string metadataName,
        out Ed25519ManifestSignatureVerifier? verifier)
    {
        verifier = null;
        var encoded = Metadata(metadataName);
        // Whitespace and overlong text are refused up front. Thirty-two bytes encode to 44 base64
        // characters, so 128 is a loose ceiling.
        if (string.IsNullOrEmpty(encoded)
            || encoded.Length > 128
            || encoded.Any(char.IsWhiteSpace))
        {
            return false;
        }

        var publicKey = Array.Empty<byte>();
        try
        {
            publicKey = Convert.FromBase64String(encoded);
            // Re-encoding the bytes must reproduce the input text exactly, so only one spelling of
            // each key is accepted. Any decoded length other than 32 is refused as well.
            if (publicKey.Length != 32
                || !string.Equals(
                    Convert.ToBase64String(publicKey),
                    encoded,
                    StringComparison.Ordinal))
            {
                return false;
            }

            verifier = new Ed25519ManifestSignatureVerifier(publicKey);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
        finally
        {
            // The decoded key buffer is zeroed on every exit, including after the verifier has
            // been built.
            CryptographicOperations.ZeroMemory(publicKey);
        }
    }

    /// <summary>
    /// Returns the value only when exactly one attribute carries the name. Take(2) is enough to
    /// tell one from several, so two entries under the same key yield null, as does no entry.
    /// </summary>
    private static string? Metadata(string name)
    {
        var values = typeof(PinnedPublishingTrust).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .Where(attribute => string.Equals(
                attribute.Key,
                name,
                StringComparison.Ordinal))
            .Select(attribute => attribute.Value)
            .Take(2)
            .ToArray();
        return values.Length == 1 ? values[0] : null;
    }
}
