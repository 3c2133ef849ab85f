using System.Text.Json;
using BelneDor.Services;
using BelneDor.Services.Api;
using BelneDor.Services.Social;
using BelneDor.Tests.Api;
using BelneDor.ViewModels;
using Microsoft.AspNetCore.Http;

namespace BelneDor.Tests.Chat;

/// <summary>
/// The hub runs here without WPF while the session stays the same (only its SessionChanged handler
/// reaches the dispatcher). ChatSendOutbox puts a Windows ACL on every file it writes, so these
/// servers offer no idempotent delivery and the hub sends directly; the retry the outbox rests on
/// is tested on LauncherNativeChatApi.
/// </summary>
public sealed class ChatHubTests
{
    /// <summary>
    /// Shaped like a client token: a prefix followed by 32 characters.
    /// </summary>
    private static readonly string AccessToken = "psp_at_" + new string('a', 32);
    private static readonly Guid Owner = Guid.Parse("0b6f1c8e-2d4a-4e5b-9c7d-1a2b3c4d5e6f");
    private static readonly Guid Friend = Guid.Parse("7c9e6679-7425-40de-944b-e07fc1f90ae7");
    private static readonly Guid ConversationId = Guid.Parse("3f2504e0-4f89-41d3-9a0c-0305e82c3301");

    [Fact]
    public async Task TextMessage_IsSentToTheServerAndShownInTheTab()
    {
        string? posted = null;
        await using var server = await LoopbackHttpsServer.StartAsync(async context =>
        {
            // Only the send request is intercepted; every other path gets the normal chat
            // fixtures.
            if (context.Request.Method == "POST" && context.Request.Path.Value!.EndsWith("/messages", StringComparison.Ordinal))
            {
                // The body is recorded as received, so the assertion below shows the draft was
                // trimmed before sending.
                posted = (await JsonDocument.ParseAsync(context.Request.Body)).RootElement.GetProperty("body").GetString();
                await LoopbackHttpsServer.Json(context, 201, Data(Message(Guid.NewGuid(), 5, Owner, posted!)));
                return;
            }
            await ServeAsync(context, Page(false, null));
        });
        using var transport = server.CreateTransport();
        await using var hub = await OpenChatAsync(server, transport);
        var tab = Assert.Single(hub.Tabs);

        tab.Draft = "  hello there ";
        tab.SendCommand.Execute(null);
        // The command does not hand back its task, so the test polls for the result.
        await UntilAsync(() => tab.Messages.Count == 1);

        Assert.Equal("hello there", posted);
        Assert.Equal("hello there", tab.Messages[0].Body);
        Assert.True(tab.Messages[0].ViewerOwns);
        // A successful send clears the draft.
        Assert.Equal(string.Empty, tab.Draft);
    }

    [Fact]
    public async Task FailedDelivery_IsRetriedUnderTheSameRequestId()
    {
        var requestIds = new List<string>();
        await using var server = await LoopbackHttpsServer.StartAsync(async context =>
        {
            var body = (await JsonDocument.ParseAsync(context.Request.Body)).RootElement;
            var requestId = body.GetProperty("client_request_id").GetString()!;
            requestIds.Add(requestId);
            // The first call fails with 503 and a server code. Every later call succeeds and
            // echoes the request id back.
            await (requestIds.Count == 1
                ? LoopbackHttpsServer.Json(context, 503, """{"code":"CHAT_UNAVAILABLE"}""")
                : LoopbackHttpsServer.Json(context, 201, Data(Message(Guid.NewGuid(), 5, Owner, "hello", requestId))));
        });
        using var transport = server.CreateTransport();
        // Uses the API directly because, on these servers, the hub sends without the outbox.
        var api = new LauncherNativeChatApi(transport);
        var request = new ChatOutgoingRequest(Owner, Guid.NewGuid(), ConversationId, DateTimeOffset.UtcNow, "text", "hello");

        var failure = await Assert.ThrowsAsync<LauncherApiException>(() => api.SendOutgoingAsync(request, null, AccessToken, CancellationToken.None));
        // The same request object is sent again, as a retry would send it.
        var delivered = await api.SendOutgoingAsync(request, null, AccessToken, CancellationToken.None);

        Assert.Equal(("chat_api_rejected", "CHAT_UNAVAILABLE"), (failure.Code, failure.ServerCode));
        // Both attempts carry the same request id in "D" form. This is what lets the server
        // recognise the retry as the same message.
        Assert.Equal([request.RequestId.ToString("D"), request.RequestId.ToString("D")], requestIds);
        Assert.Equal(request.RequestId, delivered.ClientRequestId);
    }

