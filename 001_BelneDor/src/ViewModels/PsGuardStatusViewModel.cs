/*
 * Turns status events from the guard service into bindable state for a launch-check popup, with
 * English or Persian text chosen by the localizer. Every event passes through Changed on the
 * dispatcher thread, which decides whether it replaces the shown status, is queued as a deferred
 * failure, or is dropped. A launch opens the popup. A plain progress status closes it once it has
 * been up for at least 650 ms. An error stays until Dismiss, and then the next queued failure, if
 * any, takes its place.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Threading;
using BelneDor.Services;
using BelneDor.Services.Guard;

namespace BelneDor.ViewModels;

public sealed class PsGuardStatusViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// _deferredFailures holds failures from other operations that arrived while something else was
    /// on screen. It keeps at most four, with no two sharing an OperationId.
    /// </summary>
    private readonly PsGuardService _service; private readonly LocalizationService _localizer; private readonly Dispatcher _dispatcher; private PsGuardStatus _status; private readonly Queue<PsGuardStatus> _deferredFailures = [];
    /// <summary>
    /// _visibleOperation and _shownAt describe the popup currently on screen. They are read to tell
    /// new operations apart and to enforce the minimum display time.
    /// </summary>
    private bool _disposed; private bool _isVisible; private Guid _visibleOperation; private DateTimeOffset _shownAt; private readonly DispatcherTimer _hideTimer;
    /// <summary>
    /// The final Changed call runs the service's current status through the normal rules, so the
    /// popup can open at once if a launch is already under way.
    /// </summary>
    public PsGuardStatusViewModel(PsGuardService service, LocalizationService localizer, Dispatcher dispatcher)
    { _service=service; _localizer=localizer; _dispatcher=dispatcher; _status=service.Current; _hideTimer=new(DispatcherPriority.Background, dispatcher); _hideTimer.Tick+=HideTick; DismissCommand=new(_=>Dismiss(), null); service.StatusChanged+=Changed; localizer.PropertyChanged+=Localized; Changed(_status); }

    public string Title=>"PS GUARD";
    public bool IsVisible=>_isVisible;
    public bool IsError=>_status.Stage==PsGuardStage.RecheckRequired;
    /// <summary>
    /// The bar is indeterminate only while a launch has not yet reported a byte total.
    /// </summary>
    public bool IsIndeterminate=>_status.IsLaunchOperation && _status.TotalBytes==0;
    public bool IsRightToLeft=>_localizer.IsPersian;
    /// <summary>
    /// A null slug gives an empty name, and "some-game" becomes "some game".
    /// </summary>
    public string GameName=>(_status.GameSlug ?? "").Replace('-',' ');
    public string CloseLabel=>_localizer.IsPersian ? "متوجه شدم" : "Got it";
    public string DetailsLabel=>_localizer.IsPersian ? "جزئیات بررسی" : "Check details";
    public string Subtitle=>_localizer.IsPersian ? "آماده‌سازی اجرای بازی" : "Game launch check";
    public RelayCommand DismissCommand{get;}
    public bool IsScanning=>_status.Stage==PsGuardStage.Scanning; public double Percent=>_status.Percent;
    public string Detail=>_localizer.IsPersian ? _status.Coverage switch{PsGuardCoverage.None=>"برای این بازی فهرست معتبر فایل‌های محافظت‌شده تنظیم نشده است. این اجرا به‌عنوان اجرای محافظت‌شده گزارش نمی‌شود.",PsGuardCoverage.EmbeddedDayZCorePair=>"دو فایل هستهٔ DeadZ با نسخهٔ مرجع بررسی و تا پایان اجرای بازی در برابر بازنویسی معمول محافظت می‌شوند. این بررسی ضدتقلب حافظه، ایم‌بات یا تلپورت نیست.",_=>"فقط فایل‌های منتخبِ فهرست امضاشده بررسی و تا پایان اجرای بازی در برابر بازنویسی معمول محافظت می‌شوند؛ این بررسی ضدتقلب حافظه، ایم‌بات یا تلپورت نیست."} : _status.Coverage switch{PsGuardCoverage.None=>"This game has no publisher-verified protected-file policy. This launch is not reported as protected.",PsGuardCoverage.EmbeddedDayZCorePair=>"Two pinned DeadZ core files are checked and held read-only for this game process. This does not detect memory cheats, aimbots or teleporting.",_=>"Only publisher-selected files are checked and held read-only for this game process. This does not detect memory cheats, aimbots or teleporting."};
    /// <summary>
    /// Arm order matters. The specific error codes win over the generic RecheckRequired text, and
    /// the launch guard sits after Scanning, RecheckRequired and Stopped. So a launch in
    /// FilesVerified or Monitoring reads as starting, and Monitoring without signed coverage falls
    /// through to the last arm.
    /// </summary>
    public string Status=>_status.Stage==PsGuardStage.RecheckRequired && _status.ErrorCode=="psguard_close_failed_session"
        ? (_localizer.IsPersian ? "ابتدا اجرای قبلی بازی را ببندید؛ بررسی سلامت آن کامل نشده است. سپس بررسی و اجرای تازه را انجام دهید." : "Close the previous game session before relaunching; its integrity check did not complete. A fresh file check is required.")
        : _status.Stage==PsGuardStage.RecheckRequired && _status.ErrorCode is "psguard_module_check_unavailable" or "psguard_runtime_process_unavailable"
        ? (_localizer.IsPersian ? "پایش اجزای بازی در دسترس نیست؛ این اجرا به‌عنوان بررسی کامل گزارش نمی‌شود. بازی را ببندید و دوباره اجرا کنید." : "Game component monitoring is unavailable, not a cheat verdict. Close and relaunch the game to retry.")
        : _status.Stage==PsGuardStage.RecheckRequired && _status.ErrorCode=="psguard_module_policy_mismatch" ? (_localizer.IsPersian ? "یکی از اجزای بازی مطابق فهرست معتبر بارگذاری نشده است. بازی را ببندید و بررسی/تعمیر کنید؛ حساب مسدود نشده است." : "A game component did not load as specified by the signed policy. Close the game and verify/repair; no account ban was applied.")
        : _localizer.IsPersian ? _status.Stage switch{PsGuardStage.Scanning=>_status.TotalBytes==0 ? "در حال بررسی پیش‌نیازهای اجرا…" : $"در حال بررسی فایل‌ها · {_status.Percent:0}%",PsGuardStage.RecheckRequired=>"بررسی فایل کامل نشد یا فایل تغییر کرده؛ قبل از اجرای بعدی بررسی/تعمیر کنید.",PsGuardStage.Stopped=>"پایش این اجرای بازی پایان یافت.",_ when _status.IsLaunchOperation=>"در حال اجرای بازی…",PsGuardStage.FilesVerified=>"فایل‌های منتخب با فهرست امضاشده مطابقت دارند.",PsGuardStage.Monitoring when _status.Coverage==PsGuardCoverage.SignedCriticalFiles=>"فایل‌های منتخب تأیید شدند؛ پایش سبک همین اجرای بازی فعال است.",_=>"بازی اجرا شد."}
        : _status.Stage switch{PsGuardStage.Scanning=>_status.TotalBytes==0 ? "Checking launch requirements…" : $"Checking game files · {_status.Percent:0}%",PsGuardStage.RecheckRequired=>"Verification failed or a file changed. Verify/repair before the next launch.",PsGuardStage.Stopped=>"Monitoring for this game process ended.",_ when _status.IsLaunchOperation=>"Starting game…",PsGuardStage.FilesVerified=>"Selected files match the publisher-signed policy.",PsGuardStage.Monitoring when _status.Coverage==PsGuardCoverage.SignedCriticalFiles=>"Selected files verified; light monitoring of this game process is active.",_=>"Game started."};

    private void Changed(PsGuardStatus status)
    {
        // Also stops callbacks queued by BeginInvoke from running after Dispose.
        if (_disposed || _dispatcher.HasShutdownStarted) return;
        if(!_dispatcher.CheckAccess()){_dispatcher.BeginInvoke(()=>Changed(status));return;}
        // While one operation is shown, a non-launch event from another operation is dropped. The
        // exception is a failure, which is queued for later.
        if (_isVisible && status.OperationId != _visibleOperation && !status.IsLaunchOperation) { if (status.Stage==PsGuardStage.RecheckRequired) DeferFailure(status); return; }
        // A shown error is not overwritten by a later non-failure event.
        if (_isVisible && IsError && !status.IsLaunchOperation && status.Stage != PsGuardStage.RecheckRequired) return;
        bool newLaunch=status.IsLaunchOperation && (!_isVisible || status.OperationId != _visibleOperation);
        // A new launch pushes the error it replaces into the queue, so it can return after the
        // launch popup closes.
        if (newLaunch && IsError) DeferFailure(_status);
        _status=status;
        // Only a new launch resets _shownAt. An error keeps the earlier time and stays open
        // regardless of the timer.
        if(newLaunch){_hideTimer.Stop();_isVisible=true;_visibleOperation=status.OperationId;_shownAt=DateTimeOffset.UtcNow;}
        else if(IsError){_hideTimer.Stop();_isVisible=true;_visibleOperation=status.OperationId;}
        else if(_isVisible && !status.IsLaunchOperation)
        {
            // Example: if the popup was shown 200 ms ago, the timer is set to 450 ms. If 800 ms
            // have passed, remaining is negative and the popup closes at once.
            var remaining=TimeSpan.FromMilliseconds(650)-(DateTimeOffset.UtcNow-_shownAt);
            if(remaining<=TimeSpan.Zero) ShowDeferredOrHide();
            else {_hideTimer.Stop();_hideTimer.Interval=remaining;_hideTimer.Start();}
        }
        // Refresh runs even when nothing became visible, so progress updates within the same
        // launch reach the bindings.
        Refresh();
    }
    private void DeferFailure(PsGuardStatus status)
    {
        // Repeated failures from one operation are queued only once.
        if (_deferredFailures.Any(item => item.OperationId == status.OperationId)) return;
        // When the queue is full, the oldest failure is dropped to make room.
        if (_deferredFailures.Count >= 4) _deferredFailures.Dequeue();
        _deferredFailures.Enqueue(status);
    }
    private void ShowDeferredOrHide()
    {
        // The popup stays open only if a deferred failure exists. That failure is an error, so it
        // stays up until dismissed.
        _isVisible=_deferredFailures.TryDequeue(out var deferred);
        if (deferred is not null) { _status = deferred; _visibleOperation = deferred.OperationId; }
    }
    private void HideTick(object? sender,EventArgs args){_hideTimer.Stop();ShowDeferredOrHide();Refresh();}
    /// <summary>
    /// Progress popups close by timer. Dismiss acts only on errors.
    /// </summary>
    private void Dismiss(){if(!IsError)return;_hideTimer.Stop();ShowDeferredOrHide();Refresh();}
    private void Localized(object? sender,PropertyChangedEventArgs args)=>Refresh();
    /// <summary>
    /// Raises change notifications for all thirteen display properties, since any status or
    /// language change can affect each of them.
    /// </summary>
    private void Refresh(){foreach(string name in new[]{"Title","Status","Detail","IsScanning","Percent","IsVisible","IsError","IsIndeterminate","IsRightToLeft","GameName","CloseLabel","DetailsLabel","Subtitle"})OnPropertyChanged(name);}
    /// <summary>
    /// Unsubscribes from both sources, so the service and localizer no longer keep this instance
    /// alive.
    /// </summary>
    public void Dispose(){if(_disposed)return;_disposed=true;_hideTimer.Stop();_hideTimer.Tick-=HideTick;_deferredFailures.Clear();_service.StatusChanged-=Changed;_localizer.PropertyChanged-=Localized;}
}
