/*
 * Shows server notifications as in-app cards and as Windows shell balloons, and turns any
 * activation into a NavigationRequested event with one fixed destination chosen by notification
 * type. Work is marshalled through RunOnUi to the dispatcher thread. In-app cards are deduplicated
 * by id, capped at three, and removed after nine seconds or on close. Balloons go to an attached
 * external tray renderer when one is set, otherwise to a lazily created NotifyIcon. Dispose
 * cancels the shared lifetime token, which ends pending auto-dismiss delays, then releases the
 * shell icon and clears the cards.
 */
using System.Collections.ObjectModel;
using System.Drawing;
using System.Windows.Threading;
using BelneDor.Services;
using BelneDor.Services.Portal;
using BelneDor.Services.Social;

namespace BelneDor.ViewModels;

/// <summary>Localized, fixed-destination native notification item.</summary>
public sealed class NativeNotificationItemViewModel : ObservableObject
{
    internal NativeNotificationItemViewModel(
        NativeNotificationPresentation presentation,
        Action<NativeNotificationItemViewModel> close,
        Action openFixedDestination)
    {
        Id = presentation.Id;
        Type = presentation.Type;
        Title = presentation.Title;
        Body = presentation.Body;
        PublishedAt = presentation.PublishedAt;
        // The close callback receives this exact instance because the owner removes cards by
        // reference.
        CloseCommand = new RelayCommand(_ => close(this));
        // The command parameter is ignored; the destination is fixed by the open action supplied
        // at creation.
        OpenCommand = new RelayCommand(_ => openFixedDestination());
    }

    /// <summary>Stable server notification id.</summary>
    public Guid Id { get; }
    /// <summary>Known notification type.</summary>
    public string Type { get; }
    /// <summary>Localized single-line title.</summary>
    public string Title { get; }
    /// <summary>Localized one-to-two line body.</summary>
    public string Body { get; }
    /// <summary>Optional original publication time.</summary>
    public DateTimeOffset? PublishedAt { get; }
    /// <summary>Command to close this presentation.</summary>
    public RelayCommand CloseCommand { get; }
    /// <summary>Command to open the notification centre or social destination.</summary>
    public RelayCommand OpenCommand { get; }
}

/// <summary>The fixed client place a notification opens.</summary>
public enum NativeNotificationDestination
{
    Notifications,
    Friends,
    Voice,
    GameInvites
}

/// <summary>View-neutral event requesting trusted native navigation.</summary>
public sealed class NativeNotificationNavigationEventArgs : EventArgs
{
    /// <summary>Creates an event with a fixed client destination.</summary>
    public NativeNotificationNavigationEventArgs(NativeNotificationDestination destination)
    {
        Destination = destination;
    }

    /// <summary>Requested fixed destination.</summary>
    public NativeNotificationDestination Destination { get; }
}

/// <summary>UI-thread native notification renderer and tray fallback.</summary>
public sealed class NativeNotificationCenterViewModel : ObservableObject, INativeNotificationSink, IDisposable
{
    private readonly LocalizationService _localizer;
    private readonly ILauncherPortalService _portal;
    private readonly Dispatcher? _dispatcher;
    /// <summary>
    /// One token is shared by every auto-dismiss delay; it is cancelled and then disposed in
    /// Dispose.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// _notifyIcon and _icon are created together by EnsureNotifyIcon and released together. Both
    /// stay null while an external renderer is attached and after Dispose.
    /// </summary>
    private System.Windows.Forms.NotifyIcon? _notifyIcon;
    private Icon? _icon;
    private bool _disposed;
    /// <summary>
    /// A NotifyIcon has one BalloonTipClicked event, so a click opens the destination of whichever
    /// balloon was shown last.
    /// </summary>
    private string? _lastBalloonType;
    /// <summary>
    /// The external renderer receives the title, the body and an activation callback; when set, it
    /// takes precedence over the NotifyIcon.
    /// </summary>
    private Action<string, string, Action>? _showTrayNotification;

    /// <summary>Visible typed notifications, newest first.</summary>
    public ObservableCollection<NativeNotificationItemViewModel> Items { get; } = [];

    internal NativeNotificationCenterViewModel(
        LocalizationService localizer,
        ILauncherPortalService portal,
        Dispatcher? dispatcher = null)
    {
        _localizer = localizer ?? throw new ArgumentNullException(nameof(localizer));
        _portal = portal ?? throw new ArgumentNullException(nameof(portal));
        // Without an explicit dispatcher it falls back to the current WPF application's
        // dispatcher. If neither exists, RunOnUi runs actions inline on the calling thread.
        _dispatcher = dispatcher ?? System.Windows.Application.Current?.Dispatcher;
    }

