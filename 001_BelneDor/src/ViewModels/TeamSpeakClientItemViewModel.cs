/*
 * List entry for a TeamSpeak client choice: either one detected installation or, when the
 * installation is null, the automatic entry with a localized label. The label is rebuilt on every
 * read, so RefreshLocalization only has to raise a change notification.
 */
using System.ComponentModel;
using BelneDor.Services;

namespace BelneDor.ViewModels;

/// <summary>
/// View model item for a detected TeamSpeak client.
/// </summary>
public sealed class TeamSpeakClientItemViewModel : ObservableObject
{
    private readonly LocalizationService _localizer;

    public TeamSpeakClientItemViewModel(
        LocalizationService localizer,
        TeamSpeakClientInstallation? installation)
    {
        _localizer = localizer;
        Installation = installation;
    }

    public TeamSpeakClientInstallation? Installation { get; }
    public bool IsAutomatic => Installation is null;

    public string DisplayLabel
    {
        get
        {
            if (Installation is null)
            {
                return _localizer["VoiceAutoClient"];
            }

            // A default Generation adds no suffix; any other value is shown by its integer, so a
            // value of 5 gives "Name · TS5".
            var generation = Installation.Generation == default
                ? string.Empty
                : $"TS{(int)Installation.Generation}";

            return generation.Length == 0
                ? Installation.DisplayName
                : $"{Installation.DisplayName} · {generation}";
        }
    }

    /// <summary>
    /// Returns the same label, so text-based displays of the item match the bound label.
    /// </summary>
    public override string ToString() => DisplayLabel;

    public void RefreshLocalization()
    {
        OnPropertyChanged(nameof(DisplayLabel));
    }
}
