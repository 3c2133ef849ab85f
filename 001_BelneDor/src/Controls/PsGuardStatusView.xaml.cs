/*
 * Builds a guard status view model whenever the control is loaded with a GameCenterViewModel
 * DataContext, taking that model's L as the localizer. It disposes the model on unload or on a
 * DataContext change.
 */
using System.Windows;
using System.Windows.Controls;
using BelneDor.Services.Guard;
using BelneDor.ViewModels;

namespace BelneDor.Controls;

public partial class PsGuardStatusView : UserControl
{
    private PsGuardStatusViewModel? _viewModel;

    public PsGuardStatusView() {
        InitializeComponent();
        Loaded += (_, _) => Attach();
        Unloaded += (_, _) => Detach();
        DataContextChanged += (_, _) => {
            if (IsLoaded) {
                Attach();
            }
        };
    }

    private void Attach() {
        Detach();
        // Any other DataContext leaves Surface unbound after the Detach above.
        if (DataContext is not GameCenterViewModel center) {
            return;
        }
        _viewModel = new PsGuardStatusViewModel(PsGuardService.Shared, center.L, Dispatcher);
        Surface.DataContext = _viewModel;
    }

    private void Detach() {
        _viewModel?.Dispose();
        _viewModel = null;
        Surface.DataContext = null;
    }
}