    /// <summary>Shared localization source for host-rendered text.</summary>
    public LocalizationService L => _localizer;
    /// <summary>Whether any notification is currently visible.</summary>
    public bool HasItems => Items.Count > 0;

    /// <summary>Raised when a native presentation has been activated.</summary>
    public event EventHandler<NativeNotificationNavigationEventArgs>? NavigationRequested;

    /// <summary>Routes Windows notifications through an external tray renderer and releases the own NotifyIcon.</summary>
    public void AttachTrayNotifications(Action<string, string, Action> show)
    {
        _showTrayNotification = show ?? throw new ArgumentNullException(nameof(show));
        // The external renderer replaces the own shell icon, so the icon is released now. After
        // DetachTrayNotifications, the next toast creates a fresh one through EnsureNotifyIcon.
        _notifyIcon?.Dispose();
        _notifyIcon = null;
        _icon?.Dispose();
        _icon = null;
    }

    /// <summary>Disconnects the external tray renderer and falls back to the Windows NotifyIcon path.</summary>
    public void DetachTrayNotifications()
    {
        _showTrayNotification = null;
    }

    /// <summary>Maps a typed notification to one fixed client interface.</summary>
    public static NativeNotificationDestination DestinationFor(string type)
    {
        // For example, "social_voice_invite" maps to Voice, while an unknown or empty type falls
        // through to Notifications.
        return type switch
        {
            "social_friend_request" or "social_friend_accepted" or
                "social_friend_online" or "social_friend_game_started"
                => NativeNotificationDestination.Friends,
            "social_voice_invite" => NativeNotificationDestination.Voice,
            "social_game_invite" => NativeNotificationDestination.GameInvites,
            _ => NativeNotificationDestination.Notifications
        };
    }

    /// <summary>Shows native in-client chrome without an external browser.</summary>
    public void ShowInApp(NativeNotificationPresentation notification)
    {
        ArgumentNullException.ThrowIfNull(notification);
        RunOnUi(() =>
        {
            // The duplicate check runs on the UI thread, so the same id delivered twice yields one
            // card. Calls that arrive after disposal do nothing.
            if (_disposed || Items.Any(item => item.Id == notification.Id))
            {
                return;
            }
            NativeNotificationItemViewModel item = new(
                notification,
                Close,
                () => OpenNotification(notification.Type));
            // Newest cards go to index 0, and the loop drops from the end. Inserting a fourth card
            // therefore removes the oldest one at index 3.
            Items.Insert(0, item);
            while (Items.Count > 3)
            {
                Items.RemoveAt(Items.Count - 1);
            }
            // HasItems is computed, so its change must be raised by hand after Items changes.
            OnPropertyChanged(nameof(HasItems));
            // The delay runs fire-and-forget; AutoDismissAsync handles its own cancellation.
            _ = AutoDismissAsync(item, _lifetime.Token);
        });
    }

    /// <summary>Shows one fixed-action Windows balloon when app chrome is hidden or missed.</summary>
    public void ShowWindowsToast(NativeNotificationPresentation notification)
    {
        ArgumentNullException.ThrowIfNull(notification);
        RunOnUi(() =>
        {
            if (_disposed)
            {
                return;
            }
            try
            {
                Action<string, string, Action>? show = _showTrayNotification;
                if (show is not null)
                {
                    // The external path gets the same 60- and 240-character limits as the balloon
                    // path.
                    show(
                        Limit(notification.Title, 60),
                        Limit(notification.Body, 240),
                        () => OpenNotification(notification.Type));
                    return;
                }
                EnsureNotifyIcon();
                if (_notifyIcon is null)
                {
                    return;
                }
                // The type is recorded before the balloon is shown so that a click maps to this
                // notification.
                _lastBalloonType = notification.Type;
                _notifyIcon.BalloonTipTitle = Limit(notification.Title, 60);
                _notifyIcon.BalloonTipText = Limit(notification.Body, 240);
                _notifyIcon.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
                _notifyIcon.ShowBalloonTip(7000);
            }
            catch
            {
                // Shell notifications are presentation-only; startup and monitoring must continue.
            }
        });
    }

