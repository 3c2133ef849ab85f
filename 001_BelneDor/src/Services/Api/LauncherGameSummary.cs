/*
 * Immutable record describing one game for the launcher; the trailing fields default to null, zero
 * or false when left out.
 */
namespace BelneDor.Services.Api;

public sealed record LauncherGameSummary(
    long Id,
    string Slug,
    string NameFa,
    string NameEn,
    string? IconPath,
    string? ExecutableHint,
    string? BackgroundPath = null,
    string? PlayMode = null,
    string? BrowserPlayPath = null,
    long InstallCount = 0L,
    int? OnlinePlayers = null,
    bool OnlinePlayersComplete = false);
