/*
 * Initializes the route recommendation view model once, on the first load that has one as its
 * context, then forwards destination selection changes to it.
 */
using System.Windows;
using System.Windows.Controls;
using BelneDor.ViewModels;

namespace BelneDor.Views;

public partial class ManagedRouteRecommendationView : UserControl
{
    private bool _initialized;

    public ManagedRouteRecommendationView()
    {
        this.InitializeComponent();
        Loaded += LoadedView;
    }

    private async void LoadedView(object sender, RoutedEventArgs e)
    {
        if (_initialized || DataContext is not ManagedRouteRecommendationViewModel model) return;
        _initialized = true;
        await model.InitializeAsync();
    }

    private async void DestinationSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes before that first initialization are ignored.
        if (!_initialized || DataContext is not ManagedRouteRecommendationViewModel model) return;
        await model.SelectionChangedAsync();
    }
}
