using System.Collections.ObjectModel;
using BelneDor.Services.Api;

namespace BelneDor.ViewModels;

/// <summary>
/// One catalog title with its images and videos, its ratings and recent reviews, and its library
/// action. Media files are resolved to local files before they are shown.
/// </summary>
public sealed class ManagedApplicationGalleryViewModel : ObservableObject
{
    private readonly LauncherManagedApplication _application;
    private readonly bool _isPersian;
    private readonly IManagedApplicationMediaAssetResolver? _assets;
    private readonly LauncherAuthService? _auth;
    private readonly ILauncherGameCommunityApi? _community;
    private ManagedApplicationMediaItemViewModel? _selectedMedia;
    private bool _hasPreviewError;
    private bool _hasPlaybackError;
    private bool _isVideoPlaying;
    private bool _isInLibrary;
    private string _ratingLabel = string.Empty;

    public ManagedApplicationGalleryViewModel(
        LauncherManagedApplication application,
        bool isPersian,
        IManagedApplicationMediaAssetResolver? assets,
        Action? openManagedRoutes,
        LauncherAuthService? auth = null,
        ILauncherGameCommunityApi? communityApi = null,
        bool isInLibrary = false,
        Func<bool>? toggleLibrary = null)
    {
        _application = application;
        _isPersian = isPersian;
        _assets = assets;
        _auth = auth;
        _community = communityApi;
        _isInLibrary = isInLibrary;
        // OrderByDescending on a bool puts featured items first; SortOrder then orders items
        // within each group.
        var items = application.Media
            .OrderByDescending(item => item.IsFeatured).ThenBy(item => item.SortOrder)
            .Select(item => new ManagedApplicationMediaItemViewModel(item, isPersian)).ToArray();
        foreach (var item in items)
        {
            // The poster is another item of this same gallery, matched by id. It stays null when
            // no media item has that id.
            item.Poster = items.FirstOrDefault(poster => poster.Id == item.Model.PosterMediaId);
            MediaItems.Add(item);
        }
        // After the ordering, this is a featured item whenever one exists. It is null when the
        // title has no media.
        _selectedMedia = MediaItems.FirstOrDefault();
        SelectMediaCommand = new RelayCommand(parameter =>
        {
            // Parameters that are not items of this gallery are ignored.
            if (parameter is ManagedApplicationMediaItemViewModel item && MediaItems.Contains(item)) SelectedMedia = item;
        });
        OpenManagedRoutesCommand = new RelayCommand(_ => openManagedRoutes?.Invoke(), _ => openManagedRoutes is not null);
        ToggleLibraryCommand = new RelayCommand(_ =>
        {
            // The command only ever sets IsInLibrary to true, and only when the callback reports
            // success.
            if (toggleLibrary?.Invoke() == true) IsInLibrary = true;
        }, _ => toggleLibrary is not null);
    }

    public Guid ApplicationId => _application.Id;
    public string Slug => _application.Slug;
    public string Name => _isPersian ? _application.NameFa : _application.NameEn;
    public string Description => _isPersian ? _application.LongDescriptionFa : _application.LongDescriptionEn;
    public string ShortDescription => _isPersian ? _application.ShortDescriptionFa : _application.ShortDescriptionEn;
    public ObservableCollection<ManagedApplicationMediaItemViewModel> MediaItems { get; } = new();
    public ObservableCollection<ManagedGameCommentItemViewModel> Comments { get; } = new();
    public RelayCommand SelectMediaCommand { get; }
    public RelayCommand OpenManagedRoutesCommand { get; }
    public RelayCommand ToggleLibraryCommand { get; }

    /// <summary>The first image resolved for the card, the icon or cover when there is one.</summary>
    public Uri? CardImage => MediaItems.Where(item => item.IsImage && item.HasPreview)
        .OrderByDescending(item => item.Role is "icon" or "cover").Select(item => item.PreviewSource).FirstOrDefault();

    public ManagedApplicationMediaItemViewModel? SelectedMedia
    {
        get => _selectedMedia;
        set
        {
            // The playback error is cleared only when the selection actually changes.
            if (!SetProperty(ref _selectedMedia, value)) return;
            HasPlaybackError = false;
        }
    }

    public bool IsInLibrary
    {
        get => _isInLibrary;
        private set => SetProperty(ref _isInLibrary, value);
    }

    public bool HasPreviewError
    {
        get => _hasPreviewError;
        private set => SetProperty(ref _hasPreviewError, value);
    }

