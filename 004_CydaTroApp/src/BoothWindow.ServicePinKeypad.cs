/*
 * Builds service-code keypad keys: a key is made unattached, then given its grid cell and added.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace CydaTro.App;

public partial class BoothWindow
{
    /// <summary>A touch-sized key of the service-code keypad, named for screen readers.</summary>
    private static Button MakeKeypadButton(string label, string automationName,
        Brush? background = null, Brush? foreground = null)
    {
        // Sixty-four units each way keeps a key finger-sized; null brushes fall back to theme
        // surface and text colors.
        var button = new Button
        {
            Content = label, FontSize = 28, MinHeight = 64, MinWidth = 64,
            Margin = new Thickness(4), Focusable = true,
            Background = background ?? TorriniaBrushes.Get("TorriniaSurfaceBrush"),
            Foreground = foreground ?? TorriniaBrushes.Text,
            BorderBrush = TorriniaBrushes.Get("TorriniaBorderBrush")
        };
        AutomationProperties.SetName(button, automationName);
        return button;
    }

    private static void PlaceServicePinKeypadButton(Grid grid, Button button, int row, int column)
    {
        // A grid lacking that row or column shows the key in its last one.
        Grid.SetRow(button, row);
        Grid.SetColumn(button, column);
        grid.Children.Add(button);
    }
}
