/*
 * Backs a game booster screen. It gathers three boost options, finds the chosen game's running
 * process, and passes a GameBoostOptions request to GameBoosterService. It then turns the returned
 * per-action statuses into one localized status line. It also owns a LauncherMemoryCare instance:
 * the user sets its threshold, interval and on/off state here, and its snapshots are shown as a
 * status string. IsActive, IsBusy, HasRestoreWarning and _disposed together control CanStart and
 * the command can-execute checks. That is why each of their setters re-raises the dependent
 * properties and calls RaiseCommandStates. DisposeAsync unsubscribes from both event sources
 * before disposing the memory care and the service.
 */
using System.ComponentModel;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Windows;
using System.Windows.Threading;
using BelneDor.Services;

namespace BelneDor.ViewModels;

public sealed class GameBoosterViewModel : ObservableObject, IAsyncDisposable
{
    private readonly LocalizationService _localizer;
    private readonly GameBoosterService _service;
    /// <summary>
    /// Created and owned here; it is disposed in DisposeAsync after its Changed handler is removed.
    /// </summary>
    private readonly LauncherMemoryCare _memoryCare = new();
    private bool _memoryCareEnabled;
    private MemoryCareSnapshot? _memorySnapshot;
    /// <summary>
    /// True only while a manual CleanNow runs, which keeps CleanMemoryCommand disabled; the
    /// command's finally block resets it and refreshes the command itself.
    /// </summary>
    private bool _memoryCleaning;
    private bool _preventIdleSleep;
    /// <summary>
    /// Fixed choices for the two memory settings; the property setters ignore any value not in
    /// these lists.
    /// </summary>
    public IReadOnlyList<int> MemoryPressureOptions { get; } = new[] { 70, 80, 90 };
    public IReadOnlyList<int> MemoryIntervalOptions { get; } = new[] { 2, 5, 10, 15 };
    /// <summary>
    /// Defaults that match entries in the option lists above: 80 percent and 5 minutes.
    /// </summary>
    private int _memoryPressureThreshold = 80;
    private int _memoryIntervalMinutes = 5;
    private bool _isActive;
    private bool _isBusy;
    private bool _hasError;
    private bool _hasRestoreWarning;
    private bool _disposed;
    private bool _useHighPerformancePlan = true;
    private bool _prioritizeGames = true;
    private int _optimizedProcessCount;
    private GameTargetChoiceViewModel? _selectedGame;
    private string _statusMessage = string.Empty;
    private string _actionStatusMessage = string.Empty;
    /// <summary>
    /// Last statuses shown to the user; kept so LocalizationChanged can rebuild the status text in
    /// the new language.
    /// </summary>
    private IReadOnlyList<GameBoostActionStatus> _actionStatuses = Array.Empty<GameBoostActionStatus>();

