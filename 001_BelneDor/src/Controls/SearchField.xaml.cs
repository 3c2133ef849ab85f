using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BelneDor.Controls;

/// <summary>
/// Themed, self-contained search input. Escape clears the field and is marked handled,
/// keeping keyboard focus in the box so it stays free for the next query.
/// </summary>
public partial class SearchField : UserControl
{
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(
            nameof(Text),
            typeof(string),
            typeof(SearchField),
            new FrameworkPropertyMetadata(
                string.Empty,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                TextChanged));

    public static readonly DependencyProperty HintProperty =
        DependencyProperty.Register(
            nameof(Hint),
            typeof(string),
            typeof(SearchField),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty ClearLabelProperty =
        DependencyProperty.Register(
            nameof(ClearLabel),
            typeof(string),
            typeof(SearchField),
            new PropertyMetadata("Clear search"));

    /// <summary>
    /// A read-only key, so HasText is only ever set by TextChanged.
    /// </summary>
    private static readonly DependencyPropertyKey HasTextPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(HasText),
            typeof(bool),
            typeof(SearchField),
            new PropertyMetadata(false));

    /// <summary>Whether <see cref="HasText"/> reports a non-empty query.</summary>
    public static readonly DependencyProperty HasTextProperty = HasTextPropertyKey.DependencyProperty;

    public SearchField() => InitializeComponent();

    /// <summary>Raw search text.</summary>
    public string Text {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    /// <summary>Placeholder shown whenever <see cref="Text"/> is empty.</summary>
    public string Hint {
        get => (string)GetValue(HintProperty);
        set => SetValue(HintProperty, value);
    }

    /// <summary>Tooltip and accessibility name announced on the clear control.</summary>
    public string ClearLabel {
        get => (string)GetValue(ClearLabelProperty);
        set => SetValue(ClearLabelProperty, value);
    }

    /// <summary>True when <see cref="Text"/> is non-empty.</summary>
    public bool HasText => (bool)GetValue(HasTextProperty);

    /// <summary>
    /// A null value counts as empty, so HasText is false for both null and "".
    /// </summary>
    private static void TextChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e) =>
        sender.SetValue(HasTextPropertyKey, !string.IsNullOrEmpty(e.NewValue as string));

    private void ClearClick(object sender, RoutedEventArgs e) => Clear();

    private void InputKeyDown(object sender, KeyEventArgs e) {
        // Only Escape is handled; every other key passes through untouched.
        if (e.Key != Key.Escape) {
            return;
        }

        Clear();
        // Marked handled so ancestor key handlers never receive this Escape.
        e.Handled = true;
    }

    /// <summary>
    /// Selecting the existing text lets the next keystroke replace the previous query.
    /// </summary>
    public void FocusInput() {
        Input.Focus();
        Input.SelectAll();
    }

    /// <summary>
    /// Clears the query and hands keyboard focus back to the input so the user can
    /// immediately type the next query.
    /// </summary>
    private void Clear() {
        // SetCurrentValue keeps a two-way binding on Text in place, where SetValue would replace
        // it with a local value.
        SetCurrentValue(TextProperty, string.Empty);
        Input.Focus();
    }
}
