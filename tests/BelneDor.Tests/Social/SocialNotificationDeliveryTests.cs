using BelneDor.Services.Social;
using BelneDor.Tests.Api;

namespace BelneDor.Tests.Social;

/// <summary>
/// The notification centre view model needs the WPF dispatcher, which does not run here; the
/// poller hands its presentations to a recording sink in its place.
/// </summary>
public sealed class SocialNotificationDeliveryTests
{
    [Fact]
    public async Task NewNotificationIsClaimedOnceAndShownOnce()
    {
        using var workspace = WorkspaceDirectory.Create();
        var older = Guid.NewGuid();
        var newer = Guid.NewGuid();
        // The page lists the newest first, so the new notification is inserted at the front.
        var page = new List<Guid> { older };
        // Preferences come back with every flag on, so friend requests are allowed through to the
        // sink.
        await using var server = await LoopbackHttpsServer.StartAsync(context =>
            context.Request.Path == "/api/v1/social/preferences"
                ? LoopbackHttpsServer.Json(context, 200, SignedInSession.PreferencesJson("friends", true))
                : LoopbackHttpsServer.Json(context, 200,
                    "{\"data\":[" + string.Join(",", page.Select(Notification)) + "],\"meta\":{\"unread\":" + page.Count + "}}"));
        using var transport = server.CreateTransport();
        var api = new LauncherSocialRealtimeApi(transport);
        var session = new SignedInSession();
        using var preferences = new SocialPreferenceState(session, api);
        var sink = new RecordingSink();
        // With startWorker false nothing polls in the background; only the PollOnceAsync calls
        // below drive the poller.
        await using var poller = new SocialNotificationPoller(
            session, api, preferences, NoObservedGameActivityState.Instance,
            new ProtectedSocialNotificationDeliveryLedger(Path.Combine(workspace.Root, "ledger.bin"), new PlainProtector()),
            sink, () => false, TimeSpan.FromSeconds(1), startWorker: false);

        // The first poll sees only the older notification, the second adds the newer one, and the
        // third repeats the page. A single shown item proves the older one is never shown and the
        // newer one is not shown twice.
        await poller.PollOnceAsync(CancellationToken.None);
        page.Insert(0, newer);
        await poller.PollOnceAsync(CancellationToken.None);
        await poller.PollOnceAsync(CancellationToken.None);

        var shown = Assert.Single(sink.InApp);
        Assert.Equal(newer, shown.Id);
        Assert.Equal("Friend request", shown.Title);
        Assert.Null(poller.LastFailureCode);
    }

    private static string Notification(Guid id) =>
        $$"""{"id":"{{id}}","type":"social_friend_request","title_fa":"درخواست دوستی","title_en":"Friend request","body_fa":"سارا","body_en":"Sara wants to be friends","is_read":false,"realtime_allowed":true}""";

    private sealed class RecordingSink : INativeNotificationSink
    {
        public List<NativeNotificationPresentation> InApp { get; } = [];

        public void ShowInApp(NativeNotificationPresentation notification) => InApp.Add(notification);

        public void ShowWindowsToast(NativeNotificationPresentation notification) { }

        public void Dispose() { }
    }

    private sealed class PlainProtector : ISocialNotificationLedgerProtector
    {
        /// <summary>
        /// Protection is an identity copy here, so the ledger file round-trips without any key.
        /// </summary>
        public byte[] Protect(byte[] plain) => plain.ToArray();

        public byte[] Unprotect(byte[] protectedBytes) => protectedBytes.ToArray();
    }
}
