/*
 * Checks whether a printer's driver data exposes the PrinterDriverData ChangeID value, without
 * writing anything, and reports the outcome as signals plus a reason code. Every result has state
 * NotEvaluated, and only the signal list and reason differ.
 */
namespace CydaTro.Hardware.Printing;

using System;
using System.Runtime.InteropServices;
using CydaTro.Core.Printing;

/// <summary>
/// Kijkt alleen of de driver de standaardsleutel in PrinterDriverData kent;
/// er wordt niets naar de printer geschreven.
/// </summary>
public sealed class WindowsBidiCapabilityProbe : IBidiCapabilityProbe
{
    [StructLayout(LayoutKind.Sequential)]
    private struct PRINTER_DEFAULTS
    {
        public IntPtr pDatatype;
        public IntPtr pDevMode;
        public int DesiredAccess;
    }

    private const int PRINTER_ACCESS_USE = 0x00000008;

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool OpenPrinterW(string name, out IntPtr handle, ref PRINTER_DEFAULTS defaults);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr handle);
    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int GetPrinterDataExW(
        IntPtr handle, string keyName, string valueName, out int type, byte[]? data, int size, out int needed);

    public BidiProbeResult Probe(string printerName)
    {
        // The OS check comes first, so the winspool calls never run outside Windows.
        if (!OperatingSystem.IsWindows())
        {
            return new(printerName ?? "", BidiProbeState.NotEvaluated, Array.Empty<string>(), "unsupported_os");
        }
        if (string.IsNullOrWhiteSpace(printerName))
        {
            return new(printerName ?? "", BidiProbeState.NotEvaluated, Array.Empty<string>(), "invalid_printer");
        }
        var signals = new System.Collections.Generic.List<string>();
        PRINTER_DEFAULTS defaults = new() { DesiredAccess = PRINTER_ACCESS_USE };
        // When opening fails there is no handle, so this path returns before the try block whose
        // finally closes it.
        if (!OpenPrinterW(printerName, out var handle, ref defaults))
        {
            return new(printerName, BidiProbeState.NotEvaluated,
                signals, "open_printer_failed");
        }
        try
        {
            // Opvragen zonder buffer volstaat: de sleutel bestaat als de call
            // slaagt of een benodigde grootte teruggeeft.
            var needed = 0;
            var ok = GetPrinterDataExW(handle, "PrinterDriverData",
                "ChangeID", out _, null, 0, out needed);
            // A non-zero result with a positive needed size also counts, which covers the
            // more-data reply to the empty buffer.
            if (ok == 0 /* ERROR_SUCCESS */
                || needed > 0)
            {
                signals.Add("PrinterDriverData\\ChangeID");
            }
        }
        catch (Exception ex)
        {
            // Errors become a probe_error reason carrying the exception type name, and the finally
            // block still closes the handle.
            return new(printerName, BidiProbeState.NotEvaluated, signals, "probe_error:" + ex.GetType().Name);
        }
        finally
        {
            ClosePrinter(handle);
        }
        // The reason only tells whether the standard key was found; no media value is ever read.
        return new(printerName, BidiProbeState.NotEvaluated, signals, signals.Count > 0
            ? "standard_keys_present_no_media_value"
            : "no_standard_keys_present");
    }
}
