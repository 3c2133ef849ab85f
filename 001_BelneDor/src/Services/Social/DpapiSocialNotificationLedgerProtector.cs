namespace BelneDor.Services.Social;

internal sealed class DpapiSocialNotificationLedgerProtector : ISocialNotificationLedgerProtector
{
    /// <summary>
    /// Ledger bytes are protected with a fixed description string; Unprotect takes none.
    /// </summary>
    public byte[] Protect(byte[] plain) => DpapiCurrentUserProtector.Protect(
        plain,
        "PS Play social notification ledger v1");

    public byte[] Unprotect(byte[] protectedBytes) =>
        DpapiCurrentUserProtector.Unprotect(protectedBytes);
}
