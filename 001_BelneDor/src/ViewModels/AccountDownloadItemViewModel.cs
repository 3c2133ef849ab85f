/*
 * Presents one download summary, passing version, trust state and artifact kind through unchanged.
 * DisplayNameEn is shown only when the UI is not Persian and it is non-blank; otherwise
 * DisplayNameFa is shown. RefreshLocalization re-announces the name after a language change.
 */
using BelneDor.Services;
using BelneDor.Services.Api;

namespace BelneDor.ViewModels;

public sealed class AccountDownloadItemViewModel : ObservableObject
{
    private readonly LauncherDownloadSummary _model;
    private readonly LocalizationService _localizer;

    internal AccountDownloadItemViewModel(LauncherDownloadSummary model, LocalizationService localizer)
    {
        _model = model;
        _localizer = localizer;
    }

    public string DisplayName => !_localizer.IsPersian && !string.IsNullOrWhiteSpace(_model.DisplayNameEn)
        ? _model.DisplayNameEn
        : _model.DisplayNameFa;

    public string Version => _model.Version;
    public LauncherDownloadTrustState TrustState => _model.TrustState;
    public LauncherDownloadArtifactKind ArtifactKind => _model.ArtifactKind;

    internal void RefreshLocalization()
    {
        OnPropertyChanged(nameof(DisplayName));
    }
}
