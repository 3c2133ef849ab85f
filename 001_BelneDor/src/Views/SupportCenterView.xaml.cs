/*
 * Each time the view becomes visible, it runs the support center view model's InitializeAsync, but
 * only if the model reports RequiresRefresh; _loading stops loads from overlapping.
 */
using System.Windows;
using System.Windows.Controls;
using BelneDor.ViewModels;

namespace BelneDor.Views;

public partial class SupportCenterView : UserControl
{
    private bool _loading;

    public SupportCenterView()
    {
        InitializeComponent();
        IsVisibleChanged += VisibilityChanged;
    }

    private async void VisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (_loading ||
            !IsVisible ||
            DataContext is not SupportCenterViewModel viewModel ||
            !viewModel.RequiresRefresh)
        {
            return;
        }

        _loading = true;
        try
        {
            await viewModel.InitializeAsync();
        }
        finally
        {
            // The flag is cleared even when InitializeAsync throws, so later visibility changes
            // can load again.
            _loading = false;
        }
    }
}
