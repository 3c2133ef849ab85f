/*
 * Decides whether a failed device poll may be retried and how long to wait before the next try.
 */
using System.Net;

namespace BelneDor.Services.Api;

internal static class LauncherDevicePollRecovery
{
    /// <summary>
    /// Retries on challenge, timeout or unavailable codes, on HTTP 500 or 502–504, or on a
    /// rate-limit code that comes with 429.
    /// </summary>
    internal static bool CanRetry(LauncherApiException error) =>
        error.Code is "api_security_challenge" or "api_timeout" or "api_unavailable" ||
        error.StatusCode is HttpStatusCode.InternalServerError or >= HttpStatusCode.BadGateway and <= HttpStatusCode.GatewayTimeout ||
        error.Code == "api_rate_limited" && error.StatusCode == HttpStatusCode.TooManyRequests;
    internal static TimeSpan Delay(
        int failures,
        TimeSpan interval,
        TimeSpan? retryAfter,
        TimeSpan remaining,
        double jitter)
    {
        // Example: a 5s interval, third failure, no retry-after, jitter 0.5 and 10s left gives
        // 5·2²=20, then 22, capped to 10s.
        var baseSeconds = Math.Clamp(interval.TotalSeconds, 3, 15);
        var backoff = Math.Min(60, baseSeconds * Math.Pow(2, Math.Clamp(failures - 1, 0, 5)));
        backoff = Math.Max(backoff, Math.Clamp(retryAfter?.TotalSeconds ?? 0, 0, 120));
        backoff = Math.Min(120, backoff * (1 + Math.Clamp(jitter, 0, 1) * 0.2));
        return TimeSpan.FromSeconds(Math.Max(0, Math.Min(backoff, remaining.TotalSeconds)));
    }
}
