using System.Net;
using System.Text.Json;
using BelneDor.Services.Games;

namespace BelneDor.Services.Api;

public sealed record LauncherGameCommentAuthor(string Username, string DisplayName);

public sealed record LauncherGameComment(LauncherGameCommentAuthor Author, string Body, DateTimeOffset CreatedAt);

public sealed record LauncherGameCommunitySnapshot(
    LauncherGameRatingSummary Rating,
    IReadOnlyList<LauncherGameComment> Comments);

public interface ILauncherGameCommunityApi
{
    /// <summary>The slugs in the signed-in account's game library.</summary>
    Task<IReadOnlyList<string>> GetLibraryAsync(string accessToken, CancellationToken cancellationToken);

    Task SetLibraryMembershipAsync(string gameSlug, bool added, string accessToken, CancellationToken cancellationToken);

    Task ReportInstallationAsync(string gameSlug, Guid artifactId, string version, string accessToken,
        CancellationToken cancellationToken);

    Task<LauncherGameCommunitySnapshot> GetPublicAsync(string gameSlug, CancellationToken cancellationToken);

    /// <summary>Like GetPublicAsync, with the viewer's own rating.</summary>
    Task<LauncherGameCommunitySnapshot> GetMemberAsync(string gameSlug, string accessToken,
        CancellationToken cancellationToken);
}

/// <summary>Game library membership, installation reports, ratings and recent reviews.</summary>
public sealed class LauncherGameCommunityApi(ILauncherApiTransport transport) : ILauncherGameCommunityApi
{
    /// <summary>
    /// 512 KiB, or 524,288 bytes, is the read bound for every reply sent through SendAsync,
    /// including the play-session calls.
    /// </summary>
    private const int MaximumBytes = 512 * 1024;

    public async Task<IReadOnlyList<string>> GetLibraryAsync(string accessToken, CancellationToken cancellationToken)
    {
        // The token is checked before anything is sent, so a malformed token never reaches the
        // transport.
        LauncherAuthTokens.ValidateToken(accessToken, "psp_at_", "access");
        using var document = await SendAsync(transport, HttpMethod.Get, "games/library", null, accessToken, cancellationToken)
            .ConfigureAwait(false);
        var data = Data(document, JsonValueKind.Array);
        // A library of more than 2,000 entries fails the whole reply instead of being cut short.
        if (data.GetArrayLength() > 2_000) throw Invalid();
        // A non-string item becomes null, and Slug then throws invalid_game_slug, so one bad entry
        // fails the list.
        return data.EnumerateArray().Select(item => Slug(item.ValueKind == JsonValueKind.String ? item.GetString() : null))
            .ToArray();
    }

    public async Task SetLibraryMembershipAsync(string gameSlug, bool added, string accessToken,
        CancellationToken cancellationToken)
    {
        LauncherAuthTokens.ValidateToken(accessToken, "psp_at_", "access");
        // PUT adds the game and DELETE removes it. The reply body is discarded, but a non-2xx
        // status still throws inside SendAsync.
        using var _ = await SendAsync(transport, added ? HttpMethod.Put : HttpMethod.Delete,
            $"games/{Slug(gameSlug)}/library", null, accessToken, cancellationToken).ConfigureAwait(false);
    }

