/*
 * Client side of the launcher's HTTP API. Every public method checks its arguments locally first,
 * builds a small JSON body if it needs one, and sends it through the injected transport with a cap
 * on response size. It then reads the reply through one pipeline: EnsureSuccessStatus turns
 * non-2xx statuses into coded errors, ParseSuccess parses strictly and rejects repeated property
 * names, and RequiredDataObject pulls out the "data" envelope. Typed helpers then read each field
 * within fixed bounds, and each feature area has its own failure codes. The transport, options and
 * clock are the only shared state. Byte buffers that held credentials or secrets are zeroed in
 * finally blocks once the exchange ends.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BelneDor.Core.Games;
using BelneDor.Core.Models;
using BelneDor.Core.Sync;

namespace BelneDor.Services.Api;

/// <summary>
/// One instance serves all the account, identity, catalog, credential, game-server, LAN and route
/// interfaces. Its own fields are assigned only in the constructor, so calls made through different
/// interfaces share nothing but the transport, the options and the clock.
/// </summary>
public sealed class LauncherApiClient : ILauncherAccountApi, ILauncherIdentityApi, ILauncherCatalogApi, ILauncherManagedCredentialApi, ILauncherDayzAdmissionApi, ILauncherDirectReleaseApi, ILauncherDiscordPresenceConfigurationApi, ILauncherGameServerPreferenceApi, ILauncherLanRoomsApi, ILauncherManagedLanApi, ILauncherManagedRouteApi, ILauncherNativeServerPasswordApi
{
    /// <summary>
    /// Default response cap passed to the transport: 512 × 1024 = 524,288 bytes. A few calls pass
    /// their own limit instead: GetDocumentAsync takes the caller's value, launch grants use 4,096,
    /// native passwords 2,048 and credential envelopes 448 KiB.
    /// </summary>
    private const int SmallResponseBytes = 512 * 1024;
    private readonly ILauncherApiTransport _transport;
    private readonly LauncherApiOptions _options;
    /// <summary>
    /// Source of "now" for every expiry computed from a relative expires_in and for the
    /// launch-grant time window. A fixed clock can be injected so that these calculations are
    /// repeatable.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// Upper bound on the destination array length accepted by GetManagedRouteDestinationsAsync.
    /// </summary>
    private const int MaximumManagedRouteDestinations = 2000;
    /// <summary>
    /// Used both as the largest route array in a recommendation and as the largest progress total
    /// in a probe plan.
    /// </summary>
    private const int MaximumManagedRouteOptions = 200;

    public LauncherApiClient(ILauncherApiTransport transport, LauncherApiOptions options,
        Func<DateTimeOffset>? clock = null)
    {
        _transport = transport;
        _options = options;
        // When no clock is injected, the current UTC time is read on every call.
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    public async Task<LauncherCaptchaChallenge> GetCaptchaChallengeAsync(string action,
        CancellationToken cancellationToken)
    {
        // Only the four known actions pass, and the check runs before any request is built, so an
        // unknown action never reaches the network.
        ValidateCaptchaAction(action);
        using JsonDocument document = ParseSuccess(await _transport.SendAsync(HttpMethod.Get,
            "captcha?action=" + Uri.EscapeDataString(action), null, null, SmallResponseBytes,
            cancellationToken).ConfigureAwait(false));
        JsonElement data = RequiredDataObject(document.RootElement);
        string provider = RequiredString(data, "provider", 32);
        string mode = RequiredString(data, "mode", 32);
        string? siteKey = OptionalString(data, "site_key", 512);
        string? scriptValue = OptionalString(data, "script_url", 2048);
        // The script URL is optional. When present it must be https, carry no user info or
        // fragment, and have a host allowed for the named provider.
        Uri? script = scriptValue is null ? null : ValidateCaptchaScript(provider, scriptValue);
        string tokenField = RequiredString(data, "token_field", 64);
        // Builds a proof with a fixed token only so that the proof's own Validate runs over the
        // field name the server chose. Any failure it raises for that name surfaces here, before a
        // challenge is handed out; the result is discarded.
        _ = new LauncherCaptchaProof(tokenField, "placeholder").Validate();
        string responseAction = RequiredString(data, "action", 64);
        // The echoed action must match the requested one exactly, so a challenge issued for
        // another flow, such as register instead of otp_request, is refused.
        if (!string.Equals(responseAction, action, StringComparison.Ordinal))
        {
            throw new LauncherApiException("captcha_action_mismatch");
        }
        // The mock provider is refused outside test environments even when no script URL came
        // back. ValidateCaptchaScript only sees the provider when a script is present.
        if (provider == "mock_captcha" && !_options.IsTestEnvironment)
        {
            throw new LauncherApiException("mock_captcha_rejected");
        }

        return new LauncherCaptchaChallenge(provider, mode, siteKey, script, tokenField,
            responseAction);
    }

    public async Task<LauncherDeviceAuthorizationChallenge> BeginDeviceAuthorizationAsync(
        string deviceName, CancellationToken cancellationToken)
    {
        using JsonDocument document = await PostAsync("auth/device/request",
            new Dictionary<string, object?> { ["device_name"] = ValidateDeviceName(deviceName) }, null,
            cancellationToken).ConfigureAwait(false);
        JsonElement data = RequiredDataObject(document.RootElement);
        string deviceCode = RequiredString(data, "device_code", 128);
        // The device code is checked with the same token validator used for access and refresh
        // tokens, but under the device prefix, before it is stored in the challenge.
        LauncherAuthTokens.ValidateToken(deviceCode, "psp_dc_", "device");
        string userCode = RequiredString(data, "user_code", 16);
        if (userCode.Length != 9 || userCode[4] != '-' ||
            userCode.Where((_, index) => index != 4).Any(character => !"23456789ABCDEFGHJKLMNPQRSTUVWXYZ"
                .Contains(character, StringComparison.Ordinal)))
        {
            throw new LauncherApiException("invalid_device_user_code");
        }
        // The lifetime is bounded to 300–900 seconds and the poll interval to 3–15 seconds, so a
        // server value such as 5 seconds or an interval of 1 is rejected instead of shortening the
        // flow.
        int expiresIn = RequiredInt32(data, "expires_in", 300, 900);
        int interval = RequiredInt32(data, "interval", 3, 15);
        // The plain URI must have an empty query, while the complete URI must carry exactly ?code=
        // followed by the user code. ValidateVerificationUri applies both rules through its
        // complete flag.
        Uri verificationUri = ValidateVerificationUri(RequiredString(data, "verification_uri", 2048),
            userCode, complete: false);
        Uri verificationUriComplete = ValidateVerificationUri(
            RequiredString(data, "verification_uri_complete", 2048), userCode, complete: true);

        // The expiry is absolute and taken from the local clock: with the clock at 12:00:00 and
        // expires_in 600, the deadline is 12:10:00. The interval becomes a TimeSpan for the
        // caller's polling loop.
        return new LauncherDeviceAuthorizationChallenge(deviceCode, userCode, verificationUri,
            verificationUriComplete, _clock().AddSeconds(expiresIn), TimeSpan.FromSeconds(interval));
    }

    public async Task<LauncherDevicePollResult> PollDeviceAuthorizationAsync(string deviceCode,
        CancellationToken cancellationToken)
    {
        // The device code is validated before it is serialized, so a malformed code never lands in
        // the request buffer.
        LauncherAuthTokens.ValidateToken(deviceCode, "psp_dc_", "device");
        byte[] body = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>
        {
            ["device_code"] = deviceCode,
            ["recoverable"] = true
        });
        try
        {
            // This posts directly through the transport rather than through PostAsync, because the
            // status code must stay available after parsing to tell pending from authorized.
            LauncherApiResponse response = await _transport.SendAsync(HttpMethod.Post,
                "auth/device/token", body, null, SmallResponseBytes, cancellationToken)
                .ConfigureAwait(false);
            using JsonDocument document = ParseSuccess(response);
            JsonElement data = RequiredDataObject(document.RootElement);
            // ParseSuccess has already accepted any 2xx status. 202 Accepted is the only status
            // treated as still pending; every other 2xx must carry tokens.
            if (response.StatusCode == HttpStatusCode.Accepted)
            {
                if (!string.Equals(RequiredString(data, "status", 32), "authorization_pending", StringComparison.Ordinal))
                {
                    throw new LauncherApiException("invalid_device_poll_response");
                }
                // Here expires_in may drop as low as 1, unlike the 300 minimum at request time,
                // because it reports the time remaining on an authorization that is already
                // running.
                int pollExpiresIn = RequiredInt32(data, "expires_in", 1, 900);
                int pollInterval = RequiredInt32(data, "interval", 3, 15);
                // A pending result carries no tokens, gives the next wait interval, and recomputes
                // the deadline from the local clock on every poll.
                return new LauncherDevicePollResult(LauncherDevicePollStatus.Pending, null,
                    TimeSpan.FromSeconds(pollInterval), _clock().AddSeconds(pollExpiresIn));
            }
            // An authorized poll goes through the same token parser as the login flows, including
            // the Bearer, expiry and session checks.
            LauncherAuthTokens tokens = ParseAuthTokens(data);
            return new LauncherDevicePollResult(LauncherDevicePollStatus.Authorized, tokens,
                TimeSpan.Zero, null);
        }
        finally
        {
            // Runs whether the send succeeds, the server rejects it or parsing throws, so the
            // serialized device code does not stay in the array.
            Array.Clear(body);
        }
    }

    public async Task<LauncherOtpChallenge> RequestOtpAsync(string mobile,
        LauncherCaptchaProof captcha, CancellationToken cancellationToken)
    {
        // The length limit of 32 applies to the untrimmed input, but the trimmed value is sent. A
        // mobile number padded with spaces therefore passes only if its full length, spaces
        // included, is at most 32.
        if (string.IsNullOrWhiteSpace(mobile) || mobile.Length > 32 || mobile.Any(char.IsControl))
        {
            throw new LauncherApiException("invalid_mobile");
        }
        // The captcha token goes into the body under the field name that the challenge told the
        // client to use, alongside the mobile number.
        _ = captcha.Validate();
        // The ordinal comparer keeps field names case-sensitive. With the indexer form, a token
        // field named exactly "mobile" would replace the number rather than throw.
        var body = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["mobile"] = mobile.Trim(),
            [captcha.TokenField] = captcha.Token
        };
        using JsonDocument document = await PostAsync("auth/otp/request", body, null, cancellationToken)
            .ConfigureAwait(false);
        JsonElement data = RequiredDataObject(document.RootElement);
        Guid challengeId = RequiredGuid(data, "challenge_id");
        // The challenge lifetime is accepted between 30 seconds and one hour, and it is returned
        // as a relative number of seconds rather than as an absolute time.
        int expiresIn = RequiredInt32(data, "expires_in", 30, 3600);
        string delivery = RequiredString(data, "delivery", 16);
        // Only sms and mock are accepted as delivery channels; any other value fails the whole
        // request.
        if (delivery is not ("sms" or "mock"))
        {
            throw new LauncherApiException("invalid_otp_delivery");
        }
        return new LauncherOtpChallenge(challengeId, expiresIn, delivery);
    }

    public Task<LauncherAuthTokens> VerifyOtpAsync(Guid challengeId, string code,
        string? deviceName, CancellationToken cancellationToken)
    {
        // An empty challenge id and a badly formed code both report invalid_otp_code, and nothing
        // is sent to the server in either case.
        if (challengeId == Guid.Empty || !IsSixDigitCode(code))
        {
            throw new LauncherApiException("invalid_otp_code");
        }
        // Verification, password login and refresh all end in AuthenticateAsync, so they return
        // tokens parsed by one rule set.
        return AuthenticateAsync("auth/otp/verify",
            new Dictionary<string, object?>
            {
                ["challenge_id"] = challengeId,
                ["code"] = code,
                ["device_name"] = ValidateDeviceName(deviceName)
            }, cancellationToken);
    }

    public Task<LauncherAuthTokens> PasswordLoginAsync(string login, string password,
        LauncherCaptchaProof captcha, string? deviceName, CancellationToken cancellationToken)
    {
        // The login is bounded to 191 characters with no control characters, and it is trimmed
        // before sending. The password is sent untrimmed; only NUL, CR and LF are refused, so tabs
        // and other control characters are allowed inside it.
        if (string.IsNullOrWhiteSpace(login) || login.Length > 191 || login.Any(char.IsControl) ||
            string.IsNullOrEmpty(password) || password.Length > 1024 ||
            password.Any(character => character is '\0' or '\r' or '\n'))
        {
            throw new LauncherApiException("invalid_login_input");
        }
        // The proof is validated only after the credentials pass, so bad input fails with
        // invalid_login_input before any captcha error is raised.
        _ = captcha.Validate();
        var body = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["login"] = login.Trim(),
            ["password"] = password,
            ["device_name"] = ValidateDeviceName(deviceName),
            [captcha.TokenField] = captcha.Token
        };
        return AuthenticateAsync("auth/password/login", body, cancellationToken);
    }

    public Task<LauncherAuthTokens> RefreshAsync(string refreshToken, string? deviceName,
        CancellationToken cancellationToken)
    {
        // Only a value the validator accepts under the refresh prefix may be sent, so an access
        // token passed here by mistake is refused locally.
        LauncherAuthTokens.ValidateToken(refreshToken, "psp_rt_", "refresh");
        return AuthenticateAsync("auth/refresh", new Dictionary<string, object?>
        {
            ["refresh_token"] = refreshToken,
            ["device_name"] = ValidateDeviceName(deviceName)
        }, cancellationToken);
    }

    /// <summary>
    /// The access token goes to the transport without a local format check, unlike the other
    /// authenticated calls in this client.
    /// </summary>
    public async Task LogoutAsync(string accessToken, CancellationToken cancellationToken)
    {
        using JsonDocument document = ParseSuccess(await _transport.SendAsync(HttpMethod.Post,
            "auth/logout", "{}"u8.ToArray(), accessToken, SmallResponseBytes, cancellationToken)
            .ConfigureAwait(false));
        JsonElement data = RequiredDataObject(document.RootElement);
        // Success needs a literal JSON true for revoked. A string "true", a false value or an
        // absent field all fail as invalid_logout_response.
        if (!data.TryGetProperty("revoked", out JsonElement revoked) ||
            revoked.ValueKind != JsonValueKind.True)
        {
            throw new LauncherApiException("invalid_logout_response");
        }
    }

    /// <summary>
    /// Unlike the typed methods, this returns the raw body together with the ETag and Date headers,
    /// so the caller can cache it or revalidate it. The body is only checked to be a single JSON
    /// object with no repeated names.
    /// </summary>
    public async Task<LauncherApiDocument> GetDocumentAsync(string relativePath, string? accessToken,
        int maximumBytes, CancellationToken cancellationToken)
    {
        LauncherApiResponse response = await _transport.SendAsync(HttpMethod.Get, relativePath, null,
            accessToken, maximumBytes, cancellationToken).ConfigureAwait(false);
        // The status is checked before the JSON, so an error response is reported by its status
        // code rather than as malformed content.
        EnsureSuccessStatus(response);
        ValidateJsonRoot(response.Body);
        return new LauncherApiDocument(response.Body, response.ETag, response.Date);
    }

    public async Task<byte[]> GetLatestReleaseEnvelopeAsync(string channel, string currentVersion,
        CancellationToken cancellationToken)
    {
        // The channel must be one of five literal values and the current version must pass the
        // semantic-version check, both before any request is made.
        if (channel is not ("stable" or "beta" or "preview" or "community" or "public-preview") ||
            !BelneDor.Core.Distribution.SemanticVersionComparer.IsValid(currentVersion))
        {
            throw new LauncherApiException("invalid_update_query");
        }
        // The channel goes into the query unescaped, because it can only be one of the literal
        // values checked above. The version string is escaped.
        string path = "app/releases/latest?platform=windows-x64&channel=" + channel +
            "&current_version=" + Uri.EscapeDataString(currentVersion);
        using JsonDocument document = ParseSuccess(await _transport.SendAsync(HttpMethod.Get,
            path, null, null, SmallResponseBytes, cancellationToken).ConfigureAwait(false));
        // The data object is written out to bytes before the using block disposes the document, so
        // the caller gets a standalone copy of the release envelope.
        return JsonSerializer.SerializeToUtf8Bytes(RequiredDataObject(document.RootElement));
    }

    /// <summary>
    /// Posts without an access token, since these endpoints issue tokens, and hands the data object
    /// to ParseAuthTokens.
    /// </summary>
    private async Task<LauncherAuthTokens> AuthenticateAsync(string path,
        IReadOnlyDictionary<string, object?> payload, CancellationToken cancellationToken)
    {
        using JsonDocument document = await PostAsync(path, payload, null, cancellationToken)
            .ConfigureAwait(false);
        JsonElement data = RequiredDataObject(document.RootElement);
        return ParseAuthTokens(data);
    }

    private LauncherAuthTokens ParseAuthTokens(JsonElement data)
    {
        // The token type must be exactly "Bearer"; the comparison is case-sensitive and ordinal.
        if (!string.Equals(RequiredString(data, "token_type", 16), "Bearer", StringComparison.Ordinal))
        {
            throw new LauncherApiException("invalid_token_type");
        }
        string accessToken = RequiredString(data, "access_token", 256);
        string refreshToken = RequiredString(data, "refresh_token", 256);
        // The access lifetime is accepted between 60 seconds and 172,800 seconds, which is two
        // days.
        int expiresIn = RequiredInt32(data, "expires_in", 60, 172800);
        Guid sessionId = RequiredGuid(data, "session_id");
        // The top-level profile flag is required. It is also passed to ParseIdentity as the
        // fallback when the user object lacks its own flag.
        bool requiresProfile = RequiredBoolean(data, "requires_profile_completion");
        // A missing user object, or one that is not an object, yields a null identity; it does not
        // fail the login.
        LauncherIdentity? identity = data.TryGetProperty("user", out JsonElement user) &&
            user.ValueKind == JsonValueKind.Object
            ? ParseIdentity(user, requiresProfile)
            : null;
        // The absolute expiry is computed from the local clock, and the token set then validates
        // itself against a fresh clock reading.
        return new LauncherAuthTokens(accessToken, refreshToken, _clock().AddSeconds(expiresIn),
            sessionId, requiresProfile, identity).Validate(_clock());
    }

    public async Task UpdateLocaleAsync(string locale, string accessToken, CancellationToken cancellationToken)
    {
        // Only fa and en are accepted, matching the two-character limit used when the echo is read
        // back.
        if (locale is not ("fa" or "en"))
        {
            throw new LauncherApiException("invalid_locale");
        }
        LauncherAuthTokens.ValidateToken(accessToken, "psp_at_", "access");
        byte[] body = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>
        {
            ["locale"] = locale
        });
        using JsonDocument document = ParseSuccess(await _transport.SendAsync(HttpMethod.Put,
            "auth/locale", body, accessToken, SmallResponseBytes, cancellationToken)
            .ConfigureAwait(false));
        // The server must echo the exact locale requested, so a reply that silently keeps the old
        // locale fails with locale_update_mismatch.
        if (!string.Equals(RequiredString(RequiredDataObject(document.RootElement), "locale", 2),
            locale, StringComparison.Ordinal))
        {
            throw new LauncherApiException("locale_update_mismatch");
        }
    }

    public async Task AddServiceMemberAsync(Guid serviceInstanceId, long friendId,
        string accessToken, CancellationToken cancellationToken)
    {
        // The instance id, the friend id range and the access token are all checked before the
        // request path is built.
        ValidateMembershipMutation(serviceInstanceId, friendId, accessToken);
        using JsonDocument document = await PostAsync(
            $"service-instances/{serviceInstanceId:D}/members".ToLowerInvariant(),
            new Dictionary<string, object?> { ["friend_id"] = friendId }, accessToken,
            cancellationToken).ConfigureAwait(false);
        // The reply must echo the same friend id as a JSON integer; adding and removing members
        // use the same check.
        EnsureReturnedFriendId(RequiredDataObject(document.RootElement), friendId);
    }

    public async Task RemoveServiceMemberAsync(Guid serviceInstanceId, long friendId,
        string accessToken, CancellationToken cancellationToken)
    {
        // Uses the same pre-flight checks as adding a member; the friend id is put into the URL
        // path instead of a body.
        ValidateMembershipMutation(serviceInstanceId, friendId, accessToken);
        using JsonDocument document = ParseSuccess(await _transport.SendAsync(HttpMethod.Delete,
            $"service-instances/{serviceInstanceId:D}/members/{friendId}".ToLowerInvariant(), null,
            accessToken, SmallResponseBytes, cancellationToken).ConfigureAwait(false));
        // The delete also requires the echoed friend id, so a 2xx reply about a different member
        // is treated as a mismatch.
        EnsureReturnedFriendId(RequiredDataObject(document.RootElement), friendId);
    }

    public async Task<IReadOnlyList<LauncherApiSessionDescriptor>> GetSessionsAsync(
        string accessToken, CancellationToken cancellationToken)
    {
        LauncherAuthTokens.ValidateToken(accessToken, "psp_at_", "access");
        using JsonDocument document = ParseSuccess(await _transport.SendAsync(HttpMethod.Get,
            "auth/sessions", null, accessToken, SmallResponseBytes, cancellationToken)
            .ConfigureAwait(false));
        // Unlike most endpoints, data here is an array, capped at 50 sessions; an object or a
        // longer list fails the contract.
        if (!document.RootElement.TryGetProperty("data", out JsonElement data) ||
            data.ValueKind != JsonValueKind.Array || data.GetArrayLength() > 50)
        {
            throw new LauncherApiException("invalid_session_contract");
        }
        var sessions = new List<LauncherApiSessionDescriptor>(data.GetArrayLength());
        var identifiers = new HashSet<Guid>();
        foreach (JsonElement item in data.EnumerateArray())
        {
            Guid sessionId = RequiredGuid(item, "id");
            string status = RequiredString(item, "status", 16);
            // Each session id may appear only once, and the status must be either active or
            // revoked. Either failure rejects the whole list.
            if (!identifiers.Add(sessionId) || status is not ("active" or "revoked"))
            {
                throw new LauncherApiException("invalid_session_contract");
            }
            // A can_revoke that is absent or not literally true becomes false. Any kind other than
            // exactly "browser", including an absent one, becomes "launcher".
            sessions.Add(new LauncherApiSessionDescriptor(sessionId,
                OptionalString(item, "device_name", 120), RequiredBoolean(item, "current"), status,
                RequiredAccountTimestamp(item, "created_at"),
                OptionalAccountTimestamp(item, "last_activity_at"),
                OptionalAccountTimestamp(item, "revoked_at"),
                item.TryGetProperty("can_revoke", out JsonElement canRevoke) &&
                    canRevoke.ValueKind == JsonValueKind.True,
                OptionalAccountTimestamp(item, "revoke_eligible_at"),
                OptionalString(item, "kind", 16) == "browser" ? "browser" : "launcher"));
        }
        // At most one session may be marked current; a list with none marked is still accepted.
        if (sessions.Count(session => session.IsCurrent) > 1)
        {
            throw new LauncherApiException("invalid_session_contract");
        }
        return sessions;
    }

    public async Task RevokeSessionAsync(Guid sessionId, string accessToken,
        CancellationToken cancellationToken)
    {
        // An empty session id is refused before the token is checked, so that error takes
        // precedence over a token error.
        if (sessionId == Guid.Empty)
        {
            throw new LauncherApiException("invalid_session_id");
        }
        LauncherAuthTokens.ValidateToken(accessToken, "psp_at_", "access");
        using JsonDocument document = ParseSuccess(await _transport.SendAsync(HttpMethod.Delete,
            "auth/sessions/" + sessionId.ToString("D").ToLowerInvariant(), null, accessToken,
            SmallResponseBytes, cancellationToken).ConfigureAwait(false));
        JsonElement data = RequiredDataObject(document.RootElement);
        // The server must confirm the revocation and echo the same session id. A reply about a
        // different session fails the contract.
        if (!RequiredBoolean(data, "revoked") || RequiredGuid(data, "session_id") != sessionId)
        {
            throw new LauncherApiException("invalid_session_contract");
        }
    }

    public async Task MarkNotificationReadAsync(Guid notificationId, string accessToken,
        CancellationToken cancellationToken)
    {
        if (notificationId == Guid.Empty)
        {
            throw new LauncherApiException("invalid_notification_id");
        }
        // Notification marking follows the same order as session revocation: check the id, then
        // the token, then send.
        LauncherAuthTokens.ValidateToken(accessToken, "psp_at_", "access");
        using JsonDocument document = ParseSuccess(await _transport.SendAsync(HttpMethod.Put,
            "notifications/" + notificationId.ToString("D").ToLowerInvariant() + "/read",
            "{}"u8.ToArray(), accessToken, SmallResponseBytes, cancellationToken)
            .ConfigureAwait(false));
        JsonElement data = RequiredDataObject(document.RootElement);
        // The reply must name the same notification and show it as read; any other answer fails
        // with notification_response_mismatch.
        if (RequiredGuid(data, "id") != notificationId || !RequiredBoolean(data, "is_read"))
        {
            throw new LauncherApiException("notification_response_mismatch");
        }
    }

    /// <summary>
    /// Membership calls accept only ten-digit friend ids, from 1,000,000,000 to 9,999,999,999, so
    /// 999,999,999 or 10,000,000,000 is rejected locally.
    /// </summary>
    private static void ValidateMembershipMutation(Guid serviceInstanceId, long friendId,
        string accessToken)
    {
        if (serviceInstanceId == Guid.Empty ||
            friendId is < 1_000_000_000L or > 9_999_999_999L)
        {
            throw new LauncherApiException("invalid_membership_request");
        }
        LauncherAuthTokens.ValidateToken(accessToken, "psp_at_", "access");
    }

    private static void EnsureReturnedFriendId(JsonElement data, long expected)
    {
        // The echoed friend id must be a JSON number that fits in a 64-bit integer and equals the
        // id that was sent.
        if (!data.TryGetProperty("friend_id", out JsonElement value) ||
            value.ValueKind != JsonValueKind.Number ||
            !value.TryGetInt64(out long friendId) || friendId != expected)
        {
            throw new LauncherApiException("membership_response_mismatch");
        }
    }

    /// <summary>
    /// Same parsing as the optional form, but an absent or null value also fails with
    /// invalid_session_contract.
    /// </summary>
    private static DateTimeOffset RequiredAccountTimestamp(JsonElement element, string name)
    {
        return OptionalAccountTimestamp(element, name) ??
            throw new LauncherApiException("invalid_session_contract");
    }

    /// <summary>
    /// The value is parsed leniently with round-trip kind, so an offset timestamp is accepted. Only
    /// years 2020 to 2200 pass. Game-server preferences, LAN rooms and LAN sessions also call this
    /// helper, so a bad timestamp in those replies reports invalid_session_contract here.
    /// </summary>
    private static DateTimeOffset? OptionalAccountTimestamp(JsonElement element, string name)
    {
        string? value = OptionalString(element, name, 64);
        if (value is null)
        {
            return null;
        }
        if (!DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out DateTimeOffset parsed) ||
            parsed.Year is < 2020 or > 2200)
        {
            throw new LauncherApiException("invalid_session_contract");
        }
        return parsed;
    }

    /// <summary>
    /// Accepts only an absolute https URI on port 443, with no user info or fragment, at the exact
    /// path /launcher/connect, on a host the options allow by its IDN form.
    /// </summary>
    private Uri ValidateVerificationUri(string value, string userCode, bool complete)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) ||
            !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal) ||
            uri.Port != 443 ||
            uri.UserInfo.Length != 0 ||
            uri.Fragment.Length != 0 ||
            !string.Equals(uri.AbsolutePath, "/launcher/connect", StringComparison.Ordinal) ||
            !_options.IsAllowedVerificationHost(uri.IdnHost))
        {
            throw new LauncherApiException("invalid_verification_uri");
        }
        // With user code K7QM-3XRT, the complete URI's query must be exactly ?code=K7QM-3XRT,
        // since escaping leaves that alphabet and the hyphen unchanged. The plain URI's query must
        // be empty.
        string expectedQuery = complete ? "?code=" + Uri.EscapeDataString(userCode) : string.Empty;
        if (!string.Equals(uri.Query, expectedQuery, StringComparison.Ordinal))
        {
            throw new LauncherApiException("invalid_verification_uri");
        }
        return uri;
    }

    /// <summary>
    /// Shared POST path: serializes the payload, sends it with the default response cap, and
    /// returns the parsed document, which the caller must dispose.
    /// </summary>
    private async Task<JsonDocument> PostAsync(string path,
        IReadOnlyDictionary<string, object?> payload, string? accessToken,
        CancellationToken cancellationToken)
    {
        // The dictionary is serialized once into an array that this method owns, so it can be
        // zeroed after the send whether the call succeeds or not.
        byte[] bodyBuffer = JsonSerializer.SerializeToUtf8Bytes(payload);
        ReadOnlyMemory<byte> body = bodyBuffer;
        try
        {
            LauncherApiResponse response = await _transport.SendAsync(HttpMethod.Post, path, body,
                accessToken, SmallResponseBytes, cancellationToken).ConfigureAwait(false);
            return ParseSuccess(response);
        }
        finally
        {
            // Clears only the serialized copy; the caller's dictionary and its string values are
            // left untouched.
            Array.Clear(bodyBuffer);
        }
    }

    /// <summary>
    /// Every typed method runs its response through here. It returns a JsonDocument that the caller
    /// owns and disposes, which each caller does with using.
    /// </summary>
    private static JsonDocument ParseSuccess(LauncherApiResponse response)
    {
        // The status is checked first, so a failure reply is never read as a success envelope.
        EnsureSuccessStatus(response);

        try
        {
            var document = JsonDocument.Parse(response.Body, JsonOptions());
            // Walks the whole tree once, so each TryGetProperty lookup that follows sees a single
            // value for every name.
            RejectDuplicateProperties(document.RootElement);
            return document;
        }
        catch (JsonException)
        {
            // Malformed JSON, trailing commas, comments or nesting deeper than 32 levels become
            // invalid_api_json, which keeps the HTTP status for diagnosis.
            throw new LauncherApiException("invalid_api_json", response.StatusCode);
        }
    }

    private static void EnsureSuccessStatus(LauncherApiResponse response)
    {
        // The response-safety check runs for every response, successful or not, and sees the body,
        // the status and any retry-after value.
        LauncherApiResponseSafety.ValidateBody(response.Body, response.StatusCode,
            response.RetryAfter);
        // Any status from 200 to 299 counts as success, including 202 Accepted, which the device
        // poll relies on.
        if ((int)response.StatusCode is >= 200 and < 300)
        {
            return;
        }
        // The server's own code is read only after a failure and is attached beside the client
        // code, never in its place.
        string? serverCode = TryReadServerCode(response.Body);
        // Only 401, 403, 409, 429 and statuses of 500 or more have their own codes. A 404, a 400
        // or even a 3xx that reaches this point becomes api_request_rejected.
        string clientCode = response.StatusCode switch
        {
            HttpStatusCode.Unauthorized => "auth_required",
            HttpStatusCode.Forbidden => "api_forbidden",
            HttpStatusCode.TooManyRequests => "api_rate_limited",
            HttpStatusCode.Conflict => "api_conflict",
            >= HttpStatusCode.InternalServerError => "api_server_error",
            _ => "api_request_rejected"
        };
        // The retry-after value is passed on so callers can wait before retrying, for example
        // after a rate-limit reply.
        throw new LauncherApiException(clientCode, response.StatusCode, serverCode,
            retryAfter: response.RetryAfter);
    }

    /// <summary>
    /// Best-effort reading of the code field in an error body. It returns null rather than throwing
    /// on an empty body, a body over 64 KiB, a non-object root or malformed JSON.
    /// </summary>
    private static string? TryReadServerCode(byte[] body)
    {
        if (body.Length is 0 or > 64 * 1024)
        {
            return null;
        }
        try
        {
            using JsonDocument document = JsonDocument.Parse(body, JsonOptions());
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty("code", out JsonElement value) ||
                value.ValueKind != JsonValueKind.String)
            {
                return null;
            }
            string code = value.GetString() ?? string.Empty;
            // Only codes of 1 to 96 characters made of ASCII letters, digits, underscores and
            // hyphens are kept, so an error code such as otp_expired survives while text with
            // spaces is dropped.
            return code.Length is > 0 and <= 96 && code.All(character =>
                char.IsAsciiLetterOrDigit(character) || character is '_' or '-')
                ? code
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Parses only to validate: the root must be an object with no repeated names, and the document
    /// is disposed before returning.
    /// </summary>
    private static void ValidateJsonRoot(byte[] body)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(body, JsonOptions());
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw new LauncherApiException("invalid_api_contract");
            }
            RejectDuplicateProperties(document.RootElement);
        }
        catch (JsonException)
        {
            throw new LauncherApiException("invalid_api_json");
        }
    }
    /// <summary>
    /// Identity parsing is deliberately lenient: numbers missing, of the wrong kind or out of range
    /// fall back to null or zero. String fields still go through OptionalString, so a non-string
    /// value or an over-long one throws.
    /// </summary>
    private static LauncherIdentity ParseIdentity(JsonElement user, bool fallbackRequiresProfile)
    {
        long? id = user.TryGetProperty("id", out JsonElement idElement) &&
            idElement.ValueKind == JsonValueKind.Number &&
            idElement.TryGetInt64(out long parsedId)
            ? parsedId
            : null;
        string? publicId = OptionalString(user, "public_id", 80);
        string? username = OptionalString(user, "username", 64);
        string? name = OptionalString(user, "name", 120);
        string? locale = OptionalString(user, "locale", 16);
        // The KYC level is clamped into 0 to 10, so 15 becomes 10 and -3 becomes 0. A missing
        // value, a fractional one or one that does not fit in 32 bits becomes 0.
        int kyc = user.TryGetProperty("kyc_level", out JsonElement kycElement) &&
            kycElement.ValueKind == JsonValueKind.Number &&
            kycElement.TryGetInt32(out int parsedKyc)
            ? Math.Clamp(parsedKyc, 0, 10)
            : 0;
        // The user object's own profile flag wins when it is a JSON boolean; otherwise the
        // top-level requires_profile_completion is used.
        bool requiresProfile = user.TryGetProperty("requires_profile_completion", out JsonElement profileFlag) &&
                               profileFlag.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? profileFlag.GetBoolean()
            : fallbackRequiresProfile;
        // Uses the same ten-digit range as membership calls, but an out-of-range value here
        // becomes null instead of failing the login.
        long? friendId = user.TryGetProperty("friend_id", out JsonElement friendIdElement) &&
            friendIdElement.ValueKind == JsonValueKind.Number &&
            friendIdElement.TryGetInt64(out long parsedFriendId) &&
            parsedFriendId is >= 1_000_000_000L and <= 9_999_999_999L
            ? parsedFriendId
            : null;
        return new LauncherIdentity(id, publicId, username, name, locale, kyc, requiresProfile,
            friendId);
    }

    /// <summary>
    /// The structural checks (absolute https, no user info, no fragment) run first and fail as
    /// invalid_captcha_script, before the per-provider host check.
    /// </summary>
    private Uri ValidateCaptchaScript(string provider, string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) ||
            !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal) ||
            uri.UserInfo.Length != 0 || uri.Fragment.Length != 0)
        {
            throw new LauncherApiException("invalid_captcha_script");
        }
        // Each real provider is bound to fixed hosts, compared case-insensitively on the IDN host.
        // The mock provider accepts any host but only in a test environment, and unknown providers
        // accept none.
        bool hostAllowed = provider switch
        {
            "arcaptcha" => string.Equals(uri.IdnHost, "widget.arcaptcha.ir",
                StringComparison.OrdinalIgnoreCase),
            "recaptcha" => string.Equals(uri.IdnHost, "www.google.com", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(uri.IdnHost, "www.recaptcha.net", StringComparison.OrdinalIgnoreCase),
            "mock_captcha" => _options.IsTestEnvironment,
            _ => false
        };
        if (!hostAllowed)
        {
            throw new LauncherApiException("captcha_script_host_rejected");
        }
        return uri;
    }

    /// <summary>
    /// Every success envelope must be a JSON object whose data member is itself an object. List
    /// endpoints read data as an array without this helper.
    /// </summary>
    private static JsonElement RequiredDataObject(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("data", out JsonElement data) || data.ValueKind != JsonValueKind.Object)
        {
            throw new LauncherApiException("invalid_api_contract");
        }
        return data;
    }

    /// <summary>
    /// An empty string counts as missing, so required fields must hold at least one character
    /// within the given limit.
    /// </summary>
    private static string RequiredString(JsonElement element, string name, int maximumLength)
    {
        string? value = OptionalString(element, name, maximumLength);
        return string.IsNullOrEmpty(value) ? throw new LauncherApiException("invalid_api_contract") : value;
    }

    /// <summary>
    /// An absent property and a JSON null are both treated as missing. Any other non-string kind,
    /// such as a number, is a contract error rather than being converted.
    /// </summary>
    private static string? OptionalString(JsonElement element, string name, int maximumLength)
    {
        if (!element.TryGetProperty(name, out JsonElement value) ||
            value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }
        if (value.ValueKind != JsonValueKind.String)
        {
            throw new LauncherApiException("invalid_api_contract");
        }
        string? text = value.GetString() ?? string.Empty;
        // Carriage return, line feed and tab are allowed so that multi-line text such as release
        // notes passes; every other control character is rejected.
        if (text.Length > maximumLength || text.Any(character => char.IsControl(character) && character is not ('\r' or '\n' or '\t')))
        {
            throw new LauncherApiException("invalid_api_contract");
        }
        return text;
    }

    /// <summary>
    /// Only the 36-character hyphenated 8-4-4-4-12 form is accepted. Braced, unhyphenated and
    /// all-zero identifiers all fail.
    /// </summary>
    private static Guid RequiredGuid(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out JsonElement value) ||
            value.ValueKind != JsonValueKind.String ||
            !Guid.TryParseExact(value.GetString(), "D", out Guid identifier) ||
            identifier == Guid.Empty)
        {
            throw new LauncherApiException("invalid_api_contract");
        }
        return identifier;
    }

    /// <summary>
    /// The value must be an integral JSON number that fits in 32 bits and lies inside the inclusive
    /// range, so 3.5 fails and so does 16 for a 3 to 15 interval.
    /// </summary>
    private static int RequiredInt32(JsonElement element, string name, int minimum, int maximum)
    {
        if (!element.TryGetProperty(name, out JsonElement value) ||
            value.ValueKind != JsonValueKind.Number ||
            !value.TryGetInt32(out int number) ||
            number < minimum || number > maximum)
        {
            throw new LauncherApiException("invalid_api_contract");
        }
        return number;
    }

    /// <summary>
    /// Only JSON true and false are accepted; strings such as "true" and numbers such as 1 fail the
    /// contract.
    /// </summary>
    private static bool RequiredBoolean(JsonElement element, string name)
    {
        return !element.TryGetProperty(name, out JsonElement value) ||
               value.ValueKind is not JsonValueKind.True and not JsonValueKind.False
            ? throw new LauncherApiException("invalid_api_contract")
            : value.GetBoolean();
    }
    /// <summary>
    /// Accepts exactly six ASCII digits; other Unicode digit characters are rejected.
    /// </summary>
    private static bool IsSixDigitCode(string value)
    {
        return value.Length == 6 && value.All(character => character is >= '0' and <= '9');
    }

    /// <summary>
    /// A null or blank name is replaced by a fixed default. Other names are trimmed, then limited
    /// to 120 characters with no control characters.
    /// </summary>
    private static string ValidateDeviceName(string? value)
    {
        string name = string.IsNullOrWhiteSpace(value) ? "PS Play Windows" : value.Trim();
        return name.Length > 120 || name.Any(char.IsControl)
            ? throw new LauncherApiException("invalid_device_name")
            : name;
    }

    /// <summary>
    /// The allowed list matches the captcha-protected flows: OTP request, password login, password
    /// recovery and registration.
    /// </summary>
    private static void ValidateCaptchaAction(string action)
    {
        if (action is not ("otp_request" or "password_login" or "password_recovery" or "register"))
        {
            throw new LauncherApiException("invalid_captcha_action");
        }
    }

    /// <summary>
    /// Recurses through objects and arrays, so a repeated name anywhere in the tree fails the whole
    /// response. Recursion depth is bounded by the 32-level limit applied when the document was
    /// parsed.
    /// </summary>
    private static void RejectDuplicateProperties(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (JsonProperty property in element.EnumerateObject())
            {
                if (!names.Add(property.Name))
                {
                    throw new LauncherApiException("duplicate_api_field");
                }
                RejectDuplicateProperties(property.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement item in element.EnumerateArray())
            {
                RejectDuplicateProperties(item);
            }
        }
    }

    /// <summary>
    /// A fresh options value is built on each call. The settings refuse trailing commas and
    /// comments and cap nesting at 32 levels for every parse in this client.
    /// </summary>
    private static JsonDocumentOptions JsonOptions() => new()
    {
        AllowTrailingCommas = false,
        CommentHandling = JsonCommentHandling.Disallow,
        MaxDepth = 32
    };

    public async Task<LauncherDayzLaunchGrant> IssueDayzLaunchGrantAsync(
    Guid serverId, string accessToken, CancellationToken cancellationToken)
    {
        // An empty server id is refused before the token is checked, matching the order used by
        // the other game-server calls.
        if (serverId == Guid.Empty) throw new LauncherApiException("invalid_game_server_id");
        LauncherAuthTokens.ValidateToken(accessToken, "psp_at_", "access");
        // The response cap is 4,096 bytes, much lower than the default, and the request body pins
        // schema version 1.
        var response = await _transport.SendAsync(
            HttpMethod.Post, $"game-servers/{serverId:D}/launch-grants",
            "{\"schema_version\":1}"u8.ToArray(), accessToken, 4096, cancellationToken)
            .ConfigureAwait(false);
        try
        {
            using JsonDocument document = ParseSuccess(response);
            JsonElement data = RequiredDataObject(document.RootElement);
            // Each property name found is removed from the expected set. An unknown or repeated
            // name throws, and any name left over afterwards means a required field was missing.
            var expected = new HashSet<string>(StringComparer.Ordinal)
            {
                "schema_version","grant_id","secret","server_id","steam_id","expires_at"
            };
            foreach (JsonProperty property in data.EnumerateObject())
            {
                if (!expected.Remove(property.Name))
                    throw new LauncherApiException("invalid_dayz_launch_grant");
            }
            // The schema version must be exactly 1 even after the key set matches.
            if (expected.Count != 0 || RequiredInt32(data, "schema_version", 1, 1) != 1)
                throw new LauncherApiException("invalid_dayz_launch_grant");
            Guid grantId = RequiredGuid(data, "grant_id");
            Guid returnedServerId = RequiredGuid(data, "server_id");
            string secret = RequiredString(data, "secret", 64);
            string steamId = RequiredString(data, "steam_id", 17);
            string expiresAtValue = RequiredString(data, "expires_at", 40);
            // The secret must be 64 lowercase hex characters and the Steam id exactly 17 ASCII
            // digits. The expiry must be written with a zero UTC offset and fall inside a short
            // window: with the clock at 12:00:00, it must be after 12:00:05 and no later than
            // 12:10:00.
            if (grantId == Guid.Empty || returnedServerId != serverId || secret.Length != 64 ||
                secret.Any(character => !char.IsAsciiHexDigitLower(character)) ||
                steamId.Length != 17 || !steamId.All(char.IsAsciiDigit) ||
                !DateTimeOffset.TryParse(expiresAtValue, CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out DateTimeOffset expiresAt) ||
                expiresAt.Offset != TimeSpan.Zero ||
                expiresAt <= _clock().AddSeconds(5) || expiresAt > _clock().AddMinutes(10))
            {
                throw new LauncherApiException("invalid_dayz_launch_grant");
            }
            // The grant carries the requested server id, which the check above proved equal to the
            // one returned.
            return new LauncherDayzLaunchGrant(grantId, secret, serverId, steamId, expiresAt);
        }
        finally
        {
            // Zeroes the raw response bytes, which contained the secret, on success and on every
            // failure path. The secret string in the returned grant is not affected.
            Array.Clear(response.Body);
        }
    }

    public async Task<DirectLauncherUpdateCheckResult> GetLatestDirectReleaseAsync(
        string channel, string currentVersion, CancellationToken cancellationToken)
    {
        // The channel and version are validated by the shared direct-release rules before the
        // query string is built.
        DirectReleaseContracts.ValidateChannel(channel);
        DirectReleaseContracts.ValidateCurrentVersion(currentVersion);
        string path = "downloads/releases/latest?platform=windows-x64&channel=" + channel +
            "&current_version=" + Uri.EscapeDataString(currentVersion);
        using JsonDocument document = ParseSuccess(await _transport.SendAsync(HttpMethod.Get,
            path, null, null, SmallResponseBytes, cancellationToken).ConfigureAwait(false));
        JsonElement data = RequiredDataObject(document.RootElement);
        if (!data.TryGetProperty("is_update_available", out JsonElement availabilityElement) ||
            availabilityElement.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            throw InvalidContract();
        }
        // A "no update" reply must contain the availability flag alone; any extra property fails.
        if (availabilityElement.ValueKind == JsonValueKind.False)
        {
            if (data.EnumerateObject().Count() != 1)
            {
                throw InvalidContract();
            }
            return DirectLauncherUpdateCheckResult.None;
        }
        // With duplicate names already rejected, these two checks fix the exact shape of the
        // object. The 11 release fields read below all throw when absent, and so does
        // is_update_available. Requiring exactly 12 properties therefore leaves no room for an
        // unknown extra field. Platform, channel, versions and the installer host are checked by
        // the update policy.
        if (data.EnumerateObject().Count() != 12)
        {
            throw InvalidContract();
        }
        // The installer size must be between 1 byte and 4 GiB (4,294,967,296 bytes).
        long byteSize = DirectRequiredInt64(data, "byte_size");
        // The installer URL only has to parse as absolute here, and published_at only has to parse
        // as a timestamp.
        if (byteSize is < 1 or > 4L * 1024 * 1024 * 1024 ||
            !Uri.TryCreate(DirectRequiredString(data, "installer_url", 2048), UriKind.Absolute, out Uri? installerUri) ||
            !DateTimeOffset.TryParse(DirectRequiredString(data, "published_at", 40), CultureInfo.InvariantCulture,
                DateTimeStyles.None, out DateTimeOffset publishedAt))
        {
            throw InvalidContract();
        }
        // Fields read through the shared Required helpers fail with invalid_api_contract. Only the
        // checks in this method that call InvalidContract use invalid_direct_update_response.
        var release = new DirectLauncherUpdateRelease(
            RequiredGuid(data, "release_id"),
            RequiredString(data, "platform", 32),
            RequiredString(data, "channel", 16),
            RequiredString(data, "version", 80),
            RequiredString(data, "minimum_supported_version", 80),
            RequiredBoolean(data, "force_update"),
            installerUri,
            byteSize,
            RequiredString(data, "release_notes_fa", 12000),
            RequiredString(data, "release_notes_en", 12000),
            publishedAt);
        return new DirectLauncherUpdateCheckResult(true, release);
    }

    /// <summary>
    /// Unlike OptionalString, this rejects every control character, including tabs and line breaks,
    /// as well as the empty string.
    /// </summary>
    private static string DirectRequiredString(JsonElement parent, string name, int maximumLength)
    {
        if (!parent.TryGetProperty(name, out JsonElement element) ||
            element.ValueKind != JsonValueKind.String)
        {
            throw InvalidContract();
        }
        string value = element.GetString() ?? throw InvalidContract();
        if (value.Length < 1 || value.Length > maximumLength ||
            value.Any(char.IsControl))
        {
            throw InvalidContract();
        }
        return value;
    }

    private static string? DirectOptionalString(JsonElement parent, string name, int maximumLength)
    {
        if (!parent.TryGetProperty(name, out JsonElement element))
        {
            throw InvalidContract();
        }
        if (element.ValueKind == JsonValueKind.Null)
        {
            return null;
        }
        if (element.ValueKind != JsonValueKind.String)
        {
            throw InvalidContract();
        }
        string value = element.GetString() ?? string.Empty;
        if (value.Length > maximumLength || value.Any(character =>
                char.IsControl(character) && character is not '\r' and not '\n' and not '\t'))
        {
            throw InvalidContract();
        }
        return value;
    }

    /// <summary>
    /// The value must be an integral JSON number that fits in 64 bits; the caller applies the range
    /// check.
    /// </summary>
    private static long DirectRequiredInt64(JsonElement parent, string name)
    {
        if (!parent.TryGetProperty(name, out JsonElement element) ||
            element.ValueKind != JsonValueKind.Number || !element.TryGetInt64(out long value))
        {
            throw InvalidContract();
        }
        return value;
    }

    /// <summary>
    /// The single failure code used by the direct-release checks that are not routed through the
    /// shared Required helpers.
    /// </summary>
    private static LauncherApiException InvalidContract() =>
        new("invalid_direct_update_response");

    public async Task<LauncherDiscordPresenceConfiguration?> GetDiscordPresenceConfigurationAsync(
        CancellationToken cancellationToken)
    {
        LauncherApiResponse response = await _transport.SendAsync(HttpMethod.Get,
            "integrations/discord-presence/configuration", null, null, SmallResponseBytes,
            cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked after the send returns, so a call cancelled during the exchange throws
            // rather than acting on a reply that arrived late.
            cancellationToken.ThrowIfCancellationRequested();
            // A 404 is read as "no configuration published" and returns null. It is checked before
            // ParseSuccess, which would otherwise turn it into api_request_rejected.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }
            using JsonDocument document = ParseSuccess(response);
            JsonElement data = RequiredDataObject(document.RootElement);
            // The top-level data must carry exactly these six keys, which are checked the same way
            // as the launch-grant key set.
            var expected = new HashSet<string>(StringComparer.Ordinal)
            {
                "schema_version","application_id","catalog_version","generated_at","asset_bundle_url","assets"
            };
            foreach (JsonProperty property in data.EnumerateObject())
            {
                if (!expected.Remove(property.Name))
                    throw InvalidDiscordConfiguration();
            }
            if (expected.Count != 0 || RequiredInt32(data, "schema_version", 1, 1) != 1)
                throw InvalidDiscordConfiguration();

            // The application id is limited to 20 characters, which is enough for any 64-bit
            // unsigned decimal value.
            string applicationId = RequiredString(data, "application_id", 20);
            string catalogVersion = RequiredString(data, "catalog_version", 80);
            string generatedAt = RequiredString(data, "generated_at", 40);
            // The bundle URL must pass the asset catalog's own URL validation; that call fails the
            // request on its own when the URL is not acceptable.
            Uri bundleUrl = DiscordPresenceAssetCatalog.ValidateBundleUrl(
                RequiredString(data, "asset_bundle_url", 2048));
            // Assets form an object keyed by asset name, with at most 12 entries.
            if (!data.TryGetProperty("assets", out JsonElement assetsElement) ||
                assetsElement.ValueKind != JsonValueKind.Object ||
                assetsElement.EnumerateObject().Count() > 12)
            {
                throw InvalidDiscordConfiguration();
            }
            var assets = new List<LauncherDiscordPresenceAsset>();
            var assetNames = new HashSet<string>(StringComparer.Ordinal);
            foreach (JsonProperty assetProperty in assetsElement.EnumerateObject())
            {
                // Each name must pass the catalog's naming rule and be unique, and each value must
                // be an object.
                if (!assetNames.Add(assetProperty.Name) ||
                    !DiscordPresenceAssetCatalog.ValidateAssetName(assetProperty.Name) ||
                    assetProperty.Value.ValueKind != JsonValueKind.Object)
                {
                    throw InvalidDiscordConfiguration();
                }
                JsonElement item = assetProperty.Value;
                // Every asset needs exactly url, sha256 and byte_size, with nothing more.
                var itemExpected = new HashSet<string>(StringComparer.Ordinal)
                {
                    "url", "sha256", "byte_size"
                };
                foreach (JsonProperty property in item.EnumerateObject())
                {
                    if (!itemExpected.Remove(property.Name))
                        throw InvalidDiscordConfiguration();
                }
                if (itemExpected.Count != 0)
                    throw InvalidDiscordConfiguration();
                string digest = RequiredString(item, "sha256", 64);
                // The digest must be 64 lowercase hex characters, the length of a SHA-256 hash in
                // hex.
                if (digest.Length != 64 || digest.Any(character => !char.IsAsciiHexDigitLower(character)))
                    throw InvalidDiscordConfiguration();
                // A null from the catalog's URL check is treated as a rejected URL.
                Uri url = DiscordPresenceAssetCatalog.ValidateAssetUrl(
                    RequiredString(item, "url", 2048)) ??
                    throw InvalidDiscordConfiguration();
                // Each declared size must lie between 1 and the catalog's maximum asset size.
                assets.Add(new LauncherDiscordPresenceAsset(assetProperty.Name, url, digest,
                    RequiredInt32(item, "byte_size", 1,
                        DiscordPresenceAssetCatalog.MaximumAssetBytes)));
            }

            return new LauncherDiscordPresenceConfiguration(true,
                ulong.TryParse(applicationId, NumberStyles.None, CultureInfo.InvariantCulture, out ulong id)
                    ? id : throw InvalidDiscordConfiguration());
        }
        finally
        {
            // Runs whether the result is null, a configuration or an exception.
            Array.Clear(response.Body);
        }
    }

    private static LauncherApiException InvalidDiscordConfiguration() =>
        new("invalid_discord_presence_configuration");

    public async Task<IReadOnlyList<LauncherGameServerPreference>> GetGameServerPreferencesAsync(
        string accessToken, CancellationToken cancellationToken)
    {
        LauncherAuthTokens.ValidateToken(accessToken, "psp_at_", "access");
        using JsonDocument document = ParseSuccess(await _transport.SendAsync(
            HttpMethod.Get, "game-servers/preferences", null, accessToken,
            SmallResponseBytes, cancellationToken).ConfigureAwait(false));
        // Preferences come back as a top-level array of at most 1,000 items.
        if (!document.RootElement.TryGetProperty("data", out JsonElement data) ||
            data.ValueKind != JsonValueKind.Array || data.GetArrayLength() > 1_000)
        {
            throw new LauncherApiException("invalid_game_server_preference_contract");
        }
        var items = new List<LauncherGameServerPreference>(data.GetArrayLength());
        var identifiers = new HashSet<Guid>();
        foreach (JsonElement item in data.EnumerateArray())
        {
            LauncherGameServerPreference preference = ParseGameServerPreference(item);
            // A server may appear only once in the list; a second entry for the same id fails the
            // whole contract.
            if (!identifiers.Add(preference.ServerId))
            {
                throw new LauncherApiException("invalid_game_server_preference_contract");
            }
            items.Add(preference);
        }
        // Returns a read-only wrapper over the list that was built here.
        return items.AsReadOnly();
    }

    public async Task<LauncherGameServerPreference> UpdateGameServerPreferenceAsync(
        Guid serverId, LauncherGameServerPreferenceChange change, string accessToken,
        CancellationToken cancellationToken)
    {
        // The server id and token are checked first, then the change object, so a null change
        // never reaches the request body.
        ValidateGameServerPreferenceRequest(serverId, accessToken);
        ArgumentNullException.ThrowIfNull(change);
        // A change with no fields set is refused before any request, as an empty update.
        if (!change.HasChange)
        {
            throw new LauncherApiException("empty_game_server_preference");
        }
        // Only the fields that are set are sent, so Favorite = true alone produces
        // {"favorite":true} and leaves both notification flags unchanged.
        var body = new Dictionary<string, object?>(StringComparer.Ordinal);
        if (change.Favorite.HasValue)
        {
            body.Add("favorite", change.Favorite.Value);
        }
        if (change.NotifyOnline.HasValue)
        {
            body.Add("notify_online", change.NotifyOnline.Value);
        }
        if (change.NotifySlotAvailable.HasValue)
        {
            body.Add("notify_slot_available", change.NotifySlotAvailable.Value);
        }
        byte[] bodyBuffer = JsonSerializer.SerializeToUtf8Bytes(body);
        try
        {
            using JsonDocument document = ParseSuccess(await _transport.SendAsync(HttpMethod.Put,
                $"game-servers/{serverId:D}/preference".ToLowerInvariant(), bodyBuffer,
                accessToken, SmallResponseBytes, cancellationToken).ConfigureAwait(false));
            LauncherGameServerPreference preference = ParseGameServerPreference(RequiredDataObject(document.RootElement));
            // The reply must describe the server that was updated; otherwise it fails with
            // game_server_preference_response_mismatch.
            if (preference.ServerId != serverId)
            {
                throw new LauncherApiException("game_server_preference_response_mismatch");
            }
            return preference;
        }
        finally
        {
            // The serialized body is zeroed after the exchange, just as PostAsync does.
            Array.Clear(bodyBuffer);
        }
    }

    public async Task<DateTimeOffset> MarkGameServerRecentAsync(Guid serverId, string accessToken,
        CancellationToken cancellationToken)
    {
        // Marking a server as recent sends a POST with no body; only the path names the server.
        ValidateGameServerPreferenceRequest(serverId, accessToken);
        using JsonDocument document = ParseSuccess(await _transport.SendAsync(HttpMethod.Post,
            $"game-servers/{serverId:D}/recent".ToLowerInvariant(), null,
            accessToken, SmallResponseBytes, cancellationToken).ConfigureAwait(false));
        JsonElement data = RequiredDataObject(document.RootElement);
        if (RequiredGuid(data, "server_id") != serverId)
        {
            throw new LauncherApiException("game_server_recent_response_mismatch");
        }
        // A missing last_launched_at is allowed in general preference parsing, but here it is
        // required, since the call's result is that time.
        return OptionalAccountTimestamp(data, "last_launched_at") ??
            throw new LauncherApiException("invalid_game_server_preference_contract");
    }

    private static LauncherGameServerPreference ParseGameServerPreference(JsonElement item)
    {
        // The shared helpers fail with generic codes; these are turned into the
        // preference-specific code and kept as the inner exception.
        try
        {
            return new LauncherGameServerPreference(RequiredGuid(item, "server_id"),
                RequiredBoolean(item, "favorite"), RequiredBoolean(item, "notify_online"),
                RequiredBoolean(item, "notify_slot_available"),
                OptionalAccountTimestamp(item, "last_viewed_at"),
                OptionalAccountTimestamp(item, "last_launched_at"));
        }
        catch (LauncherApiException exception) when (
            exception.Code is "invalid_api_contract" or "invalid_session_contract")
        {
            throw new LauncherApiException("invalid_game_server_preference_contract", innerException: exception);
        }
    }

    /// <summary>
    /// Shared by update and mark-recent: an empty id fails as invalid_game_server_id before the
    /// token check runs.
    /// </summary>
    private static void ValidateGameServerPreferenceRequest(Guid serverId, string accessToken)
    {
        if (serverId == Guid.Empty)
        {
            throw new LauncherApiException("invalid_game_server_id");
        }
        LauncherAuthTokens.ValidateToken(accessToken, "psp_at_", "access");
    }

    public async Task<IReadOnlyList<LauncherLanRoom>> GetLanRoomsAsync(
        string accessToken, CancellationToken cancellationToken)
    {
        LauncherAuthTokens.ValidateToken(accessToken, "psp_at_", "access");
        using JsonDocument document = ParseSuccess(await _transport.SendAsync(
            HttpMethod.Get, "community/lan/rooms", null, accessToken,
            SmallResponseBytes, cancellationToken).ConfigureAwait(false));
        // Rooms come back as a top-level array of at most 100.
        if (!document.RootElement.TryGetProperty("data", out JsonElement data) ||
            data.ValueKind != JsonValueKind.Array || data.GetArrayLength() > 100)
        {
            throw new LauncherApiException("invalid_lan_room_contract");
        }
        // Each room is fully parsed, with its nested member list, before the duplicate check runs.
        LauncherLanRoom[] rooms = data.EnumerateArray()
            .Select(ParseCommunityLanRoom).ToArray();
        // Room ids must be distinct; two entries with the same id fail the whole list.
        if (rooms.Select(room => room.Id).Distinct().Count() != rooms.Length)
        {
            throw new LauncherApiException("invalid_lan_room_contract");
        }
        return rooms;
    }

    public async Task<LauncherLanRoom> CreateLanRoomAsync(
        LauncherLanCreate request, string accessToken, CancellationToken cancellationToken)
    {
        LauncherAuthTokens.ValidateToken(accessToken, "psp_at_", "access");
        // The slug must be ASCII letters, digits or hyphens, up to 64 characters. The trimmed name
        // must be 3 to 80 characters with no control characters. Member limits are 2 to 32, and
        // private rooms need a password of 6 to 72 characters.
        if (string.IsNullOrWhiteSpace(request.GameSlug) || request.GameSlug.Length > 64 ||
            request.GameSlug.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-') ||
            string.IsNullOrWhiteSpace(request.Name) ||
            request.Name.Trim().Length is < 3 or > 80 || request.Name.Any(char.IsControl) ||
            request.MaxMembers is < 2 or > 32 ||
            (request.IsPrivate && (
                request.Password?.Length is not (>= 6 and <= 72))))
        {
            throw new LauncherApiException("invalid_lan_room_request");
        }
        using JsonDocument document = await PostAsync("community/lan/rooms",
            new Dictionary<string, object?>
            {
                ["game_slug"] = request.GameSlug,
                ["name"] = request.Name.Trim(),
                ["description"] = null,
                ["visibility"] = request.IsPrivate ? "private" : "public",
                ["password"] = request.IsPrivate ? request.Password : null,
                ["max_members"] = request.MaxMembers
            }, accessToken, cancellationToken).ConfigureAwait(false);
        // No id comparison is made here, since the server assigns the id of a new room.
        return ParseCommunityLanRoom(RequiredDataObject(document.RootElement));
    }

    public async Task<LauncherLanRoom> GetLanRoomAsync(Guid id, string accessToken,
        CancellationToken cancellationToken)
    {
        // The helper validates the token and rejects an empty id before any path is built.
        string path = CommunityLanPath(id, accessToken);
        using JsonDocument document = ParseSuccess(await _transport.SendAsync(
            HttpMethod.Get, path, null, accessToken, SmallResponseBytes, cancellationToken)
            .ConfigureAwait(false));
        return RequireCommunityLanRoom(document, id);
    }

    public async Task<LauncherLanRoom> JoinLanRoomAsync(Guid id, string? password,
        string accessToken, CancellationToken cancellationToken)
    {
        // Only the length is checked here. An empty or null password is sent as JSON null, so
        // public rooms can be joined without one.
        if (password?.Length > 72)
        {
            throw new LauncherApiException("invalid_lan_room_request");
        }
        using JsonDocument document = await PostAsync(CommunityLanPath(id, accessToken) + "/join",
            new Dictionary<string, object?>
            {
                ["password"] = string.IsNullOrEmpty(password) ? null : password
            }, accessToken, cancellationToken).ConfigureAwait(false);
        LauncherLanRoom room = RequireCommunityLanRoom(document, id);
        // A join counts as successful only if the returned room, already confirmed to have the
        // same id, shows the viewer as a member.
        return room.IsMember
            ? room
            : throw new LauncherApiException("invalid_lan_room_contract");
    }

    public async Task LeaveLanRoomAsync(Guid id, string accessToken,
        CancellationToken cancellationToken)
    {
        using JsonDocument document = await PostAsync(
            CommunityLanPath(id, accessToken) + "/leave",
            new Dictionary<string, object?>(), accessToken, cancellationToken).ConfigureAwait(false);
        // Leaving requires data.left to be true; a false value fails as a room contract error.
        if (!RequiredBoolean(RequiredDataObject(document.RootElement), "left"))
        {
            throw new LauncherApiException("invalid_lan_room_contract");
        }
    }

    public async Task HeartbeatLanRoomAsync(Guid id, string accessToken,
        CancellationToken cancellationToken)
    {
        using JsonDocument document = await PostAsync(
            CommunityLanPath(id, accessToken) + "/heartbeat",
            new Dictionary<string, object?>(), accessToken, cancellationToken).ConfigureAwait(false);
        JsonElement data = RequiredDataObject(document.RootElement);
        // The heartbeat reply must name the same room.
        if (RequiredGuid(data, "room_id") != id)
        {
            throw new LauncherApiException("invalid_lan_room_contract");
        }
        // The suggested next interval is only checked to lie between 10 and 120 seconds; its value
        // is not returned.
        _ = CommunityLanInt(data, "next_heartbeat_seconds", 10, 120);
    }

    public async Task<LauncherLanRoom> TransferLanHostAsync(Guid id, Guid target,
        int expectedVersion, string accessToken, CancellationToken cancellationToken)
    {
        // The target must be a real id and the expected version at least 1; the version is sent
        // for the server to compare.
        if (target == Guid.Empty || expectedVersion < 1)
        {
            throw new LauncherApiException("invalid_lan_room_request");
        }
        using JsonDocument document = await PostAsync(
            CommunityLanPath(id, accessToken) + "/host",
            new Dictionary<string, object?>
            {
                ["target_public_id"] = target,
                ["expected_state_version"] = expectedVersion
            }, accessToken, cancellationToken).ConfigureAwait(false);
        LauncherLanRoom room = RequireCommunityLanRoom(document, id);
        // After a transfer the room's state version must have moved past the expected one, and the
        // viewer must still be a member but no longer the host. With expectedVersion 4, a reply at
        // version 5 where the viewer is a non-host member passes.
        return room.StateVersion > expectedVersion && room.IsMember && !room.IsHost
            ? room
            : throw new LauncherApiException("invalid_lan_room_contract");
    }

    private static string CommunityLanPath(Guid id, string token)
    {
        LauncherAuthTokens.ValidateToken(token, "psp_at_", "access");
        if (id == Guid.Empty)
        {
            throw new LauncherApiException("invalid_lan_room_request");
        }
        // The "D" format already writes the id in lowercase hyphenated form, so this path needs no
        // lower-casing.
        return $"community/lan/rooms/{id:D}";
    }

    private static LauncherLanRoom RequireCommunityLanRoom(JsonDocument document, Guid id)
    {
        LauncherLanRoom room = ParseCommunityLanRoom(RequiredDataObject(document.RootElement));
        // Used by every call that names a room, so a reply about a different room fails the
        // contract.
        return room.Id == id
            ? room
            : throw new LauncherApiException("invalid_lan_room_contract");
    }

    private static LauncherLanRoom ParseCommunityLanRoom(JsonElement room)
    {
        // The room must be an object with game, host and transport objects and a members array of
        // at most 32 entries, before any scalar fields are read.
        if (room.ValueKind != JsonValueKind.Object ||
            !room.TryGetProperty("game", out JsonElement game) ||
            game.ValueKind != JsonValueKind.Object ||
            !room.TryGetProperty("host", out JsonElement host) ||
            host.ValueKind != JsonValueKind.Object ||
            !room.TryGetProperty("members", out JsonElement members) ||
            members.ValueKind != JsonValueKind.Array || members.GetArrayLength() > 32 ||
            !room.TryGetProperty("transport", out JsonElement transport) ||
            transport.ValueKind != JsonValueKind.Object)
        {
            throw new LauncherApiException("invalid_lan_room_contract");
        }
        int maximumMembers = CommunityLanInt(room, "max_members", 2, 32);
        // max_members is read first so that it can bound member_count, which ranges from 0 to that
        // maximum.
        int memberCount = CommunityLanInt(room, "member_count", 0, maximumMembers);
        string status = RequiredString(room, "status", 16);
        string gameSlug = RequiredString(game, "slug", 64);
        string roomCode = RequiredString(room, "room_code", 12);
        // The status must be open, closed or expired. The room code must be exactly eight ASCII
        // letters or digits, and the game slug may use letters, digits and hyphens.
        if (status is not ("open" or "closed" or "expired") ||
            gameSlug.Any(character => !char.IsAsciiLetterOrDigit(character) && character is not '-') ||
            roomCode.Length != 8 || roomCode.Any(character => !char.IsAsciiLetterOrDigit(character)))
        {
            throw new LauncherApiException("invalid_lan_room_contract");
        }
        LauncherLanMember[] parsedMembers = members.EnumerateArray().Select(member =>
        {
            if (member.ValueKind != JsonValueKind.Object)
            {
                throw new LauncherApiException("invalid_lan_room_contract");
            }
            // Each member's role must be host or member.
            string role = RequiredString(member, "role", 10);
            if (role is not ("host" or "member"))
            {
                throw new LauncherApiException("invalid_lan_room_contract");
            }
            return new LauncherLanMember(RequiredGuid(member, "public_id"),
                RequiredString(member, "username", 64), role,
                RequiredBoolean(member, "online"));
        }).ToArray();
        // The member array length must equal member_count and the public ids must be distinct, so
        // a count of 3 with two entries, or with a repeated id, fails.
        if (parsedMembers.Length != memberCount ||
            parsedMembers.Select(member => member.PublicId).Distinct().Count() != memberCount)
        {
            throw new LauncherApiException("invalid_lan_room_contract");
        }
        // The chat conversation id is optional; when present and not null it must be a valid
        // non-empty hyphenated GUID.
        Guid? chatConversationId = room.TryGetProperty("chat_conversation_id", out JsonElement chat) &&
            chat.ValueKind != JsonValueKind.Null
            ? RequiredGuid(room, "chat_conversation_id")
            : null;
        // The transport reason defaults to an empty string when absent, and the state version must
        // be at least 1.
        return new LauncherLanRoom(RequiredGuid(room, "id"), roomCode,
            RequiredString(room, "name", 80), gameSlug, RequiredString(game, "name", 160),
            RequiredString(host, "username", 64), memberCount, maximumMembers,
            CommunityLanInt(room, "state_version", 1, int.MaxValue),
            RequiredBoolean(room, "viewer_is_member"), RequiredBoolean(room, "viewer_is_host"),
            RequiredBoolean(room, "password_required"), status, chatConversationId,
            parsedMembers, RequiredBoolean(transport, "ready"),
            OptionalString(transport, "reason", 96) ?? "");
    }

    private static int CommunityLanInt(JsonElement element, string name, int minimum,
        int maximum)
    {
        // Presence and number kind are checked here so they fail with the room code. A value that
        // is present but out of range or not an integer fails inside RequiredInt32 with
        // invalid_api_contract instead.
        if (!element.TryGetProperty(name, out JsonElement value) ||
            value.ValueKind != JsonValueKind.Number)
        {
            throw new LauncherApiException("invalid_lan_room_contract");
        }
        return RequiredInt32(element, name, minimum, maximum);
    }

    public async Task<LauncherManagedLanSessionResult> RequestLanSessionAsync(Guid serviceInstanceId,
        Guid credentialId, Guid deviceKeyId, Guid zoneId, string accessToken,
        CancellationToken cancellationToken)
    {
        // All four ids must be non-empty and the token valid before the request is built.
        ValidateLanIds(serviceInstanceId, credentialId, deviceKeyId, zoneId, accessToken);
        using JsonDocument document = await PostAsync(
            $"service-instances/{serviceInstanceId:D}/lan-session".ToLowerInvariant(),
            new Dictionary<string, object?>
            {
                ["credential_id"] = credentialId.ToString("D").ToLowerInvariant(),
                ["device_key_id"] = deviceKeyId.ToString("D").ToLowerInvariant(),
                ["zone_id"] = zoneId.ToString("D").ToLowerInvariant()
            }, accessToken, cancellationToken).ConfigureAwait(false);
        return ParseLanSession(RequiredDataObject(document.RootElement));
    }

    public async Task<LauncherManagedLanSessionResult> DisconnectLanSessionAsync(
        Guid serviceInstanceId, Guid lanSessionId, string accessToken,
        CancellationToken cancellationToken)
    {
        // The session id is passed in the credential, device-key and zone slots, so the shared
        // check amounts to: instance and session ids must both be non-empty.
        ValidateLanIds(serviceInstanceId, lanSessionId, lanSessionId, lanSessionId, accessToken);
        using JsonDocument document = ParseSuccess(await _transport.SendAsync(
            HttpMethod.Delete, $"service-instances/{serviceInstanceId:D}/lan-session/{lanSessionId:D}".ToLowerInvariant(),
            null, accessToken, SmallResponseBytes, cancellationToken).ConfigureAwait(false));
        LauncherManagedLanSessionResult result = ParseLanSession(RequiredDataObject(document.RootElement));
        // A disconnect reply must describe the same session and show the desired state as
        // disconnected. The current state may still be anything the parser accepts, such as
        // revoking.
        if (result.Id != lanSessionId || result.DesiredState != "disconnected")
        {
            throw new LauncherApiException("invalid_managed_lan_contract");
        }
        return result;
    }

    private static LauncherManagedLanSessionResult ParseLanSession(JsonElement element)
    {
        string state = RequiredString(element, "state", 24);
        string desired = RequiredString(element, "desired_state", 24);
        // The current state comes from a fixed set of six lifecycle values and the desired state
        // from connected or disconnected.
        if (state is not ("pending" or "provisioning" or "active" or "revoking" or "revoked" or "failed") ||
            desired is not ("connected" or "disconnected"))
        {
            throw new LauncherApiException("invalid_managed_lan_contract");
        }
        string? reason = OptionalString(element, "reason", 64);
        // A reason is optional, but when present it must be one of seven known codes.
        if (reason is not null && reason is not ("node_provisioning_failed" or "session_lease_expired" or
                "device_access_revoked" or "node_unavailable" or "zone_unavailable" or
                "access_inactive" or "quota_exhausted"))
        {
            throw new LauncherApiException("invalid_managed_lan_contract");
        }
        // requested_at and zone_id are required, while the expiry and last heartbeat may be
        // absent.
        return new LauncherManagedLanSessionResult(RequiredGuid(element, "id"), state, desired,
            OptionalAccountTimestamp(element, "expires_at"),
            RequiredAccountTimestamp(element, "requested_at"),
            OptionalAccountTimestamp(element, "last_heartbeat_at"), reason,
            RequiredGuid(element, "zone_id"));
    }

    private static void ValidateLanIds(Guid serviceInstanceId, Guid credentialId, Guid deviceKeyId,
        Guid zoneId, string accessToken)
    {
        if (serviceInstanceId == Guid.Empty || credentialId == Guid.Empty ||
            deviceKeyId == Guid.Empty || zoneId == Guid.Empty)
        {
            throw new LauncherApiException("invalid_managed_lan_request");
        }
        LauncherAuthTokens.ValidateToken(accessToken, "psp_at_", "access");
    }

    public async Task<IReadOnlyList<LauncherManagedRouteDestination>> GetManagedRouteDestinationsAsync(
        string accessToken, CancellationToken cancellationToken)
    {
        ValidateManagedRouteToken(accessToken);
        using JsonDocument document = ParseSuccess(await _transport.SendAsync(HttpMethod.Get,
            "managed-routes/destinations", null, accessToken, SmallResponseBytes, cancellationToken)
            .ConfigureAwait(false));
        // The root may hold only data; any other top-level member fails. Lookups that need data
        // then enforce its presence.
        EnsureManagedRouteProperties(document.RootElement, "data");
        if (!document.RootElement.TryGetProperty("data", out JsonElement data) ||
            data.ValueKind != JsonValueKind.Array ||
            data.GetArrayLength() > MaximumManagedRouteDestinations)
        {
            throw ManagedRouteContractError();
        }
        var items = new List<LauncherManagedRouteDestination>(data.GetArrayLength());
        var identifiers = new HashSet<Guid>();
        var slugs = new HashSet<string>(StringComparer.Ordinal);
        foreach (JsonElement item in data.EnumerateArray())
        {
            LauncherManagedRouteDestination destination = ParseManagedRouteDestination(
                item, includeAccess: true);
            // Both ids and slugs must be unique across the destination list.
            if (!identifiers.Add(destination.Id) || !slugs.Add(destination.Slug))
            {
                throw ManagedRouteContractError();
            }
            items.Add(destination);
        }
        return items.AsReadOnly();
    }

    public async Task<LauncherManagedRouteRecommendation> GetManagedRouteRecommendationAsync(
        Guid destinationId, Guid serviceInstanceId, string accessToken,
        CancellationToken cancellationToken)
    {
        ValidateManagedRouteRequest(destinationId, serviceInstanceId, accessToken);
        using JsonDocument document = ParseSuccess(await _transport.SendAsync(HttpMethod.Get,
            $"managed-routes/destinations/{destinationId:D}/recommendation?service_instance_id={serviceInstanceId:D}"
                .ToLowerInvariant(), null, accessToken, SmallResponseBytes, cancellationToken)
            .ConfigureAwait(false));
        EnsureManagedRouteProperties(document.RootElement, "data");
        JsonElement data = RequiredManagedRouteObject(document.RootElement, "data");
        // Only these five keys may appear; required ones are enforced by the readers below, while
        // reason may be absent or null.
        EnsureManagedRouteProperties(data, "destination", "state", "reason", "generated_at", "routes");
        LauncherManagedRouteDestination destination = ParseManagedRouteDestination(
            RequiredManagedRouteObject(data, "destination"), includeAccess: false);
        // The embedded destination must be the one asked for; it is parsed without an access
        // block.
        if (destination.Id != destinationId)
        {
            throw ManagedRouteContractError();
        }
        string state = RequiredManagedRouteString(data, "state", 24);
        if (state is not ("ready" or "measuring" or "unavailable"))
        {
            throw ManagedRouteContractError();
        }
        string? reason = OptionalManagedRouteReason(data, "reason");
        DateTimeOffset generatedAt = RequiredManagedRouteTimestamp(data, "generated_at");
        // At most 200 route options are accepted.
        JsonElement routes = RequiredManagedRouteArray(data, "routes", MaximumManagedRouteOptions);
        var items = new List<LauncherManagedRouteOption>(routes.GetArrayLength());
        var identifiers = new HashSet<Guid>();
        int recommendedCount = 0;
        foreach (JsonElement item in routes.EnumerateArray())
        {
            LauncherManagedRouteOption option = ParseManagedRouteOption(item);
            if (!identifiers.Add(option.Id))
            {
                throw ManagedRouteContractError();
            }
            if (option.Recommended)
            {
                recommendedCount++;
            }
            items.Add(option);
        }
        // A ready recommendation needs no reason and exactly one recommended route. Any other
        // state needs a reason, no recommended route and no route in the ready state. For example,
        // state measuring with reason "probing" and routes all in low_confidence passes.
        if ((state == "ready") != (reason is null) || recommendedCount > 1 ||
            (state == "ready" && recommendedCount != 1) ||
            (state != "ready" && (recommendedCount != 0 ||
             items.Any(route => route.State == "ready"))))
        {
            throw ManagedRouteContractError();
        }
        return new LauncherManagedRouteRecommendation(destination, state, reason,
            generatedAt, items.AsReadOnly());
    }

    public async Task<LauncherManagedRouteProbePlan> CreateManagedRouteProbePlanAsync(
        Guid destinationId, Guid serviceInstanceId, string idempotencyKey, string accessToken,
        CancellationToken cancellationToken)
    {
        ValidateManagedRouteRequest(destinationId, serviceInstanceId, accessToken);
        // The idempotency key is checked after the ids and token, so a bad id is reported first.
        ValidateManagedRouteIdempotencyKey(idempotencyKey);
        using JsonDocument document = await PostAsync("managed-routes/probe-plans",
            new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["destination_id"] = destinationId.ToString("D").ToLowerInvariant(),
                ["service_instance_id"] = serviceInstanceId.ToString("D").ToLowerInvariant(),
                ["idempotency_key"] = idempotencyKey
            }, accessToken, cancellationToken).ConfigureAwait(false);
        EnsureManagedRouteProperties(document.RootElement, "data");
        LauncherManagedRouteProbePlan plan = ParseManagedRouteProbePlan(
            RequiredManagedRouteObject(document.RootElement, "data"));
        // The plan must belong to the destination and instance given in the request.
        if (plan.DestinationId != destinationId || plan.ServiceInstanceId != serviceInstanceId)
        {
            throw ManagedRouteContractError();
        }
        return plan;
    }

    public async Task<LauncherManagedRouteProbePlan> GetManagedRouteProbePlanAsync(Guid planId,
        string accessToken, CancellationToken cancellationToken)
    {
        // An empty plan id is refused before the token check.
        if (planId == Guid.Empty)
        {
            throw new LauncherApiException("invalid_managed_route_request");
        }
        ValidateManagedRouteToken(accessToken);
        using JsonDocument document = ParseSuccess(await _transport.SendAsync(
            HttpMethod.Get, $"managed-routes/probe-plans/{planId:D}".ToLowerInvariant(),
            null, accessToken, SmallResponseBytes, cancellationToken).ConfigureAwait(false));
        EnsureManagedRouteProperties(document.RootElement, "data");
        LauncherManagedRouteProbePlan plan = ParseManagedRouteProbePlan(
            RequiredManagedRouteObject(document.RootElement, "data"));
        // The fetched plan must carry the requested id.
        if (plan.Id != planId)
        {
            throw ManagedRouteContractError();
        }
        return plan;
    }

    private static LauncherManagedRouteDestination ParseManagedRouteDestination(
        JsonElement element, bool includeAccess)
    {
        if (includeAccess)
        {
            // With access, the destination may hold eight known keys; without it, access is not
            // allowed at all.
            EnsureManagedRouteProperties(element, "id", "slug", "kind", "name_fa",
                "name_en", "icon_key", "game_slug", "access");
        }
        else
        {
            EnsureManagedRouteProperties(element, "id", "slug", "kind", "name_fa",
                "name_en", "icon_key", "game_slug");
        }
        string slug = RequiredManagedRouteString(element, "slug", 96);
        if (!IsManagedRouteSlug(slug))
        {
            throw ManagedRouteContractError();
        }
        string kind = RequiredManagedRouteString(element, "kind", 16);
        if (kind is not ("game" or "app" or "service"))
        {
            throw ManagedRouteContractError();
        }
        // An icon key is optional, but when present it must follow the slug rule.
        string? iconKey = OptionalManagedRouteString(element, "icon_key", 64);
        if (iconKey is not null && !IsManagedRouteSlug(iconKey))
        {
            throw ManagedRouteContractError();
        }
        string? gameSlug = OptionalManagedRouteString(element, "game_slug", 64);
        // A game slug must be present exactly when kind is game, and it must then be a valid slug.
        if ((kind == "game") != (gameSlug is not null) ||
            gameSlug is not null && !IsManagedRouteSlug(gameSlug))
        {
            throw ManagedRouteContractError();
        }
        LauncherManagedRouteAccess access;
        if (includeAccess)
        {
            JsonElement accessElement = RequiredManagedRouteObject(element, "access");
            EnsureManagedRouteProperties(accessElement, "state", "reason",
                "service_instance_id");
            string state = RequiredManagedRouteString(accessElement, "state", 16);
            if (state is not ("available" or "locked"))
            {
                throw ManagedRouteContractError();
            }
            string? reason = OptionalManagedRouteReason(accessElement, "reason");
            Guid? serviceInstanceId = OptionalManagedRouteGuid(accessElement, "service_instance_id");
            // Available access needs a service instance id and no reason. Locked access needs no
            // instance id and the exact reason entitlement_required.
            if ((state == "available") != (serviceInstanceId is not null) ||
                (state == "available" && reason is not null) ||
                (state == "locked" && reason != "entitlement_required"))
            {
                throw ManagedRouteContractError();
            }
            access = new LauncherManagedRouteAccess(state, reason, serviceInstanceId);
        }
        else
        {
            // Without an access block, the destination is reported as available with no reason and
            // no instance id.
            access = new LauncherManagedRouteAccess("available", null, null);
        }
        return new LauncherManagedRouteDestination(
            RequiredManagedRouteGuid(element, "id"), slug, kind,
            RequiredManagedRouteString(element, "name_fa", 160),
            RequiredManagedRouteString(element, "name_en", 160), iconKey, access, gameSlug);
    }

    private static LauncherManagedRouteOption ParseManagedRouteOption(JsonElement element)
    {
        EnsureManagedRouteProperties(element, "id", "server", "state", "reason", "metrics",
            "confidence", "freshness_seconds", "measured_at", "recommended");
        JsonElement serverElement = RequiredManagedRouteObject(element, "server");
        EnsureManagedRouteProperties(serverElement, "name_fa", "name_en", "zone_fa",
            "zone_en", "mode", "protocols", "location");
        string mode = RequiredManagedRouteString(serverElement, "mode", 24);
        // Routes are either direct or managed tunnels.
        if (mode is not ("direct" or "managed_tunnel"))
        {
            throw ManagedRouteContractError();
        }
        // At most two protocols, each openvpn or wireguard and listed once.
        JsonElement protocolElement = RequiredManagedRouteArray(serverElement, "protocols", 2);
        var protocols = new List<string>(protocolElement.GetArrayLength());
        var protocolIdentifiers = new HashSet<string>(StringComparer.Ordinal);
        foreach (JsonElement protocolValue in protocolElement.EnumerateArray())
        {
            if (protocolValue.ValueKind != JsonValueKind.String)
            {
                throw ManagedRouteContractError();
            }
            string protocol = protocolValue.GetString() ?? string.Empty;
            if (protocol is not ("openvpn" or "wireguard") || !protocolIdentifiers.Add(protocol))
            {
                throw ManagedRouteContractError();
            }
            protocols.Add(protocol);
        }
        // Direct routes must list no protocols, and tunnel routes at least one.
        if ((mode == "direct") != (protocols.Count == 0))
        {
            throw ManagedRouteContractError();
        }
        JsonElement locationElement = RequiredManagedRouteObject(serverElement, "location");
        EnsureManagedRouteProperties(locationElement, "country_code", "country_flag",
            "region_code", "name_fa", "name_en");
        string? countryCode = OptionalManagedRouteString(locationElement, "country_code", 2);
        string? countryFlag = OptionalManagedRouteString(locationElement, "country_flag", 8);
        // A country code must be allowed and carry the exact flag derived from it; with no code
        // there may be no flag.
        if ((countryCode is not null &&
             (!IsoCountryCodes.IsAllowed(countryCode) || countryFlag != IsoCountryCodes.Flag(countryCode))) ||
            (countryCode is null && countryFlag is not null))
        {
            throw ManagedRouteContractError();
        }
        var location = new LauncherManagedRouteLocation(
            countryCode, countryFlag,
            OptionalManagedRouteString(locationElement, "region_code", 32),
            OptionalManagedRouteString(locationElement, "name_fa", 160),
            OptionalManagedRouteString(locationElement, "name_en", 160));
        var server = new LauncherManagedRouteServerLabel(
            RequiredManagedRouteString(serverElement, "name_fa", 160),
            RequiredManagedRouteString(serverElement, "name_en", 160),
            OptionalManagedRouteString(serverElement, "zone_fa", 160),
            OptionalManagedRouteString(serverElement, "zone_en", 160), mode,
            protocols.AsReadOnly(), location);
        string state = RequiredManagedRouteString(element, "state", 32);
        // Five states are accepted; the three not named ready or unavailable share one set of
        // rules below.
        if (state is not ("ready" or "unavailable" or "low_confidence" or
            "capacity_unknown" or "capacity_full"))
        {
            throw ManagedRouteContractError();
        }
        string? reason = OptionalManagedRouteReason(element, "reason");
        int confidence = RequiredManagedRouteInt32(element, "confidence", 0, 100);
        bool recommended = RequiredManagedRouteBoolean(element, "recommended");
        // Freshness, when present, must lie between 0 and 86,400 seconds (one day).
        int? freshness = OptionalManagedRouteInt32(element, "freshness_seconds", 0, 86_400);
        DateTimeOffset? measuredAt = OptionalManagedRouteTimestamp(element, "measured_at");
        LauncherManagedRouteMetrics? metrics;
        // metrics is handled in three cases: an object is parsed in full, an explicit null means
        // no metrics, and a missing property fails the contract.
        if (element.TryGetProperty("metrics", out JsonElement metricsElement) &&
            metricsElement.ValueKind != JsonValueKind.Null)
        {
            EnsureManagedRouteProperties(metricsElement, "latency_ms", "jitter_ms",
                "loss_percent", "quality");
            // Latency and jitter are fractional milliseconds from 0 to 5,000, loss is a percentage
            // from 0 to 100, and quality is an integer from 0 to 100.
            metrics = new LauncherManagedRouteMetrics(
                RequiredManagedRouteNumber(metricsElement, "latency_ms", 0, 5_000),
                RequiredManagedRouteNumber(metricsElement, "jitter_ms", 0, 5_000),
                RequiredManagedRouteNumber(metricsElement, "loss_percent", 0, 100),
                RequiredManagedRouteInt32(metricsElement, "quality", 0, 100));
        }
        else if (!element.TryGetProperty("metrics", out _))
        {
            throw ManagedRouteContractError();
        }
        else
        {
            metrics = null;
        }
        // A ready route needs metrics, a confidence of at least 1, freshness and a measurement
        // time, with no reason. An unavailable route is never recommended, has no metrics, a
        // confidence of 0, a reason and no measurement time. The remaining states need metrics,
        // confidence, freshness, a measurement time and a reason, and are never recommended.
        if (state == "ready")
        {
            if (metrics is null || confidence < 1 || freshness is null ||
                measuredAt is null || reason is not null)
            {
                throw ManagedRouteContractError();
            }
        }
        else if (state == "unavailable")
        {
            if (recommended || metrics is not null || confidence != 0 ||
                reason is null || measuredAt is not null)
            {
                throw ManagedRouteContractError();
            }
        }
        else if (recommended || metrics is null || confidence < 1 ||
                 freshness is null || measuredAt is null || reason is null)
        {
            throw ManagedRouteContractError();
        }
        return new LauncherManagedRouteOption(
            RequiredManagedRouteGuid(element, "id"), server, state, reason, metrics,
            confidence, freshness, measuredAt, recommended);
    }

    private static LauncherManagedRouteProbePlan ParseManagedRouteProbePlan(JsonElement element)
    {
        EnsureManagedRouteProperties(element, "id", "destination_id", "service_instance_id",
            "status", "progress", "requested_at", "expires_at", "completed_at");
        string status = RequiredManagedRouteString(element, "status", 16);
        if (status is not ("pending" or "completed" or "failed" or "expired"))
        {
            throw ManagedRouteContractError();
        }
        JsonElement progressElement = RequiredManagedRouteObject(element, "progress");
        EnsureManagedRouteProperties(progressElement, "total", "finished", "successful");
        // Progress forms a chain: total from 1 to 200, finished from 0 to total, and successful
        // from 0 to finished. Total 10 with 7 finished and 5 successful passes, while 8 successful
        // with 7 finished fails.
        int total = RequiredManagedRouteInt32(progressElement, "total", 1,
            MaximumManagedRouteOptions);
        int finished = RequiredManagedRouteInt32(progressElement, "finished", 0, total);
        int successful = RequiredManagedRouteInt32(progressElement, "successful", 0, finished);
        DateTimeOffset requestedAt = RequiredManagedRouteTimestamp(element, "requested_at");
        DateTimeOffset expiresAt = RequiredManagedRouteTimestamp(element, "expires_at");
        DateTimeOffset? completedAt = OptionalManagedRouteTimestamp(element, "completed_at");
        // The plan must expire after it was requested and within 20 minutes of it, and
        // completed_at must be absent exactly while the status is pending.
        if (expiresAt <= requestedAt || expiresAt - requestedAt > TimeSpan.FromMinutes(20) ||
            (status == "pending") != (completedAt is null))
        {
            throw ManagedRouteContractError();
        }
        return new LauncherManagedRouteProbePlan(
            RequiredManagedRouteGuid(element, "id"),
            RequiredManagedRouteGuid(element, "destination_id"),
            RequiredManagedRouteGuid(element, "service_instance_id"), status,
            new LauncherManagedRouteProbeProgress(total, finished, successful),
            requestedAt, expiresAt, completedAt);
    }

    private static void ValidateManagedRouteRequest(Guid destinationId, Guid serviceInstanceId,
        string accessToken)
    {
        if (destinationId == Guid.Empty || serviceInstanceId == Guid.Empty)
        {
            throw new LauncherApiException("invalid_managed_route_request");
        }
        ValidateManagedRouteToken(accessToken);
    }

    private static void ValidateManagedRouteToken(string accessToken)
    {
        LauncherAuthTokens.ValidateToken(accessToken, "psp_at_", "access");
    }

    /// <summary>
    /// Keys must be 16 to 100 characters of ASCII letters, digits, hyphens, underscores or colons.
    /// </summary>
    private static void ValidateManagedRouteIdempotencyKey(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length is < 16 or > 100 ||
            value.Any(character => !char.IsAsciiLetterOrDigit(character) &&
                character is not ('-' or '_' or ':')))
        {
            throw new LauncherApiException("invalid_managed_route_idempotency_key");
        }
    }

    /// <summary>
    /// Shared by slugs, icon keys, game slugs and route reasons: 1 to 96 ASCII letters, digits,
    /// hyphens or underscores.
    /// </summary>
    private static bool IsManagedRouteSlug(string value)
    {
        return value.Length is > 0 and <= 96 && value.All(character =>
            char.IsAsciiLetterOrDigit(character) || character is '-' or '_');
    }

    /// <summary>
    /// This only rejects unknown names and non-objects; whether a listed name must be present is
    /// left to the readers that follow.
    /// </summary>
    private static void EnsureManagedRouteProperties(JsonElement element, params string[] allowed)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            throw ManagedRouteContractError();
        }
        var permitted = new HashSet<string>(allowed, StringComparer.Ordinal);
        foreach (JsonProperty property in element.EnumerateObject())
        {
            if (!permitted.Contains(property.Name))
            {
                throw ManagedRouteContractError();
            }
        }
    }

    private static JsonElement RequiredManagedRouteObject(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out JsonElement value) ||
            value.ValueKind != JsonValueKind.Object)
        {
            throw ManagedRouteContractError();
        }
        return value;
    }

    private static JsonElement RequiredManagedRouteArray(JsonElement element, string name,
        int maximum)
    {
        // The value must be an array no longer than the given maximum.
        if (!element.TryGetProperty(name, out JsonElement value) ||
            value.ValueKind != JsonValueKind.Array || value.GetArrayLength() > maximum)
        {
            throw ManagedRouteContractError();
        }
        return value;
    }

    private static Guid RequiredManagedRouteGuid(JsonElement element, string name)
    {
        return OptionalManagedRouteGuid(element, name) ?? throw ManagedRouteContractError();
    }

    /// <summary>
    /// An absent or null value yields null; any other value must be a non-empty GUID in hyphenated
    /// form.
    /// </summary>
    private static Guid? OptionalManagedRouteGuid(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out JsonElement value) ||
            value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }
        if (value.ValueKind != JsonValueKind.String ||
            !Guid.TryParseExact(value.GetString(), "D", out Guid parsed) || parsed == Guid.Empty)
        {
            throw ManagedRouteContractError();
        }
        return parsed;
    }

    private static string RequiredManagedRouteString(JsonElement element, string name,
        int maximum)
    {
        string? value = OptionalManagedRouteString(element, name, maximum);
        // As with RequiredString, an empty string counts as missing.
        return value is { Length: > 0 } ? value : throw ManagedRouteContractError();
    }

    private static string? OptionalManagedRouteString(JsonElement element, string name,
        int maximum)
    {
        if (!element.TryGetProperty(name, out JsonElement value) ||
            value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }
        if (value.ValueKind != JsonValueKind.String)
        {
            throw ManagedRouteContractError();
        }
        string text = value.GetString() ?? string.Empty;
        // Unlike OptionalString, every control character is rejected here, including tabs and line
        // breaks.
        if (text.Length > maximum || text.Any(character => char.IsControl(character)))
        {
            throw ManagedRouteContractError();
        }
        return text;
    }

    private static string? OptionalManagedRouteReason(JsonElement element, string name)
    {
        string? value = OptionalManagedRouteString(element, name, 96);
        // Reasons must follow the slug rule, so free text with spaces is refused.
        return value is null || IsManagedRouteSlug(value) ? value : throw ManagedRouteContractError();
    }

    private static int RequiredManagedRouteInt32(JsonElement element, string name,
        int minimum, int maximum)
    {
        return OptionalManagedRouteInt32(element, name, minimum, maximum) ??
            throw ManagedRouteContractError();
    }

    private static int? OptionalManagedRouteInt32(JsonElement element, string name,
        int minimum, int maximum)
    {
        if (!element.TryGetProperty(name, out JsonElement value) ||
            value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }
        // The value must be an integral JSON number within the inclusive range.
        if (value.ValueKind != JsonValueKind.Number ||
            !value.TryGetInt32(out int number) || number < minimum || number > maximum)
        {
            throw ManagedRouteContractError();
        }
        return number;
    }

    private static double RequiredManagedRouteNumber(JsonElement element, string name,
        double minimum, double maximum)
    {
        // Fractional numbers are allowed here, but NaN, infinities and values outside the range
        // are refused.
        if (!element.TryGetProperty(name, out JsonElement value) ||
            value.ValueKind != JsonValueKind.Number ||
            !value.TryGetDouble(out double number) || double.IsNaN(number) ||
            double.IsInfinity(number) || number < minimum || number > maximum)
        {
            throw ManagedRouteContractError();
        }
        return number;
    }

    private static bool RequiredManagedRouteBoolean(JsonElement element, string name)
    {
        return !element.TryGetProperty(name, out JsonElement value) ||
            value.ValueKind is not (JsonValueKind.True or JsonValueKind.False)
            ? throw ManagedRouteContractError()
            : value.GetBoolean();
    }

    private static DateTimeOffset RequiredManagedRouteTimestamp(JsonElement element, string name)
    {
        return OptionalManagedRouteTimestamp(element, name) ??
            throw ManagedRouteContractError();
    }

    private static DateTimeOffset? OptionalManagedRouteTimestamp(JsonElement element, string name)
    {
        string? value = OptionalManagedRouteString(element, name, 64);
        if (value is null)
        {
            return null;
        }
        // Only whole-second UTC with a literal Z is accepted, so values with fractional seconds or
        // a +00:00 offset fail. The year must also lie between 2020 and 2200.
        if (!DateTimeOffset.TryParseExact(value, "yyyy-MM-dd'T'HH:mm:ss'Z'",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out DateTimeOffset parsed) || parsed.Year is < 2020 or > 2200)
        {
            throw ManagedRouteContractError();
        }
        return parsed;
    }

    /// <summary>
    /// Every managed-route parsing failure uses this single code.
    /// </summary>
    private static LauncherApiException ManagedRouteContractError()
    {
        return new LauncherApiException("invalid_managed_route_contract");
    }

    public async Task<NativeServerPasswordCredential?> GetNativeServerPasswordAsync(
        Guid serverId, string accessToken, CancellationToken cancellationToken)
    {
        if (serverId == Guid.Empty)
        {
            throw new LauncherApiException("invalid_game_server_id");
        }
        LauncherAuthTokens.ValidateToken(accessToken, "psp_at_", "access");
        // The request is capped at 2,048 bytes, and the same limit is checked again on the body
        // before parsing.
        LauncherApiResponse response = await _transport.SendAsync(
            HttpMethod.Post, $"game-servers/{serverId:D}/join-credential",
            "{}"u8.ToArray(), accessToken, 2_048, cancellationToken).ConfigureAwait(false);
        try
        {
            // A cancellation that arrives after the send still throws before the reply is used.
            cancellationToken.ThrowIfCancellationRequested();
            if (response.Body.Length > 2_048)
            {
                throw new LauncherApiException("invalid_native_server_password");
            }
            using JsonDocument document = ParseSuccess(response);
            JsonElement data = RequiredDataObject(document.RootElement);
            bool enabled = RequiredBoolean(data, "enabled");
            // The allowed key set depends on enabled: five keys when enabled and three when not,
            // so a disabled reply carrying a password fails.
            var names = enabled
                ? new HashSet<string>(StringComparer.Ordinal)
                {
                    "server_id", "game_id", "enabled", "expires_at", "native_password"
                }
                : new HashSet<string>(StringComparer.Ordinal)
                {
                    "server_id", "game_id", "enabled"
                };
            foreach (JsonProperty property in data.EnumerateObject())
            {
                if (!names.Remove(property.Name))
                {
                    throw new LauncherApiException("invalid_native_server_password");
                }
            }
            // The reply must name the same server and the game id must be exactly dayz.
            if (names.Count != 0 || RequiredGuid(data, "server_id") != serverId ||
                RequiredString(data, "game_id", 4) != "dayz")
            {
                throw new LauncherApiException("invalid_native_server_password");
            }
            // A disabled reply means the server has no native password, and null is returned.
            if (!enabled)
            {
                return null;
            }
            if (!DateTimeOffset.TryParse(RequiredString(data, "expires_at", 40),
                CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset expiresAt))
            {
                throw new LauncherApiException("invalid_native_server_password");
            }
            // The credential factory applies its own checks against the current time; the password
            // is at most 24 characters.
            return NativeServerPasswordCredential.Create(serverId, "dayz",
                RequiredString(data, "native_password", 24), expiresAt, _clock());
        }
        catch (GameLaunchPlanException)
        {
            // Failures raised by the credential factory are reported under this call's own error
            // code.
            throw new LauncherApiException("invalid_native_server_password");
        }
        finally
        {
            // Zeroes the raw bytes that carried the password on every path.
            Array.Clear(response.Body);
        }
    }

    public async Task<LauncherDeviceKeyDescriptor> RegisterDeviceKeyAsync(
        LauncherDeviceKeyRegistration registration, string accessToken,
        CancellationToken cancellationToken)
    {
        // The registration validates itself before the token check and before anything is sent;
        // the label is trimmed.
        registration.Validate();
        LauncherAuthTokens.ValidateToken(accessToken, "psp_at_", "access");
        IReadOnlyDictionary<string, object?> body = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["label"] = registration.Label.Trim(),
            ["algorithm"] = registration.Algorithm,
            ["public_key_spki"] = registration.PublicKeySpki
        };
        using JsonDocument document = await PostAsync("devices/keys", body,
            accessToken, cancellationToken).ConfigureAwait(false);
        return ParseDeviceKey(RequiredDataObject(document.RootElement));
    }

    public async Task<IReadOnlyList<LauncherDeviceKeyDescriptor>> GetDeviceKeysAsync(
        string accessToken, CancellationToken cancellationToken)
    {
        LauncherAuthTokens.ValidateToken(accessToken, "psp_at_", "access");
        using JsonDocument document = ParseSuccess(await _transport.SendAsync(
            HttpMethod.Get, "devices/keys", null, accessToken, SmallResponseBytes,
            cancellationToken).ConfigureAwait(false));
        // Keys come back as a top-level array of at most 20.
        if (document.RootElement.ValueKind != JsonValueKind.Object ||
            !document.RootElement.TryGetProperty("data", out JsonElement data) ||
            data.ValueKind != JsonValueKind.Array || data.GetArrayLength() > 20)
        {
            throw new LauncherApiException("invalid_device_key_contract");
        }
        var keys = new List<LauncherDeviceKeyDescriptor>(data.GetArrayLength());
        var identifiers = new HashSet<Guid>();
        foreach (JsonElement item in data.EnumerateArray())
        {
            LauncherDeviceKeyDescriptor key = ParseDeviceKey(item);
            // A repeated key id fails with its own code rather than the generic contract one.
            if (!identifiers.Add(key.Id))
            {
                throw new LauncherApiException("duplicate_device_key");
            }
            keys.Add(key);
        }
        return keys;
    }

    public async Task RevokeDeviceKeyAsync(Guid keyId, string accessToken,
        CancellationToken cancellationToken)
    {
        if (keyId == Guid.Empty)
        {
            throw new LauncherApiException("invalid_device_key_id");
        }
        LauncherAuthTokens.ValidateToken(accessToken, "psp_at_", "access");
        LauncherApiResponse response = await _transport.SendAsync(HttpMethod.Delete,
            "devices/keys/" + keyId.ToString("D").ToLowerInvariant(), null, accessToken,
            SmallResponseBytes, cancellationToken).ConfigureAwait(false);
        // The status is checked directly, because a successful revoke may return an empty body.
        EnsureSuccessStatus(response);
        // A body, when present, must describe exactly this key with the status revoked.
        if (response.Body.Length > 0)
        {
            using JsonDocument document = ParseSuccess(response);
            JsonElement data = RequiredDataObject(document.RootElement);
            RequireExactProperties(data, "id", "status");
            if (RequiredGuid(data, "id") != keyId ||
                !string.Equals(RequiredString(data, "status", 16), "revoked", StringComparison.Ordinal))
            {
                throw new LauncherApiException("invalid_device_key_contract");
            }
        }
    }

    public async Task<ManagedEncryptedPayloadDto> GetManagedCredentialEnvelopeAsync(
        Guid serviceInstanceId, Guid credentialId, Guid deviceKeyId, string accessToken,
        CancellationToken cancellationToken)
    {
        if (serviceInstanceId == Guid.Empty || credentialId == Guid.Empty || deviceKeyId == Guid.Empty)
        {
            throw new LauncherApiException("invalid_managed_credential_request");
        }
        LauncherAuthTokens.ValidateToken(accessToken, "psp_at_", "access");
        // The path is built with invariant culture and lower-cased, with the device key passed as
        // a query parameter.
        string path = string.Create(CultureInfo.InvariantCulture,
            $"service-instances/{serviceInstanceId:D}/credentials/{credentialId:D}/envelope?device_key_id={deviceKeyId:D}")
            .ToLowerInvariant();
        using JsonDocument document = ParseSuccess(await _transport.SendAsync(HttpMethod.Get,
            path, null, accessToken, 448 * 1024,
            cancellationToken).ConfigureAwait(false));
        // The envelope allows a larger response cap of 448 KiB, since it carries ciphertext.
        return ParseManagedEnvelope(RequiredDataObject(document.RootElement));
    }

    private static LauncherDeviceKeyDescriptor ParseDeviceKey(JsonElement element)
    {
        // The six named keys are required and last_used_at is optional. Timestamp failures here
        // are reported as invalid_managed_credential_contract.
        RequireKnownProperties(element,
            new HashSet<string>(StringComparer.Ordinal)
            {
                "id", "label", "algorithm", "public_key_fingerprint", "status", "created_at",
                "last_used_at"
            },
            new[] { "id", "label", "algorithm", "public_key_fingerprint", "status", "created_at" });
        return new LauncherDeviceKeyDescriptor(
            RequiredGuid(element, "id"), RequiredString(element, "label", 120),
            RequiredString(element, "algorithm", 64),
            RequiredString(element, "public_key_fingerprint", 64),
            RequiredString(element, "status", 16), RequiredUtcSecondTimestamp(element, "created_at"),
            OptionalUtcSecondTimestamp(element, "last_used_at")).Validate();
    }

    private static ManagedEncryptedPayloadDto ParseManagedEnvelope(JsonElement element)
    {
        // The envelope must carry exactly these fifteen fields, with no extras.
        RequireExactProperties(element, "algorithm", "key_id", "credential_id",
            "service_instance_id", "recipient_public_id", "protocol", "credential_version",
            "issued_at", "expires_at", "ephemeral_public_key_spki", "salt", "nonce",
            "ciphertext", "authentication_tag", "associated_data");
        // The protocol must be openvpn or wireguard and is mapped onto the tunnel enum.
        TunnelProtocol protocol = RequiredString(element, "protocol", 16) switch
        {
            "openvpn" => TunnelProtocol.OpenVpn,
            "wireguard" => TunnelProtocol.WireGuard,
            _ => throw new LauncherApiException("invalid_managed_credential_contract")
        };
        var payload = new ManagedEncryptedPayloadDto
        {
            Algorithm = RequiredString(element, "algorithm", 64),
            KeyId = RequiredGuid(element, "key_id"),
            CredentialId = RequiredGuid(element, "credential_id"),
            ServiceInstanceId = RequiredGuid(element, "service_instance_id"),
            RecipientPublicId = RequiredString(element, "recipient_public_id", 80),
            Protocol = protocol,
            CredentialVersion = RequiredInt32(element, "credential_version", 1, 1_000_000),
            IssuedAtUtc = RequiredUtcSecondTimestamp(element, "issued_at"),
            ExpiresAtUtc = RequiredUtcSecondTimestamp(element, "expires_at"),
            EphemeralPublicKeySpki = RequiredString(element, "ephemeral_public_key_spki", 512),
            Salt = RequiredString(element, "salt", 128),
            Nonce = RequiredString(element, "nonce", 64),
            Ciphertext = RequiredString(element, "ciphertext", 524_292),
            AuthenticationTag = RequiredString(element, "authentication_tag", 64),
            AssociatedData = RequiredString(element, "associated_data", 12_288)
        };
        // The payload's own Validate runs last; its contract failures are rethrown under this
        // client's credential code.
        try
        {
            payload.Validate();
        }
        catch (ManagedTunnelContractException exception)
        {
            throw new LauncherApiException("invalid_managed_credential_contract", innerException: exception);
        }
        return payload;
    }

    private static DateTimeOffset RequiredUtcSecondTimestamp(JsonElement element, string name)
    {
        return OptionalUtcSecondTimestamp(element, name) ??
            throw new LauncherApiException("invalid_managed_credential_contract");
    }

    private static DateTimeOffset? OptionalUtcSecondTimestamp(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out JsonElement value) ||
            value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }
        // Only whole-second UTC with a literal Z is accepted; unlike the route timestamps, no year
        // range is checked.
        if (value.ValueKind != JsonValueKind.String || !DateTimeOffset.TryParseExact(
                value.GetString(), "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out DateTimeOffset parsed))
        {
            throw new LauncherApiException("invalid_managed_credential_contract");
        }
        return parsed;
    }

    private static void RequireExactProperties(JsonElement element, params string[] names)
    {
        // The given names serve as both the allowed set and the required set.
        RequireKnownProperties(element, new HashSet<string>(names, StringComparer.Ordinal), names);
    }

    private static void RequireKnownProperties(JsonElement element,
        HashSet<string> allowed, IEnumerable<string> required)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            throw new LauncherApiException("invalid_managed_credential_contract");
        }
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (JsonProperty property in element.EnumerateObject())
        {
            // Repeated names and unknown names are both refused here, even though ParseSuccess
            // already rejected repeats.
            if (!seen.Add(property.Name) || !allowed.Contains(property.Name))
            {
                throw new LauncherApiException("invalid_managed_credential_contract");
            }
        }
        // Every required name must have appeared at least once.
        if (required.Any(name => !seen.Contains(name)))
        {
            throw new LauncherApiException("invalid_managed_credential_contract");
        }
    }
}
