/*
 * Drives inspection, installation and repair of one server's mod set and exposes the state as
 * bindable properties and commands. Each command ends in RunAsync, which claims a single-operation
 * flag, calls IDayZModManagerOperations with a fresh cancellation token, and then either applies
 * the returned snapshot to Mods or turns a stop or exception into paused, cancelled or error
 * state. Progress travels from the manager through OperationProgress, which throttles it and tags
 * it with a generation number, to ReceiveProgress, which marshals it to the UI thread and drops
 * reports from finished operations. ApplySnapshot, progress delivery, language refresh and the
 * end-of-operation generation bump share the _stateSync lock. Dispose bumps the generation and
 * cancels any running operation.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Threading;
using BelneDor.Core.Games;
using BelneDor.Services;
using BelneDor.Services.Api;
using BelneDor.Services.Downloads;
using BelneDor.Services.Games;

namespace BelneDor.ViewModels;

public sealed partial class DayZModManagerViewModel : ObservableObject, IDisposable
{
    private readonly LocalizationService _localizer;
    private readonly IDayZModManagerOperations _manager;
    private readonly Guid _serverId;
    private readonly ManagedGameLaunchDescriptor _descriptor;
    private readonly IReadOnlyList<LauncherDownloadSummary> _downloads;
    private readonly DayZModTransferTelemetry _transferTelemetry;
    /// <summary>
    /// Shared by ApplySnapshot, progress delivery, LocalizationChanged and the post-result
    /// generation bump in RunAsync, so a progress report cannot be applied in the middle of those
    /// updates.
    /// </summary>
    private readonly object _stateSync = new();
    /// <summary>
    /// Incremented when an operation starts, when its result arrives, in its finally block and on
    /// Dispose; a progress report is applied only if its captured value still equals this counter.
    /// </summary>
    private long _operationGeneration;
    /// <summary>
    /// Set to 1 by compare-and-exchange when an operation claims the slot and reset to 0 in
    /// RunAsync's finally block, so at most one operation runs even if IsBusy has not been updated
    /// yet.
    /// </summary>
    private int _operationActive;
    /// <summary>
    /// Holds the running operation's source so Stop and Dispose can cancel it; RunAsync clears and
    /// disposes it when the operation ends.
    /// </summary>
    private CancellationTokenSource? _operationCancellation;
    /// <summary>
    /// Replaced as a whole array and read with Volatile.Read, so readers off the UI thread see
    /// either the old or the new set of items and never a half-filled one.
    /// </summary>
    private DayZModItemViewModel[] _modItems = [];
    private DayZModManagerSnapshot? _snapshot;
    private string _errorCode = string.Empty;
    private string _statusMessage = string.Empty;
    private string _stageMessage = string.Empty;
    private string _currentModLabel = string.Empty;
    private string _modCounterLabel = string.Empty;
    private string _transferLabel = string.Empty;
    private string _speedEtaLabel = string.Empty;
    /// <summary>
    /// The last applied progress report, kept so a language change can re-render the progress
    /// details without waiting for a new report.
    /// </summary>
    private DayZModOperationProgress? _lastProgress;
    /// <summary>
    /// Recorded when an operation starts and cleared only after it succeeds; a non-null value
    /// blocks IsReady and is the operation that RetryAsync repeats.
    /// </summary>
    private DayZModOperationKind? _lastOperation;
    /// <summary>
    /// Written by Stop just before it cancels; RunAsync's cancellation handler reads it to decide
    /// between paused and cancelled.
    /// </summary>
    private DayZModStopMode _stopMode;
    private bool _isBusy;
    private bool _isPaused;
    private bool _isInstallConfirmationPending;
    private bool _isRepairConfirmationPending;
    private bool _hasOperationDetails;
    private bool _hasTransferDetails;
    private bool _hasSpeedDetails;
    private bool _hasMeasuredTransferRate;
    private double _progressPercent;
    private bool _disposed;

    /// <summary>
    /// Returns the application dispatcher only when the current thread owns it and it is not
    /// shutting down. If the view model is built off the UI thread, the result is null, and
    /// marshalling falls back to the captured SynchronizationContext or to direct calls.
    /// </summary>
    private static Dispatcher? CaptureOwningDispatcher()
    {
        var dispatcher = Application.Current?.Dispatcher;
        return dispatcher is null || !dispatcher.CheckAccess()
            || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished
            ? null : dispatcher;
    }

    /// <summary>
    /// Field initializers run before the constructor body, so both values describe the thread that
    /// constructs the view model.
    /// </summary>
    private readonly SynchronizationContext? _uiContext = SynchronizationContext.Current;
    private readonly Dispatcher? _uiDispatcher = CaptureOwningDispatcher();

    /// <summary>
    /// Rebuilt by ApplySnapshot from each snapshot, sorted by the mods' Order value.
    /// </summary>
    public ObservableCollection<DayZModItemViewModel> Mods { get; } = [];

    /// <summary>
    /// Requires a non-empty server id and a descriptor whose GameId is exactly "dayz"; any other
    /// input throws before a field that depends on it is set. The optional clock is passed to the
    /// transfer telemetry, which uses it for its timing.
    /// </summary>
    public DayZModManagerViewModel(
        LocalizationService localizer,
        IDayZModManagerOperations manager,
        Guid serverId,
        ManagedGameLaunchDescriptor descriptor,
        IReadOnlyList<LauncherDownloadSummary> downloads,
        Func<DateTimeOffset>? telemetryClock = null)
    {
        _localizer = localizer ?? throw new ArgumentNullException(nameof(localizer));
        _manager = manager ?? throw new ArgumentNullException(nameof(manager));
        // Ordinal comparison means a GameId that differs only in letter case is rejected.
        if (serverId == Guid.Empty || descriptor is null || !string.Equals(descriptor.GameId, "dayz", StringComparison.Ordinal))
        {
            throw new ArgumentException("A trusted DayZ server descriptor is required.", nameof(descriptor));
        }

        _serverId = serverId;
        _descriptor = descriptor;
        _downloads = downloads ?? throw new ArgumentNullException(nameof(downloads));
        _transferTelemetry = new DayZModTransferTelemetry(telemetryClock);
        // Each command's can-execute delegate reads a computed property, so RaiseState must be
        // called whenever those inputs change for the buttons to update.
        InspectCommand = new AsyncRelayCommand(_ => RunAsync(DayZModOperationKind.Inspect), _ => CanInspect);
        InstallNeededCommand = new AsyncRelayCommand(_ => RunAsync(DayZModOperationKind.InstallNeeded), _ => CanInstallNeeded);
        RepairAllCommand = new AsyncRelayCommand(_ => ConfirmOrRepairAsync(), _ => CanRepairAll);
        PauseCommand = new RelayCommand(_ => Stop(DayZModStopMode.Paused), _ => IsBusy);
        CancelCommand = new RelayCommand(_ => Stop(DayZModStopMode.Cancelled), _ => IsBusy);
        RetryCommand = new AsyncRelayCommand(_ => RetryAsync(), _ => CanRetry);
        // Removed again in Dispose; until then, language changes are routed to
        // LocalizationChanged.
        _localizer.PropertyChanged += LocalizationChanged;
        // An operator-provided catalog takes precedence in choosing the first status message;
        // without one, the text depends on whether the manager reports a trust anchor.
        StatusMessage = HasOperatorTrustedCatalog
            ? _localizer["DayZModsQuickWarning"]
            : IsTrustAnchorAvailable ? _localizer["DayZModsWaiting"] : _localizer["DayZModsTrustUnavailable"];
        // CanOperate is false only when neither a trust anchor nor a matching catalog entry
        // exists, and then every operation is refused from the start.
        if (!CanOperate)
        {
            ErrorCode = "mod_set_trust_anchor_unavailable";
        }
    }

    /// <summary>
    /// Raised at the end of every RaiseState call, whether or not readiness actually changed.
    /// </summary>
    public event EventHandler? ReadinessChanged;

    public AsyncRelayCommand InspectCommand { get; }
    public AsyncRelayCommand InstallNeededCommand { get; }
    public AsyncRelayCommand RepairAllCommand { get; }
    public RelayCommand PauseCommand { get; }
    public RelayCommand CancelCommand { get; }
    public AsyncRelayCommand RetryCommand { get; }
    public bool IsTrustAnchorAvailable => _manager.IsTrustAnchorAvailable;
    /// <summary>
    /// Recomputed on every read by scanning _downloads. An entry counts only if it is
    /// operator-trusted, is a server-mod artifact and belongs to this server's id.
    /// </summary>
    public bool HasOperatorTrustedCatalog => _downloads.Any(
        item => item.TrustState == LauncherDownloadTrustState.OperatorTrusted
            && item.ArtifactKind == LauncherDownloadArtifactKind.ServerMod
            && item.OperatorTrustedPackage?.GameServerId == _serverId);
    public bool CanOperate => IsTrustAnchorAvailable || HasOperatorTrustedCatalog;
    /// <summary>
    /// Once a snapshot exists, its own IsOperatorTrusted flag decides the mode; before the first
    /// snapshot, the catalog check decides it.
    /// </summary>
    public bool IsOperatorTrustedMode => _snapshot?.IsOperatorTrusted == true
        || (_snapshot is null && HasOperatorTrustedCatalog);
    public string TrustNotice => IsOperatorTrustedMode ? _localizer["DayZModsQuickWarning"] : string.Empty;
    public string PanelTitle => _localizer.IsPersian ? "آماده‌سازی بازی آنلاین" : "Online play setup";
    public string DetailsLabel => _localizer.IsPersian ? "جزئیات و تعمیر فایل‌ها" : "Details and file repair";
    public string InspectButtonLabel => IsOperatorTrustedMode ? _localizer["DayZModsQuickCheck"] : _localizer["DayZModsVerify"];
    /// <summary>
    /// Every change refreshes the derived state and the command availability through RaiseState.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set { if (SetProperty(ref _isBusy, value)) { RaiseState(); } }
    }
    /// <summary>
    /// Besides IsPaused itself, a change raises the properties whose text or visibility depend on
    /// it.
    /// </summary>
    public bool IsPaused
    {
        get => _isPaused;
        private set
        {
            if (!SetProperty(ref _isPaused, value)) return;
            OnPropertyChanged(nameof(RetryButtonLabel));
            OnPropertyChanged(nameof(PauseResumeHint));
            OnPropertyChanged(nameof(ShowPauseResumeHint));
        }
    }
    public bool HasSnapshot => _snapshot is not null;
    public bool HasMods => Volatile.Read(ref _modItems).Length > 0;
    public bool HasActiveOperation => Volatile.Read(ref _operationActive) != 0;
    /// <summary>
    /// Success is required as well: a stopped or failed operation leaves _lastOperation set, so the
    /// panel is not ready even when an older snapshot says it is.
    /// </summary>
    public bool IsReady => !_disposed && _snapshot?.IsReady == true && !HasActiveOperation && !IsBusy && !HasError && !IsPaused
        && _lastOperation is null;
    public ManagedGameLaunchDescriptor? ReadyLaunchDescriptor => IsReady ? _snapshot?.LaunchDescriptor : null;
    public bool HasError => ErrorCode.Length > 0;
    /// <summary>
    /// Stays true after an operation ends while the percentage is above zero, so a finished or
    /// paused bar remains visible until ResetProgressDisplay sets it to zero.
    /// </summary>
    public bool HasProgress => IsBusy || ProgressPercent > 0d;
    public bool HasBuildError => _snapshot?.BuildErrorCode is not null;
    /// <summary>
    /// Base condition for every action: not disposed, able to operate, and no operation claimed or
    /// running.
    /// </summary>
    public bool CanInspect => !_disposed && CanOperate && !HasActiveOperation && !IsBusy;
    /// <summary>
    /// True only for the two build error codes that call for replacing the game installation;
    /// inspection stays allowed, but install and repair are disabled.
    /// </summary>
    private bool RequiresFullGameInstall => _snapshot?.BuildErrorCode is "dayz_core_patch_required" or "dayz_full_reinstall_required";
    /// <summary>
    /// The pattern "is &gt; 0" is false when there is no snapshot, so installing requires a
    /// completed inspection that reported work to do.
    /// </summary>
    public bool CanInstallNeeded => CanInspect && !HasError && !IsPaused
        && !RequiresFullGameInstall && _snapshot?.RequiredActionCount is > 0;
    public bool CanRepairAll => CanInspect && HasMods && !RequiresFullGameInstall;
    /// <summary>
    /// Retry needs a recorded operation and either an error code or a paused state; a successful
    /// run clears _lastOperation and so disables it.
    /// </summary>
    public bool CanRetry => CanInspect && _lastOperation is not null && (HasError || IsPaused);
    public int RequiredActionCount => _snapshot?.RequiredActionCount ?? 0;
    /// <summary>
    /// Sums archive sizes of items that are not ready, leaving out items whose error is a missing
    /// or conflicting identity. For example, three non-ready items of 100 MB each, one with
    /// "dayz_mod_identity_missing", give 200 MB.
    /// </summary>
    public long RequiredDownloadBytes => SumArchiveBytes(Volatile.Read(ref _modItems)
        .Where(mod => !mod.IsReady && mod.ErrorCode is not ("dayz_mod_identity_missing" or "dayz_mod_identity_conflict")));
    /// <summary>
    /// True only when no mods are retired, at least one item is not ready, and every non-ready item
    /// has the "dayz_mod_identity_missing" code. One non-ready item with any other code makes it
    /// false.
    /// </summary>
    private bool HasOnlyIdentityRepairs
    {
        get
        {
            var repairs = Volatile.Read(ref _modItems).Where(mod => !mod.IsReady).ToArray();
            return (_snapshot?.RetiredModCount ?? 0) == 0 && repairs.Length > 0
                && repairs.All(mod => string.Equals(mod.ErrorCode, "dayz_mod_identity_missing", StringComparison.Ordinal));
        }
    }
    private string IdentityRepairConfirmation => _localizer.IsPersian
        ? "فایل‌های شناسایی مادها از داخل لانچر تکمیل شوند؟ مادهای سالم دوباره دانلود نمی‌شوند."
        : "Complete the mod identity files from the launcher? Healthy mods will not download again.";
    public long TotalArchiveBytes => SumArchiveBytes(Volatile.Read(ref _modItems));
    /// <summary>
    /// Checked in order: a full-install build error first, then no snapshot, then no required
    /// actions (ready count of all items), and otherwise the per-category counts from the snapshot.
    /// </summary>
    public string SummaryLabel
    {
        get
        {
            if (RequiresFullGameInstall) return LocalizedError("dayz_full_reinstall_required");
            if (_snapshot is null) return _localizer[IsOperatorTrustedMode ? "DayZModsQuickNotChecked" : "DayZModsNotChecked"];
            if (_snapshot.RequiredActionCount <= 0)
            {
                return string.Format(CultureInfo.CurrentCulture, _localizer["DayZModsSummary"],
                    Volatile.Read(ref _modItems).Count(mod => mod.IsReady),
                    Volatile.Read(ref _modItems).Length);
            }
            return _localizer.IsPersian
                ? $"{_snapshot.NewModCount} جدید · {_snapshot.UpdatedModCount} به‌روزرسانی · {_snapshot.RepairModCount} تعمیر · {_snapshot.RetiredModCount} حذف‌شده"
                : $"{_snapshot.NewModCount} new · {_snapshot.UpdatedModCount} updates · {_snapshot.RepairModCount} repairs · {_snapshot.RetiredModCount} retired";
        }
    }
    /// <summary>
    /// A null build error code or one not listed here gives an empty label.
    /// </summary>
    public string BuildStatusLabel => _snapshot?.BuildErrorCode switch
    {
        "dayz_build_unknown" => _localizer["DayZModsBuildUnknown"],
        "dayz_build_mismatch" => _localizer["DayZModsBuildMismatch"],
        "dayz_core_patch_required" or "dayz_core_patch_conflict" or "dayz_full_reinstall_required"
            or "dayz_core_patch_resource_invalid" or "dayz_core_patch_rollback_failed" => LocalizedError(_snapshot.BuildErrorCode),
        "dayz_game_running" => _localizer.IsPersian
            ? "برای تعمیر یا به‌روزرسانی مادها، ابتدا DayZ را کامل ببندید. فایل‌های بازیِ در حال اجرا تغییر نمی‌کنند."
            : "Close DayZ before repairing or updating mods. Running game files are not changed.",
        "dayz_game_state_unavailable" => _localizer.IsPersian
            ? "وضعیت اجرای DayZ قابل بررسی نیست. بازی را ببندید و دوباره تلاش کنید."
            : "DayZ's running state could not be checked. Close the game and retry.",
        "dayz_mod_operation_in_progress" => _localizer.IsPersian
            ? "آماده‌سازی بازی در حال انجام است؛ پس از پایان آن دوباره تلاش کنید."
            : "Game preparation is already in progress. Try again after it finishes.",
        "dayz_mod_verification_unavailable" => _localizer.IsPersian
            ? "فهرست فایل‌های مرجع دریافت نشد. مادهای موجود حفظ شدند و دانلود مجدد شروع نشد؛ اتصال را بررسی و دوباره تلاش کنید."
            : "The reference file list is unavailable. Existing mods are preserved and no replacement download started. Check your connection and retry.",
        "dayz_mod_migration_required" => _localizer.IsPersian
            ? "مادهای موجود باید به پوشهٔ Resource منتقل شوند. «آماده‌سازی» را بزنید؛ فایل سالم دوباره دانلود نمی‌شود."
            : "Existing mods need to move into Resource. Select Prepare; matching files are not downloaded again.",
        _ => string.Empty
    };
    public string RepairButtonLabel => IsRepairConfirmationPending ? _localizer["DayZModsConfirmRepair"] : _localizer["DayZModsRepairAll"];
    public string InstallButtonLabel => IsInstallConfirmationPending
        ? _localizer["DayZModsConfirmInstall"]
        : _snapshot?.RequiresUpdate == true ? _localizer.IsPersian ? "به‌روزرسانی بخش آنلاین" : "Update online play"
            : _localizer["DayZModsInstallNeeded"];
    public string RetryButtonLabel => IsPaused ? _localizer["DayZModsResume"] : _localizer["DayZModsRetry"];
    public string PauseResumeHint => _localizer[IsPaused ? "DayZModsPausedResumeHint" : "DayZModsPauseHint"];
    public bool ShowPauseResumeHint => IsBusy || IsPaused;
    public bool HasConfirmationPending => IsInstallConfirmationPending || IsRepairConfirmationPending;
    /// <summary>
    /// While an install is pending and retired mods exist (and the repairs are not identity-only),
    /// the count of non-ready mods comes from the snapshot but the byte estimate from
    /// RequiredDownloadBytes, which leaves identity items out. Without retired mods, the format
    /// string receives RequiredActionCount. A pending repair reports every item and
    /// TotalArchiveBytes unless all repairs are identity-only. The comparison with RetiredModCount
    /// on a null snapshot is false.
    /// </summary>
    public string ConfirmationMessage => IsInstallConfirmationPending
        ? !HasOnlyIdentityRepairs && _snapshot?.RetiredModCount > 0
            ? _localizer.IsPersian
            ? $"به‌روزرسانی اعمال شود؟ {_snapshot.Mods.Count(mod => !mod.IsReady)} ماد ({FormatApproximateBytes(RequiredDownloadBytes)}) دریافت و {_snapshot.RetiredModCount} ماد مدیریت‌شدهٔ حذف‌شده پاک می‌شود. فایل‌های سالم دوباره دانلود نمی‌شوند."
            : $"Apply the update? Download {_snapshot.Mods.Count(mod => !mod.IsReady)} mods ({FormatApproximateBytes(RequiredDownloadBytes)}) and remove {_snapshot.RetiredModCount} retired managed mods. Ready files will not download again."
        : !HasOnlyIdentityRepairs
            ? string.Format(CultureInfo.CurrentCulture, _localizer["DayZModsInstallConfirmation"], RequiredActionCount, FormatApproximateBytes(RequiredDownloadBytes))
            : IdentityRepairConfirmation
        : IsRepairConfirmationPending
            ? HasOnlyIdentityRepairs
                ? IdentityRepairConfirmation
                : string.Format(CultureInfo.CurrentCulture, _localizer["DayZModsRepairConfirmation"], Volatile.Read(ref _modItems).Length, FormatApproximateBytes(TotalArchiveBytes))
            : string.Empty;
    /// <summary>
    /// The setter raises the label, flag and message that are derived from this property only when
    /// the value really changes.
    /// </summary>
    public bool IsInstallConfirmationPending
    {
        get => _isInstallConfirmationPending;
        private set
        {
            if (!SetProperty(ref _isInstallConfirmationPending, value)) return;
            OnPropertyChanged(nameof(InstallButtonLabel));
            OnPropertyChanged(nameof(HasConfirmationPending));
            OnPropertyChanged(nameof(ConfirmationMessage));
        }
    }
    public bool IsRepairConfirmationPending
    {
        get => _isRepairConfirmationPending;
        private set
        {
            if (!SetProperty(ref _isRepairConfirmationPending, value)) return;
            OnPropertyChanged(nameof(RepairButtonLabel));
            OnPropertyChanged(nameof(HasConfirmationPending));
            OnPropertyChanged(nameof(ConfirmationMessage));
        }
    }
    /// <summary>
    /// Clearing or setting a code updates HasError and CanRetry and asks the retry command to
    /// requery its availability.
    /// </summary>
    public string ErrorCode
    {
        get => _errorCode;
        private set { if (SetProperty(ref _errorCode, value)) { OnPropertyChanged(nameof(HasError)); OnPropertyChanged(nameof(CanRetry)); RetryCommand.RaiseCanExecuteChanged(); } }
    }
    public string StatusMessage { get => _statusMessage; private set => SetProperty(ref _statusMessage, value); }
    public string StageMessage { get => _stageMessage; private set => SetProperty(ref _stageMessage, value); }
    public string CurrentModLabel { get => _currentModLabel; private set => SetProperty(ref _currentModLabel, value); }
    public string ModCounterLabel { get => _modCounterLabel; private set => SetProperty(ref _modCounterLabel, value); }
    public string TransferLabel { get => _transferLabel; private set => SetProperty(ref _transferLabel, value); }
    public string SpeedEtaLabel { get => _speedEtaLabel; private set => SetProperty(ref _speedEtaLabel, value); }
    public bool HasOperationDetails { get => _hasOperationDetails; private set => SetProperty(ref _hasOperationDetails, value); }
    public bool HasTransferDetails { get => _hasTransferDetails; private set => SetProperty(ref _hasTransferDetails, value); }
    public bool HasSpeedDetails { get => _hasSpeedDetails; private set => SetProperty(ref _hasSpeedDetails, value); }
    public bool HasMeasuredTransferRate { get => _hasMeasuredTransferRate; private set => SetProperty(ref _hasMeasuredTransferRate, value); }
    /// <summary>
    /// The value is clamped before comparison, so 120 is stored as 100 and -5 as 0; a report that
    /// clamps to the current value raises nothing.
    /// </summary>
    public double ProgressPercent
    {
        get => _progressPercent;
        private set { if (SetProperty(ref _progressPercent, Math.Clamp(value, 0d, 100d))) OnPropertyChanged(nameof(HasProgress)); }
    }

    /// <summary>
    /// Inspects only while no snapshot exists, so repeated calls after the first successful
    /// inspection do nothing.
    /// </summary>
    public void StartInitialInspection()
    {
        if (CanInspect && _snapshot is null) InspectCommand.Execute(null);
    }

    /// <summary>
    /// Returns false at once if an operation cannot start. Otherwise it awaits a full inspection
    /// and reports IsReady, which is false after a stop or failure because _lastOperation stays
    /// set.
    /// </summary>
    public async Task<bool> EnsureReadyForLaunchAsync()
    {
        if (!CanInspect)
        {
            return false;
        }

        await RunAsync(DayZModOperationKind.Inspect);
        return IsReady;
    }

    /// <summary>
    /// Two-step action: the first call clears any pending install confirmation and arms the repair
    /// confirmation; only a second call while it is armed starts the repair-all operation.
    /// </summary>
    private async Task ConfirmOrRepairAsync()
    {
        if (!CanRepairAll) return;
        if (!IsRepairConfirmationPending)
        {
            IsInstallConfirmationPending = false;
            IsRepairConfirmationPending = true;
            return;
        }
        IsRepairConfirmationPending = false;
        await RunAsync(DayZModOperationKind.RepairAll);
    }

    private Task RetryAsync()
    {
        // Repeats the operation recorded before a stop or failure, including
        // repair-all, and returns a completed Task when nothing can be retried.
        return CanRetry && _lastOperation is { } operation
            ? RunAsync(operation)
            : Task.CompletedTask;
    }

    /// <summary>
    /// Every operation passes through here, and its results, errors and stops are all applied on
    /// the UI thread.
    /// </summary>
    private async Task RunAsync(DayZModOperationKind operation)
    {
        // When called from another thread, the whole method is re-entered on the dispatcher
        // thread; Unwrap makes the caller wait for the inner RunAsync and not only for the
        // dispatch.
        if (_uiDispatcher is not null && !_uiDispatcher.CheckAccess())
        {
            await _uiDispatcher.InvokeAsync(() => RunAsync(operation)).Task.Unwrap();
            return;
        }

        if (operation != DayZModOperationKind.Inspect && RequiresFullGameInstall)
        {
            // A user can complete an older two-phase workflow after the build
            // error appeared. Keep repair buttons inert until full 1.30 is ready.
            return;
        }

        // The compare-and-exchange is the step that makes the claim atomic; two callers that both
        // pass the IsBusy check cannot both win it.
        if (_disposed || !CanOperate || IsBusy || Interlocked.CompareExchange(ref _operationActive, 1, 0) != 0)
        {
            return;
        }

        // Recorded before the work so that a failure or stop can be retried with the same kind of
        // operation.
        _lastOperation = operation;
        _stopMode = DayZModStopMode.None;
        // A fresh value keeps automatic inspection independent of a
        // pause/cancellation requested by the previous operation.
        var cancellation = new CancellationTokenSource();
        _operationCancellation = cancellation;
        var cancellationToken = cancellation.Token;
        // Starting any operation dismisses pending confirmations and a previous paused state.
        IsInstallConfirmationPending = false;
        IsRepairConfirmationPending = false;
        IsPaused = false;
        IsBusy = true;
        ErrorCode = string.Empty;
        ResetProgressDisplay();
        StatusMessage = operation == DayZModOperationKind.Inspect
            ? _localizer[IsOperatorTrustedMode ? "DayZModsQuickChecking" : "DayZModsChecking"]
            : _localizer[IsOperatorTrustedMode ? "DayZModsQuickInstalling" : "DayZModsInstalling"];

        // The reporter captures the new value. For example, if the counter becomes 4 here, later
        // increments to 5 and 6 make any queued report tagged 4 stale.
        var generation = Interlocked.Increment(ref _operationGeneration);
        IProgress<DayZModOperationProgress> progress = new OperationProgress(this, generation);

        try
        {
            // Install and repair share InstallAsync and differ only in the repair-all flag passed
            // to it.
            var result = operation == DayZModOperationKind.Inspect
                ? await _manager.InspectAsync(_serverId, _descriptor, _downloads, progress, cancellationToken)
                : await _manager.InstallAsync(_serverId, _descriptor, _downloads, operation == DayZModOperationKind.RepairAll, progress, cancellationToken);
            // Taking the lock means the increment cannot happen between an Apply's generation
            // check and its UpdateProgress call.
            lock (_stateSync)
            {
                // Advance before re-checking cancellation so that late
                // progress reports of this operation are ignored.
                Interlocked.Increment(ref _operationGeneration);
            }
            // A stop requested after the manager returned still counts as a stop, and its result
            // is discarded.
            cancellationToken.ThrowIfCancellationRequested();

            // A disposed view model publishes nothing more; the finally block still releases the
            // operation.
            if (_disposed) return;
            ApplySnapshot(result);
            ProgressPercent = 100d;
            StageMessage = _localizer[result.IsOperatorTrusted ? "DayZModsQuickStageCompleted" : "DayZModsStageCompleted"];
            ClearTransferDisplay();
            CurrentModLabel = string.Empty;
            // Stays empty when the snapshot has no mods, and then the details section is hidden.
            ModCounterLabel = result.Mods.Count == 0 ? string.Empty : string.Format(
                CultureInfo.CurrentCulture, _localizer["DayZModsModCounter"],
                result.Mods.Count(mod => mod.IsReady), result.Mods.Count);
            HasOperationDetails = ModCounterLabel.Length > 0;
            // The status chooses, in order: ready, then a build error, then a pending update, and
            // otherwise a generic action-required message.
            StatusMessage = result.IsReady
                ? _localizer[result.IsOperatorTrusted ? "DayZModsQuickReady" : "DayZModsReady"]
                : result.BuildErrorCode is not null ? BuildStatusLabel
                : result.RequiresUpdate ? _localizer.IsPersian
                    ? "بخش آنلاین نیاز به به‌روزرسانی دارد؛ فقط فایل‌های جدید یا تغییرکرده دریافت و مادهای حذف‌شده پاک می‌شوند."
                    : "Online play needs an update. Only new or changed files will download; retired managed mods will be removed."
                : _localizer["DayZModsActionRequired"];
            // Clearing marks success: IsReady may now be true and CanRetry becomes false.
            _lastOperation = null;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            if (_disposed) return;
            // Pause leaves no error code but sets IsPaused; cancel sets the cancelled code. Either
            // way, CanRetry becomes true because _lastOperation is still set.
            IsPaused = _stopMode == DayZModStopMode.Paused;
            ErrorCode = _stopMode == DayZModStopMode.Cancelled ? "dayz_mod_operation_cancelled" : string.Empty;
            StageMessage = IsPaused ? _localizer["DayZModsStagePaused"] : string.Empty;
            ClearTransferDisplay();
            StatusMessage = IsPaused ? _localizer["DayZModsPaused"] : _localizer["DayZModsCancelled"];
        }
        catch (Exception exception)
        {
            if (_disposed) return;
            // Coded exception types supply their own codes, and an API error prefers the server's
            // code over its local one; anything else maps to a generic failure code.
            ErrorCode = exception switch
            {
                DayZModManagerException modError => modError.Code,
                GameLibraryException libraryError => libraryError.Code,
                DownloadEngineException downloadError => downloadError.Code,
                LauncherApiException apiError => apiError.ServerCode ?? apiError.Code,
                _ => "dayz_mod_operation_failed"
            };
            StatusMessage = LocalizedError(ErrorCode);
            StageMessage = string.Empty;
            ClearTransferDisplay();
        }
        finally
        {
            // Bumping the generation first makes any report still queued on the dispatcher stale.
            // The active flag is cleared before IsBusy is reset, so the RaiseState call that
            // follows already sees HasActiveOperation as false.
            Interlocked.Increment(ref _operationGeneration);
            // Clears the shared field only if it still holds this operation's source.
            Interlocked.CompareExchange(ref _operationCancellation, null, cancellation);
            cancellation.Dispose();
            Interlocked.Exchange(ref _operationActive, 0);
            if (!_disposed) IsBusy = false;
        }
    }

    /// <summary>
    /// Runs under _stateSync so progress delivery and a language refresh cannot interleave with the
    /// swap of items and the change notifications.
    /// </summary>
    private void ApplySnapshot(DayZModManagerSnapshot snapshot)
    {
        // Keep this short and publish an immutable copy.
        lock (_stateSync)
        {
        _snapshot = snapshot;
        // New item view models are built for every mod each time, so earlier items are not reused.
        var items = snapshot.Mods
            .OrderBy(item => item.Mod.Order)
            .Select(mod => new DayZModItemViewModel(_localizer, mod))
            .ToArray();
            // Immutable publication before ObservableCollection replacement.
            // Readers keep their old or new array.
            Volatile.Write(ref _modItems, items);
            Mods.Clear();
        foreach (var item in items)
        {
            Mods.Add(item);
        }
        // Every property derived from the snapshot or the items is raised; RaiseState then covers
        // command availability.
        foreach (var property in new[] { nameof(HasSnapshot), nameof(HasMods), nameof(IsReady), nameof(ReadyLaunchDescriptor),
             nameof(HasBuildError), nameof(RequiredActionCount), nameof(RequiredDownloadBytes),
             nameof(TotalArchiveBytes), nameof(SummaryLabel), nameof(BuildStatusLabel), nameof(ConfirmationMessage),
             nameof(CanInstallNeeded), nameof(CanRepairAll), nameof(IsOperatorTrustedMode), nameof(TrustNotice),
             nameof(InspectButtonLabel), nameof(InstallButtonLabel) })
        {
            OnPropertyChanged(property);
        }
        RaiseState();
        }
    }

    /// <summary>
    /// Applies a report on the UI thread. The generation, disposal and busy checks are repeated at
    /// apply time because the operation may finish between queuing and running.
    /// </summary>
    private void ReceiveProgress(DayZModOperationProgress progress, long generation)
    {
        void Apply()
        {
            lock (_stateSync)
            {
                if (_disposed || generation != Volatile.Read(ref _operationGeneration) || !IsBusy) return;
                UpdateProgress(progress);
            }
        }

        // BeginInvoke returns without waiting, so the reporter's _gate lock is not held while the
        // UI thread runs Apply.
        if (_uiDispatcher is not null && !_uiDispatcher.CheckAccess())
        {
            // Non-blocking delivery avoids deadlocking a background operation
            // against the UI thread.
            _uiDispatcher.BeginInvoke(new Action(Apply));
        }
        else if (_uiContext is not null && !ReferenceEquals(SynchronizationContext.Current, _uiContext))
        {
            // Without an owning dispatcher, a captured SynchronizationContext other than the
            // current one receives the report through a non-blocking Post.
            _uiContext.Post(_ => Apply(), null);
        }
        else
        {
            // Already on the right thread, or with nothing captured, the report is applied inline.
            Apply();
        }
    }

    /// <summary>
    /// Maps the stage to a localized key; operator-catalog mode picks alternative keys for some
    /// stages, and any other stage value shows the paused text. The report is fed to the telemetry
    /// and then to RefreshProgressDetails.
    /// </summary>
    private void UpdateProgress(DayZModOperationProgress progress)
    {
        if (_disposed) return;
        _lastProgress = progress;
        ProgressPercent = progress.Percent;
        StageMessage = _localizer[progress.Stage switch
        {
            DayZModOperationStage.LoadingManifest when IsOperatorTrustedMode => "DayZModsQuickStageCatalog",
            DayZModOperationStage.LoadingManifest => "DayZModsStageManifest",
            DayZModOperationStage.Inspecting when IsOperatorTrustedMode => "DayZModsQuickStageInspecting",
            DayZModOperationStage.Inspecting => "DayZModsStageInspecting",
            DayZModOperationStage.Downloading => "DayZModsStageDownloading",
            DayZModOperationStage.Verifying => "DayZModsStageVerifying",
            DayZModOperationStage.Installing => "DayZModsStageInstalling",
            DayZModOperationStage.Activating => "DayZModsStageActivating",
            DayZModOperationStage.Completed when IsOperatorTrustedMode => "DayZModsQuickStageCompleted",
            DayZModOperationStage.Completed => "DayZModsStageCompleted",
            _ => "DayZModsStagePaused"
        }];
        var telemetry = _transferTelemetry.Observe(progress);
        RefreshProgressDetails(progress, telemetry);
    }

    /// <summary>
    /// Called at the start of every operation so that figures from the previous run, including the
    /// telemetry history, do not carry over.
    /// </summary>
    private void ResetProgressDisplay()
    {
        _transferTelemetry.Reset();
        _lastProgress = null;
        ProgressPercent = 0d;
        StageMessage = string.Empty;
        CurrentModLabel = string.Empty;
        ModCounterLabel = string.Empty;
        TransferLabel = string.Empty;
        SpeedEtaLabel = string.Empty;
        HasOperationDetails = false;
        HasTransferDetails = false;
        HasSpeedDetails = false;
        HasMeasuredTransferRate = false;
    }

    /// <summary>
    /// Hides only the transfer and speed details; the percentage, stage text and mod labels stay as
    /// they were.
    /// </summary>
    private void ClearTransferDisplay()
    {
        TransferLabel = string.Empty;
        SpeedEtaLabel = string.Empty;
        HasTransferDetails = false;
        HasSpeedDetails = false;
        HasMeasuredTransferRate = false;
    }

    /// <summary>
    /// The mode is written before Cancel so that RunAsync's cancellation handler sees it; calls
    /// while idle do nothing.
    /// </summary>
    private void Stop(DayZModStopMode mode)
    {
        if (!IsBusy) return;
        _stopMode = mode;
        _operationCancellation?.Cancel();
    }

    /// <summary>
    /// Codes not listed fall back to a generic failure message chosen by trust mode. Some codes
    /// also appear in BuildStatusLabel with different wording, so a snapshot's build error and a
    /// thrown error can read differently.
    /// </summary>
    private string LocalizedError(string code) => code switch
    {
        "game_account_required" => _localizer.IsPersian
            ? "برای نصب مادها ابتدا حساب کاربری خود را به لانچر متصل کنید."
            : "Connect your account to the launcher before installing mods.",
        "game_account_check_failed" or "game_account_invalid" => _localizer.IsPersian
            ? "بررسی حساب انجام نشد. اتصال اینترنت را بررسی و دوباره تلاش کنید."
            : "Account verification failed. Check your connection and try again.",
        "mod_set_trust_anchor_unavailable" => _localizer["DayZModsTrustUnavailable"],
        "auth_session_changed" or "dayz_mod_catalog_unavailable" => _localizer.IsPersian
            ? "فهرست به‌روز بخش آنلاین دریافت نشد؛ اتصال حساب را بررسی و دوباره تلاش کنید."
            : "The current online-play catalog could not be verified. Check your account connection and retry.",
        "dayz_mod_verification_unavailable" => _localizer.IsPersian
            ? "دریافت یا بررسی مرجع این ماد کامل نشد؛ فایل‌های سالم و پیشرفت نصب حفظ شدند. اتصال را بررسی و «تلاش مجدد» را بزنید؛ نصب از ابتدا شروع نمی‌شود."
            : "This mod's reference could not be fully checked. Healthy files and installation progress are preserved. Check the connection and select Retry; installation does not start over.",
        "game_server_install_not_found" => _localizer["DayZModsGameMissing"],
        "dayz_build_unknown" => _localizer["DayZModsBuildUnknown"],
        "dayz_build_mismatch" => _localizer["DayZModsBuildMismatch"],
        "dayz_full_reinstall_required" or "dayz_core_patch_required" => _localizer.IsPersian
            ? "نسخهٔ قدیمی یا ناقص DayZ باید با نسخهٔ کامل 1.30 جایگزین شود. از بخش بازی‌ها نسخهٔ جدید را نصب کنید، یا مسیر یک نصب سالم 1.30 را از بخش سرورها انتخاب کنید. پچ قدیمی دیگر استفاده نمی‌شود."
            : "Replace old or incomplete DayZ with the full 1.30 release from Games, or select a complete 1.30 installation in Servers. The old patch is retired.",
        "dayz_update_base_mismatch_or_failed" => _localizer.IsPersian
            ? "اعمال پچ 1.30 کامل نشد. سازگاری نسخهٔ پایه و فضای آزاد را بررسی کنید؛ پشتیبان فایل‌های قبلی حفظ شده است."
            : "The 1.30 update did not complete. Check the base version and free space; original-file backups are preserved.",
        "dayz_update_manifest_invalid" or "dayz_update_dictionary_invalid" or "dayz_update_dictionary_missing"
            or "dayz_update_helper_missing" or "dayz_update_verification_failed" => _localizer.IsPersian
            ? "بررسی بستهٔ به‌روزرسانی DayZ کامل نشد. فایل‌ها را با پشتیبانی بررسی کنید؛ بازی هنوز آمادهٔ اجرا اعلام نشده است."
            : "DayZ update verification failed. Contact support to check the files; the game has not been marked ready.",
        "dayz_update_download_unavailable" or "dayz_update_start_failed" => _localizer.IsPersian
            ? "آماده‌سازی پچ DayZ شروع نشد؛ اتصال و دسترسی نوشتن به پوشهٔ بازی را بررسی کنید."
            : "The DayZ update could not start. Check connectivity and write access to the selected game folder.",
        "dayz_core_patch_conflict" => _localizer.IsPersian
            ? "نسخهٔ فایل‌های پایهٔ بازی ناشناخته است و جایگزین نشد. از نسخهٔ بازی سازگار با سرور استفاده کنید."
            : "The base game files are an unknown version and were not replaced. Use the game version supported by this server.",
        "dayz_core_patch_resource_invalid" => _localizer.IsPersian
            ? "بستهٔ اصلاح بازی معتبر نیست. لانچر را به‌روزرسانی کنید؛ فایل‌های بازی تغییر نکرده‌اند."
            : "The game repair package is invalid. Update the launcher; game files were not changed.",
        "dayz_core_patch_rollback_failed" => _localizer.IsPersian
            ? "بازگردانی اصلاح بازی کامل نشد. بازی را اجرا نکنید و با پشتیبانی تماس بگیرید؛ نسخهٔ پشتیبان حفظ شده است."
            : "Game repair could not be completely rolled back. Do not start DayZ; contact support. The backup is preserved.",
        "mod_set_launch_order_mismatch" => _localizer[IsOperatorTrustedMode ? "DayZModsQuickOrderMismatch" : "DayZModsOrderMismatch"],
        "mod_artifact_unavailable" or "mod_artifact_contract_mismatch" or "mod_artifact_untrusted" => _localizer[IsOperatorTrustedMode ? "DayZModsQuickArtifactUnavailable" : "DayZModsArtifactUnavailable"],
        "insufficient_disk_space" => _localizer["DayZModsDiskSpace"],
        "dayz_mod_identity_missing" => _localizer.IsPersian
            ? "فایل‌های شناسایی مادها نیاز به تکمیل دارند؛ «آماده‌سازی» را بزنید. دانلود دوبارهٔ مادهای سالم لازم نیست."
            : "Mod identity files need completion. Select Prepare; healthy mods do not need another download.",
        "dayz_mod_identity_conflict" => _localizer.IsPersian
            ? "فایل شناسایی یکی از مادها با نسخهٔ فعلی متفاوت است. فایل‌های موجود حفظ شدند؛ برای بررسی با پشتیبانی تماس بگیرید."
            : "A mod identity file differs from the current version. Existing files were preserved; contact support for review.",
        "dayz_mod_identity_source_mismatch" => _localizer.IsPersian
            ? "فایل‌های یکی از مادها با نسخهٔ مرجع یکسان نیست. فایل‌های موجود دست‌نخورده ماندند؛ نسخهٔ ماد باید بررسی شود."
            : "A mod's files do not match the reference version. Existing files were preserved; the mod version needs review.",
        "dayz_mod_identity_resource_invalid" => _localizer.IsPersian
            ? "اطلاعات ترمیم داخل لانچر معتبر نیست. لانچر را به‌روزرسانی کنید؛ فایل‌های بازی تغییر نکرده‌اند."
            : "The launcher's repair data is invalid. Update the launcher; game files were not changed.",
        "dayz_game_running" => _localizer.IsPersian
            ? "برای تکمیل یا تعمیر مادها، ابتدا DayZ را کامل ببندید و دوباره تلاش کنید."
            : "Close DayZ completely before completing or repairing its mods, then retry.",
        "mod_archive_shape_invalid" or "unsafe_archive_entry" or "dayz_mod_entry_limit_exceeded" or "dayz_mod_unsafe" => _localizer["DayZModsUnsafeArchive"],
        _ => _localizer[IsOperatorTrustedMode ? "DayZModsQuickFailed" : "DayZModsFailed"]
    };

    /// <summary>
    /// Raised by the localizer's PropertyChanged event; every label is rebuilt while holding the
    /// lock.
    /// </summary>
    private void LocalizationChanged(object? sender, PropertyChangedEventArgs eventArgs)
    {
        // Prevent worker callbacks from publishing progress while this
        // language refresh updates item labels, derived strings and the
        // last retained progress report.
        lock (_stateSync)
        {
            foreach (var item in Volatile.Read(ref _modItems)) item.RefreshLocalization();
            foreach (var property in new[] { nameof(SummaryLabel), nameof(BuildStatusLabel), nameof(RepairButtonLabel),
                 nameof(InstallButtonLabel), nameof(RetryButtonLabel), nameof(PauseResumeHint), nameof(ConfirmationMessage),
                 nameof(TrustNotice), nameof(InspectButtonLabel), nameof(PanelTitle), nameof(DetailsLabel) })
            {
                OnPropertyChanged(property);
            }
            // Re-renders the last report with the telemetry's current sample instead of observing
            // it again, so the speed history is not changed.
            if (_lastProgress is { } progress)
            {
                RefreshProgressDetails(progress, _transferTelemetry.Current);
            }
            // Only an error status is rebuilt here; other status messages keep the text they were
            // set with.
            if (HasError) StatusMessage = LocalizedError(ErrorCode);
        }
    }

    /// <summary>
    /// Raises the state properties, requeries all six commands and notifies ReadinessChanged; it
    /// runs after IsBusy changes and at the end of ApplySnapshot.
    /// </summary>
    private void RaiseState()
    {
        foreach (var property in new[] { nameof(IsReady), nameof(CanInspect), nameof(CanInstallNeeded), nameof(CanRepairAll),
             nameof(CanRetry), nameof(HasProgress), nameof(ShowPauseResumeHint), nameof(HasActiveOperation) })
        {
            OnPropertyChanged(property);
        }
        InspectCommand.RaiseCanExecuteChanged(); InstallNeededCommand.RaiseCanExecuteChanged();
        RepairAllCommand.RaiseCanExecuteChanged(); PauseCommand.RaiseCanExecuteChanged();
        CancelCommand.RaiseCanExecuteChanged(); RetryCommand.RaiseCanExecuteChanged();
        ReadinessChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Repeated calls do nothing. The generation bump makes in-flight reports stale, and the
    /// cancellation source itself is disposed by RunAsync's finally block.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Interlocked.Increment(ref _operationGeneration);
        _localizer.PropertyChanged -= LocalizationChanged;
        _operationCancellation?.Cancel();
    }

    /// <summary>
    /// Negative sizes count as zero and the total stops at long.MaxValue: with a running total of
    /// long.MaxValue − 10 and a next value of 20, the result is long.MaxValue.
    /// </summary>
    private static long SumArchiveBytes(IEnumerable<DayZModItemViewModel> mods)
    {
        var total = 0L;
        foreach (var mod in mods)
        {
            var value = Math.Max(0L, mod.ArchiveSizeBytes);
            total = total > long.MaxValue - value ? long.MaxValue : total + value;
        }
        return total;
    }

    /// <summary>
    /// Uses decimal steps of 1000 and stops at TB. For example, 1,536,000 bytes becomes 1.536 MB,
    /// shown as "1.54 MB", and 250,000,000,000 bytes becomes "250 GB" with no decimals. Separators
    /// follow the current culture.
    /// </summary>
    private static string FormatApproximateBytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = Math.Max(0L, bytes);
        var unit = 0;
        while (value >= 1000d && unit < units.Length - 1)
        {
            value /= 1000d;
            unit++;
        }
        return value.ToString(value >= 100d ? "0" : "0.##", CultureInfo.CurrentCulture) + " " + units[unit];
    }

    /// <summary>
    /// Delegates to the download manager's formatters so that sizes and durations read the same in
    /// both views.
    /// </summary>
    private static string FormatTransferBytes(long bytes) => DownloadManagerViewModel.FormatBytes(bytes);
    private static string FormatDuration(TimeSpan value) => DownloadManagerViewModel.FormatEta(value);

    /// <summary>
    /// Reporter for a single operation, bound to the generation current when it was created.
    /// </summary>
    private sealed class OperationProgress(DayZModManagerViewModel owner, long generation) : IProgress<DayZModOperationProgress>
    {
        private readonly object _gate = new();
        private DayZModOperationProgress? _last;
        private long _lastAt;

        /// <summary>
        /// Holds _gate while forwarding, so reports arriving from several threads are filtered and
        /// forwarded one at a time.
        /// </summary>
        public void Report(DayZModOperationProgress value)
        {
            lock (_gate)
            {
                // Throttle to about one report per 250 ms, but never suppress
                // the first report, stage or mod changes, completed-mod changes,
                // or the transition to a fully transferred file. Reports of a
                // superseded generation are dropped.
                if (owner._disposed || generation != Volatile.Read(ref owner._operationGeneration)) return;
                // Stopwatch.Frequency / 4 ticks equals 250 ms.
                var now = Stopwatch.GetTimestamp();
                // A report passes if it is the first one, or if the stage, mod slug or completed
                // count changed, or if it is the first to reach the file's total bytes; otherwise
                // it passes only after 250 ms. For example, two Downloading reports for the same
                // mod 100 ms apart drop the second.
                if (!(_last is null || value.Stage != _last.Stage || value.ModSlug != _last.ModSlug
                    || value.CompletedMods != _last.CompletedMods
                    || (value.TotalBytes > 0 && value.BytesTransferred >= value.TotalBytes && _last.BytesTransferred < _last.TotalBytes))
                    && now - _lastAt < Stopwatch.Frequency / 4)
                    return;
                // Only delivered reports update the baseline, so the next comparison is made
                // against the last report that was forwarded.
                _last = value; _lastAt = now;
                owner.ReceiveProgress(value, generation);
            }
        }
    }

    /// <summary>
    /// RepairAll is the only kind that sets InstallAsync's repair-all flag; Inspect calls
    /// InspectAsync.
    /// </summary>
    private enum DayZModOperationKind
    {
        Inspect = 0,
        InstallNeeded = 1,
        RepairAll = 2
    }

    /// <summary>
    /// None is set at the start of each run; Stop sets Paused or Cancelled before it cancels.
    /// </summary>
    private enum DayZModStopMode
    {
        None = 0,
        Paused = 1,
        Cancelled = 2
    }
}
