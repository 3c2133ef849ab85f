using System.Text.Json;
using BelneDor.Services.Social;
using BelneDor.Tests.Api;
using Microsoft.AspNetCore.Http;

namespace BelneDor.Tests.Social;

public sealed class LauncherSocialApiFriendRequestTests
{
    private static readonly string AliceToken = "psp_at_" + new string('a', 32);
    private static readonly string SaraToken = "psp_at_" + new string('s', 32);
    private static readonly Guid Alice = Guid.NewGuid();
    private static readonly Guid Sara = Guid.NewGuid();

    [Fact]
    public async Task FriendRequestSentByOneMemberIsAcceptedByTheOther()
    {
        var requestId = Guid.NewGuid();
        var pending = false;
        var friends = false;
        // The fake server keeps the state of one request in pending and friends. The caller is
        // chosen by bearer token, and any token other than Alice's counts as Sara.
        await using var server = await LoopbackHttpsServer.StartAsync(async context =>
        {
            var me = context.Request.Headers.Authorization.ToString() == "Bearer " + AliceToken ? Alice : Sara;
            var other = me == Alice ? Sara : Alice;
            var route = context.Request.Method + " " + context.Request.Path;
            string reply;
            if (route == "POST /api/v1/social/friend-requests")
            {
                using var body = await JsonDocument.ParseAsync(context.Request.Body);
                // Only Alice asking for "sara" opens the request. The client is handed " sara ",
                // so this also checks that the target is trimmed.
                pending = me == Alice && body.RootElement.GetProperty("target").GetString() == "sara";
                reply = $$$"""{"data":{"id":"{{{requestId}}}"}}""";
            }
            else if (route == $"POST /api/v1/social/friend-requests/{requestId}/accept")
            {
                // Accepting makes them friends only when Sara accepts a pending request, and the
                // request is cleared either way.
                friends = pending && me == Sara;
                pending = false;
                reply = """{"data":{}}""";
            }
            else if (route == "GET /api/v1/social/friends")
            {
                reply = friends ? $$"""{"data":[{{Summary(other)}}]}""" : """{"data":[]}""";
            }
            else if (route == "GET /api/v1/social/friend-requests")
            {
                var request = pending ? $$"""[{"id":"{{requestId}}","user":{{Summary(other)}}}]""" : "[]";
                // The same pending request is incoming for Sara and outgoing for Alice.
                reply = me == Sara
                    ? $$$"""{"data":{"incoming":{{{request}}},"outgoing":[]}}"""
                    : $$$"""{"data":{"incoming":[],"outgoing":{{{request}}}}}""";
            }
            else if (route == "GET /api/v1/social/blocks")
            {
                reply = """{"data":[]}""";
            }
            else
            {
                // Any other route answers 404, so an unexpected call from the client fails.
                await LoopbackHttpsServer.Json(context, 404, """{"code":"not_found"}""");
                return;
            }

            await LoopbackHttpsServer.Json(context, 200, reply);
        });
        using var transport = server.CreateTransport();
        var api = new LauncherSocialApi(transport);

        await api.SendFriendRequestAsync(" sara ", AliceToken, CancellationToken.None);
        // Alice's view before acceptance must list Sara as outgoing.
        var aliceWaiting = await api.GetFriendsAsync(AliceToken, CancellationToken.None);
        var saraInbox = await api.GetFriendsAsync(SaraToken, CancellationToken.None);
        var incoming = Assert.Single(saraInbox.Incoming);
        await api.AcceptFriendRequestAsync(incoming.Id, SaraToken, CancellationToken.None);
        var aliceAfter = await api.GetFriendsAsync(AliceToken, CancellationToken.None);

        Assert.Equal(Sara, Assert.Single(aliceWaiting.Outgoing).User.PublicId);
        Assert.Equal(Alice, incoming.User.PublicId);
        Assert.Equal("incoming", incoming.Direction);
        Assert.Equal(Sara, Assert.Single(aliceAfter.Friends).PublicId);
        Assert.Empty(aliceAfter.Outgoing);
    }

    /// <summary>
    /// The name follows the id, so either member can be described, and presence is always online.
    /// </summary>
    private static string Summary(Guid id)
    {
        var name = id == Alice ? "alice" : "sara";
        return $$"""{"public_id":"{{id}}","username":"{{name}}","display_name":"{{name}}","profile_url":"https://play.launcher.example/community/members/{{name}}","badges":[],"presence":"online"}""";
    }
}
