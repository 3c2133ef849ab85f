/*
 * Holds one owner's device key pair as PKCS#8 private bytes and SPKI public bytes, keeping the
 * arrays it is given without copying them. OpenPrivateKey rebuilds an ECDiffieHellman from the
 * private bytes on each call and checks it against the stored public key. Dispose zeroes both
 * arrays and swaps in empty ones, after which OpenPrivateKey throws ObjectDisposedException.
 */
using System.Security.Cryptography;

namespace BelneDor.Services.Api;

internal sealed class ManagedDeviceKeyMaterial : IDisposable
{
    private byte[] _privateKeyPkcs8;
    private bool _disposed;

    public ManagedDeviceKeyMaterial(
        string ownerPublicId,
        Guid? keyId,
        string fingerprint,
        byte[] privateKeyPkcs8,
        byte[] publicKeySpki,
        DateTimeOffset createdAtUtc)
    {
        OwnerPublicId = ownerPublicId;
        KeyId = keyId;
        Fingerprint = fingerprint;
        _privateKeyPkcs8 = privateKeyPkcs8;
        PublicKeySpki = publicKeySpki;
        CreatedAtUtc = createdAtUtc;
    }

    public string OwnerPublicId { get; }

    public Guid? KeyId { get; }

    public string Fingerprint { get; }

    public byte[] PublicKeySpki { get; private set; }

    public DateTimeOffset CreatedAtUtc { get; }

    public string PublicKeySpkiBase64 => Convert.ToBase64String(PublicKeySpki);

    /// <summary>
    /// Each call returns a new instance that the caller must dispose, and it is returned only after
    /// every check below passes.
    /// </summary>
    public ECDiffieHellman OpenPrivateKey()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var ecdh = ECDiffieHellman.Create();

        try

        {
            ecdh.ImportPkcs8PrivateKey(_privateKeyPkcs8, out var consumed);
            // The blob must be consumed entirely and must yield a 256-bit key, so trailing bytes
            // or another curve size count as corruption.
            if (consumed != _privateKeyPkcs8.Length || ecdh.KeySize != 256)
            {
                throw new LauncherApiException("managed_device_key_corrupt");
            }

            var exported = ecdh.ExportSubjectPublicKeyInfo();
            try
            {
                // The derived public key must equal the stored SPKI byte for byte; lengths are
                // compared first because FixedTimeEquals reports false for unequal lengths.
                if (exported.Length != PublicKeySpki.Length || !CryptographicOperations.FixedTimeEquals(exported, PublicKeySpki))
                {
                    throw new LauncherApiException("managed_device_key_corrupt");
                }

            }
            finally
            {
                CryptographicOperations.ZeroMemory(exported);
            }

            return ecdh;
        }
        catch
        {
            // Any failure, including the corruption checks, disposes the half-built instance
            // before rethrowing, so nothing leaks to the caller.
            ecdh.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Calling it again does nothing. After the first call, PublicKeySpki is an empty array and
    /// PublicKeySpkiBase64 is an empty string.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        CryptographicOperations.ZeroMemory(_privateKeyPkcs8);
        CryptographicOperations.ZeroMemory(PublicKeySpki);
        _privateKeyPkcs8 = [];
        PublicKeySpki = [];
    }
}
