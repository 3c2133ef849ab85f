using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using BelneDor.Services;
using BelneDor.Services.Social;
using BelneDor.Tests.Api;
using BelneDor.ViewModels;

namespace BelneDor.Tests.Social;

public sealed class SocialPreferencesViewModelTests
{
    [Fact]
    public async Task PreferencesAreLoadedEditedAndSaved()
    {
        JsonObject? saved = null;
        await using var server = await LoopbackHttpsServer.StartAsync(async context =>
        {
            if (context.Request.Method == "GET")
            {
                await LoopbackHttpsServer.Json(context, 200, SignedInSession.PreferencesJson("friends", true));
                return;
            }

            // The server stores the flat body and answers with it in the nested shape.
            saved = (await JsonNode.ParseAsync(context.Request.Body))!.AsObject();
            var privacy = new JsonObject();
            var notifications = new JsonObject();
            // Names ending in "_visibility" go back under privacy and the rest under
            // notifications. For example, "presence_visibility" goes to privacy and
            // "friend_online" to notifications.
            foreach (var (name, value) in saved)
            {
                (name.EndsWith("_visibility", StringComparison.Ordinal) ? privacy : notifications)[name] = value!.DeepClone();
            }

            await LoopbackHttpsServer.Json(context, 200,
                new JsonObject { ["data"] = new JsonObject { ["privacy"] = privacy, ["notifications"] = notifications } }.ToJsonString());
        });
        using var transport = server.CreateTransport();
        var session = new SignedInSession();
        using var state = new SocialPreferenceState(session, new LauncherSocialRealtimeApi(transport));
        using var viewModel = new SocialPreferencesViewModel(new LocalizationService(), state);

        await viewModel.InitializeAsync();
        Assert.True(viewModel.FriendOnline);
        Assert.Equal(SocialVisibility.Friends, viewModel.PresenceVisibility);

        viewModel.FriendOnline = false;
        viewModel.PresenceVisibility = SocialVisibility.Private;
        Assert.True(viewModel.SaveCommand.CanExecute(null));
        await viewModel.SaveAsync();

        Assert.False(viewModel.HasError);
        Assert.False(viewModel.HasChanges);
        Assert.False(saved!["friend_online"]!.GetValue<bool>());
        // Untouched fields are still sent, so game_invites keeps the true it was loaded with.
        Assert.True(saved["game_invites"]!.GetValue<bool>());
        Assert.Equal("private", saved["presence_visibility"]!.GetValue<string>());
        // The saved reply is also kept in the shared state for this session.
        Assert.True(state.TryGetCurrent(session.SessionId!.Value, out var current));
        Assert.False(current.Notifications.FriendOnline);
    }

    [Fact]
    public async Task AChangeRaisedOnAnotherThreadReloadsOnTheViewModelsContext()
    {
        await using var server = await LoopbackHttpsServer.StartAsync(context =>
            LoopbackHttpsServer.Json(context, 200, SignedInSession.PreferencesJson("friends", context.Request.Method == "GET")));
        using var transport = server.CreateTransport();
        var session = new SignedInSession();
        using var state = new SocialPreferenceState(session, new LauncherSocialRealtimeApi(transport));
        var uiContext = new QueuedContext();
        var previous = SynchronizationContext.Current;
        // The view model is built while the queued context is current, so it captures that
        // context. The previous context is restored straight after.
        SynchronizationContext.SetSynchronizationContext(uiContext);
        using var viewModel = new SocialPreferencesViewModel(new LocalizationService(), state);
        SynchronizationContext.SetSynchronizationContext(previous);
        await viewModel.InitializeAsync();
        var threads = new ConcurrentBag<int>();
        viewModel.PropertyChanged += (_, _) => threads.Add(Environment.CurrentManagedThreadId);

        // The save completes, and raises the change, on a worker thread.
        var loaded = await state.EnsureCurrentAsync(CancellationToken.None);
        // Twelve false values match the twelve notification fields in PreferencesJson.
        var silenced = loaded with { Notifications = new(false, false, false, false, false, false, false, false, false, false, false, false) };
        await Task.Run(() => state.UpdateAsync(silenced, CancellationToken.None));
        // No property change may reach the view model's handlers on the worker thread. The reload
        // waits in the queue instead.
        Assert.Empty(threads);

        // Running the one posted callback under the captured context stands in for the UI thread
        // pumping its queue.
        var (callback, argument) = Assert.Single(uiContext.Posted);
        SynchronizationContext.SetSynchronizationContext(uiContext);
        try { callback(argument); }
        finally { SynchronizationContext.SetSynchronizationContext(previous); }
        Assert.False(viewModel.FriendOnline);
        // Every change raised while reloading arrives on this test's thread.
        Assert.All(threads, id => Assert.Equal(Environment.CurrentManagedThreadId, id));
    }

    private sealed class QueuedContext : SynchronizationContext
    {
        public ConcurrentQueue<(SendOrPostCallback Callback, object? State)> Posted { get; } = new();

        public override void Post(SendOrPostCallback d, object? state) => Posted.Enqueue((d, state));
    }
}
