using System.Security.Cryptography;
using BelneDor.Services.Social;
using BelneDor.Tests.Api;

namespace BelneDor.Tests.Social;

/// <summary>
/// The own-profile avatar upload after the file dialog and the crop (both WPF) have given a path.
/// </summary>
public sealed class ProfileAvatarUploadTests
{
    [Fact]
    public async Task TheChosenAvatarIsSentAsMultipartMediaAndTheUpdatedProfileComesBack()
    {
        using var workspace = WorkspaceDirectory.Create();
        var image = Path.Combine(workspace.Root, "avatar.png");
        // Random bytes make the upload comparable byte for byte. They are not a real PNG, so the
        // image/png type can only come from the file name.
        var bytes = RandomNumberGenerator.GetBytes(4096);
        File.WriteAllBytes(image, bytes);
        var me = Guid.NewGuid();
        var stored = Guid.NewGuid();
        (string Route, string? Type, byte[] Content)? received = null;
        await using var server = await LoopbackHttpsServer.StartAsync(async context =>
        {
            // The file is expected under the multipart field "media". If it is missing, the
            // handler throws.
            var media = (await context.Request.ReadFormAsync()).Files["media"]!;
            using var content = new MemoryStream();
            await media.CopyToAsync(content);
            received = (context.Request.Method + " " + context.Request.Path, media.ContentType, content.ToArray());
            await LoopbackHttpsServer.Json(context, 200, $$"""
                {"data":{"public_id":"{{me}}","username":"player","display_name":"Player",
                "avatar_url":"https://play.launcher.example/storage/social/{{me}}/avatar/{{stored}}.webp","cover_url":null,
                "joined_at":null,"badges":[],"games":[],"privacy":{"games_visible":true,"playtime_visible":true},
                "relationship":{"status":"none","friend":false,"blocked":false} } }
                """);
        });
        using var transport = server.CreateTransport();

        // The upload runs through the session wrapper, so the access token comes from
        // SignedInSession rather than a literal.
        var profile = await new SignedInSession().ExecuteAsync((accessToken, token) =>
            new LauncherSocialApi(transport).UploadProfileImageAsync("avatar", image, accessToken, token), CancellationToken.None);

        Assert.Equal(("POST /api/v1/social/me/avatar", "image/png"), (received?.Route, received?.Type));
        Assert.Equal(bytes, received?.Content);
        Assert.Equal(me, profile.PublicId);
        Assert.Equal($"https://play.launcher.example/storage/social/{me}/avatar/{stored}.png", profile.AvatarUri?.AbsoluteUri);
    }
}
