/*
 * Drives RemoteAccountViewModel end to end: the real client and auth service talk to a loopback
 * HTTPS server whose handler returns canned JSON. The nested Service fixture builds the server,
 * transport, client, auth service and view model in that order. It also records each request as
 * "METHOD path", every opened URI, every imported credential and every synchronization result.
 * Flags on the fixture change the responses, such as the profile state, the presence of a managed
 * service and an import failure. Tests start commands without awaiting them, then poll with Until
 * for the observable outcome.
 */
using BelneDor.Services;
using BelneDor.Services.Api;
using BelneDor.Services.Portal;
using BelneDor.Tests.Api;
using BelneDor.ViewModels;
using Microsoft.AspNetCore.Http;

namespace BelneDor.Tests.Account;

/// <summary>
/// The Account section through the real API client and transport, against the launcher API served
/// on 127.0.0.1. The protected session and bootstrap stores are held in memory.
/// </summary>
public sealed class RemoteAccountViewModelTests
{
    /// <summary>
    /// These fixed IDs appear both in the canned responses and in the route keys and asserted
    /// request paths, so the three places must stay equal.
    /// </summary>
    private const string UserId = "0b6f5a36-3a8b-4d3e-9f55-1a2b3c4d5e6f";
    private const string OtherSession = "11111111-2222-4333-8444-555555555555";
    private const string NotificationId = "9a1d2c3b-4e5f-4a6b-8c7d-0e1f2a3b4c5d";
    private const string ServiceId = "5e7d1a2b-3c4d-4e5f-8a9b-0c1d2e3f4a5b";
    private const string CredentialId = "6f8e2b3c-4d5e-4f60-9b0c-1d2e3f4a5b6c";
    private const string ZoneId = "7a9f3c4d-5e6f-4071-8c1d-2e3f4a5b6c7d";
    /// <summary>
    /// Each token is a prefix plus 32 repeated characters. Only equality with the stored session is
    /// checked.
    /// </summary>
    private static readonly string Access = "psp_at_" + new string('a', 32);
    private static readonly string Refresh = "psp_rt_" + new string('a', 32);
    private static readonly string DeviceCode = "psp_dc_" + new string('d', 32);

    [Fact]
    public async Task ConnectCommand_SignsInByDeviceCodeAndSynchronizesTheAccount()
    {
        // With no stored session, initializing produces the first result, SignedOut.
        await using var service = await Service.StartAsync(signedIn: false);
        await service.Account.InitializeAsync();

        service.Account.ConnectCommand.Execute(null);
        // The second result comes after the device flow has polled through one pending response
        // and then received tokens.
        await Until(() => service.Results.Count == 2);

        Assert.Equal(LauncherRemoteState.SignedOut, service.Results[0].State);
        Assert.Equal(LauncherRemoteState.Fresh, service.Results[1].State);
        Assert.True(service.Account.IsSignedIn);
        Assert.Equal(Access, service.Sessions.Session?.AccessToken);
        // The launcher opens verification_uri_complete, the URI that already carries the user
        // code, rather than the bare verification_uri.
        Assert.Equal("https://localhost/launcher/connect?code=K7MQ-2XRP", Assert.Single(service.Opened).AbsoluteUri);
        Assert.Contains("GET me", service.Requests);
    }

    [Fact]
    public async Task Synchronization_AppliesTheSnapshotAndGatesTheLauncherOnTheProfile()
    {
        await using var service = await Service.StartAsync(signedIn: true);
        // With this flag set, the me response reports requires_profile_completion as true.
        service.ProfileRequired = true;
        var gate = new LauncherAccessGate();
        // As the shell observes each result.
        service.Account.SynchronizationCompleted += result =>
        {
            if (result.State == LauncherRemoteState.ProfileRequired) gate.Reset();
            gate.Observe(service.Account.IsSignedIn, service.Auth.CurrentSession,
                result.State == LauncherRemoteState.Fresh && result.Snapshot?.User?.RequiresProfileCompletion == false);
        };

        await service.Account.InitializeAsync();
        Assert.True(service.Account.IsProfileRequired);
        Assert.False(gate.CanUse(service.Account.IsSignedIn, service.Auth.CurrentSession));
        // "r2" is the revision from the dns/providers response, so the snapshot was applied to the
        // DNS catalog.
        Assert.Equal("r2", service.Dns.GetSnapshot().Revision);
        Assert.Equal("system", Assert.Single(service.Account.Notifications).Type);

        // Only the flag changes. The refresh re-reads me, and the second result unlocks the gate.
        service.ProfileRequired = false;
        service.Account.RefreshCommand.Execute(null);
        await Until(() => service.Results.Count == 2);

        Assert.False(service.Account.IsProfileRequired);
        Assert.True(gate.CanUse(service.Account.IsSignedIn, service.Auth.CurrentSession));
        // The cache keeps the documents of the last synchronization, which were fetched while
        // signed in.
        Assert.True(service.Cache.Documents?.Authenticated);
    }

