/*
 * Blocks use of the launcher until a required update is installed or the update policy no longer
 * demands one. When the gate has no release, the primary button re-runs the policy check through
 * the supplied delegate. When it has a release, the coordinator downloads it while the window
 * shows progress, speed and time remaining, then launches the installer. _state, changed only
 * through TransitionTo, decides which buttons are enabled and makes the primary button ignore
 * clicks while work is running. The caller awaits WaitForOutcomeAsync for PolicyCleared,
 * InstallerLaunched or Exit, and every close attempt is cancelled until Complete has run.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using BelneDor.Core.Distribution;
using BelneDor.Services;
using BelneDor.Services.Downloads;
using BelneDor.Services.Updates;

namespace BelneDor.Views;

public partial class UpdateRequiredWindow : Window
{
    private readonly LocalizationService _localizer;
    private readonly LauncherBuildInfo _build;
    private readonly LauncherUpdateCoordinator _coordinator;
    /// <summary>
    /// Re-evaluates the update policy; RecheckAsync passes it a token that cancels after 40
    /// seconds.
    /// </summary>
    private readonly Func<CancellationToken, Task<LauncherUpdateGateResult>> _recheck;
    /// <summary>
    /// Completed only through Complete via TrySetResult, so the first outcome wins and later ones
    /// are ignored.
    /// </summary>
    private readonly TaskCompletionSource<UpdateRequiredWindowOutcome> _completion =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Replaced by each recheck that does not return Proceed; whether Release is null decides if
    /// the primary button rechecks or downloads.
    /// </summary>
    private LauncherUpdateGateResult _gate;
    /// <summary>
    /// There is one source per download attempt; Pause and Exit cancel it, and the next attempt
    /// disposes it.
    /// </summary>
    private CancellationTokenSource? _operation;
    /// <summary>
    /// Recreated for every attempt so that speed and estimates from a paused or failed attempt do
    /// not carry over.
    /// </summary>
    private UpdateTransferTelemetry _transferTelemetry = new();
    private bool _allowClose;
    private UpdateWindowState _state = UpdateWindowState.AwaitingPolicy;

    public UpdateRequiredWindow(
        LocalizationService localizer,
        LauncherBuildInfo build,
        LauncherUpdateGateResult gate,
        LauncherUpdateCoordinator coordinator,
        Func<CancellationToken, Task<LauncherUpdateGateResult>> recheck,
        bool motionEnabled)
    {
        InitializeComponent();
        _localizer = localizer;
        _build = build;
        _gate = gate;
        _coordinator = coordinator;
        _recheck = recheck;
        FlowDirection = localizer.FlowDirection;
        Backdrop.IsAnimationEnabled = motionEnabled;
        Closing += PreventClose;
        ApplyStaticLocalization();
        // RenderGate sets the real starting state, overwriting the AwaitingPolicy default.
        RenderGate();
    }

    public Task<UpdateRequiredWindowOutcome> WaitForOutcomeAsync() => _completion.Task;

    internal UpdateWindowState CurrentState => _state;

    private void ApplyStaticLocalization()
    {
        RequiredBadgeText.Text = _localizer["UpdateRequiredBadge"];
        TitleText.Text = _localizer["UpdateRequiredTitle"];
        VersionCaptionText.Text = _localizer["UpdateVersionCaption"];
        ProgressLabelText.Text = _localizer["UpdateProgressReady"];
        ExitButton.Content = _localizer["UpdateExit"];
        PauseButton.Content = _localizer["UpdatePause"];
    }

    private void RenderGate()
    {
        var release = _gate.Release;
        var hasRelease = release is not null;

        HeaderStatusText.Text = hasRelease
            ? _localizer["UpdateReleaseReady"]
            : _localizer["UpdateConnectionRequired"];
        DescriptionText.Text = hasRelease
            ? string.Format(
                CultureInfo.CurrentCulture,
                _localizer["UpdateRequiredDescription"],
                _build.DisplayVersion)
            : _localizer["UpdatePolicyUnavailableDescription"];
        // An em dash stands in for the version when no release is offered.
        VersionText.Text = release is null ? "—" : LauncherVersionLabel.Format(release.Version);
        PrimaryButton.Content = hasRelease
            ? _localizer["UpdateDownloadInstall"]
            : _localizer["UpdateRetryConnection"];
        ProgressLabelText.Text = hasRelease
            ? _localizer["UpdateProgressReady"]
            : _localizer["UpdateProgressWaiting"];
        TransferDetailText.Text = hasRelease
            ? FormatSize(_gate.Release!.InstallerSizeBytes)
            : _localizer["UpdatePolicyUnavailableAction"];
        TransferProgress.Value = 0;
        ProgressPercentText.Text = "0%";
        ErrorText.Visibility = Visibility.Collapsed;
        PauseButton.Visibility = Visibility.Collapsed;
        // RenderGate also runs after every non-Proceed recheck, so progress and errors are reset
        // and the state becomes Ready or AwaitingPolicy.
        TransitionTo(hasRelease ? UpdateWindowState.Ready : UpdateWindowState.AwaitingPolicy);
    }

    private async void PrimaryClick(object sender, RoutedEventArgs e)
    {
        // The button is also disabled in busy states; this guard covers clicks that arrive anyway.
        if (IsBusyState(_state))
        {
            return;
        }

        // Failed and Paused are not busy states, so a click there retries: a null release
        // rechecks, and otherwise the download is started again.
        if (_gate.Release is null)
        {
            await RecheckAsync();
        }
        else
        {
            await DownloadAndLaunchAsync(_gate.Release);
        }
    }

    private async Task RecheckAsync()
    {
        TransitionTo(UpdateWindowState.CheckingPolicy);
        ProgressLabelText.Text = _localizer["UpdateChecking"];
        ErrorText.Visibility = Visibility.Collapsed;
        // A timeout surfaces as an exception from the delegate and is handled by the catch below.
        using var request = new CancellationTokenSource(TimeSpan.FromSeconds(40));
        try
        {
            var gate = await _recheck(request.Token);
            // Proceed ends the window. Any other disposition re-renders, which moves to Ready if a
            // release is now present.
            if (gate.Disposition is LauncherUpdateGateDisposition.Proceed)
            {
                Complete(UpdateRequiredWindowOutcome.PolicyCleared);
                return;
            }

            _gate = gate;
            RenderGate();
        }
        catch
        {
            // Every failure, including a timeout, shows the same connection message and moves the
            // state to Failed.
            ShowError(_localizer["UpdateConnectionFailed"]);
        }
        finally
        {
            // Falls back to AwaitingPolicy only if none of the paths above moved the state on;
            // Ready, Failed and Completed are kept.
            if (_state == UpdateWindowState.CheckingPolicy)
            {
                TransitionTo(UpdateWindowState.AwaitingPolicy);
            }
        }
    }

    private async Task DownloadAndLaunchAsync(ILauncherUpdateRelease release)
    {
        // Releases the source left by an earlier paused or failed attempt before a new one is
        // created.
        _operation?.Dispose();
        _operation = new CancellationTokenSource();
        _transferTelemetry = new UpdateTransferTelemetry();
        TransitionTo(UpdateWindowState.Downloading);
        ErrorText.Visibility = Visibility.Collapsed;
        // A Progress created on the UI thread posts its callbacks back to that thread, so
        // UpdateProgress can touch controls directly.
        var progress = new Progress<PackageTransferProgress>(UpdateProgress);
        try
        {
            var downloaded = await _coordinator.DownloadAsync(
                release,
                progress,
                _operation.Token);

            // The verifying text set here stays on screen while LaunchInstallerAsync runs, because
            // the state moves to LaunchingInstaller straight away without changing the labels.
            TransitionTo(UpdateWindowState.Verifying);
            ProgressLabelText.Text = _localizer["UpdateVerifyingInstaller"];
            TransferDetailText.Text = _localizer[release.IsDirectCommunityRelease
                ? "UpdateDirectInstallerCheck"
                : "UpdateAuthenticodeCheck"];
            TransitionTo(UpdateWindowState.LaunchingInstaller);
            await _coordinator.LaunchInstallerAsync(downloaded, _operation.Token);
            ProgressLabelText.Text = _localizer["UpdateInstallerStarted"];
            TransferDetailText.Text = _localizer["UpdateClosingForInstaller"];
            TransferProgress.Value = 100;
            ProgressPercentText.Text = "100%";
            Complete(UpdateRequiredWindowOutcome.InstallerLaunched);
        }
        catch (OperationCanceledException) when (_operation.IsCancellationRequested)
        {
            TransitionTo(UpdateWindowState.Paused);
            ProgressLabelText.Text = _localizer["UpdatePaused"];
            TransferDetailText.Text = _localizer["UpdateResumeDetail"];
            PrimaryButton.Content = _localizer["UpdateResume"];
        }
        catch (Exception exception)
        {
            ShowError(MapError(exception));
            PrimaryButton.Content = _localizer["UpdateRetry"];
        }
    }

    private void UpdateProgress(PackageTransferProgress progress)
    {
        // A total of zero or less gives 0. Otherwise, 25 MB of 100 MB gives 25, and any
        // over-reporting is clamped at 100.
        var value = progress.TotalSizeBytes <= 0
            ? 0
            : Math.Clamp(progress.TotalBytesTransferred * 100d / progress.TotalSizeBytes, 0, 100);
        TransferProgress.Value = value;
        // The "0" format rounds, so 24.6 shows as "25%".
        ProgressPercentText.Text = value.ToString("0", CultureInfo.CurrentCulture) + "%";
        ProgressLabelText.Text = progress.Stage switch
        {
            PackageTransferStage.Preparing => _localizer["UpdatePreparing"],
            PackageTransferStage.Downloading => _localizer["UpdateDownloading"],
            PackageTransferStage.Verifying => _localizer["UpdateVerifying"],
            _ => _localizer["UpdateProgressReady"]
        };

        // The telemetry is fed every report, so its rate and estimate build up across the attempt.
        var snapshot = _transferTelemetry.Observe(progress);
        // Speed and time remaining appear only once the telemetry has a positive rate and an
        // estimate; until then only the byte counts are shown.
        TransferDetailText.Text = snapshot.BytesPerSecond is > 0 && snapshot.EstimatedRemaining is not null
            ? string.Format(
                CultureInfo.CurrentCulture,
                _localizer["UpdateTransferDetailActive"],
                FormatSize(progress.TotalBytesTransferred),
                FormatSize(progress.TotalSizeBytes),
                FormatSize((long)snapshot.BytesPerSecond.Value),
                FormatDuration(snapshot.EstimatedRemaining.Value))
            : string.Format(
                CultureInfo.CurrentCulture,
                _localizer["UpdateTransferDetailMeasuring"],
                FormatSize(progress.TotalBytesTransferred),
                FormatSize(progress.TotalSizeBytes));
    }

    private void PauseClick(object sender, RoutedEventArgs e)
    {
        // The cancelled download ends up in DownloadAndLaunchAsync's cancellation handler, which
        // moves to Paused; the button is visible only while Downloading.
        _operation?.Cancel();
    }

    private void ExitClick(object sender, RoutedEventArgs e)
    {
        // Any running check or download is cancelled before the Exit outcome is published.
        _operation?.Cancel();
        Complete(UpdateRequiredWindowOutcome.Exit);
    }

    private void Complete(UpdateRequiredWindowOutcome outcome)
    {
        // Complete allows closing but does not call Close itself.
        _allowClose = true;
        TransitionTo(UpdateWindowState.Completed);
        _completion.TrySetResult(outcome);
    }

    private void TransitionTo(UpdateWindowState state)
    {
        _state = state;
        // The primary button is disabled while busy and after completion; Exit stays enabled in
        // every state.
        PrimaryButton.IsEnabled = !IsBusyState(state) && state != UpdateWindowState.Completed;
        ExitButton.IsEnabled = true;
        PauseButton.Visibility = state == UpdateWindowState.Downloading
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private static bool IsBusyState(UpdateWindowState state) =>
        state is UpdateWindowState.CheckingPolicy
            or UpdateWindowState.Downloading
            or UpdateWindowState.Verifying
            or UpdateWindowState.LaunchingInstaller;

    private void ShowError(string message)
    {
        TransitionTo(UpdateWindowState.Failed);
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
        ProgressLabelText.Text = _localizer["UpdateFailed"];
    }

    private string MapError(Exception exception)
    {
        // Exceptions that are not DownloadEngineException get an empty code and so map to the
        // generic download-failed text.
        var code = (exception as DownloadEngineException)?.Code ?? string.Empty;
        return code switch
        {
            "authenticode_verification_failed" or
            "authenticode_publisher_not_configured" or
            "launcher_not_production_ready" => _localizer["UpdateAuthenticodeBlocked"],
            "insufficient_disk_space" => _localizer["UpdateDiskSpaceFailed"],
            "installer_changed_after_download" or "download_hash_mismatch" => _localizer["UpdateIntegrityFailed"],
            "update_recovery_loop_blocked" => _localizer["UpdateRecoveryLoopBlocked"],
            "update_recovery_state_corrupt" or
            "update_recovery_prior_artifact_unavailable" or
            "update_recovery_prior_artifact_untrusted" or
            "update_recovery_target_artifact_untrusted" or
            "update_recovery_already_active" => _localizer["UpdateRecoveryUnavailable"],
            _ => _localizer["UpdateDownloadFailed"]
        };
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the unit reaches GB: 1536 gives "1.5 KB",
    /// 157286400 gives "150 MB", and 2 TB gives "2048 GB". Values of 100 or more drop the decimal.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        var value = (double)bytes;
        string[] suffixes = ["B", "KB", "MB", "GB"];
        var index = 0;
        while (value >= 1024 && index < suffixes.Length - 1)
        {
            value /= 1024;
            index++;
        }

        return value.ToString(value >= 100 ? "0" : "0.0", CultureInfo.CurrentCulture)
               + ' '
               + suffixes[index];
    }

    /// <summary>
    /// Rounds up and never shows zero: 0.2 s gives "1s", 90 s gives "2m", and 2 h 5 m gives "2:05".
    /// </summary>
    private static string FormatDuration(TimeSpan value)
    {
        return value switch
        {
            { TotalMinutes: < 1 } => $"{Math.Max(1, (int)Math.Ceiling(value.TotalSeconds)).ToString(CultureInfo.CurrentCulture)}s",
            { TotalHours: < 1 } => $"{Math.Max(1, (int)Math.Ceiling(value.TotalMinutes)).ToString(CultureInfo.CurrentCulture)}m",
            _ => $"{(int)value.TotalHours}:{value.Minutes:00}"
        };
    }

    private void PreventClose(object? sender, CancelEventArgs e)
    {
        // The flag is set only by Complete, so the title bar or Alt+F4 cannot close the window
        // before an outcome exists.
        if (!_allowClose)
        {
            e.Cancel = true;
        }
    }

    private void DragWindow(object sender, MouseButtonEventArgs e)
    {
        // The window can be dragged by any area that does not handle the left mouse button itself.
        if (e.ChangedButton == MouseButton.Left)
        {
            DragMove();
        }
    }
}
