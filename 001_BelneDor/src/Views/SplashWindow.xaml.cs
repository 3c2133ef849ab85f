/*
 * Shows startup progress as numbered phases and, on failure, swaps to a panel where the user picks
 * Retry or Exit. ShowFailureAsync hands the caller a task that those buttons complete. The window
 * cancels every close attempt until CloseForLaunch or CloseForExit runs. The spinner storyboard
 * from resources runs only when the caller enables motion and the system client-area animation
 * setting is on.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace BelneDor.Views;

public partial class SplashWindow : Window
{
    private readonly System.Windows.Media.Animation.Storyboard _spinner;
    /// <summary>
    /// Replaced on each ShowFailureAsync call and null before the first one, so Retry or Exit
    /// clicks before any failure do nothing.
    /// </summary>
    private TaskCompletionSource<bool>? _failureDecision;
    /// <summary>
    /// Set only by the two Close methods; PreventUnintendedClose cancels every other close request.
    /// </summary>
    private bool _allowClose;
    private bool _motionEnabled = true;

    public SplashWindow()
    {
        InitializeComponent();
        _spinner = (System.Windows.Media.Animation.Storyboard)Resources["SpinnerMotion"];
        // ApplyMotionState returns early until the window is loaded, so a SetMotionEnabled call
        // made before load is applied here.
        Loaded += (_, _) => ApplyMotionState();
        Closing += PreventUnintendedClose;
    }

    public void ApplyLocalization(Services.LocalizationService localizer)
    {
        FlowDirection = localizer.FlowDirection;
        TaglineText.Text = localizer["ProductTagline"];
        HeadlineText.Text = localizer["StartupHeadline"];
        DescriptionText.Text = localizer["StartupDescription"];
        BootModeText.Text = localizer["StartupBootMode"];
        RetryButton.Content = localizer["StartupRetry"];
        ExitButton.Content = localizer["StartupExit"];
    }

    public void SetMotionEnabled(bool enabled)
    {
        _motionEnabled = enabled;
        SplashBackdrop.IsAnimationEnabled = enabled;
        ApplyMotionState();
    }

    public void ShowPhase(int current, int total, string label, string detail)
    {
        FailurePanel.Visibility = Visibility.Collapsed;
        PhasePanel.Visibility = Visibility.Visible;
        PhaseLabelText.Text = label;
        PhaseDetailText.Text = detail;
        // For example, current 3 and total 12 give "03 / 12"; the invariant culture keeps the
        // digits unlocalized.
        PhaseCounterText.Text = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{current:00} / {total:00}");
    }

    public Task<bool> ShowFailureAsync(string title, string detail)
    {
        PhasePanel.Visibility = Visibility.Collapsed;
        FailurePanel.Visibility = Visibility.Visible;
        FailureTitleText.Text = title;
        FailureDetailText.Text = detail;
        // RunContinuationsAsynchronously keeps the caller's await continuation from running inline
        // inside the click handler; an earlier unanswered task is dropped and stays pending.
        _failureDecision = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        return _failureDecision.Task;
    }

    public void CloseForLaunch()
    {
        _allowClose = true;
        Close();
    }

    public void CloseForExit()
    {
        _allowClose = true;
        Close();
    }

    private void ApplyMotionState()
    {
        if (!IsLoaded)
        {
            return;
        }

        if (_motionEnabled && SystemParameters.ClientAreaAnimation)
        {
            // The storyboard is begun as controllable so that Remove can stop it later;
            // SnapshotAndReplace restarts it cleanly on repeated calls.
            _spinner.Begin(this, HandoffBehavior.SnapshotAndReplace, isControllable: true);
        }
        else
        {
            _spinner.Remove(this);
        }
    }

    private void PreventUnintendedClose(object? sender, CancelEventArgs e)
    {
        if (!_allowClose)
        {
            e.Cancel = true;
        }
    }

    private void WindowMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            DragMove();
        }
    }

    /// <summary>
    /// TrySetResult makes any click after the first decision a no-op.
    /// </summary>
    private void RetryClick(object sender, RoutedEventArgs e) => _failureDecision?.TrySetResult(true);
    private void ExitClick(object sender, RoutedEventArgs e) => _failureDecision?.TrySetResult(false);
}
