/*
 * Hosts the download manager markup and, once loaded, takes its flow direction from
 * L.FlowDirection on the data context of the nearest enclosing window rather than its own.
 */
using System.Windows;
using System.Windows.Controls;

namespace BelneDor.Views;

public partial class DownloadManagerView : UserControl
{
    public DownloadManagerView()
    {
        InitializeComponent();
        Loaded += (_, _) => SetBinding(
            FlowDirectionProperty,
            new System.Windows.Data.Binding("DataContext.L.FlowDirection")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(
                    System.Windows.Data.RelativeSourceMode.FindAncestor,
                    typeof(Window),
                    1)
            });
    }
}
