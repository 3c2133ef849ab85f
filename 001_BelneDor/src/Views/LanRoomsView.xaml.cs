/*
 * Keeps the LAN room password boxes and the view model's Password property in step, and switches
 * the room layout at a width threshold. Typing in either box copies its text into the model.
 * Setting the model's Password to empty clears both boxes. The view listens to the model's
 * PropertyChanged only while it is loaded, and on unload it clears both boxes and empties the
 * model password.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using BelneDor.ViewModels;

namespace BelneDor.Views;

public partial class LanRoomsView : UserControl
{
    /// <summary>
    /// Set while ClearPasswords runs, so RoomPasswordChanged ignores the change events that Clear
    /// raises and does not write an empty value back into the model.
    /// </summary>
    private bool _clearing;

    public LanRoomsView()
    {
        InitializeComponent();
        SizeChanged += (_, _) => UpdateResponsiveLayout();
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is LauncherLanRoomsViewModel oldModel)
                oldModel.PropertyChanged -= ModelChanged;
            // Subscribes here only once the view is loaded, because the Loaded handler hooks a
            // model assigned before load.
            if (IsLoaded && e.NewValue is LauncherLanRoomsViewModel newModel)
                newModel.PropertyChanged += ModelChanged;
            ClearPasswords();
        };
        Loaded += (_, _) =>
        {
            SetBinding(FlowDirectionProperty, new System.Windows.Data.Binding(nameof(FlowDirection)));
            UpdateResponsiveLayout();
            if (DataContext is LauncherLanRoomsViewModel model)
            {
                // Removing the handler before adding it keeps exactly one subscription if Loaded
                // fires again after an unload.
                model.PropertyChanged -= ModelChanged;
                model.PropertyChanged += ModelChanged;
            }
        };
        Unloaded += (_, _) =>
        {
            ClearPasswords();
            if (DataContext is LauncherLanRoomsViewModel model)
            {
                model.PropertyChanged -= ModelChanged;
                model.Password = string.Empty;
            }
        };
    }

    private void UpdateResponsiveLayout()
    {
        // Below 860 wide, the side column collapses to zero and the action panel moves under the
        // directory into row 1.
        var compact = ActualWidth < 860;
        DirectoryColumn.Width = new GridLength(1, GridUnitType.Star);
        RoomPanelColumn.Width = new GridLength(compact ? 0 : 360);
        Grid.SetColumn(RoomActionPanel, compact ? 0 : 1);
        Grid.SetRow(RoomActionPanel, compact ? 1 : 0);
        RoomDirectory.Margin = compact
            ? new Thickness(0, 0, 0, 18)
            : new Thickness(0, 0, 20, 0);
    }

    private void ModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only an empty password clears the boxes. Non-empty values flow one way only, from the
        // boxes to the model.
        if (e.PropertyName == nameof(LauncherLanRoomsViewModel.Password) &&
            sender is LauncherLanRoomsViewModel { Password: "" })
            ClearPasswords();
    }

    private void ClearPasswords()
    {
        _clearing = true;
        try
        {
            JoinRoomPassword.Clear();
            CreateRoomPassword.Clear();
        }
        finally
        {
            _clearing = false;
        }
    }

    private void RoomPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_clearing || sender is not PasswordBox passwordBox)
            return;
        if (DataContext is LauncherLanRoomsViewModel model)
            model.Password = passwordBox.Password;
    }
}
