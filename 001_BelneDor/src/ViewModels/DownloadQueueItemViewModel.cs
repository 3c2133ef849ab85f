/*
 * Wraps one download queue snapshot for a WPF queue row and turns its state and telemetry into
 * localized labels, progress values, flow directions and command availability. The row keeps only
 * the latest snapshot. Update swaps in a new one and then tells bindings and all six commands to
 * re-query, so every derived property is recomputed from that single snapshot. Commands send user
 * actions back to the download manager by the row's WorkId, and cancel and retry first ask for
 * confirmation. Failure codes map to localization keys by exact matches first and by prefix rules
 * after.
 */
using System;
using System.Globalization;
using System.Windows;
using BelneDor.Services;
using BelneDor.Services.Downloads;
using BelneDor.Views;

namespace BelneDor.ViewModels;

public sealed partial class DownloadQueueItemViewModel : ObservableObject
{
    /// <summary>
    /// Raw name that the snapshot carries for the online setup row. FileName replaces it with a
    /// Persian title when that language is active and otherwise shows it unchanged.
    /// </summary>
    private const string OnlineSetupFileName = "DayZ · Online setup";

    private readonly LocalizationService _localizer;
    private readonly AdvancedDownloadManager _manager;
    /// <summary>
    /// Replaced as a whole by Update. Every property below reads from it and none caches a value,
    /// so a new snapshot changes all of them at once.
    /// </summary>
    private DownloadQueueSnapshot _snapshot;

    internal DownloadQueueItemViewModel(LocalizationService localizer, AdvancedDownloadManager manager, DownloadQueueSnapshot snapshot)
    {
        _localizer = localizer;
        _manager = manager;
        _snapshot = snapshot;
        // Each can-execute predicate reads the current snapshot. Buttons only notice a new state
        // because Update calls RaiseCanExecuteChanged on every command.
        PauseResumeCommand = new RelayCommand(_ => PauseOrResume(), _ => CanPauseResume);
        CancelCommand = new RelayCommand(_ =>
        {
            // If the user declines the dialog, the download is left as it is. Only a confirmed
            // choice reaches the manager.
            if (Confirm(_localizer.IsPersian ? "این دانلود لغو شود؟" : "Cancel this download?"))
            {
                _manager.Cancel(WorkId);
            }
        }, _ => CanCancel);
        RetryCommand = new RelayCommand(_ =>
        {
            if (Confirm(_localizer.IsPersian ? "دریافت فایل دوباره آغاز شود؟" : "Start this download again?"))
            {
                _manager.Retry(WorkId);
            }
        }, _ => CanRetry);
        // Promote and demote step the priority by one level. ChangePriority clamps the result to
        // the Low–Critical range.
        PromoteCommand = new RelayCommand(_ => ChangePriority(1), _ => CanPromote);
        DemoteCommand = new RelayCommand(_ => ChangePriority(-1), _ => CanDemote);
        // Dismiss asks for no confirmation and is enabled only for completed, failed or cancelled
        // rows.
        DismissCommand = new RelayCommand(_ => _manager.Dismiss(WorkId), _ => CanDismiss);
    }

    /// <summary>
    /// Takes a newer snapshot for the same download. A snapshot with a different WorkId throws, so
    /// a row never silently becomes another download. When force is false and the snapshot compares
    /// equal to the current one, no notifications are raised. Force makes them fire anyway.
    /// </summary>
    internal void Update(DownloadQueueSnapshot snapshot, bool force = false)
    {
        if (snapshot.WorkId != WorkId)
        {
            throw new InvalidOperationException("A queue row cannot change download identity.");
        }

        if (!force && _snapshot == snapshot)
        {
            return;
        }

        _snapshot = snapshot;
        // A null property name is the INotifyPropertyChanged signal that every property changed,
        // so bindings re-read all derived labels from one notification.
        OnPropertyChanged(null);
        PauseResumeCommand.RaiseCanExecuteChanged();
        CancelCommand.RaiseCanExecuteChanged();
        RetryCommand.RaiseCanExecuteChanged();
        PromoteCommand.RaiseCanExecuteChanged();
        DemoteCommand.RaiseCanExecuteChanged();
        DismissCommand.RaiseCanExecuteChanged();
    }

    public Guid WorkId => _snapshot.WorkId;

    public string FileName
    {
        get
        {
            if (_snapshot.FileName != OnlineSetupFileName)
            {
                return _snapshot.FileName;
            }

            return _localizer.IsPersian ? "DayZ · آماده\u200Cسازی آنلاین" : OnlineSetupFileName;
        }
    }

    public DownloadQueueState State => _snapshot.State;

