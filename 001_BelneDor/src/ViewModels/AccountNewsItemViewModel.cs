/*
 * Wraps one news summary for the account list. The title and published date follow the current
 * language, and the open command runs the caller's callback. A missing category becomes an empty
 * string. After a language switch, RefreshLocalization must be called so Title and PublishedLabel
 * are read again; no other property here depends on language.
 */
using BelneDor.Services;
using BelneDor.Services.Api;
using BelneDor.Services.Commerce;

namespace BelneDor.ViewModels;

public sealed class AccountNewsItemViewModel : ObservableObject
{
    private readonly LauncherNewsSummary _model;
    private readonly LocalizationService _localizer;

    internal AccountNewsItemViewModel(LauncherNewsSummary model, LocalizationService localizer, Action openSafeNewsPage)
    {
        _model = model;
        _localizer = localizer;
        OpenCommand = new(_ => openSafeNewsPage());
    }

    public string Slug => _model.Slug;
    public string Title => !_localizer.IsPersian && !string.IsNullOrWhiteSpace(_model.TitleEn)
        ? _model.TitleEn
        : _model.TitleFa;
    public string Category => _model.Category ?? string.Empty;
    public string PublishedLabel => CommerceUiDisplay.FormatDate(_model.PublishedAt, _localizer.IsPersian);
    public bool IsPinned => _model.IsPinned;
    public RelayCommand OpenCommand { get; }

    internal void RefreshLocalization()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(PublishedLabel));
    }
}
