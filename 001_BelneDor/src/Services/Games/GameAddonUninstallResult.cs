/*
 * Immutable record holding two strings, a game slug and recovery path, compared by value.
 */
namespace BelneDor.Services.Games;

public sealed record GameAddonUninstallResult(string GameSlug, string RecoveryPath);
