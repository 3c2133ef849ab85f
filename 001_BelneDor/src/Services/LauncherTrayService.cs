using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Forms;
using Drawing = System.Drawing;
using WpfMessageBox = System.Windows.MessageBox;

namespace BelneDor.Services;

/// <summary>Tray identity and close/open actions for the main launcher shell.</summary>
internal sealed class LauncherTrayService : IDisposable
{
    private readonly LocalizationService _localizer;
    private readonly Action _open;
    private readonly Action _exit;
    private readonly ContextMenuStrip _menu = new();
    private readonly ToolStripMenuItem _openItem = new();
    private readonly ToolStripMenuItem _exitItem = new();
    private readonly NotifyIcon _notifyIcon;
    private readonly Drawing.Icon? _icon;
    private Action? _notificationClicked;
    private bool _disposed;

    public LauncherTrayService(LocalizationService localizer, Action open, Action exit)
    {
        _localizer = localizer;
        _open = open;
        _exit = exit;
        // If the icon resource is absent or cannot be read, the tray falls back to the generic
        // application icon. Only I/O, argument and not-supported errors are swallowed.
        try
        {
            using Stream? icon = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/PSPlay;component/Assets/Brand/ps-play.ico"))?.Stream;
            if (icon is not null) _icon = new Drawing.Icon(icon);
        }
        catch (Exception exception) when (exception is IOException or ArgumentException or NotSupportedException) { }

        _openItem.Click += OpenClicked;
        _exitItem.Click += ExitClicked;
        _menu.Items.Add(_openItem);
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add(_exitItem);
        _notifyIcon = new NotifyIcon
        {
            Icon = _icon ?? Drawing.SystemIcons.Application,
            Text = "PS Play",
            ContextMenuStrip = _menu,
            Visible = true,
        };
        _notifyIcon.DoubleClick += OpenClicked;
        _notifyIcon.BalloonTipClicked += NotificationClicked;
        _localizer.PropertyChanged += LanguageChanged;
        UpdateLabels();
    }

    /// <summary>
    /// Each call replaces the stored click callback, so clicking an older balloon runs the callback
    /// of the latest notification.
    /// </summary>
    public void ShowNotification(string title, string body, Action? clicked)
    {
        if (_disposed) return;
        _notificationClicked = clicked;
        // Title is capped at 60 characters and body at 240. A 300-character body becomes its first
        // 239 characters plus an ellipsis.
        _notifyIcon.BalloonTipTitle = Limit(title, 60);
        _notifyIcon.BalloonTipText = Limit(body, 240);
        _notifyIcon.BalloonTipIcon = ToolTipIcon.Info;
        _notifyIcon.ShowBalloonTip(7000);
    }

    /// <summary>
    /// Strings over the limit come back exactly limit characters long, with the last one being the
    /// ellipsis. limit must be at least 1.
    /// </summary>
    private static string Limit(string value, int limit)
        => value.Length <= limit ? value : value[..(limit - 1)] + "…";

    private void OpenClicked(object? sender, EventArgs e)
    {
        if (!_disposed) _open();
    }

    private void ExitClicked(object? sender, EventArgs e)
    {
        if (!_disposed) _exit();
    }

    private void NotificationClicked(object? sender, EventArgs e)
    {
        if (_disposed) return;
        // The launcher window is opened before the notification's own callback runs.
        _open();
        _notificationClicked?.Invoke();
    }


    private void LanguageChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a full refresh (null) or the indexer change ("Item[]") raised by SetCulture
        // relabels the menu. Other property notifications are ignored.
        if (e.PropertyName is null or "Item[]") UpdateLabels();
    }

    private void UpdateLabels()
    {
        _openItem.Text = _localizer["TrayOpen"];
        _exitItem.Text = _localizer["TrayExit"];
        _menu.RightToLeft = _localizer.IsPersian ? RightToLeft.Yes : RightToLeft.No;
    }

    public void Dispose()
    {
        // Repeated calls do nothing. The localizer subscription is dropped first, so a later
        // language change cannot touch the disposed menu items.
        if (_disposed) return;
        _disposed = true;
        _localizer.PropertyChanged -= LanguageChanged;
        // The icon is hidden before disposal so it leaves the notification area at once.
        _notifyIcon.Visible = false;
        _notifyIcon.DoubleClick -= OpenClicked;
        _notifyIcon.BalloonTipClicked -= NotificationClicked;
        _notifyIcon.Dispose();
        _openItem.Click -= OpenClicked;
        _exitItem.Click -= ExitClicked;
        _menu.Dispose();
        _icon?.Dispose();
        _notificationClicked = null;
    }
}
