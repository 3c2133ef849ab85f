/*
 * Wraps one DayZ mod inspection result for display, passing the mod's order, slug, folder,
 * version, size, health and error code straight through as read-only properties. The display name
 * and health label are looked up through the localization service each time they are read. After a
 * language switch, RefreshLocalization raises change notifications for the name and labels so
 * bound views read them again.
 */
using BelneDor.Services;
using BelneDor.Services.Games;

namespace BelneDor.ViewModels;

public sealed class DayZModItemViewModel : ObservableObject
{
    private readonly LocalizationService localizer;
    private readonly DayZModInspection inspection;

    public DayZModItemViewModel(
        LocalizationService localizer,
        DayZModInspection inspection)
    {
        this.localizer = localizer;
        this.inspection = inspection;
    }

    public int Order => this.inspection.Mod.Order;

    public string Slug => this.inspection.Mod.Slug;

    public string Folder => this.inspection.Mod.Folder;

    public string Version => this.inspection.Mod.Version;

    public DayZModHealth Health => this.inspection.Health;

    /// <summary>
    /// Only one of these four flags can be true at a time, because each compares Health against a
    /// single value.
    /// </summary>
    public bool IsReady => Health == DayZModHealth.Ready;
    public bool IsMissing => Health == DayZModHealth.Missing;
    public bool IsOutdated => Health == DayZModHealth.Outdated;
    public bool IsCorrupt => Health == DayZModHealth.Corrupt;

    public string DisplayName => this.localizer.IsPersian
        ? this.inspection.Mod.DisplayNameFa
        : this.inspection.Mod.DisplayNameEn;

    /// <summary>
    /// Any health value other than Ready, Missing or Outdated falls back to the corrupt label key.
    /// </summary>
    public string HealthLabel => this.localizer[Health switch
    {
        DayZModHealth.Ready => "DayZModsHealthReady",
        DayZModHealth.Missing => "DayZModsHealthMissing",
        DayZModHealth.Outdated => "DayZModsHealthOutdated",
        _ => "DayZModsHealthCorrupt"
    }];

    public string SizeLabel => FormatBytes(this.inspection.Mod.ArchiveSizeBytes);

    public long ArchiveSizeBytes => this.inspection.Mod.ArchiveSizeBytes;

    public string? ErrorCode => this.inspection.ErrorCode;

    internal void RefreshLocalization()
    {
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(HealthLabel));
        OnPropertyChanged(nameof(SizeLabel));
    }

    /// <summary>
    /// Sizes of 1 GiB or more print in GB and everything smaller prints in MB, even very small
    /// archives: 524288 bytes is 0.5 MiB and shows as "0.5 MB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        const double KiB = 1024.0;
        const double MiB = KiB * 1024.0;
        const double GiB = MiB * 1024.0;

        return bytes >= GiB
            ? $"{bytes / GiB:0.##} GB"
            : $"{bytes / MiB:0.##} MB";
    }
}
