/*
 * Connects the launcher's main window to its MainViewModel: tray icon, tray notifications, window
 * presence reporting and viewport width. AttachTray binds to the current DataContext when the
 * window loads and when the DataContext changes, and DetachTray undoes each subscription. Closing
 * the window may hide it to the tray instead, as LauncherWindowLifetimePolicy decides. RequestExit
 * is the path that really ends the app: it sets the exit flags, detaches, shuts down CommunityHub
 * and then hands off to App or closes. Window state, activation and visibility changes all feed
 * NotifyPresence.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BelneDor.Services;
using BelneDor.ViewModels;

namespace BelneDor.Views;

public partial class MainWindow : Window
{
    private LauncherTrayService? _tray;
    private MainViewModel? _attachedViewModel;
    /// <summary>
    /// Set only by RequestExit, so the hide-to-tray policy can let a real close go through.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// Blocks a second RequestExit and stops RestoreFromTray from showing the window again during
    /// shutdown.
    /// </summary>
    private bool _exitPending;

    public MainWindow()
    {
        InitializeComponent();
        StateChanged += (_, _) =>
        {
            MaximizeIcon.Data = (Geometry)FindResource(
                WindowState == WindowState.Maximized ? "WindowRestoreGeometry" : "WindowMaximizeGeometry");
            AmbientBackdrop.SetWindowActive(WindowState != WindowState.Minimized);
            NotifyPresence(IsActive && WindowState != WindowState.Minimized);
        };
        Loaded += (_, _) =>
        {
            AttachTray();
            FitToWorkingArea();
            ApplyResponsiveLayout(ActualWidth);
            AmbientBackdrop.SetWindowActive(WindowState != WindowState.Minimized);
            NotifyPresence(IsActive && WindowState != WindowState.Minimized);
        };
        SizeChanged += (_, eventArgs) => ApplyResponsiveLayout(eventArgs.NewSize.Width);
        DataContextChanged += (_, _) =>
        {
            ApplyResponsiveLayout(ActualWidth);
            if (IsLoaded)
                AttachTray();
        };
        Activated += (_, _) => NotifyPresence(WindowState != WindowState.Minimized);
        Deactivated += (_, _) => NotifyPresence(false);
        Closed += async (_, _) =>
        {
            NotifyPresence(false);
            DetachTray();
            await CommunityHub.ShutdownAsync();
        };
        IsVisibleChanged += (_, _) =>
        {
            AmbientBackdrop.SetWindowActive(IsVisible && WindowState != WindowState.Minimized);
            NotifyPresence(IsVisible && IsActive && WindowState != WindowState.Minimized);
        };
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // When the policy says hide, the close is cancelled and the window is only hidden. Tray
        // presence is one of the policy's inputs.
        if (LauncherWindowLifetimePolicy.ShouldHideToTray(_allowClose, _tray is not null))
        {
            e.Cancel = true;
            Hide();
        }

        base.OnClosing(e);
    }

    private void AttachTray()
    {
        // Returns early when this model is already attached, so repeated Loaded and
        // DataContextChanged calls do not double-subscribe.
        if (ReferenceEquals(_attachedViewModel, DataContext)) return;
        DetachTray();
        if (DataContext is not MainViewModel model) return;
        _attachedViewModel = model;
        CommunityHub.Attach(model.Voice);
        model.RestoreWindowRequested += RestoreWindowRequested;
        model.PropertyChanged += ViewModelPropertyChanged;
        try
        {
            _tray = new LauncherTrayService(model.L, RestoreFromTray, RequestExit);
            model.NativeNotifications?.AttachTrayNotifications(ShowNotification);
        }
        catch (Exception)
        {
            _tray?.Dispose();
            _tray = null;
        }
    }

    private void DetachTray()
    {
        if (_attachedViewModel is not null)
        {
            _attachedViewModel.RestoreWindowRequested -= RestoreWindowRequested;
            _attachedViewModel.PropertyChanged -= ViewModelPropertyChanged;
            _attachedViewModel.NativeNotifications?.DetachTrayNotifications();
        }

        _attachedViewModel = null;
        _tray?.Dispose();
        _tray = null;
    }

    private void RestoreWindowRequested(object? sender, NativeNotificationNavigationEventArgs e)
    {
        RestoreFromTray();
        // Runs at Loaded priority so the panel is brought into view after the restored window has
        // been laid out.
        if (e.Destination == NativeNotificationDestination.Friends)
            _ = Dispatcher.InvokeAsync(() => ProfileFriendsPanel.BringIntoView(),
                System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void ViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.CurrentSection))
            ContentScrollViewer.ScrollToTop();
    }

    public void RestoreFromTray()
    {
        if (_exitPending) return;
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        Focus();
        ContentScrollViewer.ScrollToTop();
    }

    public void ShowNotification(string title, string body, Action clicked)
    {
        _tray?.ShowNotification(title, body, clicked);
    }

    private async void RequestExit()
    {
        if (_exitPending) return;
        // Asks for confirmation only while downloads are active, and restores the window first so
        // the dialog is visible. Declining returns with no flags set.
        if (DataContext is MainViewModel model && model.Downloads.HasActiveItems)
        {
            RestoreFromTray();
            if (!ActionConfirmationDialog.Confirm(model.L, model.L["TrayExit"],
                model.L["TrayExitActiveDownloads"], model.L["TrayExit"]))
                return;
        }
        _exitPending = true;
        _allowClose = true;
        // Disables input while the async shutdown runs.
        IsEnabled = false;
        DetachTray();
        await CommunityHub.ShutdownAsync();
        if (Application.Current is App application)
            await application.RequestUserExitAsync();
        else
            Close();
    }

    private void ExitClick(object sender, RoutedEventArgs e) => RequestExit();

    private void TitleBarMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left) return;
        if (e.ClickCount == 2) ToggleMaximize();
        else DragMove();
    }

    private void MinimizeClick(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void MaximizeClick(object sender, RoutedEventArgs e) => ToggleMaximize();
    /// <summary>
    /// Passes through OnClosing, so this may only hide the window to the tray.
    /// </summary>
    private void CloseClick(object sender, RoutedEventArgs e) => Close();

    private void NavigationClick(object sender, RoutedEventArgs e) => ContentScrollViewer.ScrollToTop();

    private void OpenToolsMenuClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.ContextMenu is not { } menu)
            return;
        menu.PlacementTarget = button;
        menu.IsOpen = true;
    }

    private void ApplyResponsiveLayout(double width)
    {
        (DataContext as MainViewModel)?.UpdateViewportWidth(width);
    }

    private void FitToWorkingArea()
    {
        if (WindowState != WindowState.Normal) return;
        var workArea = SystemParameters.WorkArea;
        // Leaves a 16 px margin inside the work area without going below MinWidth. For example,
        // with MinWidth 1000, Width 2000 and a 1920 work area, the result is 1904. With a 900 work
        // area, the result is 1000.
        Width = Math.Max(MinWidth, Math.Min(Width, Math.Max(MinWidth, workArea.Width - 16)));
        Height = Math.Max(MinHeight, Math.Min(Height, Math.Max(MinHeight, workArea.Height - 16)));
    }

    private void ToggleMaximize()
    {
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    private void NotifyPresence(bool active)
    {
        if (DataContext is not MainViewModel model)
            return;
        model.SetLauncherWindowActive(active);
        // The booster treats the window as background when it is hidden, minimized or not active.
        model.Booster.SetWindowBackground(!IsVisible || WindowState == WindowState.Minimized || !active);
    }
}
