/*
 * Books one cash entry from the service panel. Form fields are turned into a request by
 * CashBookForm.Build, refunds and voids must be confirmed, and the request is appended to the cash
 * book. The list is refreshed after any attempt that passes validation. A pending key is kept
 * across clicks while the inputs stay the same, so a retry sends the same request key instead of a
 * new one.
 */
using CydaTro.Core.CashBook;
using CydaTro.Infrastructure.Storage;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace CydaTro.App;

public partial class BoothWindow
{
    private async void ServiceCashEntry_Click(object sender, RoutedEventArgs e)
    {
        var kind = (sender as FrameworkElement)?.Tag as string;
        var category = (ServiceCashEntriesList.SelectedItem as ListBoxItem)?.Tag as string;
        // The signature joins every input that shapes the request. A new key is made only when
        // there is none yet or any input changed, so pressing again after a failure reuses the
        // key.
        var signature = $"{kind}|{ServiceCashAmountBox.Text}|{ServiceCashReasonBox.Text}|{CashCurrency}|{category}";
        if (_cashPendingKey is null || _cashPendingSignature != signature)
        {
            _cashPendingKey = "svc:" + Guid.NewGuid().ToString("n");
            _cashPendingSignature = signature;
        }

        var (request, error) = CashBookForm.Build(
            ServicePanel.Visibility == Visibility.Visible, kind, ServiceCashAmountBox.Text,
            ServiceCashReasonBox.Text, CashCurrency, _nayaxDeviceId, null, category, _cashPendingKey);
        if (request is null) { ServiceCashResultText.Text = error; return; }

        // Refunds and void receipts need an explicit Yes, with No as the default button. Any other
        // answer returns without booking.
        if ((request.Kind == CashEntryKind.Refund || request.Kind == CashEntryKind.VoidReceipt) &&
            MessageBox.Show(this,
                $"{CashBookRules.KindLabel(request.Kind)}: {CashBookRules.FormatMinor(request.AmountMinor, request.Currency)}. " +
                "Boekingen kunnen niet worden gewist. Doorgaan?",
                "Kasboek", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        try
        {
            var result = await (await CashBookAsync().ConfigureAwait(true)).AppendAsync(request).ConfigureAwait(true);
            if (result.Ok)
            {
                ServiceCashResultText.Text = result.Duplicate ? "Deze boeking stond er al; niet opnieuw geboekt."
                    : $"Geboekt: {CashBookRules.KindLabel(request.Kind)}.";
                // The key is dropped after success or a conflict. After an exception it is kept,
                // so the next try repeats the same key.
                _cashPendingKey = null; _cashPendingSignature = null;
                // Release is only called when the count is zero, so repeated bookings never raise
                // it above one.
                if (_cashKick.CurrentCount == 0) _cashKick.Release();
                ServiceCashAmountBox.Text = ""; ServiceCashReasonBox.Text = "";
            }
            else
            {
                ServiceCashResultText.Text = result.Error;
                if (result.Conflict) { _cashPendingKey = null; _cashPendingSignature = null; }
            }
        }
        catch (Exception ex)
        {
            ServiceCashResultText.Text = $"Boeking niet opgeslagen. Probeer opnieuw. ({ex.GetType().Name})";
        }
        await RefreshCashBookAsync().ConfigureAwait(true);
    }
}
