namespace BelneDor.Core.Distribution;

/// <summary>
/// Checks a detached signature over the exact signed payload octets with one pinned publishing key.
/// </summary>
public interface IManifestSignatureVerifier
{
    /// <summary>Returns true only when the signature is valid for the payload.</summary>
    bool Verify(byte[] payload, byte[] signature);
}
