/*
 * Code-behind for a view that only loads its XAML content.
 */
using System.Windows.Controls;
using System.Windows;

namespace BelneDor.Views;

public partial class PortalHubView : UserControl
{
    public PortalHubView()
    {
        InitializeComponent();
    }
}
