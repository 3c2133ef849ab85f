/*
 * Orders library items for display by a sort mode that a delegate supplies on every comparison, so
 * a change of mode applies on the next sort. Ties fall back to the display name and then the slug.
 */
using System.Collections;

namespace BelneDor.ViewModels;

internal sealed class GameLibraryPresentationComparer : IComparer
{
    private readonly Func<string> _mode;

    public GameLibraryPresentationComparer(Func<string> mode)
    {
        _mode = mode;
    }

    public int Compare(object? left, object? right)
    {
        if (ReferenceEquals(left, right))
        {
            return 0;
        }

        if (left is not ILibraryPresentationItem leftItem)
        {
            return -1;
        }

        if (right is not ILibraryPresentationItem rightItem)
        {
            return 1;
        }

        // The playtime and recent modes sort in descending order by swapping the operands. In
        // recent mode, Nullable.Compare ranks null lowest, so items that have never been played
        // come last. Any other mode puts ready items first and orders those by playtime, while two
        // non-ready items count as tied.
        int comparison = _mode() switch
        {
            "playtime" => rightItem.PlaytimeSeconds.CompareTo(leftItem.PlaytimeSeconds),
            "recent" => Nullable.Compare(rightItem.LastPlayedAt, leftItem.LastPlayedAt),
            "name" => StringComparer.CurrentCultureIgnoreCase.Compare(leftItem.DisplayName, rightItem.DisplayName),
            _ => rightItem.ReadyForLibrarySort.CompareTo(leftItem.ReadyForLibrarySort) is var readyComparison && readyComparison != 0
                ? readyComparison
                : leftItem.ReadyForLibrarySort ? rightItem.PlaytimeSeconds.CompareTo(leftItem.PlaytimeSeconds) : 0
        };

        if (comparison == 0)
        {
            comparison = StringComparer.CurrentCultureIgnoreCase.Compare(leftItem.DisplayName, rightItem.DisplayName);
        }

        // An ordinal slug comparison keeps the order fixed when two names differ only by case or
        // culture.
        return comparison == 0
            ? StringComparer.Ordinal.Compare(leftItem.Slug, rightItem.Slug)
            : comparison;
    }
}
