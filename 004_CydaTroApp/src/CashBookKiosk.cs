/*
 * Shows the operator a modal, read-only cash book window. It loads all stored entries. For a
 * paired booth it writes a balance line, then one text line per entry, taken from the given
 * selection or else from the open period. An unpaired booth, meaning a blank id, gets only a
 * notice. The lines are joined into one scrollable text block above a close button.
 */
using System.Windows;
using System.Windows.Controls;
using CydaTro.Core.CashBook;
using CydaTro.Infrastructure.Storage;

namespace CydaTro.App;

/// <summary>
/// The cash book as the operator reads it at the booth: the open period's balance and the chosen
/// entries (all of the period when none is chosen), in a touch-sized window over the service menu.
/// </summary>
internal static class CashBookKiosk
{
    internal static async Task RunAsync(Window owner, CashBookStore store, string boothId, string currency, IReadOnlyList<CashEntry> selected)
    {
        var all = await store.ListAsync();
        var lines = new List<string>();
        if (string.IsNullOrWhiteSpace(boothId))
        {
            lines.Add("Deze booth is nog niet gekoppeld; het kasboek is pas na koppelen beschikbaar.");
        }
        else
        {
            var balance = CashBookRules.Balance(all, boothId, currency);
            lines.Add($"{(balance.IsOpen ? "Kas open" : "Kas gesloten")} · verwacht {CashBookRules.FormatMinor(balance.ExpectedMinor, currency)}");
            // The selection is shown as given, without filtering by booth or currency; only an
            // empty selection falls back to the open period.
            var entries = selected.Count > 0 ? selected : CashBookRules.CurrentPeriod(all, boothId, currency);
            lines.Add(selected.Count > 0 ? $"Gekozen boekingen ({entries.Count}):" : $"Boekingen in de lopende kas ({entries.Count}):");
            // Each amount is formatted in the entry's own currency, while the balance above uses
            // the booth currency.
            lines.AddRange(entries.Select(e =>
                $"{e.CreatedUtc.ToLocalTime():dd-MM HH:mm} · {CashBookRules.KindLabel(e.Kind)} · {CashBookRules.FormatMinor(e.AmountMinor, e.Currency)}" +
                (string.IsNullOrWhiteSpace(e.Reason) ? "" : " · " + e.Reason) +
                (e.CorrectsEntryId is { } corrected ? " · corrigeert " + corrected : "")));
        }
        // IsCancel makes Escape close the dialog, and IsDefault makes Enter press the button,
        // whose click also closes it.
        var close = new Button { Content = "Sluiten", MinHeight = 56, MinWidth = 160, FontSize = 20, Margin = new Thickness(0, 16, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Right, IsCancel = true, IsDefault = true };
        var panel = new DockPanel { Margin = new Thickness(24) };
        DockPanel.SetDock(close, Dock.Bottom);
        panel.Children.Add(close);
        panel.Children.Add(new ScrollViewer
        {
            Content = new TextBlock { Text = string.Join(Environment.NewLine, lines), FontSize = 20, TextWrapping = TextWrapping.Wrap },
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, PanningMode = PanningMode.VerticalOnly
        });
        // The window is 70% of the owner's size, at least 480 by 360, and copies Topmost so a
        // topmost booth window cannot cover it.
        var window = new Window
        {
            Title = "Kasboek", Owner = owner, Content = panel, Topmost = owner.Topmost,
            Width = Math.Max(480, owner.ActualWidth * 0.7), Height = Math.Max(360, owner.ActualHeight * 0.7),
            WindowStartupLocation = WindowStartupLocation.CenterOwner, WindowStyle = WindowStyle.ToolWindow
        };
        close.Click += (_, _) => window.Close();
        window.ShowDialog();
    }
}
