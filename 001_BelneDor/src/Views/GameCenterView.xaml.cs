/*
 * Hosts the game center markup, resizes the hero artwork as the width changes, and reports library
 * interaction to a GameCenterViewModel data context. Interaction counts as active while the
 * pointer is over the view, keyboard focus is inside it, or a game actions context menu is open.
 * The menu handlers set that open flag, move focus into the menu, and hand focus back to its
 * button on close.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BelneDor.ViewModels;

namespace BelneDor.Views;

public partial class GameCenterView : UserControl
{
    public static readonly DependencyProperty ShowHomeHeroProperty =
        DependencyProperty.Register(nameof(ShowHomeHero), typeof(bool), typeof(GameCenterView),
            new PropertyMetadata(true));

    /// <summary>
    /// Set between the menu's Opened and Closed events, because a context menu lives in its own
    /// popup and the view loses mouse-over and focus while it is shown.
    /// </summary>
    private bool _actionsOpen;

    public bool ShowHomeHero
    {
        get => (bool)GetValue(ShowHomeHeroProperty);
        set => SetValue(ShowHomeHeroProperty, value);
    }

    public GameCenterView()
    {
        InitializeComponent();
        SizeChanged += (_, _) => UpdateHeroPresentation();
        Loaded += (_, _) => SetBinding(FlowDirectionProperty, new System.Windows.Data.Binding("L.FlowDirection"));
        MouseEnter += (_, _) => RefreshInteraction();
        MouseLeave += (_, _) => RefreshInteraction();
        IsKeyboardFocusWithinChanged += (_, _) => RefreshInteraction();
        Unloaded += (_, _) => (DataContext as GameCenterViewModel)?.SetLibraryInteraction(false);
    }

    private void UpdateHeroPresentation()
    {
        // Side length is 70% of the width clamped to 360–620: width 1000 gives 620, 600 gives 420,
        // 400 gives 360. Under 720 the art also fades to 30% and sits lower.
        var size = Math.Clamp(ActualWidth * .70, 360, 620);
        HeroArtwork.Width = size;
        HeroArtwork.Height = size;
        HeroArtwork.Opacity = ActualWidth < 720 ? .30 : 1;
        HeroArtwork.Margin = new Thickness(0, 40, -12, ActualWidth < 720 ? -40 : -140);
    }

    private void RefreshInteraction()
    {
        (DataContext as GameCenterViewModel)?.SetLibraryInteraction(
            IsMouseOver || IsKeyboardFocusWithin || _actionsOpen);
    }

    private void OpenGameActionsClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button button)
            OpenGameActions(button);
    }

    private void GameActionsKeyDown(object sender, KeyEventArgs e)
    {
        // Down, the Apps key or Shift+F10 opens the menu from the keyboard.
        if (sender is Button button && (e.Key is Key.Down or Key.Apps
            || (e.Key == Key.F10 && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))))
        {
            OpenGameActions(button);
            e.Handled = true;
        }
    }

    private static void OpenGameActions(Button button)
    {
        if (button.ContextMenu is not { } menu)
            return;

        // Anchoring the menu to the button places it there and lets GameActionsClosed find the
        // button to refocus.
        menu.PlacementTarget = button;
        menu.IsOpen = true;
    }

    private void GameActionsOpened(object sender, RoutedEventArgs e)
    {
        _actionsOpen = true;
        RefreshInteraction();
        if (sender is ContextMenu menu)
            menu.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
    }

    private void GameActionsClosed(object sender, RoutedEventArgs e)
    {
        _actionsOpen = false;
        if (sender is ContextMenu { PlacementTarget: Button button })
            button.Focus();
        RefreshInteraction();
    }
}
