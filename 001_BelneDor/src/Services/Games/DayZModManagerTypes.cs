/*
 * Records describing a DayZ server's mod state: a snapshot combining manifest, installation and
 * per-mod inspections, a live catalog of a server's launch descriptor and downloads, operation
 * progress, and a coded exception. The snapshot derives readiness and action counts from each
 * mod's health and the retired-mod count.
 */
using BelneDor.Core.Distribution;
using BelneDor.Core.Games;

namespace BelneDor.Services.Games;

public sealed record DayZModManagerSnapshot(
    VerifiedServerModSet? Manifest,
    GameServerInstallationInspection Installation,
    IReadOnlyList<DayZModInspection> Mods,
    string? BuildErrorCode = null,
    DayZModTrustMode TrustMode = DayZModTrustMode.Verified,
    int RetiredModCount = 0,
    ManagedGameLaunchDescriptor? LaunchDescriptor = null,
    string? LaunchCatalogFingerprint = null)
{
    /// <summary>
    /// Requires at least one mod or a launch descriptor, so an empty mod list is still ready when a
    /// descriptor exists.
    /// </summary>
    public bool IsReady => Installation.IsReady &&
                           BuildErrorCode is null &&
                           (Mods.Count > 0 || LaunchDescriptor is not null) &&
                           RetiredModCount == 0 &&
                           Mods.All(mod => mod.IsReady);

    /// <summary>
    /// Retired mods are not in Mods, so they are added separately; for example, two unready mods
    /// plus one retired gives 3.
    /// </summary>
    public int RequiredActionCount => Mods.Count(mod => !mod.IsReady) + RetiredModCount;

    /// <summary>
    /// Corrupt mods need repair rather than an update, so only RepairModCount counts them.
    /// </summary>
    public bool RequiresUpdate => RetiredModCount > 0 ||
                                  Mods.Any(mod => mod.Health is DayZModHealth.Missing or DayZModHealth.Outdated);

    public int NewModCount => Mods.Count(mod => mod.Health == DayZModHealth.Missing);
    public int UpdatedModCount => Mods.Count(mod => mod.Health == DayZModHealth.Outdated);
    public int RepairModCount => Mods.Count(mod => mod.Health == DayZModHealth.Corrupt);
    public bool IsOperatorTrusted => TrustMode == DayZModTrustMode.OperatorTrusted;
}

public sealed record DayZModLiveCatalog(
    Guid ServerId,
    ManagedGameLaunchDescriptor Descriptor,
    IReadOnlyList<Services.Api.LauncherDownloadSummary> Downloads);

public sealed record DayZModOperationProgress(
    DayZModOperationStage Stage,
    string? ModSlug,
    int CompletedMods,
    int TotalMods,
    long BytesTransferred,
    long TotalBytes,
    double Percent);

/// <summary>
/// The code is passed to the base class, so it is also the exception message.
/// </summary>
public sealed class DayZModManagerException(string code, Exception? innerException = null)
    : Exception(code, innerException)
{
    public string Code { get; } = code;
}
