using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using CydaTro.Core.Sessions;

namespace CydaTro.App;

public partial class BoothWindow
{
    /// <summary>"Opnieuw" on the review screen: retakes through the welcome layout's retake path.</summary>
    private void RetakePhoto_Click(object sender, RoutedEventArgs e)
        => new WelcomeLayout { owner = this }.OnRetakeClick(sender, e);

    /// <summary>"Print" on the review screen: prints the strip and counts the outcome for the print-fault gate.</summary>
    private async void PrintPhoto_Click(object sender, RoutedEventArgs e)
        => RecordGuestPrintOutcome(await PrintGuestStripAsync());

    /// <summary>
    /// "Bewaren": in Review it completes the session as the review timer would; on the result
    /// screen it dismisses the committed result.
    /// </summary>
    private async void FinishPhoto_Click(object sender, RoutedEventArgs e)
    {
        if (_guestPhase == GuestPhase.Result)
        {
            new ResultLayout { owner = this }.OnDismissClick(sender, e);
            return;
        }
        if (_nativeFinalizing || _session.State != BoothSessionState.Review) return;
        // Bumping the generation makes a pending review timer give up, so the session completes once.
        _reviewTimingGeneration++;
        _session.Complete();
        await FinalizeCompletedSessionAsync();
    }

    /// <summary>
    /// Loads an image fully into memory (the file is not kept open) and freezes it. A positive
    /// decodeWidth decodes at that width; the height keeps the aspect ratio.
    /// </summary>
    internal static BitmapImage LoadBitmapFromFile(string path, int decodeWidth = 0)
    {
        using var stream = File.OpenRead(path);
        return LoadBitmap(stream, decodeWidth);
    }

    internal static BitmapImage LoadBitmapFromBytes(byte[] bytes, int decodeWidth = 0)
    {
        using var stream = new MemoryStream(bytes, writable: false);
        return LoadBitmap(stream, decodeWidth);
    }

    private static BitmapImage LoadBitmap(Stream stream, int decodeWidth)
    {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        if (decodeWidth > 0) bitmap.DecodePixelWidth = decodeWidth;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>Every element below root in the logical tree, depth first.</summary>
    internal static IEnumerable<DependencyObject> Descendants(DependencyObject root)
    {
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            yield return child;
            foreach (var below in Descendants(child)) yield return below;
        }
    }
}
