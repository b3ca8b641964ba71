/*
 * Selectable text for grid cells. It is hit-testable over its whole box (an opaque, transparent
 * background), so the text can be selected and copied anywhere in the cell, while pointer presses
 * still reach the row underneath: the row is selected and a double-click starts editing as in any
 * other cell.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace MisaVex.Packager.Desktop;

/// <summary>A SelectableTextBlock that leaves row selection and editing to its DataGrid.</summary>
public class OpaqueSelectableTextBlock : SelectableTextBlock
{
    public OpaqueSelectableTextBlock()
    {
        Background = Brushes.Transparent;
    }

    /// <summary>Uses the theme of SelectableTextBlock.</summary>
    protected override Type StyleKeyOverride => typeof(SelectableTextBlock);

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // The press still bubbles to the DataGridCell, which selects the row and counts clicks.
        e.Handled = false;
    }
}