    /// <summary>
    /// Creates the icon only once. On any failure it leaves both fields null, so ShowWindowsToast
    /// quietly drops the toast and the next call retries.
    /// </summary>
    private void EnsureNotifyIcon()
    {
        if (_notifyIcon is not null)
        {
            return;
        }
        try
        {
            string? executable = Environment.ProcessPath;
            // The icon comes from the running executable, with SystemIcons.Application used when
            // the path or extraction yields nothing.
            _icon = executable is null ? null : Icon.ExtractAssociatedIcon(executable);
            _notifyIcon = new System.Windows.Forms.NotifyIcon
            {
                Icon = _icon ?? SystemIcons.Application,
                Text = Limit(_localizer["ProductName"], 60),
                Visible = true
            };
            // The handler is attached once per icon instance, and it reads _lastBalloonType at
            // click time rather than at subscription.
            _notifyIcon.BalloonTipClicked += (_, _) => OpenNotification(_lastBalloonType);
        }
        catch
        {
            _notifyIcon?.Dispose();
            _notifyIcon = null;
            _icon?.Dispose();
            _icon = null;
        }
    }

    /// <summary>
    /// Waits nine seconds. ConfigureAwait(false) means the continuation may run off the UI thread,
    /// so the close is routed back through RunOnUi. Only cancellation of this token, which happens
    /// in Dispose, is swallowed.
    /// </summary>
    private async Task AutoDismissAsync(NativeNotificationItemViewModel item, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(
                TimeSpan.FromSeconds(9),
                cancellationToken).ConfigureAwait(false);
            // If the card was already closed or trimmed, Items.Remove returns false and nothing is
            // raised.
            RunOnUi(() => Close(item));
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Explicit close or client disposal already removed the presentation.
        }
    }

    private void Close(NativeNotificationItemViewModel item)
    {
        if (_disposed)
        {
            return;
        }
        if (Items.Remove(item))
        {
            OnPropertyChanged(nameof(HasItems));
        }
    }

    /// <summary>
    /// A null type, as when no balloon was recorded, becomes an empty string and so opens the
    /// Notifications destination.
    /// </summary>
    private void OpenNotification(string? type)
    {
        if (_disposed)
        {
            return;
        }
        NavigationRequested?.Invoke(this, new NativeNotificationNavigationEventArgs(DestinationFor(type ?? string.Empty)));
    }

    /// <summary>
    /// Runs the action inline when already on the UI thread or when there is no dispatcher.
    /// Otherwise it is queued at Background priority, and it is silently dropped once dispatcher
    /// shutdown has begun.
    /// </summary>
    private void RunOnUi(Action action)
    {
        if (_dispatcher is null || _dispatcher.CheckAccess())
        {
            action();
        } else if (!_dispatcher.HasShutdownStarted && !_dispatcher.HasShutdownFinished)
        {
            _ = _dispatcher.InvokeAsync(action, DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// Example: a 65-character title with maximum 60 keeps the first 59 characters, trims trailing
    /// whitespace and appends "…", giving at most 60. Math.Max keeps at least one character for
    /// tiny maximums.
    /// </summary>
    private static string Limit(string value, int maximum)
    {
        return value.Length <= maximum
            ? value : value[..Math.Max(1, maximum - 1)].TrimEnd() + "…";
    }

    /// <summary>Cancels timers and clears all presentations.</summary>
    public void Dispose()
    {
        // Repeated calls are no-ops.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _showTrayNotification = null;
        // Dropping subscribers means a late balloon click or queued action cannot navigate after
        // disposal.
        NavigationRequested = null;
        // Cancelling ends pending delays with an OperationCanceledException that AutoDismissAsync
        // swallows.
        _lifetime.Cancel();
        _notifyIcon?.Dispose();
        _notifyIcon = null;
        _icon?.Dispose();
        _icon = null;
        // Items is bound to the UI, so it is cleared on the dispatcher. If shutdown has started,
        // the clear is skipped.
        void ClearItems()
        {
            Items.Clear();
            OnPropertyChanged(nameof(HasItems));
        }
        if (_dispatcher is null || _dispatcher.CheckAccess())
        {
            ClearItems();
        }
        else if (!_dispatcher.HasShutdownStarted && !_dispatcher.HasShutdownFinished)
        {
            _ = _dispatcher.InvokeAsync(ClearItems, DispatcherPriority.Background);
        }
        // Disposal is safe here because ShowInApp checks _disposed before it reads
        // _lifetime.Token.
        _lifetime.Dispose();
    }
}
