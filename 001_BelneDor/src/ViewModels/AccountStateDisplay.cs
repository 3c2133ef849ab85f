/*
 * Maps error, state and role codes to text for the account view models, using either localizer
 * resources or inline Persian and English strings. Each switch matches exact, case-sensitive
 * strings, and every unknown value gets fallback text instead of an exception.
 */
using BelneDor.Services;

namespace BelneDor.ViewModels;

internal static class AccountStateDisplay
{
    /// <summary>
    /// An empty code yields empty text, matching HasError being false. The two security codes share
    /// one message, and any other code gets the generic retry text.
    /// </summary>
    public static string Error(LocalizationService localizer, string code) => code switch
    {
        "" => string.Empty,
        "SESSION_AGE_REQUIRED" => localizer.IsPersian
            ? "بستن نشست‌های دیگر پس از ۱۴ روز ورود در همین دستگاه فعال می‌شود."
            : "Other sessions can be ended after 14 days signed in on this device.",
        "auth_required" => localizer.IsPersian
            ? "ابتدا حساب را دوباره متصل کنید."
            : "Reconnect your account first.",
        "api_security_challenge" or "api_redirect_rejected" => localizer.IsPersian
            ? "ارتباط امن با سایت محدود شده؛ کمی بعد دوباره تلاش کنید."
            : "The website security check interrupted the connection. Please retry shortly.",
        _ => localizer.IsPersian
            ? "عملیات انجام نشد؛ اتصال را بررسی و دوباره تلاش کنید."
            : "The action failed. Check your connection and retry."
    };

    public static string State(LocalizationService localizer, string state) => state switch
    {
        "active" => localizer["AccountStateActive"],
        "revoked" => localizer["AccountStateRevoked"],
        "pending" => localizer["AccountStatePending"],
        "removed" => localizer["AccountStateRemoved"],
        "suspended" => localizer["AccountStateSuspended"],
        "expired" => localizer["AccountStateExpired"],
        _ => localizer["AccountStateUnavailable"]
    };

    /// <summary>
    /// Unknown roles reuse the unavailable-state resource rather than a role-specific one.
    /// </summary>
    public static string Role(LocalizationService localizer, string role) => role switch
    {
        "owner" => localizer["AccountRoleOwner"],
        "member" => localizer["AccountRoleMember"],
        _ => localizer["AccountStateUnavailable"]
    };
}
