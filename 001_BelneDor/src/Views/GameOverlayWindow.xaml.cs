/*
 * Overlay window that hides instead of closing on a normal close request or on Escape. It truly
 * closes only after CloseForShutdown sets the flag, and the title bar drags it.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using BelneDor.ViewModels;

namespace BelneDor.Views;

public partial class GameOverlayWindow : Window
{
    private bool _allowClose;

    internal GameOverlayWindow()
    {
        InitializeComponent();
    }

    internal GameOverlayWindow(GameOverlayViewModel viewModel) : this()
    {
        DataContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
    }

    internal void CloseForShutdown()
    {
        _allowClose = true;
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Cancelling keeps this window instance alive, so it can be shown again later.
        if (!_allowClose)
        {
            e.Cancel = true;
            Hide();
            return;
        }

        base.OnClosing(e);
    }

    private void OverlayPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
            return;

        e.Handled = true;
        Hide();
    }

    private void TitleBarMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down, hence the check.
        if (e.ChangedButton == MouseButton.Left)
            DragMove();
    }
}
