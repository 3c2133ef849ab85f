/*
 * Wraps an injected API transport with typed calls for social profiles, friends, member search,
 * reports, voice and game invites and launcher tickets, plus profile image upload through a
 * transport that also supports multipart. Every call except the upload goes through SendAsync,
 * which checks the access token, lowercases the path, sends, and turns a non-2xx reply into a
 * LauncherApiException carrying the status and any server error code. Successful bodies pass
 * through Parse, which enforces size, depth, duplicate-key and object-root rules. Small strict
 * readers then pull each field and throw invalid_social_contract on any shape, length or character
 * breach. Mutations take the same path but discard the parsed reply.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using BelneDor.Services.Api;

namespace BelneDor.Services.Social {
    /// <summary>
    /// One instance serves all three interfaces; its only state is the transport, so calls share
    /// nothing else and can run independently.
    /// </summary>
    public sealed class LauncherSocialApi : ILauncherSocialApi, ILauncherSocialProfileMediaApi, ILauncherSocialDiscoveryApi {
        /// <summary>
        /// 2 MiB, or 2,097,152 bytes. The same cap is handed to the transport on every send and
        /// checked again in Parse, so an oversized body fails even if the transport returned it.
        /// </summary>
        private const int MaximumResponseBytes = 2 * 1024 * 1024;
        private readonly ILauncherApiTransport _transport;

        /// <summary>
        /// A null transport fails at construction rather than on the first call.
        /// </summary>
        public LauncherSocialApi(ILauncherApiTransport transport) {
            _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        }

        /// <summary>
        /// Checks run cheapest first: token, transport capability, kind and path shape, then file
        /// facts, then extension. Only after all pass is the file hashed and sent to
        /// social/me/avatar or social/me/cover.
        /// </summary>
        public async Task<SocialProfile> UploadProfileImageAsync(string kind, string path, string accessToken, CancellationToken cancellationToken) {
            LauncherAuthTokens.ValidateToken(accessToken, "psp_at_", "access");
            // The multipart capability is found by a type test on the transport, so a plain
            // transport yields profile_media_unavailable, as does any kind other than the two
            // literals or a relative path.
            if (_transport is not ILauncherMultipartApiTransport multipart || kind is not ("avatar" or "cover") || !Path.IsPathFullyQualified(path)) { throw new LauncherApiException("profile_media_unavailable"); }
            var file = new FileInfo(Path.GetFullPath(path));
            // Avatar cap is 5 × 1024 × 1024 = 5,242,880 bytes; cover cap is 8 × 1024 × 1024 =
            // 8,388,608 bytes. The same maximum also travels inside the multipart file descriptor.
            var maximum = (kind == "avatar" ? 5L : 8L) * 1024L * 1024L;
            // A missing file, an empty file, one over the cap and a reparse point all give the
            // same profile_media_size_invalid code.
            if (!file.Exists || file.Length <= 0 || file.Length > maximum || file.Attributes.HasFlag(FileAttributes.ReparsePoint)) {
                throw new LauncherApiException("profile_media_size_invalid");
            }
            // The extension is lowercased first, so ".PNG" maps like ".png"; the MIME type comes
            // from the name alone, not the file contents.
            var mime = file.Extension.ToLowerInvariant() switch {
                ".jpg" or ".jpeg" => "image/jpeg",
                ".png" => "image/png",
                ".webp" => "image/webp",
                _ => throw new LauncherApiException("profile_media_format_invalid")
            };
            string digest;
            // The SHA-256 digest is rendered as 64 lowercase hex characters. The stream is closed
            // before the send starts, and the descriptor carries the path, length and digest.
            await using (var stream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read)) { digest = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false)).ToLowerInvariant(); }
            var response = await multipart.SendMultipartAsync(HttpMethod.Post, $"social/me/{kind}", new Dictionary<string, string>(), new[] { new LauncherMultipartFile("media", file.Name, mime, file.FullName, file.Length, digest, maximum) }, accessToken, MaximumResponseBytes, cancellationToken).ConfigureAwait(false);
            // An error reply that is not a JSON object leaves the code unset, so the HTTP status
            // still surfaces.
            if ((int)response.StatusCode is < 200 or >= 300) { throw new LauncherApiException(response.StatusCode == HttpStatusCode.Unauthorized ? "auth_required" : "profile_media_rejected", response.StatusCode, TryErrorCode(response.Body)); }
            // The reply must be a JSON object whose data member is the full profile, read by the
            // same ParseProfile as GetProfileAsync.
            using var document = Parse(response.Body);
            return ParseProfile(DataObject(document.RootElement));
        }

        public async Task<SocialProfile> GetProfileAsync(Guid publicId, string accessToken, CancellationToken cancellationToken) {
            // Guid.Empty is refused locally; the id goes into the path in hyphenated D form.
            ValidateId(publicId, "invalid_profile_id");
            using var document = await SendAsync(HttpMethod.Get, $"social/profiles/{publicId:D}", null, accessToken, cancellationToken).ConfigureAwait(false);
            return ParseProfile(DataObject(document.RootElement));
        }

        /// <summary>
        /// The three GETs run one after another, and all three documents stay alive until the
        /// snapshot is built. If any send or parse throws, the documents already obtained are
        /// disposed by their using declarations.
        /// </summary>
        public async Task<SocialFriendsSnapshot> GetFriendsAsync(string accessToken, CancellationToken cancellationToken) {
            using var friendsDocument = await SendAsync(HttpMethod.Get, "social/friends", null, accessToken, cancellationToken).ConfigureAwait(false);
            using var requestsDocument = await SendAsync(HttpMethod.Get, "social/friend-requests", null, accessToken, cancellationToken).ConfigureAwait(false);
            using var blocksDocument = await SendAsync(HttpMethod.Get, "social/blocks", null, accessToken, cancellationToken).ConfigureAwait(false);
            var requests = DataObject(requestsDocument.RootElement);
            // Caps are 500 friends, 200 incoming and 200 outgoing requests, and 500 blocks. The
            // requests document must hold both arrays under data, and each list is tagged with the
            // direction it was read from.
            return new SocialFriendsSnapshot(ParseSummaries(DataArray(friendsDocument.RootElement, 500)), ParseFriendRequests(Array(requests, "incoming", 200), "incoming"), ParseFriendRequests(Array(requests, "outgoing", 200), "outgoing"), ParseSummaries(DataArray(blocksDocument.RootElement, 500)));
        }

        public Task SendFriendRequestAsync(string target, string accessToken, CancellationToken cancellationToken) {
            // Null becomes empty and outer spaces are trimmed. Afterwards 2 to 80 characters with
            // no inner whitespace or control characters are required, so "a b" is rejected while "
            // ab " is sent as "ab".
            var normalized = (target ?? string.Empty).Trim();
            if (normalized.Length is < 2 or > 80 || normalized.Any(character => char.IsControl(character) || char.IsWhiteSpace(character))) { throw new LauncherApiException("invalid_friend_target"); }
            return MutateAsync(HttpMethod.Post, "social/friend-requests", new { target = normalized }, accessToken, cancellationToken);
        }

        public async Task<IReadOnlyList<SocialProfileSummary>> SearchMembersAsync(string query, string accessToken, CancellationToken cancellationToken) {
            // TrimStart removes every leading '@', so "  @@alice " becomes "alice". Only ASCII
            // letters, digits, '-', '.' and '_' may remain, 2 to 64 of them.
            var normalized = (query ?? string.Empty).Trim().TrimStart('@');
            if (normalized.Length is < 2 or > 64 || normalized.Any(character => !char.IsAsciiLetterOrDigit(character) && character is not ('-' or '.' or '_'))) { throw new LauncherApiException("invalid_friend_target"); }
            // EscapeDataString leaves those characters unchanged, and SendAsync lowercases the
            // whole path, so the search term reaches the transport in lower case. At most 20
            // summaries are accepted back.
            using var document = await SendAsync(HttpMethod.Get, "social/friends/search?q=" + Uri.EscapeDataString(normalized), null, accessToken, cancellationToken).ConfigureAwait(false);
            return ParseSummaries(DataArray(document.RootElement, 20));
        }

        /// <summary>
        /// Each of these one-liners fills the id into its route through MutateIdAsync. POST routes
        /// send an empty JSON object, and DELETE routes send no body.
        /// </summary>
        public Task AcceptFriendRequestAsync(Guid requestId, string accessToken, CancellationToken cancellationToken) => MutateIdAsync(HttpMethod.Post, requestId, "social/friend-requests/{0}/accept", accessToken, cancellationToken);
        public Task DeclineFriendRequestAsync(Guid requestId, string accessToken, CancellationToken cancellationToken) => MutateIdAsync(HttpMethod.Post, requestId, "social/friend-requests/{0}/decline", accessToken, cancellationToken);
        public Task CancelFriendRequestAsync(Guid requestId, string accessToken, CancellationToken cancellationToken) => MutateIdAsync(HttpMethod.Delete, requestId, "social/friend-requests/{0}", accessToken, cancellationToken);
        public Task RemoveFriendAsync(Guid publicId, string accessToken, CancellationToken cancellationToken) => MutateIdAsync(HttpMethod.Delete, publicId, "social/friends/{0}", accessToken, cancellationToken);
        public Task BlockUserAsync(Guid publicId, string accessToken, CancellationToken cancellationToken) => MutateIdAsync(HttpMethod.Post, publicId, "social/users/{0}/block", accessToken, cancellationToken);
        public Task UnblockUserAsync(Guid publicId, string accessToken, CancellationToken cancellationToken) => MutateIdAsync(HttpMethod.Delete, publicId, "social/users/{0}/block", accessToken, cancellationToken);

        public async Task<SocialReportReceipt> ReportAsync(SocialReportDraft draft, string accessToken, CancellationToken cancellationToken) {
            // Validation throws before serialization, so a bad draft never reaches the network.
            ValidateReport(draft);
            // Property names are written in snake_case by the anonymous type. The enums go through
            // Category and Context, and the optional draft fields are serialized as they are,
            // nulls included.
            var body = JsonSerializer.SerializeToUtf8Bytes(new {
                client_request_id = draft.ClientRequestId, subject_public_id = draft.SubjectPublicId,
                category = Category(draft.Category), context = Context(draft.Context), note = draft.Note,
                metadata = new {
                    game_slug = draft.GameSlug, room_id = draft.RoomId, message_reference = draft.MessageReference,
                    occurred_at = draft.OccurredAt
                }
            });
            using var document = await SendAsync(HttpMethod.Post, "social/reports", body, accessToken, cancellationToken).ConfigureAwait(false);
            var data = DataObject(document.RootElement);
            var status = String(data, "status", 32);
            // Any status outside these four words, or one longer than 32 characters, counts as a
            // contract breach.
            if (status is not ("received" or "under_review" or "resolved" or "dismissed")) { throw ContractError(); }
            return new SocialReportReceipt(Guid(data, "id"), status);
        }

        public async Task<IReadOnlyList<VoiceInviteSummary>> GetVoiceInvitesAsync(string accessToken, CancellationToken cancellationToken) {
            using var document = await SendAsync(HttpMethod.Get, "voice/invites", null, accessToken, cancellationToken).ConfigureAwait(false);
            // Up to 200 invites. Each needs a unique non-empty id, a room object with id and name,
            // a sender summary and an expires_at timestamp.
            var array = DataArray(document.RootElement, 200);
            var result = new List<VoiceInviteSummary>(array.GetArrayLength());
            var seen = new HashSet<Guid>();
            foreach (var item in array.EnumerateArray()) {
                var id = Guid(item, "id");
                // A repeated invite id fails the whole list rather than being dropped.
                if (!seen.Add(id)) { throw ContractError(); }
                var room = Object(item, "room"); var sender = ParseSummary(Object(item, "sender"));
                result.Add(new VoiceInviteSummary(id, Guid(room, "id"), String(room, "name", 120), sender, Timestamp(item, "expires_at")));
            }
            return result;
        }

        public Task AcceptVoiceInviteAsync(Guid inviteId, string accessToken, CancellationToken cancellationToken) => MutateIdAsync(HttpMethod.Post, inviteId, "voice/invites/{0}/accept", accessToken, cancellationToken);
        public Task SendVoiceInviteAsync(Guid roomId, Guid targetPublicId, string accessToken, CancellationToken cancellationToken) {
            // Each id has its own error code, so the caller can tell which one was empty.
            ValidateId(roomId, "invalid_voice_room_id"); ValidateId(targetPublicId, "invalid_profile_id");
            return MutateAsync(HttpMethod.Post, $"voice/rooms/{roomId:D}/invites", new { target_public_id = targetPublicId }, accessToken, cancellationToken);
        }

        public async Task<IReadOnlyList<GameInviteSummary>> GetGameInvitesAsync(string accessToken, CancellationToken cancellationToken) {
            using var document = await SendAsync(HttpMethod.Get, "social/game-invites", null, accessToken, cancellationToken).ConfigureAwait(false);
            // Same limits and duplicate rule as voice invites. The game comes from server.game, so
            // the server object must itself contain a game object.
            var array = DataArray(document.RootElement, 200);
            var result = new List<GameInviteSummary>(array.GetArrayLength());
            var seen = new HashSet<Guid>();
            foreach (var item in array.EnumerateArray()) {
                var id = Guid(item, "id");
                if (!seen.Add(id)) { throw ContractError(); }
                var server = Object(item, "server"); var game = Object(server, "game"); var sender = ParseSummary(Object(item, "sender"));
                result.Add(new GameInviteSummary(id, sender, Guid(server, "id"), String(server, "name", 120), Slug(game, "slug", 64), String(game, "name", 120), Timestamp(item, "expires_at")));
            }
            return result;
        }

        public Task SendGameInviteAsync(Guid targetPublicId, Guid serverId, string accessToken, CancellationToken cancellationToken) {
            ValidateId(targetPublicId, "invalid_profile_id"); ValidateId(serverId, "invalid_game_server_id");
            return MutateAsync(HttpMethod.Post, "social/game-invites", new { target_public_id = targetPublicId, server_id = serverId }, accessToken, cancellationToken);
        }

        public async Task<ManagedGameServerInviteAction> AcceptGameInviteAsync(Guid inviteId, string accessToken, CancellationToken cancellationToken) {
            ValidateId(inviteId, "invalid_game_invite_id");
            // The body is the literal bytes "{}", and the reply's data.action describes what the
            // launcher should do next.
            using var document = await SendAsync(HttpMethod.Post, $"social/game-invites/{inviteId:D}/accept", "{}"u8.ToArray(), accessToken, cancellationToken).ConfigureAwait(false);
            var action = Object(DataObject(document.RootElement), "action");
            // Schema must be exactly 1, and game_id must pass the slug rules with at most 64
            // characters.
            var value = new ManagedGameServerInviteAction(Int32(action, "schema", 1, 1), String(action, "kind", 64), Slug(action, "game_id", 64), Guid(action, "server_id"));
            // Only InvalidOperationException from Validate is rewrapped as
            // invalid_game_invite_action; other exceptions pass through unchanged.
            try { value.Validate(); } catch (InvalidOperationException exception) { throw new LauncherApiException("invalid_game_invite_action", innerException: exception); }
            return value;
        }
        public Task DeclineGameInviteAsync(Guid inviteId, string accessToken, CancellationToken cancellationToken) => MutateIdAsync(HttpMethod.Post, inviteId, "social/game-invites/{0}/decline", accessToken, cancellationToken);

        public Task<VoiceLauncherTicket> CreateCommunityLauncherTicketAsync(string webViewUserAgent, string accessToken, CancellationToken cancellationToken) => CreateLauncherTicketAsync(webViewUserAgent, accessToken, cancellationToken, true);
        public Task<VoiceLauncherTicket> CreateVoiceLauncherTicketAsync(string webViewUserAgent, string accessToken, CancellationToken cancellationToken) => CreateLauncherTicketAsync(webViewUserAgent, accessToken, cancellationToken, false);

        private async Task<VoiceLauncherTicket> CreateLauncherTicketAsync(string webViewUserAgent, string accessToken, CancellationToken cancellationToken, bool community) {
            var normalized = (webViewUserAgent ?? string.Empty).Trim();
            // The user agent is trimmed, then needs 8 to 512 characters and no control characters.
            if (normalized.Length is < 8 or > 512 || normalized.Any(char.IsControl)) { throw new LauncherApiException("invalid_webview_user_agent"); }
            using var document = await SendAsync(HttpMethod.Post, "voice/launcher-tickets", JsonSerializer.SerializeToUtf8Bytes(new { webview_user_agent = normalized, intent = community ? "community" : "voice" }), accessToken, cancellationToken).ConfigureAwait(false);
            var data = DataObject(document.RootElement);
            var ticket = String(data, "ticket", 256);
            // The ticket must be 32 to 256 characters drawn only from ASCII letters, digits, '-'
            // and '_'.
            if (ticket.Length < 32 || ticket.Any(character => !char.IsAsciiLetterOrDigit(character) && character is not '-' and not '_')) { throw ContractError(); }
            var consume = AbsoluteUri(data, "consume_url");
            // Uri equality does not compare user info or fragment. QueryOrFragment therefore
            // rejects those parts, and any query, explicitly after the equality test.
            if (consume != SocialUriPolicy.VoiceTicketConsumeUri || QueryOrFragment(consume)) { throw ContractError(); }
            var transport = String(data, "transport", 32);
            if (transport != "post_body") { throw ContractError(); }
            // At most 4 entries are allowed. Each must be a string parsing to an absolute URI
            // equal to SocialUriPolicy.Origin, with no query, fragment or user info, and no
            // repeats.
            var origins = Array(data, "allowed_navigation_origins", 4);
            var parsedOrigins = new List<Uri>(origins.GetArrayLength());
            foreach (var originValue in origins.EnumerateArray()) {
                if (originValue.ValueKind != JsonValueKind.String || !Uri.TryCreate(originValue.GetString(), UriKind.Absolute, out var origin) || origin != SocialUriPolicy.Origin || QueryOrFragment(origin) || parsedOrigins.Any(existing => existing == origin)) { throw ContractError(); }
                parsedOrigins.Add(origin);
            }
            // Since every entry must equal the one origin and repeats are refused, only a
            // one-entry list can reach here. This check rejects an empty list.
            if (parsedOrigins.Count != 1) { throw ContractError(); }
            var expires = Timestamp(data, "expires_at");
            // The expiry must be strictly after now and at most two minutes ahead. At 12:00:00
            // UTC, 12:01:30 passes and 12:02:30 fails; the clock is read separately for each
            // bound.
            if (expires <= DateTimeOffset.UtcNow || expires > DateTimeOffset.UtcNow.AddMinutes(2)) { throw ContractError(); }
            return new VoiceLauncherTicket(ticket, expires, consume, transport, parsedOrigins);
        }

        private async Task MutateIdAsync(HttpMethod method, Guid id, string format, string accessToken, CancellationToken cancellationToken) {
            // All id-based mutations share the invalid_social_id code, unlike the specific codes
            // used elsewhere.
            ValidateId(id, "invalid_social_id");
            await MutateAsync(method, string.Format(CultureInfo.InvariantCulture, format, id.ToString("D")), new { }, accessToken, cancellationToken).ConfigureAwait(false);
        }

        private async Task MutateAsync(HttpMethod method, string path, object body, string accessToken, CancellationToken cancellationToken) {
            // The empty anonymous object has no properties, so a DELETE carries no body while a
            // POST serializes it as "{}". A body with properties is always serialized. The reply
            // is still parsed and checked as a JSON object, then disposed at once.
            using var document = await SendAsync(method, path, method == HttpMethod.Delete && body.GetType().GetProperties().Length == 0 ? null : JsonSerializer.SerializeToUtf8Bytes(body), accessToken, cancellationToken).ConfigureAwait(false);
        }

        private async Task<JsonDocument> SendAsync(HttpMethod method, string path, byte[]? body, string accessToken, CancellationToken cancellationToken) {
            // The token is checked before every send, including each of the three GETs in
            // GetFriendsAsync.
            LauncherAuthTokens.ValidateToken(accessToken, "psp_at_", "access");
            // The path is lowercased before sending. This leaves D-format GUIDs unchanged, since
            // they are already lowercase.
            var response = await _transport.SendAsync(method, path.ToLowerInvariant(), body is null ? null : new ReadOnlyMemory<byte>(body), accessToken, MaximumResponseBytes, cancellationToken).ConfigureAwait(false);
            // As in the upload, a non-JSON error body leaves the code unset. On success the caller
            // owns the document and must dispose it.
            if ((int)response.StatusCode is >= 200 and < 300) return Parse(response.Body);
            throw new LauncherApiException(response.StatusCode == HttpStatusCode.Unauthorized ? "auth_required" : "social_api_rejected", response.StatusCode, TryErrorCode(response.Body));
        }

        /// <summary>
        /// privacy must be an object with both booleans present. owner_games is parsed only when
        /// the property exists, giving null when absent, but a present non-array still throws.
        /// </summary>
        private static SocialProfile ParseProfile(JsonElement data) {
            var privacy = Object(data, "privacy");
            return new SocialProfile(Guid(data, "public_id"), String(data, "username", 64), String(data, "display_name", 120), OptionalAssetUri(data, "avatar_url"), OptionalAssetUri(data, "cover_url"), OptionalTimestamp(data, "joined_at"), ParseBadges(Array(data, "badges", 32)), ParseGames(Array(data, "games", 200)), Boolean(privacy, "games_visible"), Boolean(privacy, "playtime_visible"), ParseRelationship(Object(data, "relationship")), data.TryGetProperty("owner_games", out _) ? ParseGames(Array(data, "owner_games", 200)) : null);
        }
        private static IReadOnlyList<SocialProfileSummary> ParseSummaries(JsonElement array) {
            // Duplicates are detected by PublicId within this one array only.
            var result = new List<SocialProfileSummary>(array.GetArrayLength()); var seen = new HashSet<Guid>();
            foreach (var item in array.EnumerateArray()) { var summary = ParseSummary(item); if (!seen.Add(summary.PublicId)) { throw ContractError(); } result.Add(summary); }
            return result;
        }
        private static SocialProfileSummary ParseSummary(JsonElement item) {
            // A missing or null presence defaults to "offline"; any other value outside the five
            // listed fails.
            var presence = OptionalString(item, "presence", 16) ?? "offline";
            if (presence is not ("offline" or "online" or "away" or "in_game" or "in_voice")) { throw ContractError(); }
            // profile_url must be absolute, pass IsSameOrigin, have no query or fragment, and
            // start with /community/members/ using ordinal, case-sensitive matching.
            var profile = AbsoluteUri(item, "profile_url"); if (!SocialUriPolicy.IsSameOrigin(profile) || profile.Query.Length > 0 || profile.Fragment.Length > 0 || !profile.AbsolutePath.StartsWith("/community/members/", StringComparison.Ordinal)) { throw ContractError(); }
            // Only a literal JSON true hides presence; false, null, a string or absence all read
            // as not hidden.
            var hidden = item.TryGetProperty("presence_hidden", out var hiddenValue) && hiddenValue.ValueKind == JsonValueKind.True;
            // Both current-game fields are validated even when they are then discarded, so a
            // malformed slug fails the summary regardless of presence.
            var slug = OptionalSlug(item, "current_game_slug", 64); var name = OptionalString(item, "current_game_name", 120);
            // Current game slug and name survive only when presence is in_game and not hidden. An
            // "online" entry with a game slug keeps the slug as null.
            var editorial = presence == "in_game" && !hidden;
            return new SocialProfileSummary(Guid(item, "public_id"), String(item, "username", 64), String(item, "display_name", 120), OptionalAssetUri(item, "avatar_url"), ParseBadges(Array(item, "badges", 16)), presence, editorial ? slug : null, hidden, editorial ? name : null);
        }
        private static IReadOnlyList<FriendRequest> ParseFriendRequests(JsonElement array, string expectedDirection) {
            var result = new List<FriendRequest>(array.GetArrayLength()); var seen = new HashSet<Guid>();
            // Direction comes from the caller's argument, not the item. A missing created_at
            // becomes the Unix epoch, while expires_at stays nullable.
            foreach (var item in array.EnumerateArray()) { var id = Guid(item, "id"); if (!seen.Add(id)) { throw ContractError(); } result.Add(new FriendRequest(id, ParseSummary(Object(item, "user")), expectedDirection, OptionalTimestamp(item, "created_at") ?? DateTimeOffset.UnixEpoch, OptionalTimestamp(item, "expires_at"))); }
            return result;
        }

        /// <summary>
        /// Slugs are unique by ordinal comparison and capped at 48 characters. Color must be '#'
        /// plus 3, 6 or 8 hex digits, so "#fff", "#a1b2c3" and "#a1b2c3ff" pass while "#ffff" or
        /// "fff" fail.
        /// </summary>
        internal static IReadOnlyList<SocialBadge> ParseBadges(JsonElement array) {
            var result = new List<SocialBadge>(array.GetArrayLength()); var slugs = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in array.EnumerateArray()) {
                var slug = Slug(item, "slug", 48); var color = String(item, "color", 9);
                if (!slugs.Add(slug) || color.Length is not (4 or 7 or 9) || color[0] != '#' || color[1..].Any(character => !char.IsAsciiHexDigit(character))) { throw ContractError(); }
                result.Add(new SocialBadge(slug, String(item, "label", 80), color, OptionalString(item, "icon", 64)));
            }
            return result;
        }
        private static IReadOnlyList<SocialGameActivity> ParseGames(JsonElement array) {
            var result = new List<SocialGameActivity>(array.GetArrayLength()); var slugs = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in array.EnumerateArray()) {
                var slug = Slug(item, "slug", 64); if (!slugs.Add(slug)) { throw ContractError(); }
                // Each playtime is optional, but when present must be a whole number from 0 to
                // 630,720,000 seconds, which is 7,300 days.
                var playtime = OptionalInt64(item, "playtime_seconds", 0, 630_720_000);
                var verified = OptionalInt64(item, "verified_playtime_seconds", 0, 630_720_000);
                var launcher = OptionalInt64(item, "launcher_playtime_seconds", 0, 630_720_000);
                var source = OptionalString(item, "playtime_source", 32);
                // These are lifted nullable comparisons, so verified or launcher time is compared
                // to playtime only when both are present. With playtime 100, verified 150 fails;
                // with playtime null, verified 150 passes.
                if ((source is not null and not ("managed_server" or "launcher_heartbeat" or "mixed")) || verified > playtime || launcher > playtime) { throw ContractError(); }
                // An icon URL that fails OptionalGameIconUri becomes null instead of failing the
                // game, and playtime_approximate is true only for a literal JSON true.
                result.Add(new SocialGameActivity(slug, String(item, "name", 120), OptionalGameIconUri(item, "icon_url"), playtime, verified, launcher, OptionalTimestamp(item, "last_played_at"), source, item.TryGetProperty("playtime_approximate", out var approximate) && approximate.ValueKind == JsonValueKind.True)); 
            }
            return result;
        }
        private static SocialRelationship ParseRelationship(JsonElement item) {
            var raw = String(item, "status", 16);
            // Unknown or over-long status strings fail before the flags are read.
            var status = raw switch { "none" => SocialRelationshipState.None, "incoming" => SocialRelationshipState.Incoming, "outgoing" => SocialRelationshipState.Outgoing, "friend" => SocialRelationshipState.Friend, "blocked" => SocialRelationshipState.Blocked, _ => throw ContractError() };
            var friend = Boolean(item, "friend"); var blocked = Boolean(item, "blocked");
            // The two booleans must mirror the status: "friend" needs friend true and blocked
            // false, and "incoming" with friend true is rejected.
            if (friend != (status == SocialRelationshipState.Friend) || blocked != (status == SocialRelationshipState.Blocked)) { throw ContractError(); }
            return new SocialRelationship(friend, status, blocked);
        }
        private static void ValidateReport(SocialReportDraft draft) {
            ValidateId(draft.ClientRequestId, "invalid_report_request_id"); ValidateId(draft.SubjectPublicId, "invalid_profile_id");
            // A null GameSlug is allowed. A present one needs 2 to 64 ASCII letters, digits or
            // hyphens, with no rule on the first character, unlike the response-side Slug.
            if (draft.GameSlug is { Length: var slugLength } && (slugLength is < 2 or > 64 || draft.GameSlug.Any(character => !char.IsAsciiLetterOrDigit(character) && character != '-'))) { throw new LauncherApiException("invalid_report_context"); }
            // An over-long MessageReference also reports invalid_report_note. The note may hold up
            // to 1000 characters but no NUL.
            if (draft.MessageReference is { Length: > 120 } || draft.Note is { Length: > 1000 } || draft.Note?.Any(character => character == '\0') == true) { throw new LauncherApiException("invalid_report_note"); }
        }
        /// <summary>
        /// Only Cheating and Toxic have their own strings; every other enum value is sent as
        /// "abuse".
        /// </summary>
        private static string Category(SocialReportCategory value) => value == SocialReportCategory.Cheating ? "cheat" : value == SocialReportCategory.Toxic ? "toxic" : "abuse";
        /// <summary>
        /// Voice and Chat map directly; every other value becomes "game".
        /// </summary>
        private static string Context(SocialReportContext value) => value == SocialReportContext.Voice ? "voice" : value == SocialReportContext.Chat ? "chat" : "game";
        private static JsonDocument Parse(byte[] body) {
            // Fewer than 2 bytes cannot hold "{}", so such bodies, and ones over the cap, fail
            // before parsing.
            if (body.Length is < 2 or > MaximumResponseBytes) { throw ContractError(); }
            // Trailing commas and comments are refused and nesting is limited to 24 levels.
            // Duplicate keys are checked before the root kind, and a non-object root disposes the
            // document before throwing. Only JsonException is rewrapped; contract errors pass
            // through as they are.
            try { var document = JsonDocument.Parse(body, new JsonDocumentOptions { AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow, MaxDepth = 24 }); RejectDuplicates(document.RootElement); if (document.RootElement.ValueKind != JsonValueKind.Object) { document.Dispose(); throw ContractError(); } return document; } catch (JsonException exception) { throw new LauncherApiException("invalid_social_contract", innerException: exception); }
        }
        private static JsonElement DataObject(JsonElement root) => Object(root, "data");
        private static JsonElement DataArray(JsonElement root, int maximum) => Array(root, "data", maximum);
        /// <summary>
        /// The parent must itself be an object, so calling on an array or string fails rather than
        /// throwing from TryGetProperty.
        /// </summary>
        private static JsonElement Object(JsonElement element, string name) { if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Object) { throw ContractError(); } return value; }
        /// <summary>
        /// The length cap applies to direct items only; nested arrays carry their own caps.
        /// </summary>
        private static JsonElement Array(JsonElement element, string name, int maximum) { if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Array || value.GetArrayLength() > maximum) { throw ContractError(); } return value; }
        /// <summary>
        /// Unlike OptionalString, absence, null and the empty string all fail here.
        /// </summary>
        private static string String(JsonElement element, string name, int maximum) { var value = OptionalString(element, name, maximum); if (value is null || value.Length <= 0) { throw ContractError(); } return value; }
        private static string? OptionalString(JsonElement element, string name, int maximum) {
            if (!element.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null) { return null; }
            if (value.ValueKind != JsonValueKind.String) { throw ContractError(); }
            var value_ = value.GetString() ?? string.Empty;
            // Besides control characters, the bidirectional embedding, override and isolate marks
            // U+202A, U+202B, U+202D, U+202E and U+2066 to U+2069 are refused. A length over the
            // maximum also fails rather than being truncated.
            if (value_.Length > maximum || value_.Any(character => char.IsControl(character) || character is '\u202A' or '\u202B' or '\u202D' or '\u202E' or '\u2066' or '\u2067' or '\u2068' or '\u2069')) { throw ContractError(); }
            return value_;
        }
        private static string Slug(JsonElement element, string name, int maximum) => OptionalSlug(element, name, maximum) ?? throw ContractError();
        /// <summary>
        /// Needs at least 2 characters, a letter or digit first, and only ASCII letters, digits or
        /// hyphens. "half-life" passes, "-x" and "a_b" fail, and uppercase ASCII is accepted.
        /// </summary>
        private static string? OptionalSlug(JsonElement element, string name, int maximum) { var value = OptionalString(element, name, maximum); if (value is null) { return null; } if (value.Length < 2 || !char.IsAsciiLetterOrDigit(value[0]) || !value.All(character => char.IsAsciiLetterOrDigit(character) || character == '-')) { throw ContractError(); } return value; }
        /// <summary>
        /// The value must be in hyphenated D form, so braces or a 32-digit run without hyphens
        /// fail, and the all-zero GUID fails too.
        /// </summary>
        private static Guid Guid(JsonElement element, string name) { if (!System.Guid.TryParseExact(String(element, name, 80), "D", out var value) || value == System.Guid.Empty) { throw ContractError(); } return value; }
        /// <summary>
        /// Non-integers and values outside int range fail TryGetInt32, then the inclusive bounds
        /// apply.
        /// </summary>
        private static int Int32(JsonElement element, string name, int minimum, int maximum) { if (!element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var result) || result < minimum || result > maximum) { throw ContractError(); } return result; }
        private static long? OptionalInt64(JsonElement element, string name, long minimum, long maximum) { if (!element.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null) { return null; } if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt64(out var result) || result < minimum || result > maximum) { throw ContractError(); } return result; }
        /// <summary>
        /// Strings such as "true" and numbers such as 1 are rejected; only JSON true or false is
        /// read.
        /// </summary>
        private static bool Boolean(JsonElement element, string name) { if (!element.TryGetProperty(name, out var value) || value.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) { throw ContractError(); } return value.GetBoolean(); }
        private static DateTimeOffset Timestamp(JsonElement element, string name) => OptionalTimestamp(element, name) ?? throw ContractError();
        /// <summary>
        /// Parsing uses the invariant culture with round-trip kind, and the year must fall between
        /// 2020 and 2200 inclusive.
        /// </summary>
        private static DateTimeOffset? OptionalTimestamp(JsonElement element, string name) { var value = OptionalString(element, name, 64); if (value is null) { return null; } if (!DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed) || parsed.Year is < 2020 or > 2200) { throw ContractError(); } return parsed; }
        private static Uri AbsoluteUri(JsonElement element, string name) { if (!Uri.TryCreate(String(element, name, 2048), UriKind.Absolute, out var uri)) { throw ContractError(); } return uri; }
        /// <summary>
        /// An unacceptable asset URL fails the whole object. An acceptable one is returned after
        /// passing through WindowsProfileAsset, not as received.
        /// </summary>
        private static Uri? OptionalAssetUri(JsonElement element, string name) { var value = OptionalString(element, name, 2048); if (value is null) { return null; } if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || !SocialUriPolicy.IsSafeProfileAsset(uri)) { throw ContractError(); } return SocialUriPolicy.WindowsProfileAsset(uri); }
        private static Uri? OptionalGameIconUri(JsonElement element, string name) { var value = OptionalString(element, name, 2048); if (value is null) { return null; } return Uri.TryCreate(value, UriKind.Absolute, out var uri) && SocialUriPolicy.IsSafeGameProfileIcon(uri) ? uri : null; }
        /// <summary>
        /// Parsing the error body uses the same strict rules. Any contract failure, such as a
        /// too-short or non-object body, yields null instead of masking the HTTP error.
        /// </summary>
        private static string? TryErrorCode(byte[] body) { try { using var document = Parse(body); return TryErrorCode(document.RootElement); } catch (LauncherApiException) { return null; } }
        /// <summary>
        /// The code is read from the root, not from data. It is kept only at 2 to 80 ASCII letters,
        /// digits, '-' or '_', else null.
        /// </summary>
        private static string? TryErrorCode(JsonElement root) { if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("code", out var value) || value.ValueKind != JsonValueKind.String) { return null; } var code = value.GetString(); return code is { Length: >= 2 and <= 80 } && code.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_') ? code : null; }
        /// <summary>
        /// Despite the name, non-empty user info also counts as a hit.
        /// </summary>
        private static bool QueryOrFragment(Uri uri) => uri.Query.Length > 0 || uri.Fragment.Length > 0 || uri.UserInfo.Length > 0;
        /// <summary>
        /// Only Guid.Empty is refused; any other value is sent as it is.
        /// </summary>
        private static void ValidateId(Guid value, string code) { if (value == System.Guid.Empty) { throw new LauncherApiException(code); } }
        /// <summary>
        /// Walks every object and array recursively, with property names compared ordinally per
        /// object. Depth is already bounded by the parser's 24-level limit.
        /// </summary>
        private static void RejectDuplicates(JsonElement element) { if (element.ValueKind == JsonValueKind.Object) { var names = new HashSet<string>(StringComparer.Ordinal); foreach (var property in element.EnumerateObject()) { if (!names.Add(property.Name)) { throw ContractError(); } RejectDuplicates(property.Value); } } else if (element.ValueKind == JsonValueKind.Array) { foreach (var item in element.EnumerateArray()) { RejectDuplicates(item); } } }
        /// <summary>
        /// A fresh exception is built on each call, so every throw site gets its own stack trace.
        /// </summary>
        private static LauncherApiException ContractError() => new("invalid_social_contract");
    }
}
