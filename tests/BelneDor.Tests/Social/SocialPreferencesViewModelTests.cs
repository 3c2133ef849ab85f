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
        Assert.True(saved["game_invites"]!.GetValue<bool>());
        Assert.Equal("private", saved["presence_visibility"]!.GetValue<string>());
        Assert.True(state.TryGetCurrent(session.SessionId!.Value, out var current));
        Assert.False(current.Notifications.FriendOnline);
    }
}
