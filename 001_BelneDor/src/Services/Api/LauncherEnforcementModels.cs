/*
 * Immutable records carry launcher sign-in data: CAPTCHA challenges and the proof sent back for
 * them, OTP and device-authorization challenges, device poll results and KYC status. Only the
 * CAPTCHA proof checks itself. The proof and the device challenge override ToString so that the
 * token and the device code stay out of logs and debug output.
 */
using System;
using System.Linq;

namespace BelneDor.Services.Api;

public sealed record LauncherCaptchaChallenge(
    string Provider,
    string Mode,
    string SiteKey,
    Uri ScriptUri,
    string TokenField,
    string Action);

public sealed record LauncherCaptchaProof(string TokenField, string Token)
{
    /// <summary>
    /// Returns the same instance, so a call can be chained. It throws the same error code for an
    /// unknown field name, a blank token, a token over 8192 characters, or any control character.
    /// </summary>
    public LauncherCaptchaProof Validate()
    {
        if (TokenField is not ("captcha_token" or "arcaptcha-token" or "g-recaptcha-response") ||
            string.IsNullOrWhiteSpace(Token) ||
            Token.Length > 8192 ||
            Token.Any(char.IsControl))
        {
            throw new LauncherApiException("invalid_captcha_proof");
        }

        return this;
    }

    public override string ToString() => $"CAPTCHA proof ({TokenField}; token redacted)";
}

public sealed record LauncherOtpChallenge(
    Guid ChallengeId,
    int ExpiresInSeconds,
    string Delivery);

public sealed record LauncherDeviceAuthorizationChallenge(
    string DeviceCode,
    string UserCode,
    Uri VerificationUri,
    Uri VerificationUriComplete,
    DateTimeOffset ExpiresAt,
    TimeSpan PollingInterval)
{
    public override string ToString() => $"Launcher authorization {UserCode} (device code redacted)";
}

public sealed record LauncherDevicePollResult(
    LauncherDevicePollStatus Status,
    LauncherAuthTokens? Session,
    TimeSpan PollingInterval,
    DateTimeOffset? ExpiresAt);

public sealed record LauncherKycStatus(
    int Level,
    string State,
    bool ProviderAvailable,
    string? ShahkarState,
    string? NationalIdentityState);