    [Fact]
    public async Task SignOutCommand_EndsTheSessionAndClearsTheAccount()
    {
        await using var service = await Service.StartAsync(signedIn: true);
        await service.Account.InitializeAsync();
        Assert.Single(service.Account.Sessions);

        service.Account.SignOutCommand.Execute(null);
        // The first result is from initialization and the second from sign-out.
        await Until(() => service.Results.Count == 2);

        Assert.True(service.ShellCleared);
        Assert.Contains("POST auth/logout", service.Requests);
        Assert.Null(service.Sessions.Session);
        Assert.False(service.Account.IsSignedIn);
        Assert.Empty(service.Account.Sessions);
        Assert.Equal(LauncherRemoteState.SignedOut, service.Results[1].State);
        // After sign-out the cached documents are replaced by an unauthenticated set rather than
        // deleted.
        Assert.False(service.Cache.Documents?.Authenticated);
    }

    [Fact]
    public async Task SessionRevokeCommand_EndsTheOtherSession()
    {
        await using var service = await Service.StartAsync(signedIn: true);
        await service.Account.InitializeAsync();
        // The sessions response lists only the other device (current is false), so there is
        // exactly one entry.
        var other = Assert.Single(service.Account.Sessions);

        // The test confirms first, as a user would, then runs the revoke.
        other.IsConfirmed = true;
        other.RevokeCommand.Execute(null);
        // Waits for both the DELETE on the server and the row leaving its busy state, so the
        // asserts see the finished command.
        await Until(() => service.Requests.Contains("DELETE auth/sessions/" + OtherSession) && !other.IsBusy);

        Assert.False(other.HasError);
        // Once revoked, the row cannot be confirmed again.
        Assert.False(other.CanConfirm);
    }

    [Fact]
    public async Task InboxNotification_IsMarkedReadAndOpensTheWebsiteInbox()
    {
        await using var service = await Service.StartAsync(signedIn: true);
        await service.Account.InitializeAsync();
        var notification = Assert.Single(service.Account.Notifications);

        notification.MarkReadCommand.Execute(null);
        await Until(() => notification.IsRead);
        notification.OpenCommand.Execute(null);

        Assert.Contains($"PUT notifications/{NotificationId}/read", service.Requests);
        Assert.Equal("https://play.brirobex.com/account/notifications", Assert.Single(service.Opened).AbsoluteUri);
    }

    [Fact]
    public async Task ManagedService_AddsAndRemovesAMemberAndPreparesTheLanZone()
    {
        await using var service = await Service.StartAsync(signedIn: true);
        service.WithService = true;
        await service.Account.InitializeAsync();
        var instance = Assert.Single(service.Account.ServiceInstances);
        // The owner row (1234567890) is not removable, so the match is the other member,
        // 2345678901.
        var member = Assert.Single(instance.Members, item => item.CanRemove);

        instance.NewFriendId = "3456789012";
        instance.IsAddConfirmed = true;
        // The add, the removal and the LAN preparation are started without awaiting, so they may
        // run concurrently. The single Until below waits until all three busy flags have cleared.
        instance.AddMemberCommand.Execute(null);
        member.IsRemovalConfirmed = true;
        member.RemoveCommand.Execute(null);
        instance.PrepareLanCommand.Execute(null);
        await Until(() => !instance.IsMembershipBusy && !member.IsBusy && !instance.IsLanBusy);

        Assert.False(instance.HasMembershipError || member.HasError);
        Assert.Contains($"POST service-instances/{ServiceId}/members", service.Requests);
        Assert.Contains($"DELETE service-instances/{ServiceId}/members/2345678901", service.Requests);
        // The import delegate receives the credential reference from the service's
        // credential_references, matched by its ID.
        Assert.Equal(Guid.Parse(CredentialId), Assert.Single(service.Imported).Id);
    }

    [Fact]
    public async Task ManagedService_LanPreparationFailureOutlastsALanguageRefresh()
    {
        await using var service = await Service.StartAsync(signedIn: true);
        service.WithService = true;
        // The import delegate then throws IOException, so LAN preparation fails after the sync
        // data has loaded.
        service.ImportFails = true;
        await service.Account.InitializeAsync();
        var instance = Assert.Single(service.Account.ServiceInstances);

        instance.PrepareLanCommand.Execute(null);
        await Until(() => !instance.IsLanBusy && instance.HasLanMessage);
        var failure = instance.LanMessage;
        // Rebuilding localized text must keep the failure message instead of resetting LanMessage.
        instance.RefreshLocalization();

        Assert.Equal(new LocalizationService()["ManagedLanPrepareFailed"], failure);
        Assert.Equal(failure, instance.LanMessage);
    }

