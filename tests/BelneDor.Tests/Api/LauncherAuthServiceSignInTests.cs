/*
 * Tests LauncherAuthService sign-in and token refresh against per-test loopback HTTPS handlers.
 * The cases cover device-code polling, one refresh after a 401, a second refresh after the only
 * waiter on the first one cancelled, and a refresh when social APIs answer with a bodiless 401.
 * Each test builds its own handler, transport, client and in-memory session store. Assertions read
 * the store, so they check what the service saved.
 */
using BelneDor.Services.Api;
using BelneDor.Services.Social;
using BelneDor.Tests.Social;
using Microsoft.AspNetCore.Http;

namespace BelneDor.Tests.Api;

/// <summary>
/// Each test uses its own server, so the counters captured in the handlers are per test.
/// </summary>
public sealed class LauncherAuthServiceSignInTests
{
    /// <summary>
    /// Pairs A, B and C differ only in the repeated letter, so the asserts can tell which refresh
    /// produced the stored session.
    /// </summary>
    private static readonly string AccessA = "psp_at_" + new string('a', 32);
    private static readonly string RefreshA = "psp_rt_" + new string('a', 32);
    private static readonly string AccessB = "psp_at_" + new string('b', 32);
    private static readonly string RefreshB = "psp_rt_" + new string('b', 32);
    private static readonly string AccessC = "psp_at_" + new string('c', 32);
    private static readonly string RefreshC = "psp_rt_" + new string('c', 32);
    private static readonly string DeviceCode = "psp_dc_" + new string('d', 32);

    [Fact]
    public async Task DeviceCodeSignIn_PollsUntilAuthorizedAndStoresTheSession()
    {
        // The first token request gets 202 pending, and any later one gets pair A.
        var polls = 0;
        await using var server = await LoopbackHttpsServer.StartAsync(context => context.Request.Path.Value switch
        {
            "/api/v1/auth/device/request" => LoopbackHttpsServer.Json(context, 200, $$$"""
                {"data":{"device_code":"{{{DeviceCode}}}","user_code":"K7MQ-2XRP","expires_in":600,"interval":3,
                "verification_uri":"https://localhost/launcher/connect",
                "verification_uri_complete":"https://localhost/launcher/connect?code=K7MQ-2XRP"}}
                """),
            "/api/v1/auth/device/token" when ++polls == 1 => LoopbackHttpsServer.Json(context, 202,
                """{"data":{"status":"authorization_pending","expires_in":590,"interval":3}}"""),
            "/api/v1/auth/device/token" => LoopbackHttpsServer.Json(context, 200, Tokens(AccessA, RefreshA)),
            _ => LoopbackHttpsServer.Json(context, 404, "{}")
        });
        using var transport = server.CreateTransport();
        var store = new MemorySessionStore();
        using var auth = new LauncherAuthService(new LauncherApiClient(transport, server.Options), store);

        var challenge = await auth.BeginDeviceAuthorizationAsync();
        LauncherDevicePollResult result;
        // The polls < 5 bound stops the loop if the server never authorizes.
        do
        {
            result = await auth.PollDeviceAuthorizationAsync(challenge.DeviceCode);
        }
        while (result.Status == LauncherDevicePollStatus.Pending && polls < 5);

        Assert.Equal(LauncherDevicePollStatus.Authorized, result.Status);
        // Two polls means one pending response and then authorization, with no extra request.
        Assert.Equal(2, polls);
        Assert.Equal(AccessA, store.Session?.AccessToken);
        Assert.True(auth.IsSignedIn);
    }

    [Fact]
    public async Task AuthorizedCall_RefreshesOnceWhenTheServerRejectsTheToken()
    {
        // Records every Authorization header sent to the sessions endpoint, in order.
        var bearers = new List<string>();
        string? refreshBody = null;
        await using var server = await LoopbackHttpsServer.StartAsync(async context =>
        {
            switch (context.Request.Path.Value)
            {
                case "/api/v1/auth/sessions":
                    var bearer = context.Request.Headers.Authorization.ToString();
                    bearers.Add(bearer);
                    // Only access token B is accepted, so the first call with A is rejected.
                    await (bearer == "Bearer " + AccessB
                        ? LoopbackHttpsServer.Json(context, 200, """{"data":[]}""")
                        : LoopbackHttpsServer.Json(context, 401, """{"code":"AUTH_REQUIRED"}"""));
                    break;
                case "/api/v1/auth/refresh":
                    refreshBody = await new StreamReader(context.Request.Body).ReadToEndAsync();
                    await LoopbackHttpsServer.Json(context, 200, Tokens(AccessB, RefreshB));
                    break;
                default:
                    await LoopbackHttpsServer.Json(context, 404, "{}");
                    break;
            }
        });
        using var transport = server.CreateTransport();
        var client = new LauncherApiClient(transport, server.Options);
        var store = new MemorySessionStore
        {
            Session = new LauncherAuthTokens(AccessA, RefreshA, DateTimeOffset.UtcNow.AddHours(1), Guid.NewGuid(), false, null!)
        };
        using var auth = new LauncherAuthService(client, store);

        var sessions = await auth.ExecuteAuthorizedAsync((token, ct) => client.GetSessionsAsync(token, ct));

        Assert.Empty(sessions);
        // Exactly two calls: A rejected, then B after a single refresh.
        Assert.Equal(["Bearer " + AccessA, "Bearer " + AccessB], bearers);
        // The refresh request carries refresh token A.
        Assert.Contains(RefreshA, refreshBody);
        Assert.Equal(AccessB, store.Session?.AccessToken);
    }

