/*
 * Ties a gallery view model's preview loading and video playback to a cancellable lifetime owned
 * by the view. EnsureLifetime hands out one shared CancellationTokenSource. ResetLifetimeAndPlayer
 * cancels it when the data context changes, the view is hidden or it unloads. After each await, a
 * handler compares the captured lifetime, data context and selected media with the current ones,
 * and touches the player or reports a failure only if none has changed. _previewsLoaded keeps
 * repeated Loaded and visibility events from reloading until a reset or an error clears it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BelneDor.ViewModels;

namespace BelneDor.Views;

public partial class ManagedApplicationGalleryView : UserControl
{
    /// <summary>
    /// Shared by all operations still running; null after a reset and recreated on demand by
    /// EnsureLifetime.
    /// </summary>
    private CancellationTokenSource? _lifetime;
    /// <summary>
    /// Set before the await so that overlapping Loaded and visibility events don't start a second
    /// load; it stays true afterwards only if the model reports no preview error.
    /// </summary>
    private bool _previewsLoaded;

    public ManagedApplicationGalleryView()
    {
        this.InitializeComponent();
        Loaded += ViewLoaded;
        DataContextChanged += ViewDataContextChanged;
        IsVisibleChanged += ViewVisibilityChanged;
    }

    private async void ViewLoaded(object sender, RoutedEventArgs e)
    {
        await LoadCurrentPreviewAsync();
    }

    private async void ViewDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // The old model is told that playback stopped here, because ReleaseVideoPlayer inside the
        // reset only sees the new DataContext.
        if (e.OldValue is ManagedApplicationGalleryViewModel oldModel)
        {
            oldModel.SetVideoPlaying(false);
        }
        ResetLifetimeAndPlayer();
        // If the view isn't shown yet, the Loaded or visibility handler loads later instead.
        if (IsLoaded && IsVisible)
        {
            await LoadCurrentPreviewAsync();
        }
    }

    private async void ViewVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Hiding cancels pending work and stops the video; showing again reloads, because the
        // reset cleared _previewsLoaded.
        if (!IsVisible)
        {
            ResetLifetimeAndPlayer();
            return;
        }
        if (IsLoaded)
        {
            await LoadCurrentPreviewAsync();
        }
    }

    private async Task LoadCurrentPreviewAsync()
    {
        if (_previewsLoaded || DataContext is not ManagedApplicationGalleryViewModel model)
        {
            return;
        }

        var lifetime = EnsureLifetime();
        _previewsLoaded = true;
        try
        {
            await model.LoadPreviewAssetsAsync(lifetime.Token);
            // If a reset or a context change happened during the await, the flag belongs to the
            // newer lifetime and is left alone.
            if (ReferenceEquals(_lifetime, lifetime) && ReferenceEquals(DataContext, model))
            {
                _previewsLoaded = !model.HasPreviewError;
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            // Clearing the flag lets the next Loaded or visibility event retry.
            if (ReferenceEquals(_lifetime, lifetime)) _previewsLoaded = false;
        }
        catch
        {
            if (ReferenceEquals(_lifetime, lifetime) && ReferenceEquals(DataContext, model))
            {
                model.ReportPreviewFailure();
                _previewsLoaded = false;
            }
        }
    }

    private async void PlayVideoClicked(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ManagedApplicationGalleryViewModel model ||
            model.SelectedMedia is not { IsVideo: true } selected)
        {
            return;
        }

        var lifetime = EnsureLifetime();
        try
        {
            await model.PrepareSelectedVideoAsync(lifetime.Token);
            // Playback starts only if nothing changed while preparing; for example, clicking
            // another thumbnail mid-await changes SelectedMedia, and this click is dropped.
            if (!ReferenceEquals(_lifetime, lifetime) ||
                !ReferenceEquals(DataContext, model) ||
                !ReferenceEquals(model.SelectedMedia, selected)) return;
            var source = selected.PlaybackSource;
            if (source is null) return;
            VideoPlayer.Source = source;
            VideoPlayer.Visibility = Visibility.Visible;
            model.SetVideoPlaying(true);
            VideoPlayer.Play();
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
        catch
        {
            if (ReferenceEquals(_lifetime, lifetime) &&
                ReferenceEquals(DataContext, model) &&
                ReferenceEquals(model.SelectedMedia, selected))
            {
                ReleaseVideoPlayer();
                model.ReportPlaybackFailure();
            }
        }
    }

    private void PauseVideoClicked(object sender, RoutedEventArgs e)
    {
        VideoPlayer.Pause();
        if (DataContext is ManagedApplicationGalleryViewModel model)
        {
            model.SetVideoPlaying(false);
        }
    }

    private async void ThumbnailClicked(object sender, RoutedEventArgs e)
    {
        // Stops the current video so it doesn't keep playing under the newly selected item.
        ReleaseVideoPlayer();
        if (DataContext is not ManagedApplicationGalleryViewModel model) return;
        // The clicked thumbnail is selected first, so the previews loaded below are its own.
        model.SelectMediaCommand.Execute((sender as FrameworkElement)?.DataContext);
        // Unlike the other loads, this one leaves _previewsLoaded as it is.
        var lifetime = EnsureLifetime();
        try
        {
            await model.LoadPreviewAssetsAsync(lifetime.Token);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
        catch
        {
            if (ReferenceEquals(DataContext, model))
            {
                model.ReportPreviewFailure();
            }
        }
    }

    private async void RetryPreviewClicked(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ManagedApplicationGalleryViewModel model) return;
        // The reset nulls _lifetime, so EnsureLifetime below always creates a fresh source for the
        // retry.
        ResetLifetimeAndPlayer();
        var lifetime = EnsureLifetime();
        _previewsLoaded = true;
        try
        {
            await model.LoadPreviewAssetsAsync(lifetime.Token);
            if (ReferenceEquals(_lifetime, lifetime) && ReferenceEquals(DataContext, model))
            {
                _previewsLoaded = !model.HasPreviewError;
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            if (ReferenceEquals(_lifetime, lifetime)) _previewsLoaded = false;
        }
        catch
        {
            if (ReferenceEquals(_lifetime, lifetime) && ReferenceEquals(DataContext, model))
            {
                model.ReportPreviewFailure();
                _previewsLoaded = false;
            }
        }
    }

    private void VideoEnded(object sender, RoutedEventArgs e)
    {
        ReleaseVideoPlayer();
    }

    private void VideoFailed(object sender, ExceptionRoutedEventArgs e)
    {
        ReleaseVideoPlayer();
        if (DataContext is ManagedApplicationGalleryViewModel model)
        {
            model.ReportPlaybackFailure();
        }
    }

    /// <summary>
    /// Returns the live source, or disposes a cancelled one and replaces it; callers keep the
    /// returned instance to compare with _lifetime after awaiting.
    /// </summary>
    private CancellationTokenSource EnsureLifetime()
    {
        if (_lifetime is { IsCancellationRequested: false }) return _lifetime;
        _lifetime?.Dispose();
        _lifetime = new CancellationTokenSource();
        return _lifetime;
    }

    private void ResetLifetimeAndPlayer()
    {
        // The source is detached before Cancel, so any code that observes the cancellation already
        // sees a different _lifetime and skips its state updates.
        var lifetime = Interlocked.Exchange(ref _lifetime, null);
        lifetime?.Cancel();
        lifetime?.Dispose();
        _previewsLoaded = false;
        ReleaseVideoPlayer();
    }

    /// <summary>
    /// Also clears the model's playing flag, so video end, failure and reset all leave the model
    /// consistent.
    /// </summary>
    private void ReleaseVideoPlayer()
    {
        if (DataContext is ManagedApplicationGalleryViewModel model)
        {
            model.SetVideoPlaying(false);
        }
        VideoPlayer.Stop();
        VideoPlayer.Source = null;
        VideoPlayer.Visibility = Visibility.Collapsed;
    }

    private void ViewUnloaded(object sender, RoutedEventArgs e)
    {
        ResetLifetimeAndPlayer();
    }
}