    /// <summary>
    /// Polls every 50 ms for up to 20 seconds. The closing assert re-evaluates the condition, so a
    /// timeout fails the test rather than continuing silently.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!condition() && DateTime.UtcNow < deadline) await Task.Delay(50);
        Assert.True(condition());
    }

    /// <summary>
    /// As the IExternalPortalLauncher, the fixture records opened URIs instead of launching
    /// anything.
    /// </summary>
    private sealed class Service : IAsyncDisposable, IExternalPortalLauncher
    {
        private LoopbackHttpsServer _server = null!;
        private LauncherHttpApiTransport _transport = null!;
        /// <summary>
        /// Counts device token polls: the first poll gets a 202 pending response and every later
        /// one gets tokens.
        /// </summary>
        private int _polls;

        public bool ProfileRequired { get; set; }
        public bool WithService { get; set; }
        public bool ImportFails { get; set; }
        public List<LauncherManagedCredentialReference> Imported { get; } = [];
        public bool ShellCleared { get; private set; }
        public List<string> Requests { get; } = [];
        public List<Uri> Opened { get; } = [];
        public List<LauncherCompositionResult> Results { get; } = [];
        public MemorySessionStore Sessions { get; } = new();
        public MemoryBootstrapCache Cache { get; } = new();
        public DnsProviderCatalog Dns { get; } = new();
        public LauncherAuthService Auth { get; private set; } = null!;
        public RemoteAccountViewModel Account { get; private set; } = null!;

        public static async Task<Service> StartAsync(bool signedIn)
        {
            var service = new Service();
            if (signedIn)
            {
                // Signed-in tests start with a session valid for one hour.
                service.Sessions.Session = new LauncherAuthTokens(Access, Refresh, DateTimeOffset.UtcNow.AddHours(1),
                    Guid.NewGuid(), false, new LauncherIdentity(1, UserId, "player", "Player", "en", 0, false));
            }

            // The server must run before the transport is created from it. One client serves the
            // auth service, the composition service and the view model.
            service._server = await LoopbackHttpsServer.StartAsync(service.HandleAsync);
            service._transport = service._server.CreateTransport();
            var client = new LauncherApiClient(service._transport, service._server.Options);
            service.Auth = new LauncherAuthService(client, service.Sessions);
            service.Account = new RemoteAccountViewModel(
                new LocalizationService(),
                service.Auth,
                new LauncherCompositionService(service.Auth, client, service.Cache),
                client,
                client,
                service.Dns,
                () => { },
                // Stands in for the main view model's import (WPF dispatcher, DPAPI-sealed key and tunnel stores).
                (_, credential, _) =>
                {
                    if (service.ImportFails) throw new IOException("import failed");
                    service.Imported.Add(credential);
                    return Task.CompletedTask;
                },
                _ =>
                {
                    service.ShellCleared = true;
                    return Task.CompletedTask;
                },
                service);
            // Every synchronization result is appended in order, so tests count results to know
            // when a command has finished.
            service.Account.SynchronizationCompleted += service.Results.Add;
            return service;
        }

        public void Open(Uri uri) => Opened.Add(uri);

        /// <summary>
        /// Disposal runs in reverse of creation: the view model and auth service first, then the
        /// transport, then the server.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            Account.Dispose();
            Auth.Dispose();
            _transport.Dispose();
            await _server.DisposeAsync();
        }

        private Task HandleAsync(HttpContext context)
        {
            // Every request is expected under "/api/v1/". The prefix is cut off, so route keys and
            // recorded entries are relative paths.
            var path = context.Request.Path.Value!["/api/v1/".Length..];
            // Handler calls can overlap, so appends to the shared list are locked.
            lock (Requests) Requests.Add(context.Request.Method + " " + path);
            // Arms are tried in order. The guarded token arm increments _polls only for token
            // requests, and unknown paths get 404 with null data.
            var (status, data) = path switch
            {
                "auth/device/request" => (200, $$"""
                    {"device_code":"{{DeviceCode}}","user_code":"K7MQ-2XRP","expires_in":600,"interval":3,
                    "verification_uri":"https://localhost/launcher/connect",
                    "verification_uri_complete":"https://localhost/launcher/connect?code=K7MQ-2XRP"}
                    """),
                "auth/device/token" when ++_polls == 1 =>
                    (202, """{"status":"authorization_pending","expires_in":590,"interval":3}"""),
                "auth/device/token" => (200, $$"""
                    {"token_type":"Bearer","access_token":"{{Access}}","refresh_token":"{{Refresh}}","expires_in":3600,
                    "session_id":"{{Guid.NewGuid()}}","requires_profile_completion":false,
                    "user":{"id":1,"public_id":"{{UserId}}","username":"player","name":"Player","locale":"en"} }
                    """),
                "auth/logout" => (200, """{"revoked":true}"""),
                "auth/sessions" => (200, $$"""
                    [{"id":"{{OtherSession}}","status":"active","device_name":"Office PC","current":false,
                    "created_at":"2026-01-02T03:04:05Z","can_revoke":true}]
                    """),
                "auth/sessions/" + OtherSession => (200, $$"""{"revoked":true,"session_id":"{{OtherSession}}"}"""),
                "devices/keys" => (200, "[]"),
                "launcher/capabilities" => (200, """
                    {"otp":true,"password":true,"password_recovery":true,"guest_catalog":true,
                    "chat_available":true,"voice_available":true,"currencies":["IRR"]}
                    """),
                "dns/providers" => (200, """
                    {"revision":"r2","providers":[{"id":"cloudflare","display_name":"Cloudflare","category":"standard",
                    "servers":["1.1.1.1"]}]}
                    """),
                "me" => (200, $$"""
                    {"id":1,"public_id":"{{UserId}}","username":"player","display_name":"Player","locale":"en",
                    "kyc_level":0,"requires_profile_completion":{{(ProfileRequired ? "true" : "false")}} }
                    """),
                "notifications/" + NotificationId + "/read" => (200, $$"""{"id":"{{NotificationId}}","is_read":true}"""),
                "notifications" => (200, $$"""
                    {"items":[{"id":"{{NotificationId}}","type":"system","title_fa":"خوش آمدید",
                    "title_en":"Welcome","body_fa":"","body_en":"","action_uri":"https://localhost/",
                    "published_at":null,"is_read":false}],"unread":1}
                    """),
                "feature-flags" => (200, "{}"),
                "launcher/sync" => (200, $$"""{"entitlements":[],"service_instances":[{{(WithService ? ServiceJson : "")}}]}"""),
                "service-instances/" + ServiceId + "/members" => (200, """{"friend_id":3456789012}"""),
                "service-instances/" + ServiceId + "/members/2345678901" => (200, """{"friend_id":2345678901}"""),
                "games" or "game-servers" or "downloads" or "downloads/authorized" or "news" or "community/links" =>
                    (200, "[]"),
                _ => (404, "null")
            };
            // Every payload, including errors, is wrapped in the {"data": ...} envelope.
            return LoopbackHttpsServer.Json(context, status, "{\"data\":" + data + "}");
        }
    }

    /// <summary>
    /// One active LAN service with an owner and one other member. Its single credential reference
    /// points at the zone that the LAN block lists as ready.
    /// </summary>
    private const string ServiceJson = $$"""
        {"id":"{{ServiceId}}","status":"active","seats":4,"active_seats":2,"expires_at":null,"product_slug":"lan",
        "display_name_fa":"سرویس","display_name_en":"Service",
        "usage":{"quota_bytes":null,"used_bytes":0,"remaining_bytes":null,"viewer_usage_bytes":0,"quota_status":"ok"},
        "owner":{"friend_id":1234567890,"name":"Player"},"server":{"display_name":"Frankfurt","region":"eu"},
        "membership":{"role":"owner","status":"active","joined_at":null},
        "members":[{"friend_id":1234567890,"name":"Player","role":"owner","status":"active","joined_at":null,"usage_bytes":0},
        {"friend_id":2345678901,"name":"Sara","role":"member","status":"active","joined_at":null,"usage_bytes":0}],
        "credential_references":[{"id":"{{CredentialId}}","status":"active","enforcement_state":"active","version":1,
        "expires_at":null,"zone_id":"{{ZoneId}}"}],
        "lan":{"display_name":"LAN","region":"eu","state":"ready","can_request_session":true,"reason":"","maximum_peers":8,
        "games":["minecraft"],"broadcast_capable":true,"internet_forwarding":false,
        "session":{"id":"8b0a4d5e-6f70-4182-9d2e-3f4a5b6c7d8e","state":"idle","desired_state":"disconnected",
        "expires_at":null,"last_heartbeat_at":null,"reason":""},
        "zones":[{"id":"{{ZoneId}}","label":"Zone A","region":"eu","state":"ready","reason":""}]} }
        """;

    /// <summary>
    /// The refresh lease is a throwaway MemoryStream, so disposing it releases nothing. Session
    /// state lives only in the property.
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

    /// <summary>
    /// Holds the last saved document set so tests can check whether it came from an authenticated
    /// sync.
    /// </summary>
    private sealed class MemoryBootstrapCache : ILauncherBootstrapCacheStore
    {
        public LauncherRawDocuments? Documents { get; private set; }

        public LauncherRawDocuments? Load() => Documents;

        public void Save(LauncherRawDocuments documents) => Documents = documents;

        public void Delete() => Documents = null;
    }
}
