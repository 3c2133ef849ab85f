/*
 * Holds the records the launcher API client exchanges and the options that limit where its
 * requests may go. Auth tokens are checked by Validate against a supplied clock, and their
 * ToString leaves the token strings out. LauncherApiOptions is created only through
 * CreateProduction or CreateForTests, and both run the base URL through ParseBaseUri. Resolve then
 * builds request URIs from relative paths and rejects any result that leaves the base host, port
 * or path.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelneDor.Services.Api;

/// <summary>Steam link state that never names the raw Steam64 account.</summary>
public sealed record LauncherSteamStatus(string State, string? PersonaName, DateTimeOffset? VerifiedAt);

public sealed record LauncherIdentity(
    long? Id, string? PublicId, string? Username, string? DisplayName, string? Locale,
    int KycLevel, bool RequiresProfileCompletion, long? FriendId = null,
    LauncherKycStatus? KycStatus = null, LauncherSteamStatus? SteamStatus = null);

public sealed record LauncherAuthTokens(
    string AccessToken, string RefreshToken, DateTimeOffset AccessExpiresAt,
    Guid SessionId, bool RequiresProfileCompletion, LauncherIdentity Identity)
{
    /// <summary>
    /// Checks both token shapes first. The expiry must be strictly after now and no more than two
    /// days ahead: at now = 12:00, an expiry of 12:00 fails but one at 11:59 two days later passes.
    /// Returns the same instance so a call can be chained.
    /// </summary>
    public LauncherAuthTokens Validate(DateTimeOffset now)
    {
        ValidateToken(AccessToken, "psp_at_", "access");
        ValidateToken(RefreshToken, "psp_rt_", "refresh");
        if (AccessExpiresAt <= now || AccessExpiresAt > now.AddDays(2) || SessionId == Guid.Empty)
        {
            throw new LauncherApiException("invalid_auth_session");
        }
        return this;
    }

    /// <summary>
    /// A valid token is 24 to 256 characters long, starts with the prefix (ordinal comparison) and
    /// uses only ASCII letters, digits, '-' and '_'. The label becomes part of the error code, for
    /// example invalid_refresh_token.
    /// </summary>
    internal static void ValidateToken(string? token, string prefix, string label)
    {
        if (string.IsNullOrWhiteSpace(token) || token.Length is < 24 or > 256
            || !token.StartsWith(prefix, StringComparison.Ordinal)
            || token.Any(static character => !char.IsAsciiLetterOrDigit(character)
                && character != '-' && character != '_'))
        {
            throw new LauncherApiException($"invalid_{label}_token");
        }
    }

    public override string ToString() =>
        $"Launcher session {SessionId} (tokens redacted)";
}

/// <summary>Raw JSON bytes with HTTP caching metadata.</summary>
public sealed record LauncherApiDocument(byte[]? Utf8Json, string? ETag, DateTimeOffset? ServerDate);

public sealed class LauncherApiOptions
{
    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(30);
    public TimeSpan MultipartRequestTimeout { get; init; } = TimeSpan.FromMinutes(2);
    public bool ChatDocumentsOptIn { get; init; } = true;
    /// <summary>
    /// The constructor is private, so instances come only from the two factory methods, while the
    /// timeouts stay settable through init.
    /// </summary>
    private LauncherApiOptions(Uri baseUri, bool testEnvironment)
    {
        BaseUri = baseUri;
        IsTestEnvironment = testEnvironment;
    }
    public Uri BaseUri { get; }
    public bool IsTestEnvironment { get; }

    private static readonly HashSet<string> ProductionHosts =
        new(StringComparer.OrdinalIgnoreCase) { "play.launcher.example", "api.play.launcher.example" };

    /// <summary>
    /// A null or whitespace setting falls back to the default URL. The port must be 443, which an
    /// https URI without an explicit port reports, and the host must be in ProductionHosts.
    /// </summary>
    public static LauncherApiOptions CreateProduction(string? configuredBaseUrl = null)
    {
        var uri = ParseBaseUri(string.IsNullOrWhiteSpace(configuredBaseUrl)
            ? "https://play.launcher.example/api/v1/" : configuredBaseUrl.Trim());
        if (uri.Port != 443 || !ProductionHosts.Contains(uri.IdnHost))
        {
            throw new LauncherApiException("api_host_not_allowed");
        }
        return new(uri, false);
    }

    /// <summary>
    /// Accepts localhost, any *.localhost host, or a production host. Null timeouts fall back to
    /// the same values as the property initializers.
    /// </summary>
    internal static LauncherApiOptions CreateForTests(
        string baseUrl = "https://localhost/api/v1/", TimeSpan? requestTimeout = null,
        TimeSpan? multipartRequestTimeout = null)
    {
        var uri = ParseBaseUri(baseUrl);
        if (!(string.Equals(uri.IdnHost, "localhost", StringComparison.OrdinalIgnoreCase)
              || uri.IdnHost.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase))
            && !ProductionHosts.Contains(uri.IdnHost))
        {
            throw new LauncherApiException("api_test_host_not_allowed");
        }
        return new(uri, true)
        {
            RequestTimeout = requestTimeout ?? TimeSpan.FromSeconds(30),
            MultipartRequestTimeout = multipartRequestTimeout ?? TimeSpan.FromMinutes(2)
        };
    }

    /// <summary>
    /// Cheap string checks reject empty input, overlong input, rooted paths, backslashes, fragments
    /// and embedded schemes before combining. The combined URI is then checked again. With base
    /// /api/v1/, "../x" resolves to /api/x, which fails the path-prefix test.
    /// </summary>
    internal Uri Resolve(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath) || relativePath.Length > 2048
            || relativePath[0] is '/' or '\\' || relativePath.Contains("\\", StringComparison.Ordinal)
            || relativePath.Contains("#", StringComparison.Ordinal)
            || relativePath.Contains("://", StringComparison.Ordinal))
        {
            throw new LauncherApiException("invalid_api_path");
        }
        var resolved = new Uri(BaseUri, relativePath);
        if (!string.Equals(resolved.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal)
            || !string.Equals(resolved.IdnHost, BaseUri.IdnHost, StringComparison.OrdinalIgnoreCase)
            || resolved.Port != BaseUri.Port || resolved.UserInfo.Length > 0
            || resolved.Fragment.Length > 0
            || !resolved.AbsolutePath.StartsWith(BaseUri.AbsolutePath, StringComparison.Ordinal))
        {
            throw new LauncherApiException("invalid_api_path");
        }
        return resolved;
    }

    /// <summary>
    /// play.launcher.example is always allowed, and localhost hosts only in the test environment.
    /// api.play.launcher.example is not in this list.
    /// </summary>
    internal bool IsAllowedVerificationHost(string host) =>
        (IsTestEnvironment && (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
            || host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase)))
        || string.Equals(host, "play.launcher.example", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Requires an absolute https URI with no user info, query or fragment, and a host that is
    /// non-empty and has no trailing dot. The path must be exactly /api/v1/; the trailing slash
    /// makes relative paths resolve beneath it.
    /// </summary>
    private static Uri ParseBaseUri(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal)
            || uri.UserInfo.Length > 0
            || uri.Query.Length > 0 || uri.Fragment.Length > 0
            || !string.Equals(uri.AbsolutePath, "/api/v1/", StringComparison.Ordinal)
            || string.IsNullOrWhiteSpace(uri.IdnHost)
            || uri.IdnHost.EndsWith(".", StringComparison.Ordinal))
        {
            throw new LauncherApiException("invalid_api_base_url");
        }
        return uri;
    }
}