    public DownloadPriority Priority => _snapshot.Priority;

    public bool IsRunning => State == DownloadQueueState.Running;

    public bool IsPaused => State == DownloadQueueState.Paused;

    public bool IsQueued => State == DownloadQueueState.Queued;

    public bool IsCompleted => State == DownloadQueueState.Completed;

    /// <summary>
    /// Missing telemetry and a negative total both count as zero known bytes.
    /// </summary>
    internal long KnownTotalBytes => Math.Max(0L, _snapshot.Telemetry?.TotalBytes ?? 0L);

    public bool IsFailed => State == DownloadQueueState.Failed;

    public bool IsCancelled => State == DownloadQueueState.Cancelled;

    /// <summary>
    /// True only while the row is running in the Downloading stage and work remains. A batch
    /// progress below 100 counts as transferring. Otherwise bytes decide: an unknown total (zero or
    /// less) keeps it true, 500 of 1000 bytes gives true, and 1000 of 1000 gives false.
    /// </summary>
    public bool IsTransferring
    {
        get
        {
            var telemetry = _snapshot.Telemetry;
            if (!IsRunning || telemetry is null || telemetry.Stage != PackageTransferStage.Downloading)
            {
                return false;
            }

            if (telemetry.OperationProgress is < 100d)
            {
                return true;
            }

            return telemetry.TotalBytes <= 0L || telemetry.BytesTransferred < telemetry.TotalBytes;
        }
    }

    /// <summary>
    /// Speed reads zero once the transfer is no longer active, even if telemetry still holds a last
    /// rate.
    /// </summary>
    internal double CurrentBytesPerSecond => IsTransferring ? _snapshot.Telemetry?.CurrentBytesPerSecond ?? 0d : 0d;

    internal TimeSpan? TransferEta => HasNumericEta ? _snapshot.Telemetry?.EstimatedRemaining : null;

    /// <summary>
    /// A batch (several parts under one row) reports its own progress instead of a byte ratio.
    /// </summary>
    public bool HasBatchProgress => _snapshot.Telemetry?.OperationProgress is not null;

    /// <summary>
    /// An ETA counts only while transferring and only when it is strictly positive. A zero or
    /// missing estimate makes EtaLabel fall back to text.
    /// </summary>
    public bool HasNumericEta => IsTransferring && _snapshot.Telemetry?.EstimatedRemaining is { } remaining && remaining > TimeSpan.Zero;

    /// <summary>
    /// Pause/resume and cancel are enabled in the same three states. For a Queued row PauseOrResume
    /// sends Pause, because the row is not paused.
    /// </summary>
    public bool CanPauseResume => State is DownloadQueueState.Queued or DownloadQueueState.Running or DownloadQueueState.Paused;

    public bool CanCancel => State is DownloadQueueState.Queued or DownloadQueueState.Running or DownloadQueueState.Paused;

    public bool CanRetry => _snapshot.CanRetry;

    public bool CanDismiss => State is DownloadQueueState.Completed or DownloadQueueState.Failed or DownloadQueueState.Cancelled;

    /// <summary>
    /// Only queued rows can change priority. The bounds stop promotion past Critical and demotion
    /// below Low.
    /// </summary>
    public bool CanPromote => State == DownloadQueueState.Queued && Priority < DownloadPriority.Critical;

    public bool CanDemote => State == DownloadQueueState.Queued && Priority > DownloadPriority.Low;

    public int QueuePosition => _snapshot.QueuePosition;

    public int Connections => _snapshot.Telemetry?.Connections ?? 0;

    public bool HasBatchParts => _snapshot.Telemetry is { TotalParts: > 0 };

    public string BatchPartsLabel
    {
        get
        {
            var telemetry = _snapshot.Telemetry;
            if (telemetry is null || telemetry.TotalParts <= 0)
            {
                return string.Empty;
            }

            return _localizer.IsPersian
                ? $"{telemetry.CompletedParts} از {telemetry.TotalParts} بخش آماده شد"
                : $"{telemetry.CompletedParts} of {telemetry.TotalParts} parts ready";
        }
    }

    /// <summary>
    /// Returns a percentage from 0 to 100. Completed rows always show 100. A batch's own progress
    /// is used first and clamped. Otherwise bytes give the ratio, so 250 of 1000 bytes yields 25.
    /// An unknown or zero total yields 0, which avoids dividing by zero.
    /// </summary>
    public double Progress
    {
        get
        {
            if (IsCompleted)
            {
                return 100d;
            }

            var telemetry = _snapshot.Telemetry;
            if (telemetry?.OperationProgress is { } operationProgress)
            {
                return Math.Clamp(operationProgress, 0d, 100d);
            }

            if (telemetry is null || telemetry.TotalBytes <= 0L)
            {
                return 0d;
            }

            return Math.Clamp(telemetry.BytesTransferred * 100d / telemetry.TotalBytes, 0d, 100d);
        }
    }

