/*
 * Wraps DpapiCurrentUserProtector. Protect passes the bytes with a fixed label string, and
 * Unprotect forwards only the protected bytes.
 */
namespace BelneDor.Services.Social;

internal sealed class DpapiSocialPresenceStateProtector : ISocialPresenceStateProtector
{
    public byte[] Protect(byte[] plain) => DpapiCurrentUserProtector.Protect(
        plain,
        "PS Play social presence sequence v1");

    public byte[] Unprotect(byte[] protectedBytes) =>
        DpapiCurrentUserProtector.Unprotect(protectedBytes);
}
