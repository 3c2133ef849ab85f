using System.Text.Json;
using BelneDor.Services.Social;
using BelneDor.Tests.Api;

namespace BelneDor.Tests.Social;

public sealed class SocialInviteTests
{
    private static readonly Guid Sara = Guid.NewGuid();
    private static readonly Guid Alice = Guid.NewGuid();
    private static readonly Guid Room = Guid.NewGuid();
    private static readonly Guid Joined = Guid.NewGuid();
    private static readonly Guid Refused = Guid.NewGuid();

    [Fact]
    public async Task VoiceAndGameInvitesAreSentThenAcceptedOrDeclined()
    {
        // Each map goes from a server-made invite id to its room or game server id. Accepting or
        // declining removes the entry, so both maps end empty.
        var voice = new Dictionary<Guid, Guid>();
        var games = new Dictionary<Guid, Guid>();
        var targets = new List<Guid>();
        await using var server = await LoopbackHttpsServer.StartAsync(async context =>
        {
            using var body = context.Request.Method == "POST" ? await JsonDocument.ParseAsync(context.Request.Body) : null;
            // Each send is expected to carry target_public_id, and the final assertion needs Alice
            // from all three sends.
            if (body?.RootElement.TryGetProperty("target_public_id", out var target) == true) targets.Add(target.GetGuid());
            // The method is joined to the path without "/api/v1" and split on '/'. For example,
            // "POST" + "/voice/rooms/{room}/invites" gives ["POST", "voice", "rooms", room,
            // "invites"].
            var reply = (context.Request.Method + context.Request.Path.Value!["/api/v1".Length..]).Split('/') switch
            {
                ["POST", "voice", "rooms", var room, "invites"] => Add(voice, Guid.Parse(room)),
                ["GET", "voice", "invites"] => Join(voice, (id, room) =>
                    $$"""{"id":"{{id}}","room":{"id":"{{room}}","name":"Squad"},"sender":{{Sender}},"expires_at":"2030-01-01T00:00:00Z"}"""),
                ["POST", "voice", "invites", var id, "accept"] when voice.Remove(Guid.Parse(id)) => "{}",
                ["POST", "social", "game-invites"] => Add(games, body!.RootElement.GetProperty("server_id").GetGuid()),
                ["GET", "social", "game-invites"] => Join(games, (id, game) =>
                    $$"""{"id":"{{id}}","server":{"id":"{{game}}","name":"EU 1","game":{"slug":"dayz","name":"DayZ"} },"sender":{{Sender}},"expires_at":"2030-01-01T00:00:00Z"}"""),
                ["POST", "social", "game-invites", var id, "accept"] when games.Remove(Guid.Parse(id), out var game) =>
                    $$"""{"action":{"schema":1,"kind":"managed_game_server","game_id":"dayz","server_id":"{{game}}"} }""",
                ["POST", "social", "game-invites", var id, "decline"] when games.Remove(Guid.Parse(id)) => "{}",
                _ => null
            };
            // Every reply is wrapped in the data envelope the client reads.
            await LoopbackHttpsServer.Json(context, reply is null ? 404 : 200, "{\"data\":" + reply + "}");
        });
        using var transport = server.CreateTransport();
        var api = new LauncherSocialApi(transport);
        var token = SignedInSession.AccessToken;
        var none = CancellationToken.None;

        await api.SendVoiceInviteAsync(Room, Alice, token, none);
        await api.SendGameInviteAsync(Alice, Joined, token, none);
        await api.SendGameInviteAsync(Alice, Refused, token, none);
        var voiceInvite = Assert.Single(await api.GetVoiceInvitesAsync(token, none));
        var gameInvites = await api.GetGameInvitesAsync(token, none);
        await api.AcceptVoiceInviteAsync(voiceInvite.Id, token, none);
        // Two game invites are pending, so each is picked by server id rather than by order.
        var action = await api.AcceptGameInviteAsync(gameInvites.Single(invite => invite.ServerId == Joined).Id, token, none);
        await api.DeclineGameInviteAsync(gameInvites.Single(invite => invite.ServerId == Refused).Id, token, none);

        Assert.Equal([Alice, Alice, Alice], targets);
        Assert.Equal((Room, Sara), (voiceInvite.RoomId, voiceInvite.Sender.PublicId));
        Assert.Equal(("dayz", Joined), (action.GameId, action.ServerId));
        Assert.Empty(voice);
        Assert.Empty(games);
    }

    /// <summary>
    /// Every listed invite names Sara as sender, which the voice assertion checks.
    /// </summary>
    private static string Sender => $$"""
        {"public_id":"{{Sara}}","username":"sara","display_name":"Sara","profile_url":"https://play.launcher.example/community/members/sara","badges":[]}
        """;

    private static string Add(Dictionary<Guid, Guid> invites, Guid subject)
    {
        invites[Guid.NewGuid()] = subject;
        return "{}";
    }

    private static string Join(Dictionary<Guid, Guid> invites, Func<Guid, Guid, string> item) =>
        "[" + string.Join(",", invites.Select(pair => item(pair.Key, pair.Value))) + "]";
}
