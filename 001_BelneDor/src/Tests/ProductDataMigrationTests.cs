/*
 * Checks the legacy data migration in temporary directories. One test migrates a small tree and
 * checks exact file contents, the completion marker and that the source remains. The other checks
 * that a file already in the destination is not replaced.
 */
using BelneDor.Services;

namespace BelneDor.Tests;

public sealed class ProductDataMigrationTests
{
    [Fact]
    public async Task MigrationCopiesLegacyDataExactlyAndPublishesCompletionMarker()
    {
        using var workspace = WorkspaceDirectory.Create();
        var source = workspace.Path("BelneDor");
        var destination = workspace.Path("PS Play");
        // Builds 65,537 bytes of a repeating 0 to 250 pattern, so a truncated or shifted copy
        // fails the byte comparison.
        var expectedDatabaseBytes = Enumerable.Range(0, 65_537)
            .Select(value => (byte)(value % 251))
            .ToArray();

        await File.WriteAllBytesAsync(Path.Combine(source, "belnedor.db"), expectedDatabaseBytes);
        await File.WriteAllTextAsync(Path.Combine(source, "options.json"), "{\"license\":\"kept\"}");
        Directory.CreateDirectory(Path.Combine(source, "resource-packs", "BP_Example"));
        await File.WriteAllTextAsync(
            Path.Combine(source, "resource-packs", "BP_Example", "manifest.json"),
            "{\"name\":\"Example\"}");

        ProductDataMigration.MigrateLegacyData(source, destination);

        var migratedDatabaseBytes = await File.ReadAllBytesAsync(Path.Combine(destination, "belnedor.db"));
        Assert.Equal(expectedDatabaseBytes, migratedDatabaseBytes);
        Assert.Equal(
            "{\"license\":\"kept\"}",
            await File.ReadAllTextAsync(Path.Combine(destination, "options.json")));
        // The marker name is written out here, so renaming the constant in ProductDataMigration
        // breaks this assertion.
        Assert.True(File.Exists(Path.Combine(destination, ".belnedor-migration-v1.complete")));
        Assert.True(Directory.Exists(source), "The legacy directory is retained until ownership is explicit.");
    }

    [Fact]
    public async Task MigrationPreservesExistingDestinationFiles()
    {
        using var workspace = WorkspaceDirectory.Create();
        var source = workspace.Path("BelneDor");
        var destination = workspace.Path("PS Play");
        Directory.CreateDirectory(source);
        Directory.CreateDirectory(destination);
        await File.WriteAllTextAsync(Path.Combine(source, "options.json"), "{\"source\":true}");
        // The destination already holds options.json, so CopyFileAtomically must return early and
        // keep the destination's content.
        await File.WriteAllTextAsync(Path.Combine(destination, "options.json"), "{\"destination\":true}");

        ProductDataMigration.MigrateLegacyData(source, destination);

        Assert.Equal(
            "{\"destination\":true}",
            await File.ReadAllTextAsync(Path.Combine(destination, "options.json")));
    }
}
