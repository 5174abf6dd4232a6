/*
 * Saves a screen-to-template assignment to the cloud API and then kicks configuration sync. A busy
 * flag allows one save at a time, and a captured service fence makes results from a stale service
 * session be dropped. The panel and its grant must still allow the action before the request is
 * sent.
 */
using System.Windows;
using CydaTro.Infrastructure.Networking;
using System.Net.Http;

namespace CydaTro.App;

public partial class BoothWindow
{
    private async void SaveServiceScreenDesignAsync(object sender, RoutedEventArgs e)
    {
        var fence = CaptureServiceDeviceFence();
        if (_serviceDesignBusy)
        {
            ServiceDesignStatus.Text = "Wacht tot de huidige ontwerpactie klaar is.";
            return;
        }
        if (fence is null)
        {
            // Without a fence, the reason from ServiceActionBlock is shown, falling back to
            // "panel_closed" when it gives none.
            ServiceDesignStatus.Text = DescribeServiceBlock(
                ServiceActionBlock(_serviceGrant) ?? "panel_closed");
            return;
        }
        if (ServiceDesignScreenCombo.SelectedItem is not ServiceScreenChoice screen ||
            ServiceDesignTemplateCombo.SelectedItem is not DeviceExperienceTemplate template)
        {
            ServiceDesignStatus.Text = "Kies eerst een startscherm en een fotostrip uit Beheer.";
            return;
        }
        // The busy flag and disabled button are set just before the try, so the finally always
        // undoes them.
        _serviceDesignBusy = true;
        ServiceDesignApplyButton.IsEnabled = false;
        ServiceDesignStatus.Text = "Ontwerpkeuze opslaan...";
        try
        {
            using var http = new HttpClient { BaseAddress = CydaTro.Infrastructure.Storage.CloudApiBase.Resolve(), Timeout = TimeSpan.FromSeconds(20) };
            // The fence and grant are checked again right before the request, since the panel may
            // have closed meanwhile.
            if (!IsCurrentServiceDeviceOperation(fence) || ServiceActionBlock(_serviceGrant) is not null) return;
            await CreateServiceDesignApi(http).SaveAsync(
                new
                {
                    kind = "assign",
                    screenId = screen.Id,
                    templateId = template.Id
                }, _remoteCommandLifetime.Token).ConfigureAwait(true);
            if (!IsCurrentServiceDeviceOperation(fence)) return;
            ServiceDesignStatus.Text = "Opgeslagen in Beheer. Sluit het servicemenu om het ontwerp veilig te laten toepassen.";
            // ConfigSync may be null, in which case no sync is kicked.
            ConfigSync?.Kick();
        }
        catch (Exception) { if (IsCurrentServiceDeviceOperation(fence)) ServiceDesignStatus.Text = "Opslaan niet bevestigd. Controleer de verbinding en probeer opnieuw."; }
        finally
        {
            _serviceDesignBusy = false;
            // The busy flag is always cleared, but the button is re-enabled only while the same
            // service operation is current.
            if (IsCurrentServiceDeviceOperation(fence)) ServiceDesignApplyButton.IsEnabled = true;
        }
    }
}
