using BelneDor.Services.Api;
using BelneDor.Tests.Api;

namespace BelneDor.Tests.Games;

/// <summary>
/// A catalog card shows the rating summary the game centre fetches for it; the card itself builds a
/// WPF brush, so the fetch is tested as the game centre makes it for a signed-in member.
/// </summary>
public sealed class GameCommunityRatingTests
{
    [Fact]
    public async Task TheCardsRatingSummaryComesFromTheMembersCommunityReply()
    {
        await using var server = await LoopbackHttpsServer.StartAsync(context => LoopbackHttpsServer.Json(context,
            context.Request.Path == "/api/v1/games/dayz/community" ? 200 : 404, """
            {"data":{"rating":{"average":4.36,"count":1200,"viewer_rating":5},"comments":[{"author":{"username":"sara",
            "display_name":"Sara"},"body":"Good servers.","created_at":"2026-01-02T03:04:05Z"}]}}
            """));
        using var transport = server.CreateTransport();
        using var auth = new LauncherAuthService(new LauncherApiClient(transport, server.Options), new SignedInStore());

        var community = await auth.ExecuteAuthorizedAsync(
            (accessToken, token) => new LauncherGameCommunityApi(transport).GetMemberAsync("dayz", accessToken, token));

        Assert.Equal(new LauncherGameRatingSummary("dayz", 4.36, 1200, 5), community.Rating);
        Assert.Equal("Sara", Assert.Single(community.Comments).Author.DisplayName);
    }
}
