/*
 * Hosts the servers markup, binds flow direction to L.FlowDirection once loaded, and clips rounded
 * artwork borders to their shape as they resize.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BelneDor.Views;

public partial class GameServersView : UserControl
{
    public GameServersView()
    {
        InitializeComponent();
        Loaded += (_, _) => SetBinding(FlowDirectionProperty, new System.Windows.Data.Binding("L.FlowDirection"));
    }

    private void RoundedArtworkSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (sender is not Border border)
            return;

        // The top-left radius serves as both radii, so every corner is clipped with that one
        // value.
        border.Clip = new RectangleGeometry(
            new Rect(0, 0, border.ActualWidth, border.ActualHeight),
            border.CornerRadius.TopLeft,
            border.CornerRadius.TopLeft);
    }
}
