/*
 * Code-behind for a WPF user control whose constructor builds its XAML-declared content.
 */
using System.Text.Json;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace BelneDor.Views
{
    public partial class CommerceCenterView : UserControl
    {
        public CommerceCenterView()
        {
            // Creates the XAML-named elements, so none can be used before this call.
            InitializeComponent();
        }
    }
}
