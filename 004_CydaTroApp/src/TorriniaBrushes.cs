using System.Windows;
using System.Windows.Media;

namespace CydaTro.App;

/// <summary>The brand brushes, read from the application resources in App.xaml.</summary>
internal static class TorriniaBrushes
{
    public static Brush Danger => Get("TorriniaDangerBrush");
    public static Brush Warning => Get("TorriniaWarningBrush");
    public static Brush Success => Get("TorriniaSuccessBrush");
    public static Brush Action => Get("TorriniaActionBrush");
    public static Brush Text => Get("TorriniaTextBrush");
    public static Brush TextSecondary => Get("TorriniaTextSecondaryBrush");

    /// <summary>Throws ResourceReferenceKeyNotFoundException for a key App.xaml does not hold.</summary>
    public static Brush Get(string key) => (Brush)Application.Current.FindResource(key);
}
