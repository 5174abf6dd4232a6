using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace CydaTro.App;

/// <summary>The guest's choice of virtual background before the first photo.</summary>
public partial class BoothWindow
{
    /// <summary>The background chooser's own question, so a tap on an older chooser answers nothing.</summary>
    private readonly NativeChoiceBroker _vbChoices = new();

    /// <summary>
    /// Shows one card per prepared background and returns the chosen id. When the chooser's time
    /// runs out the first background is taken; cancellation ends the wait without a choice.
    /// </summary>
    private async Task<string> ShowVirtualChooserAsync(VbSnapshot snap, CancellationToken ct)
    {
        CloseVirtualChooser();
        var question = _vbChoices.Begin();
        try
        {
            BuildVirtualChooser(snap, question);
            SetGuestPhase(GuestPhase.Choose, 0);
            var seconds = Math.Clamp(snap.Facts.ChooserSeconds, 1, 120);
            var selected = await question.WaitAsync(TimeSpan.FromSeconds(seconds), ct);
            ct.ThrowIfCancellationRequested();
            if (!_vbChoices.IsCurrent(question)) throw new OperationCanceledException("choice_owner_changed");
            return selected ?? snap.Facts.Backgrounds[0].Id;
        }
        finally
        {
            CloseVirtualChooser(question);
        }
    }

    private void BuildVirtualChooser(VbSnapshot snap, NativeChoiceQuestion question)
    {
        var w = Math.Max(1, BoothRoot.ActualWidth > 0 ? BoothRoot.ActualWidth : BoothRoot.Width);
        var h = Math.Max(1, BoothRoot.ActualHeight > 0 ? BoothRoot.ActualHeight : BoothRoot.Height);
        // One unit is 1% of the shorter side, as on the AI style chooser.
        var unit = Math.Min(w, h) / 100.0;
        var overlay = new Grid { Background = new SolidColorBrush(Color.FromArgb(238, 16, 16, 18)), Tag = "vb-chooser" };
        Panel.SetZIndex(overlay, 900);
        var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, MaxWidth = w * 0.9 };
        panel.Children.Add(new TextBlock { Text = "Kies je achtergrond", FontSize = 5 * unit, FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 3 * unit) });
        // Portrait uses 2 columns and landscape uses 3.
        var grid = new UniformGrid { Columns = h > w ? 2 : 3, HorizontalAlignment = HorizontalAlignment.Center };
        foreach (var option in snap.Facts.Backgrounds)
        {
            var id = option.Id;
            var content = new StackPanel();
            if (snap.Assets.TryGetValue(id, out var asset))
                content.Children.Add(new Image { Source = asset.Image, Height = Math.Max(44, 14 * unit), Stretch = Stretch.UniformToFill });
            content.Children.Add(new TextBlock { Text = option.Label, FontSize = Math.Max(14, 2.4 * unit), Foreground = Brushes.White,
                TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, unit, 0, 0) });
            var card = new Border
            {
                Tag = "vb-option:" + id, Child = content, MinWidth = 44, MinHeight = 44,
                Margin = new Thickness(unit), Padding = new Thickness(unit), CornerRadius = new CornerRadius(unit),
                Background = new SolidColorBrush(Color.FromArgb(60, 255, 255, 255)), Cursor = System.Windows.Input.Cursors.Hand
            };
            // The card answers only its own question; a newer chooser has already replaced it.
            card.MouseLeftButtonUp += (_, e) => { e.Handled = true; _vbChoices.TryComplete(question, id); };
            card.TouchUp += (_, e) => { e.Handled = true; _vbChoices.TryComplete(question, id); };
            grid.Children.Add(card);
        }
        panel.Children.Add(grid);
        overlay.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, PanningMode = PanningMode.VerticalOnly,
            Margin = new Thickness(unit * 2) });
        BoothRoot.Children.Add(overlay);
        _vbChooserOverlay = overlay;
    }

    /// <summary>Removes the chooser; with a question, only when that question is still the open one.</summary>
    private void CloseVirtualChooser(NativeChoiceQuestion? expected = null)
    {
        if (expected is not null && !_vbChoices.IsCurrent(expected)) return;
        if (_vbChooserOverlay is not null)
        {
            BoothRoot.Children.Remove(_vbChooserOverlay);
            _vbChooserOverlay = null;
        }
        if (expected is not null) _vbChoices.Close(expected);
        else _vbChoices.Cancel();
    }
}
