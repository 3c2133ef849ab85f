using BelneDor.Services;

namespace BelneDor.Tests.Routes;

public sealed class RouteTargetTests
{
    private const string Link = "vless://3f2504e0-4f89-41d3-9a0c-0305e82c3301@proxy.example.com:443?security=tls&sni=proxy.example.com";

    private static (WorkspaceDirectory Workspace, TargetCatalogService Catalog) Layout()
    {
        var workspace = WorkspaceDirectory.Create();
        // Two Discord versions, where 1.0.10 must win over 1.0.9. An ordinal string comparison
        // would pick 1.0.9.
        File.WriteAllBytes(Path.Combine(workspace.Path("local/Discord/app-1.0.9"), "Discord.exe"), [1]);
        File.WriteAllBytes(Path.Combine(workspace.Path("local/Discord/app-1.0.10"), "Discord.exe"), [1]);
        File.WriteAllBytes(Path.Combine(workspace.Path("x86/Steam"), "steam.exe"), [1]);
        // Every other special folder maps to "roaming", which stays empty.
        return (workspace, new TargetCatalogService(folder => Path.Combine(workspace.Root, folder switch
        {
            Environment.SpecialFolder.LocalApplicationData => "local",
            Environment.SpecialFolder.ProgramFilesX86 => "x86",
            _ => "roaming"
        })));
    }

    [Fact]
    public void InstalledTargetsAreFoundInTheirFolders()
    {
        var (workspace, catalog) = Layout();
        using (workspace)
        {
            var found = catalog.Discover().ToDictionary(target => target.Definition.Id, target => target.ExecutablePath);

            Assert.Equal(Path.Combine(workspace.Root, "local/Discord/app-1.0.10/Discord.exe"), found["discord"]);
            Assert.Equal(Path.Combine(workspace.Root, "x86/Steam/steam.exe"), found["steam"]);
            // Targets that are not installed are still listed, with a null path.
            Assert.Null(found["telegram"]);
            Assert.Null(found["cs2"]);
        }
    }

    [Fact]
    public async Task ActivationStartsTheCoreAndStopAllTurnsItOff()
    {
        var (workspace, catalog) = Layout();
        using (workspace)
        {
            var service = new TargetActivationService(() => Link);
            var states = new List<NetworkCoreState>();
            service.CoreStateChanged += (_, state) => states.Add(state);
            var discord = catalog.Discover().Single(target => target.Definition.Id == "discord");

            // The pinned Core is not shipped here, so activation ends at its verification.
            var error = await Assert.ThrowsAsync<TargetActivationException>(() => service.ActivateAsync(discord));
            await service.StopAllAsync();

            Assert.Equal("beshkan_core_missing", error.Code);
            // A failed Core verification reports Starting and then Error; the Offline comes from
            // StopAllAsync.
            Assert.Equal([NetworkCoreState.Starting, NetworkCoreState.Error, NetworkCoreState.Offline], states);
        }
    }

    /// <summary>
    /// Cases in order: not installed; Steam still waiting on TUN; no profile link; a VLESS link
    /// without security=tls.
    /// </summary>
    [Theory]
    [InlineData("telegram", Link, "not_installed")]
    [InlineData("steam", Link, "tun_pending")]
    [InlineData("discord", null, "no_profile")]
    [InlineData("discord", "vless://3f2504e0-4f89-41d3-9a0c-0305e82c3301@proxy.example.com:443", "insecure_vless")]
    public async Task ActivationRefusesWhatItCannotRoute(string id, string? link, string code)
    {
        var (workspace, catalog) = Layout();
        using (workspace)
        {
            var service = new TargetActivationService(() => link);
            var target = catalog.Discover().Single(item => item.Definition.Id == id);

            var error = await Assert.ThrowsAsync<TargetActivationException>(() => service.ActivateAsync(target));

            Assert.Equal(code, error.Code);
            // Each refusal happens before the Core starts, so the state never leaves Offline.
            Assert.Equal(NetworkCoreState.Offline, service.CoreState);
        }
    }
}
