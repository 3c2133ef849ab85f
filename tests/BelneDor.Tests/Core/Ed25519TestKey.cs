using System.Security.Cryptography;
using System.Text.Json;
using BelneDor.Core.Distribution;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace BelneDor.Tests.Core;

/// <summary>A fresh Ed25519 key pair for one test, and the signed envelope fields the parsers read.</summary>
internal sealed class Ed25519TestKey
{
    private readonly Ed25519PrivateKeyParameters _privateKey = new(new SecureRandom());

    public Ed25519ManifestSignatureVerifier Verifier => new(_privateKey.GeneratePublicKey().GetEncoded());

    public byte[] Sign(byte[] payload)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, _privateKey);
        signer.BlockUpdate(payload, 0, payload.Length);
        return signer.GenerateSignature();
    }

    public static byte[] Json(object value) => JsonSerializer.SerializeToUtf8Bytes(value);

    /// <summary>The three envelope fields for a payload, signed with signedBytes (the payload itself by default).</summary>
    public Dictionary<string, object?> Envelope(byte[] payload, byte[]? signedBytes = null) => new()
    {
        ["signed_payload_base64"] = Convert.ToBase64String(payload),
        ["signed_payload_sha256"] = Convert.ToHexStringLower(SHA256.HashData(payload)),
        ["signature_ed25519"] = Convert.ToBase64String(Sign(signedBytes ?? payload)),
    };
}
