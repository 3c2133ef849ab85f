/*
 * Sends authenticated requests for social preferences, presence heartbeats and presence end, and
 * fetches the notification inbox, all through an injected transport, then turns each JSON reply
 * into domain records only after strict checks. Every call goes through SendAsync, which checks
 * the access token, maps non-success statuses to LauncherApiException codes and parses success
 * bodies into a JsonDocument that the caller disposes. The typed readers near the end throw one
 * shared contract error for any missing, mistyped, oversized or out-of-range value. Write calls
 * compare the server's echo with what was sent and throw a mismatch error when they differ, and
 * each request buffer is zeroed once its send finishes.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using BelneDor.Services.Api;
using BelneDor.Services.Portal;

namespace BelneDor.Services.Social;

/// <summary>Social privacy/presence and notification-inbox transport.</summary>
public sealed class LauncherSocialRealtimeApi : ILauncherSocialRealtimeApi, ILauncherRealtimeNotificationApi
{
    /// <summary>
    /// Byte cap handed to the transport for each response and checked again in Parse, so a body
    /// over 2 MiB is refused by both.
    /// </summary>
    private const int MaximumResponseBytes = 2 * 1024 * 1024;
    /// <summary>
    /// Built once and shared by all instances; it supplies the origin that relative action links
    /// are joined to and decides which action URIs are kept.
    /// </summary>
    private static readonly LauncherPortalUriPolicy NotificationActionPolicy = LauncherPortalUriPolicy.CreateProduction();
    private readonly ILauncherApiTransport _transport;
    public LauncherSocialRealtimeApi(ILauncherApiTransport transport) => _transport = transport ?? throw new ArgumentNullException(nameof(transport));

    /// <summary>
    /// The reply must carry a data object holding privacy and notifications objects, or
    /// ParsePreferences throws the contract error.
    /// </summary>
    public async Task<SocialPreferences> GetPreferencesAsync(string accessToken, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(HttpMethod.Get, "social/preferences", null, accessToken, cancellationToken).ConfigureAwait(false);
        return ParsePreferences(DataObject(response.RootElement));
    }

    /// <summary>
    /// The reply must equal the sent preferences under SocialPreferences' own != operator; any
    /// difference throws social_preference_response_mismatch.
    /// </summary>
    public async Task<SocialPreferences> UpdatePreferencesAsync(SocialPreferences preferences, string accessToken, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(preferences);
        // The request is flat, but ParsePreferences reads the reply back nested under privacy and
        // notifications.
        byte[] body = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>
        {
            ["presence_visibility"] = Visibility(preferences.Privacy.PresenceVisibility),
            ["game_activity_visibility"] = Visibility(preferences.Privacy.GameActivityVisibility),
            ["friend_online"] = preferences.Notifications.FriendOnline,
            ["friend_requests"] = preferences.Notifications.FriendRequests,
            ["friend_game_started"] = preferences.Notifications.FriendGameStarted,
            ["game_invites"] = preferences.Notifications.GameInvites,
            ["voice_invites"] = preferences.Notifications.VoiceInvites,
            ["direct_messages"] = preferences.Notifications.DirectMessages,
            ["ticket_updates"] = preferences.Notifications.TicketUpdates,
            ["website_enabled"] = preferences.Notifications.WebsiteEnabled,
            ["launcher_enabled"] = preferences.Notifications.LauncherEnabled,
            ["windows_toasts"] = preferences.Notifications.WindowsToasts,
            ["dnd_while_playing"] = preferences.Notifications.DndWhilePlaying,
            ["dnd_allow_direct_invites"] = preferences.Notifications.DndAllowDirectInvites
        });
        // The finally block zeroes the serialized body whether the send succeeds, throws or is
        // cancelled.
        try
        {
            using var response = await SendAsync(HttpMethod.Put, "social/preferences", body, accessToken, cancellationToken).ConfigureAwait(false);
            var result = ParsePreferences(DataObject(response.RootElement));
            if (result != preferences) throw new LauncherApiException("social_preference_response_mismatch");
            return result;
        }
        finally { System.Array.Clear(body); }
    }

    /// <summary>
    /// Sequence must be at least 1 here. The receipt's sequence and state must echo the request, so
    /// sending sequence 3 with Away and getting back sequence 2 throws
    /// social_presence_response_mismatch, while the id and last_seen_at are taken from the server.
    /// </summary>
    public async Task<SocialPresenceReceipt> HeartbeatAsync(Guid clientPresenceId, int sequence, SocialPresenceState state, string accessToken, CancellationToken cancellationToken)
    {
        ValidatePresence(clientPresenceId, sequence, true);
        byte[] body = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>
        {
            ["client_presence_id"] = clientPresenceId,
            ["sequence"] = sequence,
            ["state"] = Presence(state)
        });
        try
        {
            using var response = await SendAsync(HttpMethod.Post, "social/presence/heartbeat", body, accessToken, cancellationToken).ConfigureAwait(false);
            var data = DataObject(response.RootElement);
            var result = new SocialPresenceReceipt(Guid(data, "id"), ParsePresence(String(data, "state", 16)), Int32(data, "sequence", 1, int.MaxValue), Timestamp(data, "last_seen_at"));
            if (result.Sequence != sequence || result.State != state) throw new LauncherApiException("social_presence_response_mismatch");
            return result;
        }
        finally { System.Array.Clear(body); }
    }

    /// <summary>
    /// Unlike a heartbeat, ending needs sequence 2 or higher, so sequence 1 throws before any
    /// request is sent. A missing ended flag is a contract error, and ended false is a mismatch.
    /// </summary>
    public async Task EndPresenceAsync(Guid clientPresenceId, int sequence, string accessToken, CancellationToken cancellationToken)
    {
        ValidatePresence(clientPresenceId, sequence, false);
        byte[] body = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?> { ["client_presence_id"] = clientPresenceId, ["sequence"] = sequence });
        try
        {
            using var response = await SendAsync(HttpMethod.Post, "social/presence/end", body, accessToken, cancellationToken).ConfigureAwait(false);
            if (!Boolean(DataObject(response.RootElement), "ended")) throw new LauncherApiException("social_presence_end_mismatch");
        }
        finally { System.Array.Clear(body); }
    }

    public async Task<LauncherRealtimeNotificationPage> GetNotificationsAsync(string accessToken, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(HttpMethod.Get, "notifications", null, accessToken, cancellationToken).ConfigureAwait(false);
        // The inbox holds at most 100 entries; a longer array fails the whole page.
        var data = Array(response.RootElement, "data", 100);
        var notifications = new List<LauncherRealtimeNotification>(data.GetArrayLength());
        var ids = new HashSet<Guid>();
        foreach (var element in data.EnumerateArray())
        {
            var id = Guid(element, "id");
            // A repeated notification id rejects the whole page rather than dropping the
            // duplicate.
            if (!ids.Add(id)) throw ContractError();
            string? rawActionUrl = OptionalString(element, "action_url", 2048);
            // Missing flags count as false, so a notification with neither flag is neither
            // realtime nor toast-eligible.
            bool realtimeAllowed = OptionalBoolean(element, "realtime_allowed");
            bool windowsToastAllowed = OptionalBoolean(element, "windows_toast_allowed");
            // A toast without realtime permission is inconsistent and fails the page.
            if (windowsToastAllowed && !realtimeAllowed) throw ContractError();
            // Only the two body fields pass allowFormatting, so they may hold control characters
            // such as line breaks while titles and type may not. A disallowed action URL becomes
            // null instead of failing.
            notifications.Add(new LauncherRealtimeNotification(id, String(element, "type", 48), String(element, "title_fa", 240), OptionalString(element, "title_en", 240), String(element, "body_fa", 4000, true), OptionalString(element, "body_en", 4000, true), ParseNotificationActionUri(rawActionUrl), OptionalTimestamp(element, "published_at"), Boolean(element, "is_read"), realtimeAllowed, windowsToastAllowed));
        }
        // Unread must fall in 0..100 and not exceed the entries returned; three notifications with
        // unread 4 throws.
        int unread = Int32(Object(response.RootElement, "meta"), "unread", 0, 100);
        if (unread > notifications.Count) throw ContractError();
        return new LauncherRealtimeNotificationPage(notifications, unread);
    }

    private async Task<JsonDocument> SendAsync(HttpMethod method, string path, byte[]? body, string accessToken, CancellationToken cancellationToken)
    {
        // The token is checked against the psp_at_ prefix and access kind before any network
        // traffic.
        LauncherAuthTokens.ValidateToken(accessToken, "psp_at_", "access");
        var response = await _transport.SendAsync(method, path, body, accessToken, MaximumResponseBytes, cancellationToken).ConfigureAwait(false);
        // An error reply may supply its code in the body. A malformed or empty error body leaves
        // the code unset, so the HTTP failure still surfaces.
        int status = (int)response.StatusCode;
        // On success the caller owns the document and disposes it with using.
        if (status is >= 200 and <= 299) return Parse(response.Body);
        // Only LauncherApiException is swallowed here, which covers Parse's JSON and size
        // failures, so an unparseable error body simply leaves code null.
        string? code = null;
        try
        {
            using var document = Parse(response.Body);
            code = ErrorCode(document.RootElement);
        }
        catch (LauncherApiException) { }
        // 401 always maps to auth_required whatever the code says; 409 maps to the stale-sequence
        // error only with exactly that code; every other failure is social_realtime_api_rejected.
        // Status and code travel with the exception.
        throw new LauncherApiException(response.StatusCode switch
        {
            HttpStatusCode.Unauthorized => "auth_required",
            HttpStatusCode.Conflict when code == "PRESENCE_SEQUENCE_STALE" => "social_presence_sequence_stale",
            _ => "social_realtime_api_rejected"
        }, response.StatusCode, code);
    }

    /// <summary>
    /// All twelve notification flags are required booleans, and both visibility values must be
    /// known strings of at most 16 characters.
    /// </summary>
    private static SocialPreferences ParsePreferences(JsonElement data)
    {
        var privacy = Object(data, "privacy");
        var notifications = Object(data, "notifications");
        return new SocialPreferences(new SocialPrivacyPreferences(ParseVisibility(String(privacy, "presence_visibility", 16)), ParseVisibility(String(privacy, "game_activity_visibility", 16))),
            new SocialNotificationPreferences(Boolean(notifications, "friend_online"), Boolean(notifications, "friend_requests"), Boolean(notifications, "friend_game_started"), Boolean(notifications, "game_invites"), Boolean(notifications, "voice_invites"), Boolean(notifications, "direct_messages"), Boolean(notifications, "ticket_updates"), Boolean(notifications, "website_enabled"), Boolean(notifications, "launcher_enabled"), Boolean(notifications, "windows_toasts"), Boolean(notifications, "dnd_while_playing"), Boolean(notifications, "dnd_allow_direct_invites")));
    }
    /// <summary>
    /// The floor is 1 for heartbeats and 2 for ending; an empty id fails either way.
    /// </summary>
    private static void ValidatePresence(Guid clientPresenceId, int sequence, bool allowFirstSequence)
    {
        if (clientPresenceId == System.Guid.Empty || sequence < (allowFirstSequence ? 1 : 2)) throw new LauncherApiException("invalid_social_presence_request");
    }
    /// <summary>
    /// Unknown enum values are local input, so they raise their own error code instead of the
    /// contract error used for bad replies.
    /// </summary>
    internal static string Presence(SocialPresenceState state) => state switch { SocialPresenceState.Online => "online", SocialPresenceState.Away => "away", SocialPresenceState.InVoice => "in_voice", _ => throw new LauncherApiException("invalid_social_presence_state") };
    private static SocialPresenceState ParsePresence(string value) => value switch { "online" => SocialPresenceState.Online, "away" => SocialPresenceState.Away, "in_voice" => SocialPresenceState.InVoice, _ => throw ContractError() };
    internal static string Visibility(SocialVisibility visibility) => visibility switch { SocialVisibility.Public => "public", SocialVisibility.Members => "members", SocialVisibility.Friends => "friends", SocialVisibility.Private => "private", _ => throw new LauncherApiException("invalid_social_visibility") };
    private static SocialVisibility ParseVisibility(string value) => value switch { "public" => SocialVisibility.Public, "members" => SocialVisibility.Members, "friends" => SocialVisibility.Friends, "private" => SocialVisibility.Private, _ => throw ContractError() };
    /// <summary>
    /// An absolute URI is tried first; failing that, a value starting with a slash, such as
    /// /news/5, is joined to the policy origin; anything else is null. The candidate is returned
    /// only when IsAllowed approves it.
    /// </summary>
    private static Uri? ParseNotificationActionUri(string? value)
    {
        if (value is null) return null;
        Uri? uri = Uri.TryCreate(value, UriKind.Absolute, out var absolute) ? absolute
            : value.StartsWith("/", StringComparison.Ordinal) ? new Uri(NotificationActionPolicy.Origin, value) : null;
        return NotificationActionPolicy.IsAllowed(uri) ? uri : null;
    }
    private static JsonDocument Parse(byte[] body)
    {
        // Bodies under 2 bytes cannot hold a JSON object and are refused before parsing.
        if (body.Length is < 2 or > MaximumResponseBytes) throw ContractError();
        try
        {
            // Trailing commas and comments are rejected and nesting is capped at 16 levels, so
            // anything beyond strict JSON fails.
            var document = JsonDocument.Parse(body, new JsonDocumentOptions { AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow, MaxDepth = 16 });
            RejectDuplicates(document.RootElement);
            // The document is disposed before throwing here, because the caller never receives it
            // to dispose.
            if (document.RootElement.ValueKind != JsonValueKind.Object) { document.Dispose(); throw ContractError(); }
            return document;
        }
        catch (JsonException e) { throw new LauncherApiException("invalid_social_realtime_contract", innerException: e); }
    }
    private static JsonElement DataObject(JsonElement root) => Object(root, "data");
    /// <summary>
    /// The parent itself must be an object; a named property of the wrong kind fails just like a
    /// missing one.
    /// </summary>
    private static JsonElement Object(JsonElement parent, string name)
    { if (parent.ValueKind != JsonValueKind.Object || !parent.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Object) { throw ContractError(); } return value; }
    private static JsonElement Array(JsonElement parent, string name, int maximum)
    { if (parent.ValueKind != JsonValueKind.Object || !parent.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Array || value.GetArrayLength() > maximum) { throw ContractError(); } return value; }
    /// <summary>
    /// Required strings must also be non-empty, whereas OptionalString returns an empty string as
    /// is.
    /// </summary>
    private static string String(JsonElement parent, string name, int maximum, bool allowFormatting = false)
    { string? value = OptionalString(parent, name, maximum, allowFormatting); if (value is null || value.Length <= 0) { throw ContractError(); } return value; }
    private static string? OptionalString(JsonElement parent, string name, int maximum, bool allowFormatting = false)
    {
        // Absent and explicit null are both treated as not supplied.
        if (!parent.TryGetProperty(name, out var element) || element.ValueKind == JsonValueKind.Null) return null;
        if (element.ValueKind != JsonValueKind.String) throw ContractError();
        string value = element.GetString() ?? string.Empty;
        // NUL and the bidirectional embedding and override characters are always refused; other
        // control characters pass only with allowFormatting. Length counts UTF-16 code units.
        if (value.Length > maximum || value.Any(character => character == '\0' || (!allowFormatting && char.IsControl(character)) || character is '\u202A' or '\u202B' or '\u202D' or '\u202E')) throw ContractError();
        return value;
    }
    /// <summary>
    /// Only the hyphenated D format is accepted, and the all-zero GUID is refused.
    /// </summary>
    private static Guid Guid(JsonElement parent, string name) { if (!System.Guid.TryParseExact(String(parent, name, 80), "D", out var value) || value == System.Guid.Empty) { throw ContractError(); } return value; }
    /// <summary>
    /// Bounds are inclusive; a fractional or out-of-range number fails TryGetInt32 and becomes a
    /// contract error.
    /// </summary>
    private static int Int32(JsonElement parent, string name, int minimum, int maximum)
    { if (!parent.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out int v) || v < minimum || v > maximum) { throw ContractError(); } return v; }
    private static bool Boolean(JsonElement parent, string name)
    { if (!parent.TryGetProperty(name, out var value) || value.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) { throw ContractError(); } return value.GetBoolean(); }
    /// <summary>
    /// Absent means false, but a present null or non-boolean still throws, unlike OptionalString,
    /// which accepts null.
    /// </summary>
    private static bool OptionalBoolean(JsonElement parent, string name)
    {
        if (!parent.TryGetProperty(name, out var value)) return false;
        if (value.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) throw ContractError();
        return value.GetBoolean();
    }
    private static DateTimeOffset Timestamp(JsonElement parent, string name) => OptionalTimestamp(parent, name) ?? throw ContractError();
    /// <summary>
    /// Parsed with the invariant culture and RoundtripKind; a year outside 2020..2200, for example
    /// 2019-12-31T23:00:00Z, is refused.
    /// </summary>
    private static DateTimeOffset? OptionalTimestamp(JsonElement parent, string name)
    { string? value = OptionalString(parent, name, 64); if (value is null) return null; if (!DateTimeOffset.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var date) || date.Year is < 2020 or > 2200) { throw ContractError(); } return date; }
    private static string? ErrorCode(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("code", out var element) || element.ValueKind != JsonValueKind.String) return null;
        string? value = element.GetString();
        // Codes must be 2 to 96 ASCII letters, digits, hyphens or underscores; anything else
        // yields null, so SendAsync maps by status alone.
        return value is { Length: >= 2 and <= 96 } && value.All(static character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_') ? value : null;
    }
    /// <summary>
    /// JsonDocument itself accepts repeated property names, so this walk checks every nested object
    /// by ordinal name comparison so that no reply can carry two values for one field.
    /// </summary>
    private static void RejectDuplicates(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in element.EnumerateObject()) { if (!names.Add(property.Name)) throw ContractError(); RejectDuplicates(property.Value); }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in element.EnumerateArray()) RejectDuplicates(item);
        }
    }
    /// <summary>
    /// Returns a new exception rather than throwing, so callers write throw ContractError() and
    /// every shape violation shares one code.
    /// </summary>
    private static LauncherApiException ContractError() => new("invalid_social_realtime_contract");
}
