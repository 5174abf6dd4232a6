using System.Windows;
using System.Windows.Controls;
using CydaTro.Core.Network;

namespace CydaTro.App;

public partial class BoothWindow
{
    private async void ServiceNetworkConnect_Click(object sender, RoutedEventArgs e)
    {
        if ((ServiceNetworkList.SelectedItem as ListBoxItem)?.Tag is not WifiNetworkInfo network)
        {
            ServiceNetworkResultText.Text = "Kies eerst een netwerk uit de lijst.";
            return;
        }
        // A saved profile is used only when the box is ticked and the network actually has one.
        bool useSaved = ServiceNetworkSavedCheck.IsChecked == true && network.HasSavedProfile;
        // Saved profiles and open networks take no password, so null is passed.
        string? password = useSaved || network.Kind == WifiSecurity.Open
            ? null : ServiceNetworkPasswordBox.Password;
        // The typed password is cleared before the blocking connect starts.
        ServiceNetworkPasswordBox.Clear();
        // ConnectWifi blocks, so it runs on the thread pool.
        await RunNetworkUiAsync(fence => Task.Run(() => _nw.ConnectWifi(network, useSaved, password)));
    }

    private async void ServiceNetworkConnectWired_Click(object sender, RoutedEventArgs e)
    {
        if ((ServiceNetworkList.SelectedItem as ListBoxItem)?.Tag is not WifiNetworkInfo network)
        {
            ServiceNetworkResultText.Text = "Kies eerst een opgeslagen netwerk uit de lijst.";
            return;
        }
        // This path always uses the saved profile and never sends a password.
        await RunNetworkUiAsync(fence => Task.Run(() => _nw.ConnectWifi(network, true, null)));
    }
}