    [Fact]
    public async Task AuthorizedCall_RefreshesAgainAfterEveryEarlierWaiterGaveUp()
    {
        // Holds the first refresh response at the server until the test releases it.
        var firstRefresh = new TaskCompletionSource();
        var refreshes = 0;
        await using var server = await LoopbackHttpsServer.StartAsync(async context =>
        {
            if (context.Request.Path.Value == "/api/v1/auth/refresh")
            {
                // refreshes is read again after the await, so the first refresh still returns pair
                // B and the second returns pair C.
                if (++refreshes == 1) await firstRefresh.Task;
                await LoopbackHttpsServer.Json(context, 200, refreshes == 1 ? Tokens(AccessB, RefreshB) : Tokens(AccessC, RefreshC));
                return;
            }
            // Every non-refresh path accepts only C, so B is rejected.
            await (context.Request.Headers.Authorization.ToString() == "Bearer " + AccessC
                ? LoopbackHttpsServer.Json(context, 200, """{"data":[]}""")
                : LoopbackHttpsServer.Json(context, 401, """{"code":"AUTH_REQUIRED"}"""));
        });
        using var transport = server.CreateTransport();
        var client = new LauncherApiClient(transport, server.Options);
        var store = new MemorySessionStore
        {
            Session = new LauncherAuthTokens(AccessA, RefreshA, DateTimeOffset.UtcNow.AddSeconds(30), Guid.NewGuid(), false, null!)
        };
        using var auth = new LauncherAuthService(client, store);

        // The only caller waiting on the refresh near expiry cancels; the refresh still completes.
        using var cancelled = new CancellationTokenSource();
        var abandoned = auth.ExecuteAuthorizedAsync((token, ct) => client.GetSessionsAsync(token, ct), cancelled.Token);
        cancelled.Cancel();
        // The caller observes cancellation while the server is still holding the refresh response.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => abandoned);
        firstRefresh.SetResult();
        // Waits up to 200 × 50 ms, about 10 seconds, for the background refresh to store B.
        for (var wait = 0; auth.CurrentSession?.AccessToken != AccessB && wait < 200; wait++) await Task.Delay(50);

        // The server then rejects that token, so the forced retry needs a new refresh.
        var sessions = await auth.ExecuteAuthorizedAsync((token, ct) => client.GetSessionsAsync(token, ct));

        Assert.Empty(sessions);
        // Two refreshes: the abandoned one that stored B, and a new one after B was rejected,
        // which stored C.
        Assert.Equal(2, refreshes);
        Assert.Equal(AccessC, store.Session?.AccessToken);
    }

    [Theory]
    [InlineData("social/friends")]
    [InlineData("social/preferences")]
    [InlineData("community/chat/conversations")]
    public async Task SocialCall_RefreshesWhenTheServerRejectsTheTokenWithAnEmptyBody(string path)
    {
        // The refresh arm comes first. Any other request without bearer B gets a bare 401 with no
        // body, because the assignment sets the status and returns a completed task.
        await using var server = await LoopbackHttpsServer.StartAsync(context =>
            context.Request.Path.Value switch
            {
                "/api/v1/auth/refresh" => LoopbackHttpsServer.Json(context, 200, Tokens(AccessB, RefreshB)),
                _ when context.Request.Headers.Authorization.ToString() != "Bearer " + AccessB =>
                    Task.FromResult(context.Response.StatusCode = 401),
                "/api/v1/social/preferences" => LoopbackHttpsServer.Json(context, 200, SignedInSession.PreferencesJson("friends", true)),
                "/api/v1/social/friend-requests" => LoopbackHttpsServer.Json(context, 200, """{"data":{"incoming":[],"outgoing":[]}}"""),
                _ => LoopbackHttpsServer.Json(context, 200, """{"data":[]}""")
            });
        using var transport = server.CreateTransport();
        var store = new MemorySessionStore
        {
            Session = new LauncherAuthTokens(AccessA, RefreshA, DateTimeOffset.UtcNow.AddHours(1), Guid.NewGuid(), false, null!)
        };
        using var auth = new LauncherAuthService(new LauncherApiClient(transport, server.Options), store);
        // Each case wraps a different API's typed result as object, so one authorized call covers
        // all three clients.
        Func<string, CancellationToken, Task<object>> call = path switch
        {
            "social/friends" => async (token, ct) => await new LauncherSocialApi(transport).GetFriendsAsync(token, ct),
            "social/preferences" => async (token, ct) => await new LauncherSocialRealtimeApi(transport).GetPreferencesAsync(token, ct),
            _ => async (token, ct) => await new LauncherNativeChatApi(transport).GetConversationsAsync(token, ct)
        };

        // The result is ignored. The test only checks that a refresh happened and saved B.
        await auth.ExecuteAuthorizedAsync(call);

        Assert.Equal(AccessB, store.Session?.AccessToken);
    }

    /// <summary>
    /// Builds a token response in the envelope with a fresh session ID on each call.
    /// </summary>
    private static string Tokens(string access, string refresh) => $$$"""
        {"data":{"token_type":"Bearer","access_token":"{{{access}}}","refresh_token":"{{{refresh}}}",
        "expires_in":3600,"session_id":"{{{Guid.NewGuid()}}}","requires_profile_completion":false}}
        """;

    /// <summary>
    /// Same in-memory store as the account tests: the lease holds nothing and only the property
    /// keeps the session.
    /// </summary>
    private sealed class MemorySessionStore : ILauncherSessionStore
    {
        public LauncherAuthTokens? Session { get; set; }

        public Task<IDisposable> AcquireRefreshLeaseAsync(CancellationToken cancellationToken) =>
            Task.FromResult<IDisposable>(new MemoryStream());

        public LauncherAuthTokens? Load() => Session;

        public void Save(LauncherAuthTokens session) => Session = session;

        public void Delete() => Session = null;
    }
}
