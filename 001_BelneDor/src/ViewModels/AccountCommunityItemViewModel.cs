/*
 * Wraps one community summary for a list row, picking Persian or English text through the
 * localizer and exposing an open command that runs the caller's callback and ignores the command
 * parameter. Name and Description are computed on each read, so after a language switch
 * RefreshLocalization must raise their change events.
 */
using BelneDor.Services;
using BelneDor.Services.Api;

namespace BelneDor.ViewModels;

public sealed class AccountCommunityItemViewModel : ObservableObject
{
    private readonly LauncherCommunitySummary _model;
    private readonly LocalizationService _localizer;

    internal AccountCommunityItemViewModel(
        LauncherCommunitySummary model,
        LocalizationService localizer,
        Action openSafeCommunityPage)
    {
        _model = model;
        _localizer = localizer;
        OpenCommand = new(_ => openSafeCommunityPage());
    }

    public string Type => _model.Type;

    public string Name => Localized(_model.NameFa, _model.NameEn);

    /// <summary>
    /// A null Persian description becomes an empty string, so the Persian fallback never yields
    /// null.
    /// </summary>
    public string Description => Localized(_model.DescriptionFa ?? string.Empty, _model.DescriptionEn);

    public RelayCommand OpenCommand { get; }

    internal void RefreshLocalization()
    {
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(Description));
    }

    /// <summary>
    /// English is used only when the UI is not Persian and the English text is non-blank; e.g. an
    /// English UI with a blank NameEn still shows NameFa.
    /// </summary>
    private string Localized(string persian, string english) =>
        !_localizer.IsPersian && !string.IsNullOrWhiteSpace(english) ? english : persian;
}
