using System.ComponentModel;
using System.Drawing;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using CydaTro.Core.Printing;

namespace CydaTro.Hardware.Printing;

/// <summary>
/// Prints a PrintDocument through its own GDI printer DC, so the spooler job id that StartDoc
/// returns is known (StandardPrintController keeps it to itself). onJobStarted gets that id as soon
/// as the job exists; a Win32 failure is kept in Fault before it is thrown.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class GdiJobPrintController(string printerName, Action<int>? onJobStarted) : PrintController
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DocInfo
    {
        public int Size;
        public string DocName;
        public string? Output;
        public string? DataType;
        public int Type;
    }

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern nint CreateDC(string driver, string device, string? output, nint devmode);
    [DllImport("gdi32.dll", SetLastError = true)] private static extern nint ResetDC(nint hdc, nint devmode);
    [DllImport("gdi32.dll", SetLastError = true)] private static extern bool DeleteDC(nint hdc);
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern int StartDoc(nint hdc, ref DocInfo info);
    [DllImport("gdi32.dll", SetLastError = true)] private static extern int StartPage(nint hdc);
    [DllImport("gdi32.dll", SetLastError = true)] private static extern int EndPage(nint hdc);
    [DllImport("gdi32.dll", SetLastError = true)] private static extern int EndDoc(nint hdc);
    [DllImport("gdi32.dll", SetLastError = true)] private static extern int AbortDoc(nint hdc);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint GlobalLock(nint h);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GlobalUnlock(nint h);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint GlobalFree(nint h);

    private nint _dc;
    private nint _devmode;
    private Graphics? _graphics;
    private bool _docOpen;

    public int? JobId { get; private set; }
    /// <summary>True once StartDoc has created a spooler job.</summary>
    public bool DocumentStarted { get; private set; }
    public PrintFault? Fault { get; private set; }

    public override void OnStartPrint(PrintDocument document, PrintEventArgs e)
    {
        base.OnStartPrint(document, e);
        _devmode = document.PrinterSettings.GetHdevmode(document.DefaultPageSettings);
        var mode = GlobalLock(_devmode);
        try { _dc = CreateDC("WINSPOOL", printerName, null, mode); }
        finally { GlobalUnlock(_devmode); }
        if (_dc == 0) Fail("gdi.CreateDC");
        var info = new DocInfo { Size = Marshal.SizeOf<DocInfo>(), DocName = document.DocumentName };
        var job = StartDoc(_dc, ref info);
        if (job <= 0) Fail("gdi.StartDoc");
        _docOpen = true;
        DocumentStarted = true;
        JobId = job;
        onJobStarted?.Invoke(job);
    }

    public override Graphics? OnStartPage(PrintDocument document, PrintPageEventArgs e)
    {
        base.OnStartPage(document, e);
        // Each page may carry its own settings (orientation, paper); they go into the DC first.
        e.PageSettings.CopyToHdevmode(_devmode);
        var mode = GlobalLock(_devmode);
        try { if (ResetDC(_dc, mode) == 0) Fail("gdi.ResetDC"); }
        finally { GlobalUnlock(_devmode); }
        if (StartPage(_dc) <= 0) Fail("gdi.StartPage");
        // A printer DC's Display unit is a hundredth of an inch, the unit PrintPageEventArgs uses.
        _graphics = Graphics.FromHdc(_dc);
        return _graphics;
    }

    public override void OnEndPage(PrintDocument document, PrintPageEventArgs e)
    {
        _graphics?.Dispose();
        _graphics = null;
        if (EndPage(_dc) <= 0) Fail("gdi.EndPage");
        base.OnEndPage(document, e);
    }

    public override void OnEndPrint(PrintDocument document, PrintEventArgs e)
    {
        if (_docOpen)
        {
            _docOpen = false;
            // A cancelled or failed print loop abandons the job instead of sending a partial one.
            if (e.Cancel) AbortDoc(_dc);
            else if (EndDoc(_dc) <= 0) Fail("gdi.EndDoc");
        }
        Cleanup();
        base.OnEndPrint(document, e);
    }

    /// <summary>
    /// Releases whatever is still held, also when Print threw before OnEndPrint; an open job is
    /// aborted then.
    /// </summary>
    public void Cleanup()
    {
        _graphics?.Dispose();
        _graphics = null;
        if (_docOpen && _dc != 0) AbortDoc(_dc);
        _docOpen = false;
        if (_dc != 0) DeleteDC(_dc);
        _dc = 0;
        if (_devmode != 0) GlobalFree(_devmode);
        _devmode = 0;
    }

    private void Fail(string source)
    {
        var error = new Win32Exception(Marshal.GetLastWin32Error());
        Fault = new PrintFault(source, error.NativeErrorCode, error.Message, DateTimeOffset.UtcNow);
        throw error;
    }
}
