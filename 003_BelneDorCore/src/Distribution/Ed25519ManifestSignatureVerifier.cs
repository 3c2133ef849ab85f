using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math.EC.Rfc8032;

namespace BelneDor.Core.Distribution;

/// <summary>
/// Verifies pure Ed25519 (RFC 8032) signatures with one pinned 32-byte public key. The key is
/// copied, so the caller may zero its own buffer once the verifier is built.
/// </summary>
public sealed class Ed25519ManifestSignatureVerifier : IManifestSignatureVerifier
{
    private readonly Ed25519PublicKeyParameters _publicKey;

    public Ed25519ManifestSignatureVerifier(byte[] publicKey)
    {
        ArgumentNullException.ThrowIfNull(publicKey);
        if (publicKey.Length != Ed25519PublicKeyParameters.KeySize)
        {
            throw new ArgumentException("An Ed25519 public key is 32 bytes.", nameof(publicKey));
        }

        // The parameters decode their own copy and throw ArgumentException for a key that is no
        // valid curve point.
        _publicKey = new Ed25519PublicKeyParameters(publicKey);
    }

    public bool Verify(byte[] payload, byte[] signature)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(signature);
        return signature.Length == Ed25519.SignatureSize &&
            _publicKey.Verify(Ed25519.Algorithm.Ed25519, null, payload, 0, payload.Length, signature, 0);
    }
}
