/*
 * Runs the AmbientMotion storyboard from the control's resources only while ShouldAnimate
 * approves, and pauses it otherwise. Loaded hooks the owning window's activation and state events,
 * and Unloaded unhooks them and removes the storyboard. Those events, visibility changes,
 * IsAnimationEnabled and SetWindowActive all lead to UpdateMotionState, which begins the
 * storyboard once and then resumes or pauses it.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace BelneDor.Controls;

/// <summary>
/// Ambient light layer whose storyboard runs only while its window is active,
/// visible and not minimized.
/// </summary>
public partial class AmbientBackdrop
{
    public static readonly DependencyProperty IsAnimationEnabledProperty =
        DependencyProperty.Register(
            nameof(IsAnimationEnabled),
            typeof(bool),
            typeof(AmbientBackdrop),
            new PropertyMetadata(true, OnMotionSettingChanged));

    private Storyboard? _motion;
    /// <summary>
    /// Set by the first Begin and cleared by StopMotion. It chooses Begin over Resume, and it keeps
    /// Pause from running before Begin.
    /// </summary>
    private bool _isStoryboardBegun;
    /// <summary>
    /// Starts true, so motion can run before any caller reports activity.
    /// </summary>
    private bool _isWindowActive = true;
    private Window? _owner;

    public AmbientBackdrop()
    {
        InitializeComponent();
        Loaded += LoadedBackdrop;
        Unloaded += UnloadedBackdrop;
        IsVisibleChanged += (_, _) => UpdateMotionState();
    }

    public bool IsAnimationEnabled
    {
        get => (bool)GetValue(IsAnimationEnabledProperty);
        set => SetValue(IsAnimationEnabledProperty, value);
    }

    public void SetWindowActive(bool isActive)
    {
        _isWindowActive = isActive;
        UpdateMotionState();
    }

    private static void OnMotionSettingChanged(
        DependencyObject target,
        DependencyPropertyChangedEventArgs args) =>
        ((AmbientBackdrop)target).UpdateMotionState();

    /// <summary>
    /// Every input must favour motion: rendering tier 0 or disabled client-area animations block it
    /// even when the control is enabled, active and visible.
    /// </summary>
    internal static bool ShouldAnimate(
        bool enabled,
        bool active,
        bool visible,
        bool minimized,
        int renderingTier,
        bool systemAnimations) =>
        enabled && active && visible && !minimized && renderingTier > 0 && systemAnimations;

    private void LoadedBackdrop(object sender, RoutedEventArgs args)
    {
        // Drops the handlers from an earlier load, so a reloaded control isn't subscribed twice.
        DetachOwner();
        _owner = Window.GetWindow(this);
        if (_owner is not null)
        {
            _owner.Activated += OwnerStateChanged;
            _owner.Deactivated += OwnerStateChanged;
            _owner.StateChanged += OwnerStateChanged;
        }

        UpdateMotionState();
    }

    private void UnloadedBackdrop(object sender, RoutedEventArgs args)
    {
        DetachOwner();
        StopMotion();
    }

    private void OwnerStateChanged(object? sender, EventArgs args) => UpdateMotionState();

    private void DetachOwner()
    {
        if (_owner is null)
        {
            return;
        }

        _owner.Activated -= OwnerStateChanged;
        _owner.Deactivated -= OwnerStateChanged;
        _owner.StateChanged -= OwnerStateChanged;
        _owner = null;
    }

    private void UpdateMotionState()
    {
        if (!IsLoaded)
        {
            return;
        }

        // Without an owner, only the SetWindowActive flag counts and the window reads as not
        // minimized. The rendering tier sits in the high word of RenderCapability.Tier, hence the
        // shift by 16.
        var shouldAnimate = ShouldAnimate(
            IsAnimationEnabled,
            _isWindowActive && (_owner?.IsActive ?? true),
            IsVisible,
            _owner?.WindowState == WindowState.Minimized,
            RenderCapability.Tier >> 16,
            SystemParameters.ClientAreaAnimation);

        _motion ??= (Storyboard)Resources["AmbientMotion"];
        if (shouldAnimate)
        {
            if (!_isStoryboardBegun)
            {
                // isControllable must be true for the later Pause, Resume and Remove calls to
                // reach this storyboard.
                _motion.Begin(this, HandoffBehavior.Compose, isControllable: true);
                _isStoryboardBegun = true;
            }
            else
            {
                _motion.Resume(this);
            }
        }
        else if (_isStoryboardBegun)
        {
            _motion.Pause(this);
        }
    }

    private void StopMotion()
    {
        if (!_isStoryboardBegun || _motion is null)
        {
            return;
        }

        _motion.Remove(this);
        _isStoryboardBegun = false;
    }
}
