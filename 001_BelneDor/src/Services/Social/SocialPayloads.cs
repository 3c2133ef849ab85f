namespace BelneDor.Services.Social;

/// <summary>
/// One profile badge — slug, display label, accent colour, and
/// a glyph the renderer can pin to a button.
/// </summary>
public sealed record SocialBadge(string Slug, string Label, string Color, string Icon)
{
    /// <summary>
    /// True when this badge is the verification tick. Keyed off the
    /// slug rather than the label.
    /// </summary>
    public bool IsVerified =>
        Slug is "verified" or "blue-tick";
}

/// <summary>
/// A compact playtime + last-played snapshot for one game, used in the
/// social profile card. <see cref="PlaytimeSeconds"/> and
/// <see cref="LastPlayedAt"/> are nullable so a missing value can be
/// told apart from zero.
/// </summary>
public sealed record SocialGameActivity(
    string Slug,
    string Name,
    Uri? IconUri,
    long? PlaytimeSeconds,
    long? VerifiedPlaytimeSeconds,
    long? LauncherPlaytimeSeconds,
    DateTimeOffset? LastPlayedAt,
    string PlaytimeSource,
    bool PlaytimeApproximate);
