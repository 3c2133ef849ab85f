/*
 * Adapts a managed application media record for display, choosing Persian or English labels and
 * text by the flag given at construction. It also holds a resolved local file URI for the asset. A
 * video item takes its preview from its Poster item's resolved source and its playback from its
 * own. SetResolvedSource validates and stores the URI and raises change notices. A poster
 * resolving later does not notify the video, so RefreshPosterPreview re-announces the video's
 * preview.
 */
using BelneDor.Services.Api;

namespace BelneDor.ViewModels;

public sealed class ManagedApplicationMediaItemViewModel : ObservableObject
{
    private readonly bool _isPersian;
    private Uri? _resolvedSource;

    internal ManagedApplicationMediaItemViewModel(
        LauncherManagedApplicationMedia model,
        bool isPersian)
    {
        Model = model;
        _isPersian = isPersian;
    }

    internal LauncherManagedApplicationMedia Model { get; }

    /// <summary>
    /// Read only by video items, which show the poster's resolved source as their preview; setting
    /// or resolving it raises nothing here.
    /// </summary>
    internal ManagedApplicationMediaItemViewModel? Poster { get; set; }

    public Guid Id => Model.Id;

    public string Kind => Model.Kind;

    public string Role => Model.Role;

    public bool IsVideo => Model.Kind == "video";

    public bool IsImage => Model.Kind == "image";

    public bool IsFeatured => Model.IsFeatured;

    public string TypeLabel => _isPersian
        ? IsVideo ? "ویدئو" : "تصویر"
        : IsVideo ? "Video" : "Image";

    public string RoleLabel => _isPersian
        ? Model.Role switch
        {
            "icon" => "آیکون",
            "cover" => "کاور",
            "background" => "پس‌زمینه",
            "poster" => "پوستر",
            "trailer" => "تریلر",
            _ => "گالری"
        }
        : Model.Role switch
        {
            "icon" => "Icon",
            "cover" => "Cover",
            "background" => "Background",
            "poster" => "Poster",
            "trailer" => "Trailer",
            _ => "Gallery"
        };

    /// <summary>
    /// Videos use the caption and images the alt text in the chosen language; missing text yields
    /// an empty string.
    /// </summary>
    public string AccessibleText => (_isPersian
        ? IsVideo ? Model.CaptionFa : Model.AltFa
        : IsVideo ? Model.CaptionEn : Model.AltEn) ?? string.Empty;

    public string Caption => AccessibleText;

    public string Dimensions => $"{Model.Width} × {Model.Height}";

    public string Duration
    {
        get
        {
            if (Model.DurationMilliseconds is not { } milliseconds)
            {
                return string.Empty;
            }

            var duration = TimeSpan.FromMilliseconds(milliseconds);
            // Durations of an hour or more keep hours: 3,725,000 ms gives "1:02:05", while 95,000
            // ms gives "1:35".
            return duration.ToString(milliseconds >= 60 * 60 * 1000
                ? @"h\:mm\:ss"
                : @"m\:ss");
        }
    }

    public bool HasDuration => Model.DurationMilliseconds is not null;

    public bool HasPreview => PreviewSource is not null;

    public Uri? PreviewSource => IsVideo
        ? Poster?._resolvedSource
        : _resolvedSource;

    public Uri? PlaybackSource => IsVideo ? _resolvedSource : null;

    internal void SetResolvedSource(Uri? source)
    {
        // Null is accepted and clears the source; any other URI must be an absolute file URI with
        // no query or fragment and a fully qualified local path.
        if (source is not null && (
            !source.IsAbsoluteUri ||
            !source.IsFile ||
            source.Query.Length != 0 ||
            source.Fragment.Length != 0 ||
            !Path.IsPathFullyQualified(source.LocalPath)))
        {
            throw new LauncherApiException(
                "invalid_managed_application_media_asset");
        }

        // The notice is raised under PlaybackSource, which reads this field directly; the preview
        // notices follow only when SetProperty reports a change.
        if (SetProperty(ref _resolvedSource, source, nameof(PlaybackSource)))
        {
            OnPropertyChanged(nameof(PreviewSource));
            OnPropertyChanged(nameof(HasPreview));
        }
    }

    internal void RefreshPosterPreview()
    {
        // Images derive their preview from their own source, which SetResolvedSource already
        // announces.
        if (!IsVideo)
        {
            return;
        }

        OnPropertyChanged(nameof(PreviewSource));
        OnPropertyChanged(nameof(HasPreview));
    }
}
