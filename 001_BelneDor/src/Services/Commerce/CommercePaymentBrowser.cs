/*
 * Opens a payment attempt's redirect address with the system shell, but only for a non-mock,
 * chargeable attempt whose provider and address pass CommercePaymentBrowserPolicy. Every outcome
 * comes back as a CommerceBrowserResult with a fixed code instead of an exception.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Security;

namespace BelneDor.Services.Commerce;

public sealed class CommercePaymentBrowser : ICommercePaymentBrowser
{
    public CommerceBrowserResult Open(CommercePaymentAttempt attempt)
    {
        ArgumentNullException.ThrowIfNull(attempt);
        if (attempt.Mock || !attempt.Chargeable || !CommercePaymentBrowserPolicy.IsAllowed(attempt.Provider, attempt.RedirectUri))
        {
            return new CommerceBrowserResult(false, "payment_redirect_rejected");
        }

        // The null-forgiving operator relies on IsAllowed having already rejected a null address.
        var startInformation = new ProcessStartInfo(attempt.RedirectUri!.AbsoluteUri)
        {
            UseShellExecute = true,
        };
        try
        {
            using var process = Process.Start(startInformation);
            // A null process means an already running browser took the address, which still
            // counts as opened.
            return new CommerceBrowserResult(true, "payment_browser_opened");
        }
        catch (Exception exception) when (exception is Win32Exception or IOException or InvalidOperationException or NotSupportedException or SecurityException)
        {
            // Only the listed exception types become a failure result; any other exception reaches
            // the caller.
            return new CommerceBrowserResult(false, "payment_browser_failed");
        }
    }
}