    /// <summary>
    /// The attachment announces text/plain and 20 bytes. The first case serves another type and the
    /// second another size, and both must be refused.
    /// </summary>
    [Theory]
    [InlineData("application/pdf", 20)]
    [InlineData("text/plain", 10)]
    public async Task DocumentWithAnotherTypeOrSize_IsRefusedAndNothingIsSaved(string servedType, int servedBytes)
    {
        using var workspace = WorkspaceDirectory.Create();
        var attachmentId = Guid.NewGuid();
        var messageId = Guid.NewGuid();
        var content = $"https://play.launcher.example/api/v1/community/chat/conversations/{ConversationId}/messages/{messageId}/attachments/{attachmentId}";
        var document = Message(messageId, 1, Friend, null, kind: "document", attachment: $$"""
            {"id":"{{attachmentId}}","kind":"document","mime_type":"text/plain","size_bytes":20,
            "content_url":"{{content}}","download_name":"notes.txt"}
            """);
        await using var server = await LoopbackHttpsServer.StartAsync(async context =>
        {
            if (context.Request.Path.Value!.Contains("/attachments/", StringComparison.Ordinal))
            {
                context.Response.ContentType = servedType;
                context.Response.ContentLength = servedBytes;
                // Writes exactly servedBytes zero bytes, so the declared length and the body agree
                // and only the type or size differs.
                await context.Response.Body.WriteAsync(new byte[servedBytes]);
                return;
            }
            await ServeAsync(context, Page(false, null, document));
        });
        using var transport = server.CreateTransport();
        await using var hub = await OpenChatAsync(server, transport);
        var attachment = Assert.Single(hub.Tabs).Messages.Single().DocumentAttachment!;
        var destination = Path.Combine(workspace.Path("saved"), "notes.txt");

        var error = await Assert.ThrowsAsync<LauncherApiException>(() => hub.SaveDocumentAsync(attachment, destination, false));

        Assert.Equal("api_download_rejected", error.Code);
        // The directory must stay empty: neither the destination nor any partial file may remain
        // after the refusal.
        Assert.Empty(Directory.GetFileSystemEntries(workspace.Path("saved")));
    }

    [Fact]
    public async Task OlderMessages_LoadIntoTheTabInTimeOrder()
    {
        Guid[] ids = [Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid()];
        string? cursor = null;
        await using var server = await LoopbackHttpsServer.StartAsync(context =>
        {
            // Keeps the last "before" value, to show the second request used the cursor from the
            // first page.
            cursor = context.Request.Query["before"];
            // Each page comes newest first, as the server pages backwards.
            return ServeAsync(context, cursor == "older-1"
                ? Page(false, null, Message(ids[1], 2, Friend, "two"), Message(ids[0], 1, Owner, "one"))
                : Page(true, "older-1", Message(ids[3], 4, Friend, "four"), Message(ids[2], 3, Owner, "three")));
        });
        using var transport = server.CreateTransport();
        await using var hub = await OpenChatAsync(server, transport);
        var tab = Assert.Single(hub.Tabs);
        Assert.True(tab.CanLoadOlder);

        tab.LoadOlderCommand.Execute(null);
        await UntilAsync(() => tab.Messages.Count == 4);

        Assert.Equal("older-1", cursor);
        // Each page arrives newest first and the older page is loaded second, yet the tab ends
        // oldest first: ids 0 to 3.
        Assert.Equal(ids, tab.Messages.Select(message => message.Id));
        // The older page reports has_more false, which ends paging.
        Assert.False(tab.CanLoadOlder);
    }

    /// <summary>Opens the hub on a direct chat with the friend, signed in as the owner.</summary>
    private static async Task<ChatHubViewModel> OpenChatAsync(LoopbackHttpsServer server, LauncherHttpApiTransport transport)
    {
        // The session store starts signed in, so the test needs no login exchange.
        var auth = new LauncherAuthService(new LauncherApiClient(transport, server.Options), new SessionStore());
        var hub = new ChatHubViewModel(new LocalizationService(), auth, new LauncherNativeChatApi(transport));
        await hub.OpenAsync(Friend);
        return hub;
    }

