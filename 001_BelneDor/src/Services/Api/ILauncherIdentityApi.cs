/*
 * Covers launcher sign-in: device authorization with polling, captcha-gated OTP and password
 * login, token refresh and logout.
 */
namespace BelneDor.Services.Api;

public interface ILauncherIdentityApi
{
    Task<LauncherDeviceAuthorizationChallenge> BeginDeviceAuthorizationAsync(
        string deviceName,
        CancellationToken cancellationToken);

    /// <summary>
    /// Callers call this repeatedly with one device code until the returned result shows
    /// authorization.
    /// </summary>
    Task<LauncherDevicePollResult> PollDeviceAuthorizationAsync(
        string deviceCode,
        CancellationToken cancellationToken);

    Task<LauncherCaptchaChallenge> GetCaptchaChallengeAsync(
        string action,
        CancellationToken cancellationToken);

    /// <summary>
    /// Takes a captcha proof with the mobile number, in the same way PasswordLoginAsync does.
    /// </summary>
    Task<LauncherOtpChallenge> RequestOtpAsync(
        string mobile,
        LauncherCaptchaProof captcha,
        CancellationToken cancellationToken);

    /// <summary>
    /// OTP verification, password login and refresh all return the same token type; deviceName may
    /// be null in each.
    /// </summary>
    Task<LauncherAuthTokens> VerifyOtpAsync(
        Guid challengeId,
        string code,
        string? deviceName,
        CancellationToken cancellationToken);

    Task<LauncherAuthTokens> PasswordLoginAsync(
        string login,
        string password,
        LauncherCaptchaProof captcha,
        string? deviceName,
        CancellationToken cancellationToken);

    Task<LauncherAuthTokens> RefreshAsync(
        string refreshToken,
        string? deviceName,
        CancellationToken cancellationToken);

    /// <summary>
    /// Logout returns no value and takes only the access token, not the refresh token.
    /// </summary>
    Task LogoutAsync(
        string accessToken,
        CancellationToken cancellationToken);
}
