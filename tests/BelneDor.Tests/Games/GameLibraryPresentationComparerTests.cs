using BelneDor.ViewModels;

namespace BelneDor.Tests.Games;

public sealed class GameLibraryPresentationComparerTests
{
    private sealed record Item(string Slug, string DisplayName, bool ReadyForLibrarySort, long PlaytimeSeconds,
        DateTimeOffset? LastPlayedAt) : ILibraryPresentationItem;

    /// <summary>
    /// Values are spread so each mode yields a different order. Playtime runs 900, 500, 100, 0, and
    /// alpha has never been played.
    /// </summary>
    private static readonly Item[] Items =
    [
        new("zeta", "Zeta", false, 900, new DateTimeOffset(2025, 1, 3, 0, 0, 0, TimeSpan.Zero)),
        new("alpha", "Alpha", true, 100, null),
        new("beta", "Beta", true, 500, new DateTimeOffset(2025, 1, 1, 0, 0, 0, TimeSpan.Zero)),
        new("gamma", "Gamma", false, 0, new DateTimeOffset(2025, 1, 2, 0, 0, 0, TimeSpan.Zero)),
    ];

    [Theory]
    [InlineData("ready", "beta,alpha,gamma,zeta")]
    [InlineData("playtime", "zeta,beta,alpha,gamma")]
    [InlineData("recent", "zeta,gamma,beta,alpha")]
    [InlineData("name", "alpha,beta,gamma,zeta")]
    public void Orders_items_by_the_current_mode(string mode, string expected)
    {
        var comparer = new GameLibraryPresentationComparer(() => mode);

        // Items are cast to object because the comparer's Compare is adapted through
        // Comparer<object>.
        var ordered = Items.OrderBy(item => (object)item, Comparer<object>.Create(comparer.Compare)).Select(item => item.Slug);

        Assert.Equal(expected.Split(','), ordered);
    }
}