    public GameBoosterViewModel(LocalizationService localizer, GameBoosterService service, IEnumerable<TargetCardViewModel> targets, GameBoosterOperationResult? recoveryResult = null)
    {
        _localizer = localizer;
        _service = service;
        // The first entry has a null target, meaning any game; FindRunningGameProcessId then scans
        // every listed target. Only installed targets in the Game category are listed.
        GameTargets = new[] { new GameTargetChoiceViewModel(localizer, null) }
            .Concat(targets.Where(target => target.Category == TargetCategory.Game && target.IsInstalled)
                .Select(target => new GameTargetChoiceViewModel(localizer, target)))
            .ToArray();
        // Starts on the null-target entry, so an untouched selection searches all installed games.
        _selectedGame = GameTargets.FirstOrDefault();
        // Mirrors the service, which may already be active when this view model is created.
        _isActive = service.IsActive;
        // The can-execute lambdas read live state, so every state change must call
        // RaiseCommandStates or the buttons keep stale enablement.
        StartCommand = new AsyncRelayCommand(_ => StartAsync(), _ => CanStart);
        StopCommand = new AsyncRelayCommand(_ => StopAsync(), _ => !_disposed && IsActive && !IsBusy);
        OpenGameModeCommand = new RelayCommand(_ => OpenWindowsSettings("ms-settings:gaming-gamemode"), _ => !_disposed);
        CleanMemoryCommand = new AsyncRelayCommand(async _ =>
        {
            _memoryCleaning = true;
            // Runs the cleanup on the thread pool so the UI thread stays responsive while memory
            // is released.
            try { await Task.Run(_memoryCare.CleanNow); }
            finally { _memoryCleaning = false; CleanMemoryCommand.RaiseCanExecuteChanged(); }
        }, _ => !_disposed && !_memoryCleaning);
        // A recovery result is shown only when recovery failed; RecoveryNotNeeded counts as
        // nothing to report. The restore warning set here blocks CanStart for this session.
        if (recoveryResult is not null && !recoveryResult.Success && recoveryResult.Code != GameBoosterOperationCode.RecoveryNotNeeded)
        {
            UpdateActionStatuses(recoveryResult.Actions);
            HasRestoreWarning = true;
            HasError = true;
            // HasRestoreWarning was set just above, so the restore-warning text is the one
            // composed here.
            StatusMessage = HasRestoreWarning ? ComposeStatus(RestoreWarningMessage) : ComposeStatus(_localizer["BoosterFailed"]);
        }
        // Both handlers are removed in DisposeAsync.
        _localizer.PropertyChanged += LocalizationChanged;
        _memoryCare.Changed += MemoryCareChanged;
    }

    public IReadOnlyList<GameTargetChoiceViewModel> GameTargets { get; }
    public AsyncRelayCommand StartCommand { get; }
    public AsyncRelayCommand StopCommand { get; }
    public RelayCommand OpenGameModeCommand { get; }
    public AsyncRelayCommand CleanMemoryCommand { get; }
    /// <summary>
    /// Values outside the option list are dropped, and Configure runs only on a real change. It
    /// gets the new value together with the other setting's current value.
    /// </summary>
    public int MemoryPressureThreshold { get => _memoryPressureThreshold; set { if (!MemoryPressureOptions.Contains(value) || !SetProperty(ref _memoryPressureThreshold, value)) return; _memoryCare.Configure(value, MemoryIntervalMinutes); } }
    public int MemoryIntervalMinutes { get => _memoryIntervalMinutes; set { if (!MemoryIntervalOptions.Contains(value) || !SetProperty(ref _memoryIntervalMinutes, value)) return; _memoryCare.Configure(MemoryPressureThreshold, value); } }
    public string MemoryPressureLabel => _localizer.IsPersian ? "آستانهٔ مصرف رم (%)" : "RAM pressure threshold (%)";
    public string MemoryIntervalLabel => _localizer.IsPersian ? "پاکسازی دوره‌ای (دقیقه)" : "Cleanup interval (minutes)";
    public string CleanMemoryLabel => _localizer.IsPersian ? "پاکسازی اکنون" : "Clean now";
    /// <summary>
    /// Ignored after disposal. MemoryCareStatus depends on the enabled flag, so it is raised
    /// explicitly.
    /// </summary>
    public bool MemoryCareEnabled { get => _memoryCareEnabled; set { if (_disposed || !SetProperty(ref _memoryCareEnabled, value)) return; _memoryCare.SetEnabled(value); OnPropertyChanged(nameof(MemoryCareStatus)); } }
    public FlowDirection FlowDirection => _localizer.FlowDirection;
    public string MemoryCareTitle => _localizer.IsPersian ? "مراقبت هوشمند از حافظه" : "Smart memory care";
    public string MemoryCareDescription => _localizer.IsPersian ? "در پس‌زمینه، با رسیدن مصرف رم به آستانه یا زمان انتخابی، کش و حافظهٔ قابل‌بازیابی لانچر آزاد می‌شود. پاکسازی اکنون هم در دسترس است؛ حافظهٔ بازی‌های فعال حفظ می‌شود." : "In the background, releases launcher caches and reclaimable memory at your pressure threshold or interval. Clean now is also available; active game memory is preserved.";
    /// <summary>
    /// Reads as Off when disabled and no cleanup has been counted; after a manual clean it keeps
    /// showing figures even while disabled. Byte counts are divided by 1048576 to get MB, so a
    /// working set of 524288000 bytes shows as 500 MB. A status of "unavailable" gets the retry
    /// text; otherwise a first sample is still pending.
    /// </summary>
    public string MemoryCareStatus => !MemoryCareEnabled && _memorySnapshot is not { CleanupCount: > 0 } ? _localizer.IsPersian ? "خاموش" : "Off" : _memorySnapshot is { SampleAvailable: true } snapshot ? _localizer.IsPersian ? $"مصرف حافظهٔ سیستم: {snapshot.UsedPercent:0}% · لانچر: {snapshot.LauncherWorkingSetBytes / 1048576d:0} MB · {snapshot.CleanupCount} پاکسازی · کاهش اندازه‌گیری‌شدهٔ حافظهٔ لانچر: {snapshot.WorkingSetReducedBytes / 1048576d:0} MB" : $"System memory: {snapshot.UsedPercent:0}% · Launcher: {snapshot.LauncherWorkingSetBytes / 1048576d:0} MB · {snapshot.CleanupCount} cleanups · Measured launcher working-set reduction: {snapshot.WorkingSetReducedBytes / 1048576d:0} MB" : _memorySnapshot?.Status == "unavailable" ? _localizer.IsPersian ? "اطلاعات حافظه فعلاً در دسترس نیست؛ بررسی دوباره خودکار انجام می‌شود." : "Memory metrics unavailable; monitoring retries automatically." : _localizer.IsPersian ? "پایش کم‌مصرف؛ اولین بررسی تا ۱۵ ثانیه" : "Low-overhead monitoring; first sample within 15 seconds";
    public void SetWindowBackground(bool value) => _memoryCare.SetBackground(value);
    /// <summary>
    /// Snapshots may arrive off the UI thread, so they are posted to the dispatcher and re-checked
    /// against _disposed when the queued callback runs. During shutdown they are dropped. With no
    /// Application, they are applied inline.
    /// </summary>
    private void MemoryCareChanged(MemoryCareSnapshot snapshot) { var dispatcher = Application.Current?.Dispatcher; if (dispatcher is { HasShutdownStarted: false }) dispatcher.BeginInvoke(() => { if (_disposed) return; _memorySnapshot = snapshot; OnPropertyChanged(nameof(MemoryCareStatus)); }); else if (Application.Current is null) { if (_disposed) return; _memorySnapshot = snapshot; OnPropertyChanged(nameof(MemoryCareStatus)); } }

