/*
 * Decides whether an address may be opened as a payment page for a provider. It needs absolute
 * HTTPS on port 443 with no user info, query or fragment, and a host and path prefix tied to the
 * provider; any provider other than "zibal" or "zarinpal" yields false.
 */
namespace BelneDor.Services.Commerce;

public static class CommercePaymentBrowserPolicy
{
    public static bool IsAllowed(string provider, Uri? candidate) =>
        candidate is not null
            && candidate.IsAbsoluteUri
            && string.Equals(candidate.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal)
            && candidate.Port == 443
            && candidate.UserInfo.Length == 0
            && candidate.Fragment.Length == 0
            && candidate.Query.Length == 0
            && (string.Equals(provider, "zibal", StringComparison.Ordinal)
                ? string.Equals(candidate.IdnHost, "gateway.zibal.ir", StringComparison.OrdinalIgnoreCase)
                    && candidate.AbsolutePath.StartsWith("/start/", StringComparison.Ordinal)
                : string.Equals(provider, "zarinpal", StringComparison.Ordinal)
                    && (string.Equals(candidate.IdnHost, "zarinpal.com", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(candidate.IdnHost, "www.zarinpal.com", StringComparison.OrdinalIgnoreCase))
                    && candidate.AbsolutePath.StartsWith("/pg/StartPay/", StringComparison.Ordinal));
}
