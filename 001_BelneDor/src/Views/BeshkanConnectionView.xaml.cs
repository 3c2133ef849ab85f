/*
 * Binds the control's flow direction once it has loaded. It also stops mouse or touch clicks from
 * scrolling content into view, while keyboard navigation still scrolls.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace BelneDor.Views;

public partial class BeshkanConnectionView : UserControl
{
    /// <summary>
    /// Set by the latest pointer press and cleared by any key press.
    /// </summary>
    private bool _pointerInteraction;

    public BeshkanConnectionView()
    {
        InitializeComponent();
        // Bound on Loaded, so the path resolves against the data context the control inherits.
        Loaded += (_, _) => SetBinding(FlowDirectionProperty, new Binding("L.FlowDirection"));
        PreviewMouseDown += (_, _) => _pointerInteraction = true;
        PreviewTouchDown += (_, _) => _pointerInteraction = true;
        PreviewKeyDown += (_, _) => _pointerInteraction = false;
        AddHandler(RequestBringIntoViewEvent, new RequestBringIntoViewEventHandler(ApplicationTile_RequestBringIntoView));
    }

    private void ApplicationTile_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
    {
        // Mouse and touch clicks must not scroll tiles into view; keyboard focus still may.
        if (_pointerInteraction)
            e.Handled = true;
    }
}
