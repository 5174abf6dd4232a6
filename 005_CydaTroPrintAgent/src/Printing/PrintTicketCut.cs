/*
 * Finds a printer driver's cut option and sets it in a DEVMODE. Discover reads the queue's
 * PrintCapabilities XML and lets CutTicket parse the feature. Apply converts a DEVMODE to a print
 * ticket, merges a delta for the cut setting, checks the validated result and converts back. Open
 * resolves both local and server-qualified printer names.
 */
using System.Printing;
using System.Text;
using CydaTro.Core.Printing;

namespace CydaTro.App.Printing;

internal static class PrintTicketCut
{
    /// <summary>
    /// Returns null after logging when the driver reports no usable feature or the capabilities
    /// cannot be read.
    /// </summary>
    public static CutTicketFeature? Discover(string printerName, Action<string>? log = null)
    {
        try
        {
            var queue = Open(printerName, out var server);
            using (queue)
            using (server)
            using (var stream = queue.GetPrintCapabilitiesAsXml())
            {
                var feature = CutTicket.Parse(System.Text.Encoding.UTF8.GetString(stream.ToArray()));
                log?.Invoke(feature is null
                    ? $"Snijden: driver '{printerName}' meldt geen eenduidige programmeerbare snijoptie (handmatig in driver inschakelen)."
                    : $"Snijden: driveroptie '{feature.DisplayName}' ({feature.FeatureName}) wordt per opdracht gezet.");
                return feature;
            }
        }
        catch (Exception ex)
        {
            log?.Invoke($"Snijden: PrintCapabilities niet leesbaar ({ex.GetType().Name}); geen automatische snede.");
            return null;
        }
    }

    public static byte[] Apply(string printerName, byte[] devmode, bool on)
    {
        // Discovers the feature again without logging and throws if it is gone, so a stale feature
        // is never written.
        var feature = Discover(printerName)
            ?? throw new InvalidOperationException($"Snijmodus kon niet op printer worden ingesteld: '{printerName}' meldt geen snijoptie meer.");
        var queue = Open(printerName, out var server);
        using (queue)
        using (server)
        using (var converter = new System.Printing.Interop.PrintTicketConverter(printerName, System.Printing.Interop.PrintTicketConverter.MaxPrintSchemaVersion))
        {
            var points = converter.ConvertDevModeToPrintTicket(devmode);
            using var delta = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(CutTicket.BuildDelta(feature, on)));
            var selection = new PrintTicket(delta);
            var validated = queue.MergeAndValidatePrintTicket(points, selection).ValidatedPrintTicket;
            using (var xml = validated.GetXmlStream())
            {
                // Validation can change or drop the requested value, so the merged XML is checked.
                // A mismatch throws instead of returning a DEVMODE without the setting.
                if (!CutTicket.Confirms(System.Text.Encoding.UTF8.GetString(xml.ToArray()), feature, on))
                    throw new InvalidOperationException($"Snijmodus kon niet op printer worden ingesteld: driver accepteerde '{feature.DisplayName}' = {(on ? "aan" : "uit")} niet.");
            }
            return converter.ConvertPrintTicketToDevMode(validated, System.Printing.Interop.BaseDevModeType.UserDefault);
        }
    }

    /// <summary>
    /// A name like \\srv\Label finds the slash at 5 and opens queue Label on server \\srv. Anything
    /// else, including a name whose slash would sit at 2, uses the local print server. The caller
    /// disposes both the queue and the server.
    /// </summary>
    private static PrintQueue Open(string printerName, out PrintServer server)
    {
        var trimmed = printerName.Trim();
        if (trimmed.StartsWith(@"\\", StringComparison.Ordinal))
        {
            var slash = trimmed.IndexOf('\\', 2);
            if (slash > 2)
            {
                server = new PrintServer(trimmed[..slash]);
                return new PrintQueue(server, trimmed[(slash + 1)..]);
            }
        }

        server = new LocalPrintServer();
        return new PrintQueue(server, trimmed);
    }
}
