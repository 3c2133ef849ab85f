/*
 * Maps a launch error code to one short instruction for the player: Persian when isPersian is
 * true, English otherwise. Codes that share a remedy for the player share one message. Any code
 * without its own case, including unrecognized ones, yields null, and choosing fallback text is
 * then up to the caller.
 */
namespace BelneDor.ViewModels;

/// <summary>
/// Converts internal launch error codes into player-facing guidance without
/// exposing local paths, arguments, process ownership or operating-system error text.
/// </summary>
internal static class GameLaunchFailurePresentation
{
    /// <summary>
    /// The code must match a case exactly, because a string switch compares ordinally and
    /// case-sensitively; "Steam_not_installed", for example, returns null. A null code matches no
    /// constant pattern and falls through to the discard arm, so it returns null instead of
    /// throwing. Each arm holds both languages together, so a new code needs a Persian and an
    /// English string in the same arm.
    /// </summary>
    internal static string? For(string code, bool isPersian)
    {
        // The arms run in this order: the executable failing to start, then an invalid launch
        // path, then Steam being missing, failing to start or timing out, then the dayz_identity
        // checks made while setting up the game account, and last the checks that the game is not
        // already running and that the local Steam identity matches the linked account. The
        // unsupported-configuration, unsafe-path and identity-mismatch messages tell the player
        // that the launch was stopped and point them to support.
        return code switch
        {
            "process_start_failed" => isPersian
                ? "فایل اجرایی بازی باز نشد. مسیر نصب و دسترسی به فایل را بررسی کنید، سپس دوباره «اجرا» را بزنید."
                : "The game executable could not start. Check its installation path and file access, then select Play again.",
            "game_executable_outside_install" or "game_working_directory_missing" =>
                isPersian
                    ? "مسیر اجرای بازی معتبر نیست. پوشهٔ حاوی فایل اجرایی بازی را انتخاب کنید یا نصب را بررسی و تعمیر کنید."
                    : "The game launch path is invalid. Select the folder containing the game executable, or check and repair the installation.",
            "steam_not_installed" => isPersian
                ? "برای اجرای این بازی، Steam باید روی سیستم نصب باشد. Steam را نصب و اجرا کنید و دوباره «اجرا» را بزنید."
                : "Steam must be installed to launch this game. Install and open Steam, then select Play again.",
            "steam_start_failed" => isPersian
                ? "Steam از لانچر اجرا نشد. آن را مستقیم باز کنید، سپس دوباره «اجرا» را بزنید."
                : "Steam could not start from the launcher. Open Steam directly, then select Play again.",
            "steam_start_timeout" => isPersian
                ? "Steam هنوز آمادهٔ اجرای بازی نیست. پنجرهٔ Steam را باز کنید، ورود یا به‌روزرسانی آن را کامل کنید و دوباره «اجرا» را بزنید."
                : "Steam is not ready to launch the game yet. Open Steam, finish signing in or updating it, then select Play again.",
            "dayz_identity_sync_in_progress" => isPersian
                ? "آماده‌سازی همین بازی در حال انجام است؛ چند لحظه صبر کنید."
                : "This game is already being prepared. Please wait a moment.",
            "dayz_identity_runtime_unsupported" => isPersian
                ? "نسخهٔ انتخاب‌شده با تنظیم خودکار حساب سازگار نیست. نسخهٔ بازی را از لانچر بررسی یا تعمیر کنید."
                : "This game version does not support automatic account setup. Check or repair the game through the launcher.",
            "dayz_identity_configuration_unsupported" or "dayz_identity_path_unsafe" => isPersian
                ? "تنظیمات این نسخهٔ بازی مبهم یا غیرقابل‌استفاده است. برای حفظ فایل‌ها، اجرا متوقف شد؛ با پشتیبانی تماس بگیرید."
                : "This game copy has unsupported or unsafe settings. Launch was stopped to protect your files; contact support.",
            "dayz_identity_configuration_changed" => isPersian
                ? "تنظیمات بازی هم‌زمان تغییر کرد؛ بازی را ببندید و دوباره اجرا کنید."
                : "Game settings changed during preparation. Close the game and try again.",
            "dayz_identity_sync_failed" or "dayz_identity_sync_verify_failed" => isPersian
                ? "همگام‌سازی حساب بازی کامل نشد. بازی را ببندید، دسترسی پوشه را بررسی کنید و دوباره تلاش کنید."
                : "Game account setup could not be completed. Close the game, check folder access and try again.",
            "dayz_game_running" => isPersian
                ? "ابتدا بازی را کامل ببندید و دوباره از لانچر اجرا کنید."
                : "Close the game completely before launching again.",
            "dayz_game_state_unavailable" => isPersian
                ? "بررسی اجرای بازی ممکن نشد؛ بازی را ببندید و دوباره تلاش کنید."
                : "Could not check whether the game is running. Close it and try again.",
            "dayz_local_steam_identity_mismatch" => isPersian
                ? "شناسهٔ بازی هنوز با حساب Steam متصل‌شده مطابقت ندارد؛ برای جلوگیری از ورود با شخصیت اشتباه اجرا متوقف شد. بازی را ببندید و دوباره تلاش کنید؛ اگر ادامه داشت با پشتیبانی تماس بگیرید."
                : "The game identity still does not match your linked Steam account. Launch was stopped to avoid using the wrong character. Close the game and retry; contact support if this continues.",
            "dayz_local_steam_identity_alternate" => isPersian
                ? "تنظیم تغییر هویت Steam هنوز فعال است؛ برای جلوگیری از ورود با حساب اشتباه اجرا متوقف شد. بازی را ببندید و دوباره تلاش کنید؛ اگر ادامه داشت با پشتیبانی تماس بگیرید."
                : "An alternate Steam identity is still active. Launch was stopped to avoid using the wrong character. Close the game and retry; contact support if this continues.",
            _ => null
        };
    }
}
