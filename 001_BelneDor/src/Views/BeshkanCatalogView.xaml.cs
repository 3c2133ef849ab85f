/*
 * Code-behind that only loads the control's XAML-defined content.
 */
using System.Windows.Controls;

namespace BelneDor.Views;

public partial class BeshkanCatalogView : UserControl
{
    public BeshkanCatalogView()
    {
        InitializeComponent();
    }
}
