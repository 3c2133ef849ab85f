/*
 * Shows a guard status surface over the launch view while its view model reports IsVisible, and
 * stays collapsed otherwise. Once the control is loaded with a Localizer, Attach builds a
 * PsGuardStatusViewModel on the shared PsGuardService, binds Surface to it and follows its
 * IsVisible changes. A new Localizer rebuilds the model, and Unloaded disposes it.
 */
using System.Windows;
using System.Windows.Controls;
using BelneDor.Services;
using BelneDor.Services.Guard;
using BelneDor.ViewModels;

namespace BelneDor.Controls;

public partial class PsGuardLaunchOverlay : UserControl
{
    public static readonly DependencyProperty LocalizerProperty =
        DependencyProperty.Register(
            nameof(Localizer),
            typeof(LocalizationService),
            typeof(PsGuardLaunchOverlay),
            new PropertyMetadata(null, LocalizerChanged));

    private PsGuardStatusViewModel? _model;

    public PsGuardLaunchOverlay() {
        InitializeComponent();
        Loaded += (_, _) => Attach();
        Unloaded += (_, _) => Detach();
    }

    public LocalizationService? Localizer {
        get => (LocalizationService?)GetValue(LocalizerProperty);
        set => SetValue(LocalizerProperty, value);
    }

    private static void LocalizerChanged(DependencyObject owner, DependencyPropertyChangedEventArgs args) {
        // Before load, the change is picked up by Attach on Loaded.
        if (owner is PsGuardLaunchOverlay overlay && overlay.IsLoaded) {
            overlay.Attach();
        }
    }

    private void Attach() {
        // Unsubscribes and disposes any previous model first, so repeated calls never leave a
        // stale model or handler.
        Detach();
        if (Localizer is null) {
            return;
        }
        _model = new PsGuardStatusViewModel(PsGuardService.Shared, Localizer, Dispatcher);
        _model.PropertyChanged += ModelChanged;
        Surface.DataContext = _model;
        // Set now, since ModelChanged only reacts to later IsVisible changes.
        Visibility = _model.IsVisible ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args) {
        if (args.PropertyName == nameof(PsGuardStatusViewModel.IsVisible)) {
            Visibility = _model?.IsVisible == true ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void Detach() {
        if (_model is not null) {
            _model.PropertyChanged -= ModelChanged;
            _model.Dispose();
            _model = null;
        }
        Surface.DataContext = null;
        Visibility = Visibility.Collapsed;
    }
}
