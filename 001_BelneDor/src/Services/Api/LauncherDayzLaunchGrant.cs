/*
 * Holds a one-use DayZ launch grant whose text form hides the secret and identity.
 */
namespace BelneDor.Services.Api;

public sealed record LauncherDayzLaunchGrant(
    Guid GrantId,
    string Secret,
    Guid ServerId,
    string SteamId,
    DateTimeOffset ExpiresAt)
{
    public override string ToString() => "DayZ one-use launch grant (secret and identity redacted)";
}
