using System.Globalization;
using BelneDor.Services.Games;

namespace BelneDor.ViewModels;

public sealed partial class DayZModManagerViewModel
{
    /// <summary>
    /// Fills the detail lines from one progress report: the mod being worked on, the mod counter,
    /// bytes of the current download, and speed with the remaining time once a rate is measured.
    /// </summary>
    private void RefreshProgressDetails(DayZModOperationProgress progress, DayZModTransferSnapshot telemetry)
    {
        var item = progress.ModSlug is null
            ? null
            : Volatile.Read(ref _modItems).FirstOrDefault(mod => string.Equals(mod.Slug, progress.ModSlug, StringComparison.Ordinal));
        CurrentModLabel = item?.DisplayName ?? progress.ModSlug ?? string.Empty;
        ModCounterLabel = progress.TotalMods > 0
            ? string.Format(CultureInfo.CurrentCulture, _localizer["DayZModsModCounter"], progress.CompletedMods, progress.TotalMods)
            : string.Empty;
        HasOperationDetails = CurrentModLabel.Length > 0 || ModCounterLabel.Length > 0;
        HasTransferDetails = progress.Stage == DayZModOperationStage.Downloading && progress.TotalBytes > 0;
        TransferLabel = HasTransferDetails
            ? $"{FormatTransferBytes(progress.BytesTransferred)} / {FormatTransferBytes(progress.TotalBytes)}"
            : string.Empty;
        HasMeasuredTransferRate = HasTransferDetails && telemetry.BytesPerSecond is > 0;
        SpeedEtaLabel = HasMeasuredTransferRate
            ? $"{FormatTransferBytes((long)telemetry.BytesPerSecond!.Value)}/s" +
              (telemetry.EstimatedRemaining is { } remaining ? " · " + FormatDuration(remaining) : string.Empty)
            : string.Empty;
        HasSpeedDetails = SpeedEtaLabel.Length > 0;
    }
}