    public GameTargetChoiceViewModel? SelectedGame
    {
        get => _selectedGame;
        set
        {
            // SetProperty returns false when the value is unchanged, which skips the extra
            // notifications.
            if (!SetProperty(ref _selectedGame, value)) return;
            OnPropertyChanged(nameof(CanStart));
            RaiseCommandStates();
        }
    }

    public bool UseHighPerformancePlan
    {
        get => _useHighPerformancePlan;
        set
        {
            // Switching an option can make CanStart change, since at least one of the three
            // options must be on.
            if (!SetProperty(ref _useHighPerformancePlan, value)) return;
            OnPropertyChanged(nameof(CanStart));
            RaiseCommandStates();
        }
    }

    public bool PreventIdleSleep
    {
        get => _preventIdleSleep;
        set
        {
            if (!SetProperty(ref _preventIdleSleep, value)) return;
            OnPropertyChanged(nameof(CanStart));
            RaiseCommandStates();
        }
    }

    public bool PrioritizeGames
    {
        get => _prioritizeGames;
        set
        {
            if (!SetProperty(ref _prioritizeGames, value)) return;
            OnPropertyChanged(nameof(CanStart));
            RaiseCommandStates();
        }
    }

    /// <summary>
    /// Changing activity flips IsInactive, option editing, the labels and both Start and Stop, so
    /// all of them are raised here.
    /// </summary>
    public bool IsActive
    {
        get => _isActive;
        private set
        {
            if (!SetProperty(ref _isActive, value)) return;
            OnPropertyChanged(nameof(IsInactive));
            OnPropertyChanged(nameof(CanEditOptions));
            OnPropertyChanged(nameof(CanStart));
            OnPropertyChanged(nameof(StateLabel));
            OnPropertyChanged(nameof(SessionDetail));
            RaiseCommandStates();
        }
    }

