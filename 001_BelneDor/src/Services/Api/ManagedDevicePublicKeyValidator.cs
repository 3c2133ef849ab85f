/*
 * Accepts a base64 SPKI public key only if it is the canonical encoding of a P-256 key, and
 * returns a lowercase hex SHA-256 fingerprint of the decoded bytes. IsFingerprint checks that a
 * string has that fingerprint's shape. Every rejection, including base64 format errors and
 * cryptographic parse errors, surfaces as LauncherApiException("invalid_device_public_key"). The
 * decoded bytes and the re-exported copy are zeroed in finally blocks, so this happens on both
 * success and failure.
 */
using System;
using System.Linq;
using System.Security.Cryptography;

namespace BelneDor.Services.Api;

internal static class ManagedDevicePublicKeyValidator
{
    public const string SupportedAlgorithm = "ECDH-P256";

    public static string ValidateAndFingerprint(string publicKeySpki)
    {
        byte[] publicKey;
        try
        {
            publicKey = Convert.FromBase64String(publicKeySpki);
        }
        catch (FormatException exception)
        {
            throw new LauncherApiException("invalid_device_public_key", innerException: exception);
        }

        try
        {
            // P-256 SPKI is a small DER object. The upper bound also keeps
            // malformed control input away from the cryptographic parser.
            if (publicKey.Length is < 64 or > 256
                || !string.Equals(
                    Convert.ToBase64String(publicKey),
                    publicKeySpki,
                    StringComparison.Ordinal))
            {
                throw new LauncherApiException("invalid_device_public_key");
            }

            using var parsed = ECDiffieHellman.Create();
            parsed.ImportSubjectPublicKeyInfo(publicKey, out var bytesRead);
            var parameters = parsed.ExportParameters(false);
            // A mismatched bytesRead means trailing bytes followed the DER object. The key size
            // and curve OID checks reject keys on any other curve.
            if (bytesRead != publicKey.Length
                || parsed.KeySize != 256
                || !string.Equals(
                    parameters.Curve.Oid.Value,
                    ECCurve.NamedCurves.nistP256.Oid.Value,
                    StringComparison.Ordinal))
            {
                throw new LauncherApiException("invalid_device_public_key");
            }

            // Re-exporting and comparing byte for byte rejects any encoding that differs from the
            // one the platform produces, so each accepted key has exactly one byte form and
            // therefore one fingerprint.
            var canonical = parsed.ExportSubjectPublicKeyInfo();
            try
            {
                if (canonical.Length != publicKey.Length
                    || !CryptographicOperations.FixedTimeEquals(canonical, publicKey))
                {
                    throw new LauncherApiException("invalid_device_public_key");
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(canonical);
            }
            // SHA-256 gives 32 bytes, which become 64 hex characters. They are lowercased because
            // ToHexString emits uppercase and IsFingerprint accepts only a to f.
            return Convert.ToHexString(SHA256.HashData(publicKey)).ToLowerInvariant();
        }
        catch (CryptographicException exception)
        {
            throw new LauncherApiException("invalid_device_public_key", innerException: exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(publicKey);
        }
    }

    /// <summary>
    /// Accepts exactly 64 characters of 0 to 9 or a to f. Null, uppercase hex or any other length
    /// returns false.
    /// </summary>
    public static bool IsFingerprint(string value) =>
        value is not null && value.Length == 64 && value.All(character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f');
}
