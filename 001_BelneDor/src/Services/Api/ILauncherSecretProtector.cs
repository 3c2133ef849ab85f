/*
 * Turns secret bytes into a protected form and back again.
 */
namespace BelneDor.Services.Api;

internal interface ILauncherSecretProtector
{
    byte[] Protect(byte[] plaintext);
    byte[] Unprotect(byte[] protectedBytes);
}
