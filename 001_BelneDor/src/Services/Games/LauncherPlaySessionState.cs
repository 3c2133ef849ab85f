namespace BelneDor.Services.Games;

/// <summary>A token-free signed play session and its authoritative state for display and reporting.</summary>
public sealed record LauncherPlaySessionState(
    Guid Id,
    string Status,
    int Sequence,
    string GameSlug);
