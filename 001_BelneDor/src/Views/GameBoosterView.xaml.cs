/*
 * Hosts the booster markup and, once loaded, binds its flow direction to the FlowDirection
 * property of its own data context.
 */
using System.Windows;
using System.Windows.Controls;
using BelneDor.ViewModels;

namespace BelneDor.Views;

public partial class GameBoosterView : UserControl
{
    public GameBoosterView()
    {
        InitializeComponent();
        Loaded += (_, _) => SetBinding(FlowDirectionProperty, new System.Windows.Data.Binding("FlowDirection"));
    }
}
