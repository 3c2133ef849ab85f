using System.Security.Cryptography;
using System.Text;

namespace BelneDor.Services;

/// <summary>
/// DPAPI sealing for the current Windows user. The purpose is stored in clear ahead of the sealed
/// bytes (one length byte, then UTF-8) and bound to them as DPAPI entropy, so Unprotect needs only
/// the blob and a blob whose purpose was altered does not open.
/// </summary>
internal static class DpapiCurrentUserProtector
{
    public static byte[] Protect(byte[] plaintext, string purpose)
    {
        ArgumentNullException.ThrowIfNull(plaintext);
        var entropy = Encoding.UTF8.GetBytes(purpose);
        if (entropy.Length is 0 or > byte.MaxValue) throw new ArgumentException("invalid_protection_purpose", nameof(purpose));
        var sealedBytes = ProtectedData.Protect(plaintext, entropy, DataProtectionScope.CurrentUser);
        var result = new byte[1 + entropy.Length + sealedBytes.Length];
        result[0] = (byte)entropy.Length;
        entropy.CopyTo(result, 1);
        sealedBytes.CopyTo(result, 1 + entropy.Length);
        return result;
    }

    public static byte[] Unprotect(byte[] protectedBytes)
    {
        ArgumentNullException.ThrowIfNull(protectedBytes);
        if (protectedBytes.Length < 2 || protectedBytes[0] == 0 || protectedBytes.Length <= 1 + protectedBytes[0])
            throw new CryptographicException("protected_data_invalid");
        var entropy = protectedBytes[1..(1 + protectedBytes[0])];
        return ProtectedData.Unprotect(protectedBytes[(1 + entropy.Length)..], entropy, DataProtectionScope.CurrentUser);
    }
}
