namespace BelneDor.ViewModels;

/// <summary>What GameLibraryPresentationComparer sorts a library or catalog item by.</summary>
public interface ILibraryPresentationItem
{
    string Slug { get; }
    string DisplayName { get; }
    bool ReadyForLibrarySort { get; }
    long PlaytimeSeconds { get; }
    DateTimeOffset? LastPlayedAt { get; }
}
