/*
 * Represents one choice in a game target picker: either a specific target card or, when none is
 * given, automatic detection shown under a localized name. RefreshLocalization re-announces
 * DisplayName so bound text re-reads that name.
 */
using BelneDor.Services;

namespace BelneDor.ViewModels;

public sealed class GameTargetChoiceViewModel : ObservableObject
{
    private readonly LocalizationService _localizer;

    public GameTargetChoiceViewModel(LocalizationService localizer, TargetCardViewModel? target)
    {
        _localizer = localizer;
        Target = target;
    }

    public TargetCardViewModel? Target { get; }

    public string DisplayName => Target?.DisplayName ?? _localizer["BoosterAutoDetect"];

    public bool IsAutomatic => Target == null;

    public override string ToString() => DisplayName;

    public void RefreshLocalization()
    {
        OnPropertyChanged(nameof(DisplayName));
    }
}