    public string BytesLabel
    {
        get
        {
            var telemetry = _snapshot.Telemetry;
            if (telemetry is null)
            {
                // Without telemetry, finished rows show a dash and active rows show a waiting
                // message. AveragePeakLabel and DiskLabel follow the same rule.
                return CanDismiss ? "—" : _localizer["DownloadWaitingForMetadata"];
            }

            // A running batch reports its own progress rather than a byte total, so only the bytes
            // done are shown until it completes.
            if (HasBatchProgress && !IsCompleted)
            {
                return DownloadManagerViewModel.FormatBytes(telemetry.BytesTransferred);
            }

            return DownloadManagerViewModel.FormatBytes(telemetry.BytesTransferred) + " / " + DownloadManagerViewModel.FormatBytes(telemetry.TotalBytes);
        }
    }

    /// <summary>
    /// Numeric byte text is laid out left to right even in a right-to-left language, while
    /// placeholder text follows the localizer's direction. EtaFlowDirection applies the same rule
    /// to the ETA.
    /// </summary>
    public FlowDirection BytesFlowDirection => _snapshot.Telemetry is not null ? FlowDirection.LeftToRight : _localizer.FlowDirection;

    public FlowDirection EtaFlowDirection => HasNumericEta ? FlowDirection.LeftToRight : _localizer.FlowDirection;

    public string SpeedLabel => DownloadManagerViewModel.FormatRate(CurrentBytesPerSecond);

    public string AveragePeakLabel
    {
        get
        {
            var telemetry = _snapshot.Telemetry;
            if (telemetry is null)
            {
                return CanDismiss ? "—" : _localizer["DownloadAveragePeakWaiting"];
            }

            return string.Format(
                CultureInfo.CurrentCulture,
                _localizer["DownloadAveragePeak"],
                DownloadManagerViewModel.InlineMetric(DownloadManagerViewModel.FormatRate(telemetry.AverageBytesPerSecond)),
                DownloadManagerViewModel.InlineMetric(DownloadManagerViewModel.FormatRate(telemetry.PeakBytesPerSecond)));
        }
    }

    public string EtaLabel
    {
        get
        {
            if (HasNumericEta && _snapshot.Telemetry?.EstimatedRemaining is { } remaining)
            {
                return DownloadManagerViewModel.FormatEta(remaining);
            }

            // Without a usable ETA, an active transfer shows an unknown-ETA message and any other
            // row falls back to its state text.
            return IsTransferring ? _localizer["DownloadEtaUnknown"] : StateLabel;
        }
    }

    public string DiskLabel
    {
        get
        {
            var telemetry = _snapshot.Telemetry;
            if (telemetry is null)
            {
                return CanDismiss ? "—" : _localizer["DownloadDiskChecking"];
            }

            return string.Format(
                CultureInfo.CurrentCulture,
                _localizer["DownloadDiskAvailable"],
                DownloadManagerViewModel.InlineMetric(DownloadManagerViewModel.FormatBytes(telemetry.DiskAvailableBytes)));
        }
    }

    public string ConnectionsLabel => string.Format(CultureInfo.CurrentCulture, _localizer["DownloadConnections"], Connections);

    public string ThrottleLabel => _snapshot.Telemetry?.IsThrottled ?? false
        ? _localizer["DownloadSpeedLimited"]
        : _localizer["DownloadSpeedUnlimited"];

    /// <summary>
    /// Any priority not listed here, including Normal, maps to the normal label.
    /// </summary>
    public string PriorityLabel => _localizer[Priority switch
    {
        DownloadPriority.Low => "DownloadPriorityLow",
        DownloadPriority.High => "DownloadPriorityHigh",
        DownloadPriority.Critical => "DownloadPriorityCritical",
        _ => "DownloadPriorityNormal"
    }];

    public string StateLabel
    {
        get
        {
            // Running rows describe the telemetry stage instead of showing a plain running state.
            if (IsRunning)
            {
                return RunningStageLabel;
            }

            return _localizer[State switch
            {
                DownloadQueueState.Paused => "DownloadStatePaused",
                DownloadQueueState.Completed => "DownloadStateCompleted",
                DownloadQueueState.Failed => "DownloadStateFailed",
                DownloadQueueState.Cancelled => "DownloadStateCancelled",
                _ => "DownloadStateQueued"
            }];
        }
    }