    public bool IsInactive => !IsActive;
    /// <summary>
    /// Options can be edited only when not disposed, not active and not busy.
    /// </summary>
    public bool CanEditOptions => !_disposed && IsInactive && !IsBusy;
    /// <summary>
    /// Example: inactive and idle with no restore warning, but all three options off, gives false,
    /// so Start stays disabled.
    /// </summary>
    public bool CanStart => CanEditOptions && !HasRestoreWarning && (UseHighPerformancePlan || PreventIdleSleep || PrioritizeGames);
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (!SetProperty(ref _isBusy, value)) return;
            OnPropertyChanged(nameof(CanEditOptions));
            OnPropertyChanged(nameof(CanStart));
            RaiseCommandStates();
        }
    }

    public string StateLabel => _localizer[IsActive ? "BoosterActive" : "BoosterInactive"];
    public string SessionDetail => _localizer[IsActive ? "BoosterActiveDetail" : "BoosterReadyDetail"];
    public string OptimizedGamesLabel => $"{_localizer["BoosterGamesOptimized"]}: {_optimizedProcessCount}";
    /// <summary>
    /// HasMessage depends on the text length, so it is raised only on a real change.
    /// </summary>
    public string StatusMessage { get => _statusMessage; private set { if (SetProperty(ref _statusMessage, value)) OnPropertyChanged(nameof(HasMessage)); } }
    public bool HasMessage => StatusMessage.Length > 0;
    public bool HasError { get => _hasError; private set => SetProperty(ref _hasError, value); }
    public IReadOnlyList<GameBoostActionStatus> ActionStatuses { get => _actionStatuses; private set => SetProperty(ref _actionStatuses, value); }
    public string ActionStatusMessage { get => _actionStatusMessage; private set { if (SetProperty(ref _actionStatusMessage, value)) OnPropertyChanged(nameof(HasActionStatus)); } }
    public bool HasActionStatus => ActionStatusMessage.Length > 0;
    /// <summary>
    /// A restore warning blocks CanStart until it is cleared by the next Start or Stop attempt.
    /// </summary>
    public bool HasRestoreWarning { get => _hasRestoreWarning; private set { if (!SetProperty(ref _hasRestoreWarning, value)) return; OnPropertyChanged(nameof(RestoreWarningMessage)); OnPropertyChanged(nameof(CanStart)); RaiseCommandStates(); } }
    public string RestoreWarningMessage => HasRestoreWarning ? _localizer.IsPersian ? "بازگردانی کامل نشد. سابقهٔ بازیابی نگه داشته شده است؛ برنامه را ببندید و دوباره اجرا کنید تا بازیابی امن دوباره تلاش شود." : "Restoration was incomplete. The recovery record was retained; close and reopen PS Play to retry safe recovery." : string.Empty;

    /// <summary>
    /// Clears the previous error, message, warning and statuses before each attempt. IsBusy blocks
    /// option edits and both commands until the finally block.
    /// </summary>
    private async Task StartAsync()
    {
        IsBusy = true;
        HasError = false;
        StatusMessage = string.Empty;
        HasRestoreWarning = false;
        UpdateActionStatuses(Array.Empty<GameBoostActionStatus>());
        try
        {
            // The process lookup runs only when priority is wanted; a null id means no matching
            // game was running.
            int? gameProcessId = PrioritizeGames ? FindRunningGameProcessId() : null;
            var priorityRequestedButUnavailable = PrioritizeGames && !gameProcessId.HasValue;
            // If priority was the only option and no game is running, there is nothing to apply.
            // The service is not called; a skipped status with the reason is shown instead, and
            // finally clears IsBusy.
            if (priorityRequestedButUnavailable && !UseHighPerformancePlan && !PreventIdleSleep)
            {
                var unavailable = new GameBoostActionStatus(GameBoostAction.ProcessPriority, GameBoostActionState.Skipped, "no_running_game", optional: true);
                UpdateActionStatuses(new[] { unavailable });
                HasError = true;
                StatusMessage = _localizer["BoosterNoGameDetected"];
                return;
            }
            // Priority is requested from the service only when a game process id was found.
            var options = new GameBoostOptions
            {
                PreferHighPerformancePowerPlan = UseHighPerformancePlan,
                PreventSystemSleep = PreventIdleSleep,
                RaiseGameProcessPriority = PrioritizeGames && gameProcessId.HasValue,
                GameProcessId = gameProcessId,
                RequestedPriority = ProcessPriorityClass.AboveNormal
            };
            // ConfigureAwait(true) brings the continuation back to the UI context, so the bound
            // properties below are set there.
            var result = await _service.StartAsync(options).ConfigureAwait(true);
            // When no game was found, the service's "disabled" priority entry is replaced with a
            // skipped "no_running_game" entry so the user sees why priority was not applied.
            var displayedActions = priorityRequestedButUnavailable
                ? result.Actions.Where(action => action.Action != GameBoostAction.ProcessPriority || action.Code != "disabled")
                    .Append(new(GameBoostAction.ProcessPriority, GameBoostActionState.Skipped, "no_running_game", optional: true)).ToArray()
                : result.Actions;
            UpdateActionStatuses(displayedActions);
            // Activity is read back from the service rather than taken from the result.
            IsActive = _service.IsActive;
            if (!result.Success)
            {
                HasError = true;
                StatusMessage = ComposeStatus(_localizer["BoosterFailed"]);
                return;
            }
            // The count of optimized games is the number of priority actions the service reports
            // as Applied.
            _optimizedProcessCount = displayedActions.Count(action => action.Action == GameBoostAction.ProcessPriority && action.State == GameBoostActionState.Applied);
            OnPropertyChanged(nameof(OptimizedGamesLabel));
            // A successful start can still show an error when any single action failed.
            HasError = displayedActions.Any(action => action.State == GameBoostActionState.Failed);
            var primary = priorityRequestedButUnavailable ? _localizer["BoosterStarted"] + " " + _localizer["BoosterNoGameDetected"] : _localizer["BoosterStarted"];
            StatusMessage = ComposeStatus(primary);
        }
        catch
        {
            // After an exception the service state is unknown, so activity is re-read from it.
            IsActive = _service.IsActive;
            HasError = true;
            StatusMessage = ComposeStatus(_localizer["BoosterFailed"]);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The restore warning is cleared up front, so a stop that succeeds removes it and allows
    /// starting again.
    /// </summary>
    private async Task StopAsync()
    {
        IsBusy = true;
        HasError = false;
        HasRestoreWarning = false;
        try
        {
            var result = await _service.StopAsync().ConfigureAwait(true);
            UpdateActionStatuses(result.Actions);
            IsActive = _service.IsActive;
            if (!result.Success)
            {
                // Only partial restore or partial recovery codes raise the warning; any other
                // failure shows the generic failure text.
                HasRestoreWarning = result.Code is GameBoosterOperationCode.RestorePartial or GameBoosterOperationCode.RecoveryPartial;
                HasError = true;
                StatusMessage = HasRestoreWarning ? ComposeStatus(RestoreWarningMessage) : ComposeStatus(_localizer["BoosterFailed"]);
                return;
            }
            _optimizedProcessCount = 0;
            OnPropertyChanged(nameof(OptimizedGamesLabel));
            StatusMessage = ComposeStatus(_localizer["BoosterStopped"]);
        }
        catch
        {
            IsActive = _service.IsActive;
            // If the service reports inactive after an exception, restoration may have been cut
            // short, so the warning is shown.
            HasRestoreWarning = !IsActive;
            HasError = true;
            StatusMessage = HasRestoreWarning ? ComposeStatus(RestoreWarningMessage) : ComposeStatus(_localizer["BoosterFailed"]);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Candidate processes are found by the executable's file name without extension. The match is
    /// then confirmed by comparing each process's main module path with the full target path,
    /// ignoring case. Example: a target at C:\Games\X\game.exe queries processes named "game" and
    /// returns the first whose module path is that same file.
    /// </summary>
    private int? FindRunningGameProcessId()
    {
        var target = SelectedGame?.Target;
        IEnumerable<TargetCardViewModel> targets = target is null
            ? GameTargets.Where(item => item.Target is not null).Select(item => item.Target!)
            : new[] { target };
        foreach (var candidate in targets)
        {
            if (string.IsNullOrWhiteSpace(candidate.ExecutablePath)) continue;
            string fullPath;
            // A path that cannot be normalized makes that target unusable, so it is skipped.
            try { fullPath = Path.GetFullPath(candidate.ExecutablePath); }
            catch { continue; }
            string processName;
            try { processName = Path.GetFileNameWithoutExtension(fullPath); }
            catch (Exception exception) when (IsExpectedProcessInspectionFailure(exception)) { continue; }
            if (string.IsNullOrWhiteSpace(processName)) continue;
            Process[] processes;
            try { processes = Process.GetProcessesByName(processName); }
            catch (Exception exception) when (IsExpectedProcessInspectionFailure(exception)) { continue; }
            try
            {
                foreach (var process in processes)
                {
                    try
                    {
                        // Reading MainModule can throw for protected processes or those that have
                        // just exited; the filtered catch below skips them.
                        if (process.HasExited || process.MainModule?.FileName is not { } fileName) continue;
                        if (string.Equals(Path.GetFullPath(fileName), fullPath, StringComparison.OrdinalIgnoreCase))
                            return process.Id;
                    }
                    catch (Exception exception) when (IsExpectedProcessInspectionFailure(exception))
                    {
                        // A process can exit or deny metadata access while we scan it.
                        // Inspect the remaining candidate processes instead of aborting boost startup.
                    }
                }
            }
            finally
            {
                // Every Process object is disposed, including the matched one; its Id was read
                // before the return ran this finally block.
                foreach (var process in processes) process.Dispose();
            }
        }
        return null;
    }

    /// <summary>
    /// These are the failures treated as skip this candidate. Any other exception propagates to the
    /// catch in StartAsync.
    /// </summary>
    private static bool IsExpectedProcessInspectionFailure(Exception exception)
        => exception is InvalidOperationException or System.ComponentModel.Win32Exception
            or NotSupportedException or ArgumentException or IOException
            or UnauthorizedAccessException or SecurityException;

    /// <summary>
    /// The sequence is copied to an array so later reads do not re-enumerate it. Codes "disabled"
    /// and "snapshot_saved" are kept in ActionStatuses but left out of the message.
    /// </summary>
    private void UpdateActionStatuses(IEnumerable<GameBoostActionStatus> actions)
    {
        ActionStatuses = actions.ToArray();
        ActionStatusMessage = string.Join(" • ", ActionStatuses.Where(action => action.Code is not ("disabled" or "snapshot_saved")).Select(DescribeAction));
    }

    /// <summary>
    /// Builds "&lt;action&gt;: &lt;state&gt;&lt;reason&gt;", for example "Power plan: applied
    /// (battery or unknown power source)", with the action label taken from the localizer. Any
    /// action other than the four named ones is labelled as restoration.
    /// </summary>
    private string DescribeAction(GameBoostActionStatus status)
    {
        var action = status.Action switch
        {
            GameBoostAction.PowerPlan => _localizer["BoosterPowerPlan"],
            GameBoostAction.SleepPrevention => _localizer["BoosterPreventSleep"],
            GameBoostAction.ProcessPriority => _localizer["BoosterPriority"],
            GameBoostAction.Snapshot => _localizer.IsPersian ? "سابقهٔ بازیابی" : "Recovery record",
            _ => _localizer.IsPersian ? "بازگردانی" : "Restoration"
        };
        var result = _localizer.IsPersian
            ? status.State switch
            {
                GameBoostActionState.Applied => "اعمال شد",
                GameBoostActionState.AlreadyOptimal => "از قبل مناسب بود",
                GameBoostActionState.Skipped => "انجام نشد",
                GameBoostActionState.Restored => "بازگردانی شد",
                GameBoostActionState.Failed => "ناموفق بود",
                _ => "در انتظار"
            }
            : status.State switch
            {
                GameBoostActionState.Applied => "applied",
                GameBoostActionState.AlreadyOptimal => "already optimal",
                GameBoostActionState.Skipped => "skipped",
                GameBoostActionState.Restored => "restored",
                GameBoostActionState.Failed => "failed",
                _ => "pending"
            };
        // Codes not listed here add no reason suffix.
        var reason = status.Code switch
        {
            "battery_or_unknown_power_requires_opt_in" => _localizer.IsPersian ? " (روی باتری یا منبع برق نامشخص)" : " (battery or unknown power source)",
            "no_running_game" => _localizer.IsPersian ? " (بازی در حال اجرا پیدا نشد)" : " (no running game was found)",
            "power_plan_changed_externally" or "priority_changed_externally" => _localizer.IsPersian ? " (تنظیم توسط برنامه یا کاربر دیگری تغییر کرده بود)" : " (changed by the user or another application)",
            "priority_changed_or_process_exited" or "game_process_exited" => _localizer.IsPersian ? " (بازی بسته شد یا اولویت آن تغییر کرد)" : " (the game exited or its priority changed)",
            _ => string.Empty
        };
        return action + ": " + result + reason;
    }

    /// <summary>
    /// The action summary is appended only when one exists, so a run with no reportable actions
    /// shows just the primary text.
    /// </summary>
    private string ComposeStatus(string primary) => HasActionStatus ? primary + " " + ActionStatusMessage : primary;

    private void OpenWindowsSettings(string uri)
    {
        try
        {
            // The shell resolves the ms-settings URI; the using disposes any Process handle that
            // is returned.
            using var process = Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
        }
        catch
        {
            HasError = true;
            StatusMessage = _localizer["BoosterFailed"];
        }
    }

    /// <summary>
    /// Any localizer property change re-raises every language-dependent property and refreshes each
    /// game choice.
    /// </summary>
    private void LocalizationChanged(object? sender, PropertyChangedEventArgs eventArgs)
    {
        OnPropertyChanged(nameof(FlowDirection));
        foreach (var target in GameTargets) target.RefreshLocalization();
        OnPropertyChanged(nameof(StateLabel));
        OnPropertyChanged(nameof(SessionDetail));
        OnPropertyChanged(nameof(OptimizedGamesLabel));
        OnPropertyChanged(nameof(RestoreWarningMessage));
        OnPropertyChanged(nameof(MemoryCareTitle)); OnPropertyChanged(nameof(MemoryPressureLabel)); OnPropertyChanged(nameof(MemoryIntervalLabel)); OnPropertyChanged(nameof(CleanMemoryLabel)); OnPropertyChanged(nameof(MemoryCareDescription)); OnPropertyChanged(nameof(MemoryCareStatus));
        // The action summary is rebuilt from the stored statuses, with the same filter as
        // UpdateActionStatuses, so it switches language.
        if (ActionStatuses.Count > 0) ActionStatusMessage = string.Join(" • ", ActionStatuses.Where(action => action.Code is not ("disabled" or "snapshot_saved")).Select(DescribeAction));
    }

    /// <summary>
    /// CleanMemoryCommand is left out; it refreshes itself when its cleanup finishes.
    /// </summary>
    private void RaiseCommandStates()
    {
        StartCommand.RaiseCanExecuteChanged();
        StopCommand.RaiseCanExecuteChanged();
        OpenGameModeCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Safe to call more than once. Setting _disposed first disables editing and all commands
    /// through their can-execute checks. Unsubscribing before disposal keeps late events from
    /// reaching this instance, and the injected service is disposed here too.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        OnPropertyChanged(nameof(CanEditOptions));
        OnPropertyChanged(nameof(CanStart));
        RaiseCommandStates();
        _localizer.PropertyChanged -= LocalizationChanged;
        _memoryCare.Changed -= MemoryCareChanged;
        await _memoryCare.DisposeAsync().ConfigureAwait(false);
        await _service.DisposeAsync().ConfigureAwait(false);
    }
}
