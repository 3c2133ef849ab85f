/*
 * Protects and unprotects device key bytes, passed as byte arrays.
 */
namespace BelneDor.Services.Api;

internal interface IManagedDeviceKeyProtector
{
    byte[] Protect(byte[] plaintext);
    byte[] Unprotect(byte[] protectedBytes);
}
