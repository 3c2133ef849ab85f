/*
 * Protects and unprotects managed device key bytes by passing them to DpapiCurrentUserProtector,
 * with a fixed string given as the second argument when protecting.
 */
using System.Security.Cryptography;

namespace BelneDor.Services.Api;

internal sealed class DpapiManagedDeviceKeyProtector : IManagedDeviceKeyProtector
{
    public byte[] Protect(byte[] plaintext)
    {
        return DpapiCurrentUserProtector.Protect(plaintext, "PS Play managed tunnel device keys");
    }

    public byte[] Unprotect(byte[] protectedBytes)
    {
        return DpapiCurrentUserProtector.Unprotect(protectedBytes);
    }
}
