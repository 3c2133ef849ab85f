/*
 * Hosts the catalog markup and binds flow direction to L.FlowDirection once loaded. It also tells
 * a GameCenterViewModel data context whether the pointer or keyboard focus is inside the view.
 */
using System.Windows;
using System.Windows.Controls;
using BelneDor.ViewModels;

namespace BelneDor.Views;

public partial class GameCatalogView : UserControl
{
    public GameCatalogView()
    {
        InitializeComponent();
        Loaded += (_, _) => SetBinding(FlowDirectionProperty, new System.Windows.Data.Binding("L.FlowDirection"));
        MouseEnter += (_, _) => RefreshInteraction();
        MouseLeave += (_, _) => RefreshInteraction();
        IsKeyboardFocusWithinChanged += (_, _) => RefreshInteraction();
        // Unloading always clears the flag, so it cannot stay set after the view leaves the tree.
        Unloaded += (_, _) => (DataContext as GameCenterViewModel)?.SetLibraryInteraction(false);
    }

    private void RefreshInteraction()
    {
        (DataContext as GameCenterViewModel)?.SetLibraryInteraction(
            IsMouseOver || IsKeyboardFocusWithin);
    }
}
