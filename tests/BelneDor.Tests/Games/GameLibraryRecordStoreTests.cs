using BelneDor.Services.Games;

namespace BelneDor.Tests.Games;

public sealed class GameLibraryRecordStoreTests
{
    [Fact]
    public void Saved_records_are_read_back_by_a_new_store()
    {
        using var workspace = WorkspaceDirectory.Create();
        var path = Path.Combine(workspace.Root, "game-library.json");
        var record = new InstalledGameRecord(1, "openfront", Guid.NewGuid(), new string('a', 64), "1.2.0",
            "openfront/OpenFront.exe", DateTimeOffset.UtcNow, ManagedLibraryRoot: workspace.Path("library"));

        new JsonGameLibraryRecordStore(path).Save([record]);

        // A second store instance, so the records must come from the file rather than from the
        // first store.
        Assert.Equal([record], new JsonGameLibraryRecordStore(path).Load());
    }

    [Fact]
    public void A_damaged_registry_is_refused_rather_than_read_as_empty()
    {
        using var workspace = WorkspaceDirectory.Create();
        var path = Path.Combine(workspace.Root, "game-library.json");
        // Well-formed JSON whose slug "../x" names a path outside its folder. The whole file is
        // refused rather than loaded as an empty library.
        File.WriteAllText(path, "{\"Schema\":1,\"Games\":[{\"Schema\":1,\"GameSlug\":\"../x\"}]}");

        var error = Assert.Throws<GameLibraryException>(() => new JsonGameLibraryRecordStore(path).Load());

        Assert.Equal("game_registry_corrupt", error.Code);
    }
}