    public async Task ReportInstallationAsync(string gameSlug, Guid artifactId, string version, string accessToken,
        CancellationToken cancellationToken)
    {
        LauncherAuthTokens.ValidateToken(accessToken, "psp_at_", "access");
        // The version must be non-blank and at most 64 characters, and the artifact id must not be
        // empty.
        if (artifactId == Guid.Empty || string.IsNullOrWhiteSpace(version) || version.Length > 64) throw Invalid();
        using var _ = await SendAsync(transport, HttpMethod.Post, $"games/{Slug(gameSlug)}/installations",
            new { artifact_id = artifactId, version }, accessToken, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The public path sends no token, so the snapshot carries no viewer rating.
    /// </summary>
    public Task<LauncherGameCommunitySnapshot> GetPublicAsync(string gameSlug, CancellationToken cancellationToken) =>
        GetCommunityAsync($"catalog/games/{Slug(gameSlug)}/community", gameSlug, null, cancellationToken);

    public Task<LauncherGameCommunitySnapshot> GetMemberAsync(string gameSlug, string accessToken,
        CancellationToken cancellationToken)
    {
        LauncherAuthTokens.ValidateToken(accessToken, "psp_at_", "access");
        return GetCommunityAsync($"games/{Slug(gameSlug)}/community", gameSlug, accessToken, cancellationToken);
    }

    private async Task<LauncherGameCommunitySnapshot> GetCommunityAsync(string path, string gameSlug,
        string? accessToken, CancellationToken cancellationToken)
    {
        using var document = await SendAsync(transport, HttpMethod.Get, path, null, accessToken, cancellationToken)
            .ConfigureAwait(false);
        var data = Data(document, JsonValueKind.Object);
        try
        {
            var rating = data.GetProperty("rating");
            double? average = rating.GetProperty("average").ValueKind == JsonValueKind.Null
                ? null : rating.GetProperty("average").GetDouble();
            int? viewer = rating.TryGetProperty("viewer_rating", out var own) && own.ValueKind != JsonValueKind.Null
                ? own.GetInt32() : null;
            var count = rating.GetProperty("count").GetInt32();
            // A null average or viewer rating matches none of these patterns and passes. A present
            // one must lie in range, the average in 0 to 5 and the viewer rating in 1 to 5.
            if (average is < 0 or > 5 || count < 0 || viewer is < 1 or > 5) throw Invalid();
            var comments = data.GetProperty("comments");
            // A "comments" value that is not an array throws InvalidOperationException here, which
            // the catch below turns into the contract error.
            if (comments.GetArrayLength() > 100) throw Invalid();
            return new LauncherGameCommunitySnapshot(
                new LauncherGameRatingSummary(gameSlug, average, count, viewer),
                comments.EnumerateArray().Select(item =>
                {
                    var author = item.GetProperty("author");
                    return new LauncherGameComment(
                        new LauncherGameCommentAuthor(Text(author, "username", 64), Text(author, "display_name", 120)),
                        Text(item, "body", 4_000, multiline: true),
                        item.GetProperty("created_at").GetDateTimeOffset());
                }).ToArray());
        }
        catch (Exception exception) when (exception is KeyNotFoundException or InvalidOperationException or FormatException)
        {
            throw new LauncherApiException("invalid_game_community_contract", innerException: exception);
        }
    }

    /// <summary>
    /// Sends one request and returns the parsed JSON of a 2xx reply. A 401 becomes auth_required so
    /// an authorized call is retried once with a fresh session.
    /// </summary>
    internal static async Task<JsonDocument> SendAsync(ILauncherApiTransport transport, HttpMethod method, string path,
        object? body, string? accessToken, CancellationToken cancellationToken)
    {
        byte[]? payload = body is null ? null : JsonSerializer.SerializeToUtf8Bytes(body);
        var response = await transport.SendAsync(method, path, payload is null ? null : payload, accessToken,
            MaximumBytes, cancellationToken).ConfigureAwait(false);
        // The body is vetted before the status is looked at, so error replies go through the same
        // checks.
        LauncherApiResponseSafety.ValidateBody(response.Body, response.StatusCode, response.RetryAfter);
        if ((int)response.StatusCode is < 200 or >= 300)
        {
            // Only 401 maps to auth_required. Every 5xx becomes api_server_error and any other
            // non-2xx becomes api_request_rejected.
            throw new LauncherApiException(response.StatusCode switch
            {
                HttpStatusCode.Unauthorized => "auth_required",
                >= HttpStatusCode.InternalServerError => "api_server_error",
                _ => "api_request_rejected"
            }, response.StatusCode);
        }
        try
        {
            // An empty 2xx body parses as "{}", so replies with no content still yield a document.
            // Data then fails for callers that need a "data" member.
            return JsonDocument.Parse(response.Body.Length == 0 ? "{}"u8.ToArray() : response.Body,
                new JsonDocumentOptions { MaxDepth = 32 });
        }
        catch (JsonException exception)
        {
            // Malformed JSON and nesting deeper than 32 both surface here as JsonException.
            throw new LauncherApiException("invalid_api_json", response.StatusCode, innerException: exception);
        }
    }

    /// <summary>
    /// Replies are wrapped as {"data": ...}. A missing wrapper or a "data" of the wrong kind fails
    /// the contract.
    /// </summary>
    internal static JsonElement Data(JsonDocument document, JsonValueKind kind) =>
        document.RootElement.ValueKind == JsonValueKind.Object &&
        document.RootElement.TryGetProperty("data", out var data) && data.ValueKind == kind
            ? data
            : throw Invalid();

    /// <summary>Control characters are refused, except line breaks where a text may span lines.</summary>
    internal static string Text(JsonElement element, string name, int maximumLength, bool multiline = false)
    {
        var value = element.GetProperty(name).GetString();
        return value is { Length: > 0 } && value.Length <= maximumLength &&
               !value.Any(character => char.IsControl(character) && !(multiline && character is '\n' or '\r'))
            ? value
            : throw Invalid();
    }

    /// <summary>Slugs go into request paths, so only lowercase ASCII letters, digits and '-' pass.</summary>
    internal static string Slug(string? value) =>
        value is { Length: >= 2 and <= 100 } && value.All(character => character is >= 'a' and <= 'z' or >= '0' and <= '9' or '-')
            ? value
            : throw new LauncherApiException("invalid_game_slug");

    private static LauncherApiException Invalid() => new("invalid_game_community_contract");
}

/// <summary>Play sessions of a launched game: start, heartbeat and end.</summary>
public sealed class LauncherPlaytimeApi(ILauncherApiTransport transport) : ILauncherPlaytimeApi
{
    public Task<LauncherPlaySessionState> StartAsync(Guid clientSessionId, string gameSlug, string accessToken,
        CancellationToken cancellationToken) =>
        SendAsync("play-sessions", new { client_session_id = clientSessionId, game_slug = LauncherGameCommunityApi.Slug(gameSlug) },
            accessToken, cancellationToken);

    public Task<LauncherPlaySessionState> HeartbeatAsync(Guid sessionId, int sequence, string accessToken,
        CancellationToken cancellationToken) =>
        SendAsync($"play-sessions/{sessionId:D}/heartbeat", new { sequence }, accessToken, cancellationToken);

    public Task<LauncherPlaySessionState> EndAsync(Guid sessionId, int sequence, string accessToken,
        CancellationToken cancellationToken) =>
        SendAsync($"play-sessions/{sessionId:D}/end", new { sequence }, accessToken, cancellationToken);

    private async Task<LauncherPlaySessionState> SendAsync(string path, object body, string accessToken,
        CancellationToken cancellationToken)
    {
        LauncherAuthTokens.ValidateToken(accessToken, "psp_at_", "access");
        using var document = await LauncherGameCommunityApi.SendAsync(transport, HttpMethod.Post, path, body,
            accessToken, cancellationToken).ConfigureAwait(false);
        var data = LauncherGameCommunityApi.Data(document, JsonValueKind.Object);
        try
        {
            // The slug echoed in the reply is checked by the same rule as the one sent.
            var state = new LauncherPlaySessionState(
                data.GetProperty("id").GetGuid(),
                LauncherGameCommunityApi.Text(data, "status", 32),
                data.GetProperty("sequence").GetInt32(),
                LauncherGameCommunityApi.Slug(data.GetProperty("game_slug").GetString()));
            // An empty session id or a negative sequence is refused even when the JSON shape is
            // right.
            return state.Id != Guid.Empty && state.Sequence >= 0
                ? state
                : throw new LauncherApiException("invalid_play_session_contract");
        }
        catch (Exception exception) when (exception is KeyNotFoundException or InvalidOperationException or FormatException)
        {
            throw new LauncherApiException("invalid_play_session_contract", innerException: exception);
        }
    }
}
