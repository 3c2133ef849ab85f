/*
 * Defines a filter option record and a non-generic comparer that orders server rows for a sorted
 * view. Servers of one hard-coded slug are pinned first in catalogue order; the rest follow a sort
 * mode that is read on every comparison.
 */
using System;
using System.Collections;

namespace BelneDor.ViewModels;

public sealed record GameServerFilterOption(string Code, string Label);

internal sealed class GameServerItemComparer : IComparer
{
    /// <summary>
    /// Read as a delegate, so changing the mode needs only a re-sort, not a new comparer.
    /// </summary>
    private readonly Func<string> sortMode;
    public GameServerItemComparer(Func<string> sortMode) { this.sortMode = sortMode; }

    public int Compare(object? left, object? right)
    {
        if (ReferenceEquals(left, right)) return 0;
        // Objects that are not server items sort before items.
        if (left is not GameServerItemViewModel a) return -1;
        if (right is not GameServerItemViewModel b) return 1;
        var dayzA = string.Equals(a.GameSlug, "dayz", StringComparison.Ordinal);
        var dayzB = string.Equals(b.GameSlug, "dayz", StringComparison.Ordinal);
        // Example: if only b has the pinned slug, true.CompareTo(false) returns 1, so b sorts
        // first.
        if (dayzA != dayzB) return dayzB.CompareTo(dayzA);
        if (dayzA) return a.CatalogPosition.CompareTo(b.CatalogPosition);
        var primary = sortMode() switch
        {
            "ping" => CompareNullableLatency(a.LatencyMilliseconds, b.LatencyMilliseconds),
            "players" => Nullable.Compare(b.Players, a.Players),
            "recent" => Nullable.Compare(b.LastLaunchedAt, a.LastLaunchedAt),
            "name" => StringComparer.CurrentCultureIgnoreCase.Compare(a.Name, b.Name),
            _ => CompareRecommended(a, b)
        };
        // Name breaks ties, so equal keys still give a stable visible order.
        return primary == 0 ? StringComparer.CurrentCultureIgnoreCase.Compare(a.Name, b.Name) : primary;
    }

    private static int CompareRecommended(GameServerItemViewModel a, GameServerItemViewModel b)
    {
        // Favourites first, then online servers, then lower latency.
        var favorite = b.IsFavorite.CompareTo(a.IsFavorite);
        if (favorite != 0) return favorite;
        var online = b.IsOnline.CompareTo(a.IsOnline);
        return online != 0 ? online : CompareNullableLatency(a.LatencyMilliseconds, b.LatencyMilliseconds);
    }

    private static int CompareNullableLatency(int? left, int? right)
    {
        if (left is null && right is null) return 0;
        // Unknown latency sorts after any measured value.
        return left is null ? 1 : right is null ? -1 : left.Value.CompareTo(right.Value);
    }
}
