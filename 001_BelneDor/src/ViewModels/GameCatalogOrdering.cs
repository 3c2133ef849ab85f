/*
 * Sorts catalog items with the "dayz" and "openfront" slugs pinned first, then by install count
 * descending with negative counts treated as zero, then by slug in ordinal order to break ties.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelneDor.ViewModels;

internal static class GameCatalogOrdering
{
    internal static IOrderedEnumerable<T> Order<T>(
        IEnumerable<T> items,
        Func<T, string> slug,
        Func<T, long> authoritativeInstallCount) =>
        items
            .OrderBy(item => Priority(slug(item)))
            .ThenByDescending(item => Math.Max(0L, authoritativeInstallCount(item)))
            .ThenBy(item => slug(item), StringComparer.Ordinal);

    /// <summary>
    /// A null or unlisted slug gets 2, so it sorts after both pinned slugs.
    /// </summary>
    private static int Priority(string? slug) => slug switch
    {
        "dayz" => 0,
        "openfront" => 1,
        _ => 2
    };
}
