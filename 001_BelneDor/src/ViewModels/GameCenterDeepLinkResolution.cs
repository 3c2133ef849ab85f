/*
 * Result of a resolved deep link; either the game slug or the server ID may be null.
 */
namespace BelneDor.ViewModels;

internal sealed record GameCenterDeepLinkResolution(string? GameSlug, string? ServerId);
