/*
 * Shows a modal confirmation window with localized flow direction and button text, owned by the
 * main window. Confirm returns true only when ConfirmClick set the dialog result. Any other close
 * counts as declined.
 */
using System.Windows;
using System.Windows.Input;
using BelneDor.Services;
using BelneDor.ViewModels;

namespace BelneDor.Views;

public partial class ActionConfirmationDialog : Window
{
    public ActionConfirmationDialog(LocalizationService localizer, string title, string body, string? confirm = null)
    {
        InitializeComponent();
        FlowDirection = localizer.FlowDirection;
        Heading.Text = title;
        Body.Text = body;
        CancelButton.Content = localizer["InstallDialogCancel"];
        ConfirmButton.Content = confirm ?? (localizer.IsPersian ? "تأیید و ادامه" : "Confirm and continue");
    }

    public static bool Confirm(LocalizationService localizer, string title, string body, string? confirm = null)
    {
        // With no main window bound to MainViewModel, no dialog is shown and the action goes ahead
        // as if confirmed.
        if (Application.Current?.MainWindow is not MainWindow owner || owner.DataContext is not MainViewModel)
            return true;
        return new ActionConfirmationDialog(localizer, title, body, confirm) { Owner = owner }.ShowDialog() == true;
    }

    /// <summary>
    /// Setting DialogResult closes the modal window and makes ShowDialog return true.
    /// </summary>
    private void ConfirmClick(object sender, RoutedEventArgs e) => DialogResult = true;

    private void DragWindow(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
            DragMove();
    }
}
