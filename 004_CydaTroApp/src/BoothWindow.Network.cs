/*
 * Connects the booth to the network chosen in the service list through Network.ConnectAsync, and
 * shows the returned message via RunNetworkUiAsync.
 */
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
        // A password is only passed when the saved profile is not used and the network is not
        // open; otherwise it is null.
        bool useSaved = ServiceNetworkSavedCheck.IsChecked == true && network.HasSavedProfile;
        string? password = useSaved || network.Kind == WifiSecurity.Open
            ? null : ServiceNetworkPasswordBox.Password;
        // The box is cleared before the await, so the typed password does not stay on screen
        // whatever the outcome.
        ServiceNetworkPasswordBox.Clear();
        await RunNetworkUiAsync(async fence =>
            (await Network.ConnectAsync(network, password, useSaved, _remoteCommandLifetime.Token)).Message);
    }

    private async void ServiceNetworkConnectWired_Click(object sender, RoutedEventArgs e)
    {
        if ((ServiceNetworkList.SelectedItem as ListBoxItem)?.Tag is not WifiNetworkInfo network)
        {
            ServiceNetworkResultText.Text = "Kies eerst een opgeslagen netwerk uit de lijst.";
            return;
        }
        // The wired button always asks for the saved profile with no password, whatever the
        // checkbox says.
        await RunNetworkUiAsync(async fence =>
            (await Network.ConnectAsync(network, null, true, _remoteCommandLifetime.Token)).Message);
    }
}
