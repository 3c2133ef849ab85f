using System.Reflection;
using BelneDor.Services;
using BelneDor.Services.Api;
using BelneDor.Services.Games;
using BelneDor.Tests.Api;
using BelneDor.ViewModels;
using Microsoft.AspNetCore.Http;

namespace BelneDor.Tests.Routes;

public sealed class LanRoomsTests
{
    private static readonly Guid Open = Guid.NewGuid();
    private static readonly Guid Created = Guid.NewGuid();

    [Fact]
    public async Task RoomsAreListedJoinedWithThePasswordLeftAndCreated()
    {
        var bodies = new Dictionary<string, string>();
        await using var server = await LoopbackHttpsServer.StartAsync(async context =>
        {
            // The suffix is "" for listing and creating, and "/{id}/join" or "/{id}/leave" for a
            // room.
            var path = context.Request.Path.Value!["/api/v1/community/lan/rooms".Length..];
            // Keyed by suffix, so the create POST overwrites the empty GET body under "" before
            // the assertions read it.
            bodies[path] = await new StreamReader(context.Request.Body).ReadToEndAsync();
            await ((context.Request.Method, path) switch
            {
                ("GET", "") => LoopbackHttpsServer.Json(context, 200, $$"""{"data":[{{Room(Open, member: false)}}]}"""),
                ("POST", "") => LoopbackHttpsServer.Json(context, 201, $$"""{"data":{{Room(Created, member: true)}}}"""),
                ("POST", var join) when join == $"/{Open}/join" => LoopbackHttpsServer.Json(context, 200, $$"""{"data":{{Room(Open, member: true)}}}"""),
                ("POST", var leave) when leave == $"/{Open}/leave" => LoopbackHttpsServer.Json(context, 200, """{"data":{"left":true}}"""),
                _ => LoopbackHttpsServer.Json(context, 404, "{}")
            });
        });
        using var transport = server.CreateTransport();
        var client = new LauncherApiClient(transport, server.Options);
        using var auth = new LauncherAuthService(client, new SignedInStore());
        var rooms = new LauncherLanRoomsViewModel(new LocalizationService(), auth, client, DispatchProxy.Create<IGameLibraryOperations, NoGames>(), _ => { }, _ => { });
        // The create request takes its game slug, "minecraft", from this list.
        rooms.ApplyGames([new LauncherGameSummary(1, "minecraft", "ماینکرفت", "Minecraft", null, null)]);

        await rooms.RefreshAsync();
        // Single also asserts that the list holds exactly the one room the server returned.
        rooms.SelectedRoom = Assert.Single(rooms.Rooms);
        rooms.Password = "lan-secret";
        await rooms.JoinAsync();

        Assert.Equal(Open, rooms.CurrentRoom?.Id);
        Assert.Contains("\"password\":\"lan-secret\"", bodies[$"/{Open}/join"]);
        // The password is cleared once the join succeeds.
        Assert.Equal(string.Empty, rooms.Password);

        await rooms.LeaveAsync();
        rooms.RoomName = "Friday night";
        rooms.IsPrivate = true;
        rooms.Password = "room-pass";
        await rooms.CreateAsync();

        Assert.Equal(Created, rooms.CurrentRoom?.Id);
        Assert.Contains("\"game_slug\":\"minecraft\"", bodies[""]);
        Assert.Contains("\"visibility\":\"private\"", bodies[""]);
        Assert.Contains("\"password\":\"room-pass\"", bodies[""]);
        await rooms.DisposeAsync();
    }

    /// <summary>
    /// With three dollar signs, single and double braces stay literal JSON, and only triple braces
    /// interpolate.
    /// </summary>
    private static string Room(Guid id, bool member) => $$$"""
        {"id":"{{{id}}}","room_code":"AB12CD34","name":"Friday night","status":"open","max_members":8,
        "member_count":1,"state_version":1,"viewer_is_member":{{{(member ? "true" : "false")}}},"viewer_is_host":false,
        "password_required":true,"chat_conversation_id":null,"game":{"slug":"minecraft","name":"Minecraft"},
        "host":{"username":"sara"},"members":[{"public_id":"{{{Guid.NewGuid()}}}","username":"sara","role":"host","online":true}],
        "transport":{"ready":false,"reason":null}}
        """;

    /// <summary>The rooms only ask whether a game is installed; nothing is here.</summary>
    public class NoGames : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) =>
            throw new DirectoryNotFoundException(targetMethod?.Name);
    }
}