    /// <summary>Capabilities without idempotent delivery, the directory, the conversation list and the direct chat; every message list gets <paramref name="page"/>.</summary>
    private static Task ServeAsync(HttpContext context, string page) => LoopbackHttpsServer.Json(context, 200, context.Request.Path.Value switch
    {
        "/api/v1/community/chat/capabilities" => """
            {"data":{"documents":{"enabled":false,"formats":["txt","csv","pdf"],"max_bytes":8388608},
            "delivery":{"idempotent_requests":false,"request_id_field":"client_request_id"}}}
            """,
        "/api/v1/community/members" => $$$"""{"data":{"members":[{{{Member(Friend, "bob", false)}}}],"page":1,"has_more":false,"online_available":false}}""",
        "/api/v1/community/chat/conversations" => $"{{\"data\":[{Conversation()}]}}",
        "/api/v1/community/chat/direct" => Data(Conversation()),
        _ => page
    });

    private static string Data(string item) => $"{{\"data\":{item}}}";

    /// <summary>
    /// next_before goes through the serializer so a null cursor becomes JSON null, not an empty
    /// string.
    /// </summary>
    private static string Page(bool hasMore, string? nextBefore, params string[] messages) =>
        Data($"{{\"messages\":[{string.Join(",", messages)}],\"has_more\":{(hasMore ? "true" : "false")},\"next_before\":{JsonSerializer.Serialize(nextBefore)}}}");

    private static string Conversation() => $$"""
        {"id":"{{ConversationId}}","kind":"direct","name":"bob","notifications_muted":false,
        "members":[{{Member(Owner, "alice", true)}},{{Member(Friend, "bob", false)}}]}
        """;

    private static string Member(Guid id, string username, bool self) => $$"""
        {"public_id":"{{id}}","username":"{{username}}","display_name":"{{username}}","presence":"online",
        "profile_url":"https://play.launcher.example/community/members/{{username}}","viewer_is_self":{{(self ? "true" : "false")}},"can_message":true}
        """;

    /// <summary>
    /// minute fills a single digit after "10:0", so only 0 to 9 give a valid time; 5 gives
    /// "10:05:00Z". viewer_owns and the username both follow from whether the sender is Owner.
    /// </summary>
    private static string Message(Guid id, int minute, Guid sender, string? body, string? requestId = null, string kind = "text", string? attachment = null) => $$"""
        {"id":"{{id}}","kind":"{{kind}}","body":{{JsonSerializer.Serialize(body)}},"deleted":false,
        "viewer_owns":{{(sender == Owner ? "true" : "false")}},"created_at":"2026-01-02T10:0{{minute}}:00Z",
        "sender":{"public_id":"{{sender}}","username":"{{(sender == Owner ? "alice" : "bob")}}","display_name":"x"},
        "client_request_id":{{JsonSerializer.Serialize(requestId)}},"attachments":[{{attachment}}]}
        """;

    private static async Task UntilAsync(Func<bool> done)
    {
        // Polls every 20 ms for up to 10 000 ms, about 500 rounds. The final assert turns a
        // timeout into a failure rather than a silent pass.
        for (var waited = 0; !done() && waited < 10_000; waited += 20)
        {
            await Task.Delay(20);
        }
        Assert.True(done());
    }

    private sealed class SessionStore : ILauncherSessionStore
    {
        /// <summary>
        /// Valid for an hour from creation, so the session does not expire while a test runs.
        /// </summary>
        private LauncherAuthTokens? _session = new(AccessToken, "psp_rt_" + new string('a', 32), DateTimeOffset.UtcNow.AddHours(1),
            Guid.NewGuid(), false, new LauncherIdentity(1, Owner.ToString("D"), "alice", "Alice", "en", 0, false));

        /// <summary>
        /// Any disposable serves as the lease. Each test has its own store, so nothing contends for
        /// it.
        /// </summary>
        public Task<IDisposable> AcquireRefreshLeaseAsync(CancellationToken cancellationToken) =>
            Task.FromResult<IDisposable>(new MemoryStream());

        public LauncherAuthTokens? Load() => _session;

        public void Save(LauncherAuthTokens session) => _session = session;

        public void Delete() => _session = null;
    }
}
