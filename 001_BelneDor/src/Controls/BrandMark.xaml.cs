/*
 * Code-behind that only loads the brand mark's XAML-defined content.
 */
using System.Windows.Controls;

namespace BelneDor.Controls;

public partial class BrandMark : UserControl
{
    public BrandMark() => InitializeComponent();
}