    public bool HasPlaybackError
    {
        get => _hasPlaybackError;
        private set => SetProperty(ref _hasPlaybackError, value);
    }

    public bool IsVideoPlaying
    {
        get => _isVideoPlaying;
        private set => SetProperty(ref _isVideoPlaying, value);
    }

    public string RatingLabel
    {
        get => _ratingLabel;
        private set => SetProperty(ref _ratingLabel, value);
    }

    /// <summary>Resolves the card image only.</summary>
    internal async Task LoadCardAssetsAsync(CancellationToken cancellationToken)
    {
        // Only the first icon or cover image is resolved. When there is none, CardImage can still
        // come from images resolved earlier.
        foreach (var item in MediaItems.Where(item => item.IsImage && item.Role is "icon" or "cover").Take(1))
            await ResolveAsync(item, cancellationToken);
        // CardImage is computed, so its change must be raised by hand.
        OnPropertyChanged(nameof(CardImage));
    }

    /// <summary>Resolves the selected item's preview: an image itself, or a video's poster.</summary>
    internal async Task LoadPreviewAssetsAsync(CancellationToken cancellationToken)
    {
        HasPreviewError = false;
        // A video shows its poster. A video without a poster has nothing to preview and raises no
        // error.
        var preview = SelectedMedia is { IsVideo: true } video ? video.Poster : SelectedMedia;
        if (preview is not null && !preview.HasPreview) await ResolveAsync(preview, cancellationToken);
        // This runs after resolving, so a selected video picks up its poster's new source.
        SelectedMedia?.RefreshPosterPreview();
        // The flag is raised whenever nothing could be resolved, including when there is no
        // resolver.
        if (preview is not null && !preview.HasPreview) HasPreviewError = true;
        OnPropertyChanged(nameof(CardImage));
    }

    internal async Task PrepareSelectedVideoAsync(CancellationToken cancellationToken)
    {
        if (SelectedMedia is not { IsVideo: true } video) return;
        HasPlaybackError = false;
        if (video.PlaybackSource is null) await ResolveAsync(video, cancellationToken);
        if (video.PlaybackSource is null) HasPlaybackError = true;
    }

    internal void ReportPreviewFailure() => HasPreviewError = true;

    internal void ReportPlaybackFailure()
    {
        IsVideoPlaying = false;
        HasPlaybackError = true;
    }

    internal void SetVideoPlaying(bool playing) => IsVideoPlaying = playing;

    /// <summary>Loads ratings and recent reviews; the viewer's own rating when signed in.</summary>
    internal async Task RefreshCommunityAsync()
    {
        // Ratings and reviews are only loaded for titles of type "game".
        if (_community is null || _application.Type != "game") return;
        try
        {
            // Signed in, the member snapshot is fetched through an authorized call. Otherwise the
            // public one is used, and that call cannot be cancelled.
            var snapshot = _auth?.IsSignedIn == true
                ? await _auth.ExecuteAuthorizedAsync((access, token) => _community.GetMemberAsync(Slug, access, token))
                : await _community.GetPublicAsync(Slug, CancellationToken.None);
            // For example, an average of 4.26 over 1234 ratings shows "★ 4.3 / 5 (1,234)", with
            // the current culture's separators.
            RatingLabel = snapshot.Rating.Average is { } average
                ? $"★ {average:0.0} / 5 ({snapshot.Rating.Count:N0})"
                : _isPersian ? "★ بدون امتیاز" : "★ No ratings";
            // Reviews are replaced only after a successful fetch. On an API failure the previous
            // list stays.
            Comments.Clear();
            foreach (var comment in snapshot.Comments) Comments.Add(new ManagedGameCommentItemViewModel(comment, _isPersian));
        }
        catch (LauncherApiException)
        {
            RatingLabel = _isPersian ? "★ نظرها در دسترس نیست" : "★ Reviews unavailable";
        }
    }

    private async Task ResolveAsync(ManagedApplicationMediaItemViewModel item, CancellationToken cancellationToken)
    {
        // Without a resolver the item keeps no source, so callers flag a preview or playback
        // error.
        if (_assets is null) return;
        item.SetResolvedSource(await _assets.ResolveLocalAssetAsync(ApplicationId, item.Model, cancellationToken));
        // A resolved image may be the poster of videos, so those videos refresh their poster
        // preview.
        foreach (var video in MediaItems.Where(video => ReferenceEquals(video.Poster, item))) video.RefreshPosterPreview();
    }
}