    private string RunningStageLabel
    {
        get
        {
            var persian = _localizer.IsPersian;
            return _snapshot.Telemetry?.Stage switch
            {
                PackageTransferStage.Downloading when !IsTransferring => persian ? "دریافت فایل تمام شد" : "Transfer complete",
                PackageTransferStage.Downloading => _localizer["DownloadStateRunning"],
                PackageTransferStage.Extracting => persian ? "در حال استخراج فایل\u200Cها" : "Extracting files",
                PackageTransferStage.Verifying => persian ? "در حال بررسی فایل\u200Cها" : "Checking files",
                PackageTransferStage.Installing => persian ? "در حال نصب" : "Installing",
                PackageTransferStage.Activating => persian ? "در حال آماده\u200Cسازی اجرا" : "Preparing to play",
                PackageTransferStage.Completed => persian ? "در حال نهایی\u200Cسازی" : "Finishing up",
                _ => persian ? "در حال آماده\u200Cسازی" : "Preparing"
            };
        }
    }

    public string PauseResumeLabel => _localizer[IsPaused ? "DownloadResume" : "DownloadPause"];

    /// <summary>
    /// Null when the snapshot has no failure code. HasFailure depends on that null.
    /// </summary>
    public string? FailureLabel => _snapshot.FailureCode is { } code ? _localizer[FailureMessageKey(code)] : null;

    public bool HasFailure => FailureLabel != null;

    /// <summary>
    /// A position of zero or less means the row is not waiting in line, so the state text is shown
    /// instead.
    /// </summary>
    public string QueueLabel => QueuePosition <= 0
        ? StateLabel
        : string.Format(CultureInfo.CurrentCulture, _localizer["DownloadQueuePosition"], QueuePosition);

    public RelayCommand PauseResumeCommand { get; }

    public RelayCommand CancelCommand { get; }

    public RelayCommand RetryCommand { get; }

    public RelayCommand PromoteCommand { get; }

    public RelayCommand DemoteCommand { get; }

    public RelayCommand DismissCommand { get; }

    private void PauseOrResume()
    {
        if (IsPaused)
        {
            _manager.Resume(WorkId);
            return;
        }

        _manager.Pause(WorkId);
    }

    private bool Confirm(string text) => ActionConfirmationDialog.Confirm(_localizer, FileName, text, null);

    private void ChangePriority(int delta)
    {
        // Steps the priority's underlying integer by delta and clamps it between Low and Critical,
        // so promoting a Critical item sends Critical again.
        var priority = Math.Clamp((int)Priority + delta, (int)DownloadPriority.Low, (int)DownloadPriority.Critical);
        _manager.ChangePriority(WorkId, (DownloadPriority)priority);
    }

    /// <summary>
    /// Exact codes are tried first, then any code starting with dayz_ or mod_, then game_.
    /// Everything else, including unknown codes, is reported as a network failure. Because arms are
    /// checked in order, a specific game_ code listed above wins over the generic game_ prefix.
    /// </summary>
    private static string FailureMessageKey(string code) => code switch
    {
        "game_registry_write_failed" => "GameInstallRegistrationFailed",
        "game_executable_missing" or "game_executable_missing_after_install" => "GameExecutableMissingHelp",
        "game_installer_select_install_folder" => "GameInstallerSelectFolder",
        "game_installer_cancelled_or_failed" => "GameInstallerIncomplete",
        "game_account_required" or "game_account_invalid" or "game_account_check_failed" => "GameInstallAccountRequired",
        "game_already_running" => "GameRunning",
        "insufficient_disk_space" or "download_disk_full" => "DownloadFailureDisk",
        "download_hash_mismatch" or "download_checkpoint_data_missing" => "DownloadFailureIntegrity",
        "download_url_expired" => "DownloadFailureExpiredUrl",
        "download_already_active" => "DownloadFailureAlreadyActive",
        "download_size_changed" or "invalid_content_range" or "range_rejected" => "DownloadFailureChanged",
        "download_host_not_allowed" or "download_mirror_not_allowed" or "download_uri_not_allowed" => "DownloadFailurePolicy",
        "download_interrupted" => "DownloadFailureInterrupted",
        "download_cancelled" => "DownloadStateCancelled",
        _ when code.StartsWith("dayz_", StringComparison.Ordinal) || code.StartsWith("mod_", StringComparison.Ordinal) => "DayZModsActionRequired",
        _ when code.StartsWith("game_", StringComparison.Ordinal) => "GameActionFailed",
        _ => "DownloadFailureNetwork"
    };
}
