/*
 * Sends photos and diagnostic test pages to a named Windows printer through System.Drawing
 * printing, and reports each attempt as a PrintResult. Both print paths first check the copy count
 * and look the printer up in the current spooler inventory. They then build a PrintDocument
 * configured for copies, orientation, margins, paper, resolution and optionally cut mode, and draw
 * a single page per copy from the PrintPage handler. A GdiJobPrintController created per job
 * reports the spooler job id, whether the document started and any fault. Those values decide
 * whether a result counts as submitted, failed or uncertain.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using CydaTro.Core.Printing;

namespace CydaTro.Hardware.Printing;

/// <summary>
/// Windows spooler integratie via GDI+ PrintDocument voor foto's en testafdrukken.
/// JobName blijft ASCII.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsPhotoPrinter
{
    /// <summary>
    /// Kernel32 global-memory calls used only by ApplyDriverCut to read and replace the DEVMODE
    /// block behind the printer settings.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint GlobalLock(nint h);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GlobalUnlock(nint h);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint GlobalFree(nint h);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern nuint GlobalSize(nint h);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint GlobalAlloc(uint flags, nuint bytes);

    /// <summary>
    /// Static and shared by every instance and thread, so it holds the preflight text of whichever
    /// photo job most recently reached the preflight step.
    /// </summary>
    public static string? LastPreflight { get; private set; }

    public Task<PrintResult> PrintTestPageAsync(TestPrintRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The token also goes to Task.Run, so a token cancelled before the work starts makes the
        // task cancelled without calling the printer.
        return Task.Run(() => PrintTestPageSync(request, null, null, cancellationToken), cancellationToken);
    }

    public Task<PrintResult> PrintPhotoAsync(PhotoPrintRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        return Task.Run(() => PrintPhotoSync(request, null, cancellationToken), cancellationToken);
    }

    public PrintResult PrintTestPageSync(TestPrintRequest request, string? jobName, Action<int>? onJobStarted, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Throws rather than returning a failure result, so an out-of-range count surfaces as an
        // exception from the caller's call or task.
        ValidateCopies(request.Copies);
        // Without a usable job name, a local timestamp to the second is used, so names collide
        // only within one second.
        jobName = string.IsNullOrWhiteSpace(jobName)
            ? $"CydaTro printertest {DateTime.Now:yyyyMMdd-HHmmss}"
            : jobName.Trim();
        var printerState = ValidatePrinter(request.PrinterName);
        // ValidatePrinter may return a printer together with an error, for example when it is
        // offline, and only the error decides here.
        if (printerState.Error is not null) return Failure(jobName, printerState.Error);

        GdiJobPrintController? controller = null;
        try
        {
            controller = new GdiJobPrintController(request.PrinterName.Trim(), onJobStarted);
            // A fixed margin of 15 hundredths of an inch is used, with no media or cut setting, so
            // the driver's default paper is kept.
            using var document = CreateDocument(request.PrinterName, request.Copies, request.Landscape, jobName, 15, controller: controller);
            document.PrintPage += (_, e) => DrawTestPage(e, printerState.Printer!, request);
            cancellationToken.ThrowIfCancellationRequested();
            document.Print();
            return Submitted(jobName, controller, $"Testafdruk naar '{request.PrinterName}' aangeboden (job {controller.JobId}).");
        }
        catch (Exception ex) { return AfterException(jobName, controller, ex); }
        finally { controller?.Cleanup(); }
    }

    public PrintResult PrintPhotoSync(PhotoPrintRequest request, Action<int>? onJobStarted, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ValidateCopies(request.Settings.Copies);
        // Returns before the printer is checked or any job name is generated, so this failure
        // carries the raw request name or a fixed fallback.
        if (string.IsNullOrWhiteSpace(request.ImagePath) || !File.Exists(request.ImagePath))
            return Failure(request.JobName ?? "CydaTro foto", "Afbeeldingsbestand bestaat niet.");

        var jobName = string.IsNullOrWhiteSpace(request.JobName)
            ? $"CydaTro foto {DateTime.Now:yyyyMMdd-HHmmss}"
            : request.JobName.Trim();
        var printerState = ValidatePrinter(request.PrinterName);
        if (printerState.Error is not null) return Failure(jobName, printerState.Error);

        GdiJobPrintController? controller = null;
        try
        {
            using var image = Image.FromFile(request.ImagePath);
            // Runs before the preflight reads Width and Height, so a rotated EXIF image is
            // measured in its upright orientation.
            NormalizeExifOrientation(image);
            controller = new GdiJobPrintController(request.PrinterName.Trim(), onJobStarted);
            using var document = CreateDocument(
                request.PrinterName,
                request.Settings.Copies,
                request.Settings.Landscape,
                jobName,
                Math.Max(0, request.Settings.MarginHundredthsInch),
                request.Settings.MediaName,
                controller,
                request.Settings.RequireExactMediaName,
                request.Settings.DriverCut);
            var paper = document.DefaultPageSettings.PaperSize;
            // The paper size is read after CreateDocument has applied media and cut mode, but
            // before orientation is overridden below. DoubleStrip asks the plan for two placements
            // instead of one.
            var preflight = PrintPlan.Preflight(image.Width, image.Height, paper.Width, paper.Height, request.Settings.DoubleStrip ? 2 : 1, false);
            LastPreflight = preflight.Describe(paper.PaperName,
                request.Settings.DriverCut is null ? "none" :
                request.Settings.DriverCut.GetValueOrDefault() ? "driver_cut_on" : "driver_cut_off");
            // A failed preflight returns before Print is called, which is what the message's claim
            // that no paper was used rests on.
            if (!preflight.Pass)
                return Failure(jobName, $"Niet geprint (geen papier gebruikt): {preflight.Reason}; drivervel '{paper.PaperName}'. {LastPreflight}");
            var effectiveLandscape = preflight.Landscape;
            var placements = preflight.Placements;
            // The preflight's orientation replaces the one requested in the settings, because the
            // plan was computed for the actual image and paper.
            document.DefaultPageSettings.Landscape = effectiveLandscape;
            document.PrintPage += (_, e) => DrawPhoto(e, image, request.Settings.ScaleMode, placements);
            cancellationToken.ThrowIfCancellationRequested();
            document.Print();
            return Submitted(jobName, controller, $"Foto naar '{request.PrinterName}' aangeboden (job {controller.JobId}).");
        }
        catch (OutOfMemoryException) when (controller?.DocumentStarted != true)
        {
            return Failure(jobName, "Het afbeeldingsbestand is ongeldig of kan niet worden gelezen.");
        }
        catch (Exception ex) { return AfterException(jobName, controller, ex); }
        finally { controller?.Cleanup(); }
    }

    /// <summary>
    /// Printing without an exception is not enough: without a spooler job id the result is
    /// unsuccessful with status "uncertain".
    /// </summary>
    private static PrintResult Submitted(string jobName, GdiJobPrintController controller, string message)
        => controller.JobId is { } id
            ? new PrintResult(true, "submitted", message, jobName, DateTimeOffset.UtcNow, id)
            : new PrintResult(false, "uncertain", "Geen spooler-job-ID ontvangen.", jobName, DateTimeOffset.UtcNow);

    private static PrintResult AfterException(string jobName, GdiJobPrintController? controller, Exception exception)
    {
        // A fault recorded by the controller takes precedence; otherwise one is built from the
        // exception, preferring the native Win32 error code over the HResult.
        var fault = controller?.Fault ?? new PrintFault(
            exception is PrintJobRecordException ? "torrinia.ledger" : exception.GetType().Name,
            exception is System.ComponentModel.Win32Exception win ? win.NativeErrorCode : exception.HResult,
            exception.Message,
            DateTimeOffset.UtcNow);
        // Before the document started nothing reached the spooler, so the result is a plain
        // failure. After that a job may exist, so the result is uncertain and keeps any job id.
        if (controller?.DocumentStarted != true)
            return new PrintResult(false, "failed", "Afdruk mislukt: " + exception.Message, jobName, DateTimeOffset.UtcNow, Fault: fault);
        return new PrintResult(false, "uncertain", "Afdruk onzeker na start: " + exception.Message, jobName, DateTimeOffset.UtcNow, controller.JobId, fault);
    }

    private static (WindowsPrinterInfo? Printer, string? Error) ValidatePrinter(string? printerName)
    {
        if (string.IsNullOrWhiteSpace(printerName))
            return (null, "Er is geen printer geselecteerd.");
        // Each validation takes a fresh inventory snapshot, so a spooler or printer state change
        // between jobs is picked up.
        var inventory = new WindowsPrinterInventory().GetCurrent();
        if (!string.Equals(inventory.SpoolerStatus, "running", StringComparison.OrdinalIgnoreCase))
            return (null, "Windows Print Spooler is niet actief (" + inventory.SpoolerStatus + ").");
        // The name match trims the request and ignores case, but the later error messages show the
        // untrimmed request name.
        var printer = inventory.Printers.FirstOrDefault(item => string.Equals(item.Name, printerName.Trim(), StringComparison.OrdinalIgnoreCase));
        if (printer is null)
            return (null, "Printer '" + printerName + "' is niet gevonden.");
        if (printer.IsVirtual)
            return (printer, "Printer '" + printer.Name + "' is een virtuele printer en wordt niet gebruikt voor photobooth-afdrukken.");
        if (printer.WorkOffline || string.Equals(printer.Status, "offline", StringComparison.OrdinalIgnoreCase))
            return (printer, "Printer '" + printer.Name + "' staat offline.");
        if (string.Equals(printer.Status, "stopped", StringComparison.OrdinalIgnoreCase))
            return (printer, "Printer '" + printer.Name + "' is gestopt.");
        return (printer, null);
    }

    /// <summary>
    /// The optional parameters are used only by the photo path; the test page passes just the
    /// controller.
    /// </summary>
    private static PrintDocument CreateDocument(string printerName, int copies, bool landscape, string jobName, int margin, string? mediaName = null, PrintController? controller = null, bool requireExactMediaName = false, bool? driverCut = null)
    {
        var document = new PrintDocument { DocumentName = jobName, PrintController = controller ?? new StandardPrintController() };
        document.PrinterSettings.PrinterName = printerName;
        // The document is disposed before throwing because the caller's using has not taken it
        // over yet.
        if (!document.PrinterSettings.IsValid)
        {
            document.Dispose();
            throw new InvalidOperationException($"Windows accepteert printer '{printerName}' niet.");
        }
        // Cut mode is applied first because replacing the DEVMODE resets driver settings. Copies,
        // orientation, margins and paper set afterwards are then not overwritten by it.
        if (driverCut is { } cutOn)
            ApplyDriverCut(document, printerName, cutOn);
        // The checked cast cannot overflow here, because ValidateCopies limits callers to 1 to 20.
        document.PrinterSettings.Copies = checked((short)copies);
        document.DefaultPageSettings.Landscape = landscape;
        document.DefaultPageSettings.Margins = new Margins(margin, margin, margin, margin);
        ApplyMedia(document, mediaName, requireExactMediaName);
        var resolutions = document.PrinterSettings.PrinterResolutions.Cast<PrinterResolution>().ToArray();
        // When the policy returns no index, the driver's default resolution stays in place.
        var chosenIndex = PrinterResolutionPolicy.Best(resolutions.Select(r => (r.X, r.Y)).ToArray());
        if (chosenIndex is { } index)
            document.DefaultPageSettings.PrinterResolution = resolutions[index];
        return document;
    }

    /// <summary>
    /// Receives the trimmed printer name, the current DEVMODE bytes and the desired cut flag, and
    /// returns replacement DEVMODE bytes. Null or empty is treated as failure. While it is unset,
    /// any request with a cut setting fails.
    /// </summary>
    public static Func<string, byte[], bool, byte[]?>? DriverCutApplier { get; set; }

    private static void ApplyDriverCut(PrintDocument document, string printerName, bool on)
    {
        var applier = DriverCutApplier ?? throw new InvalidOperationException("Snijmodus kon niet op printer worden ingesteld: geen PrintTicket-vertaler beschikbaar.");
        // The handle from GetHdevmode belongs to this method, hence the GlobalFree in the outer
        // finally even if copying throws.
        var hdevmode = document.PrinterSettings.GetHdevmode();
        byte[] devmode;
        try
        {
            // The copy length is the full size of the global block, and the checked cast throws
            // rather than truncating an oversized block.
            var size = checked((int)GlobalSize(hdevmode));
            var ptr = GlobalLock(hdevmode);
            try { devmode = new byte[size]; Marshal.Copy(ptr, devmode, 0, size); }
            finally { GlobalUnlock(hdevmode); }
        }
        finally { GlobalFree(hdevmode); }

        var updated = applier(printerName.Trim(), devmode, on);
        if (updated is null || updated.Length == 0)
            throw new InvalidOperationException("Snijmodus kon niet op printer worden ingesteld: driver gaf geen instellingen terug.");

        // The new block holds exactly the applier's bytes and is installed on both the printer
        // settings and the default page settings. It is freed in the finally whether or not
        // installing succeeds.
        var memory = GlobalAlloc(0x0042, (nuint)updated.Length);
        if (memory == IntPtr.Zero) throw new OutOfMemoryException("DEVMODE-geheugen");
        try
        {
            var ptr = GlobalLock(memory);
            try { Marshal.Copy(updated, 0, ptr, updated.Length); }
            finally { GlobalUnlock(memory); }
            document.PrinterSettings.SetHdevmode(memory);
            document.DefaultPageSettings.SetHdevmode(memory);
        }
        finally { GlobalFree(memory); }
    }

    private static void ApplyMedia(PrintDocument document, string? mediaName, bool requireExact)
    {
        // A blank media name leaves the driver's default paper untouched.
        if (string.IsNullOrWhiteSpace(mediaName)) return;
        var drivers = document.PrinterSettings.PaperSizes.Cast<PaperSize>().ToList();
        var driverDefault = document.DefaultPageSettings.PaperSize;
        // The driver's current default paper is appended when no listed size shares its name, so
        // it can still be matched even if the driver omits it from PaperSizes.
        if (!drivers.Any(size => string.Equals(size.PaperName, driverDefault.PaperName, StringComparison.OrdinalIgnoreCase)))
            drivers.Add(driverDefault);
        var candidates = drivers.Select(s => new DriverPaper(s.PaperName, s.Width, s.Height)).ToList();
        // With an exact match required, no known dimensions are passed, so the matcher cannot fall
        // back to a same-size paper under another name.
        var index = DriverPaperMatcher.Select(candidates, mediaName, requireExact, requireExact ? null : KnownMediaHundredths(mediaName));
        // A null index becomes an exception, which the print path turns into a failed or uncertain
        // result.
        document.DefaultPageSettings.PaperSize = drivers[index
            ?? throw new InvalidOperationException(requireExact
                ? $"Gekozen snijpapier '{mediaName}' staat niet (meer) in de driver van deze printer."
                : $"Printformaat '{mediaName}' staat niet in de driver van deze printer.")];
    }

    /// <summary>
    /// Looks the trimmed label up, ignoring case, among the five predefined photo sizes and returns
    /// their dimensions in hundredths of an inch, or null for any other label.
    /// </summary>
    private static (int Width, int Height)? KnownMediaHundredths(string label)
    {
        foreach (var media in new[] { PhotoPrinterProfiles.Size4x6, PhotoPrinterProfiles.Size5x7, PhotoPrinterProfiles.Size6x8, PhotoPrinterProfiles.Strip2x6, PhotoPrinterProfiles.DoubleStrip })
            if (string.Equals(media.Label, label.Trim(), StringComparison.OrdinalIgnoreCase))
                return (media.WidthHundredthsInch, media.HeightHundredthsInch);
        return null;
    }

    private static void DrawPhoto(PrintPageEventArgs e, Image image, PhotoScaleMode scaleMode, int placements = 1)
    {
        var graphics = e.Graphics ?? throw new InvalidOperationException("Windows heeft geen printcanvas beschikbaar gesteld.");
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        graphics.SmoothingMode = SmoothingMode.HighQuality;
        // The target is based on the full page bounds and the hard margins, not MarginBounds, so
        // the configured margins do not shrink the photo area here.
        var target = PrintLayoutCalculator.PaperTarget(e.PageBounds.Width, e.PageBounds.Height, e.PageSettings.HardMarginX, e.PageSettings.HardMarginY);
        foreach (var slot in PrintPlan.Slots(target.X, target.Y, target.Width, target.Height, placements))
        {
            var target2 = PrintLayoutCalculator.Calculate(image.Width, image.Height, slot.X, slot.Y, slot.Width, slot.Height, scaleMode);
            var state = graphics.Save();
            try
            {
                // In Fill mode the scaled image can extend past its slot, so the clip keeps it
                // from bleeding into the next slot. Restore clears the clip again before the next
                // slot.
                if (scaleMode == PhotoScaleMode.Fill)
                    graphics.SetClip(new RectangleF(slot.X, slot.Y, slot.Width, slot.Height));
                graphics.DrawImage(image, new RectangleF(target2.X, target2.Y, target2.Width, target2.Height));
            }
            finally { graphics.Restore(state); }
        }
        // Always a single page; the driver repeats it for the requested copies.
        e.HasMorePages = false;
    }

    private static void DrawTestPage(PrintPageEventArgs e, WindowsPrinterInfo printer, TestPrintRequest request)
    {
        var graphics = e.Graphics ?? throw new InvalidOperationException("Windows heeft geen printcanvas beschikbaar gesteld.");
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Everything is laid out from the margin bounds downward, with y advanced by a fixed step
        // after each element.
        var bounds = e.MarginBounds;
        using var title = new Font(FontFamily.GenericSansSerif, 18, FontStyle.Bold);
        using var heading = new Font(FontFamily.GenericSansSerif, 11, FontStyle.Bold);
        using var text = new Font(FontFamily.GenericSansSerif, 8.5f, FontStyle.Regular);
        using var mono = new Font(FontFamily.GenericMonospace, 7.5f, FontStyle.Regular);
        var y = bounds.Top;
        var left = bounds.Left;
        graphics.DrawString("CydaTro", title, Brushes.Black, left, y); y += 32;
        graphics.DrawString("Printer test", heading, Brushes.Black, left, y); y += 26;
        // Page bounds are in hundredths of an inch and one hundredth is 0.254 mm. A width of 400
        // therefore prints as 101.6 mm.
        var pageWidthMm = e.PageBounds.Width * 0.254f;
        var pageHeightMm = e.PageBounds.Height * 0.254f;
        string[] info = { $"Datum/tijd: {DateTime.Now:dd-MM-yyyy HH:mm:ss}", "Computer: " + Environment.MachineName, "Printer: " + printer.Name, "Driver: " + (printer.DriverName ?? "onbekend"), "Poort: " + (printer.PortName ?? "onbekend"), "Printerstatus: " + printer.Status, $"Pagina: {pageWidthMm:0.0} x {pageHeightMm:0.0} mm", "Orientatie: " + (request.Landscape ? "liggend" : "staand"), $"Exemplaren: {request.Copies}", "CydaTro versie: " + (request.BoothVersion ?? "onbekend") };
        foreach (var line in info) { graphics.DrawString(line, text, Brushes.Black, left, y); y += 16; }
        y += 10;
        // The bar width is never below 100 units even when the margins leave less room, so the
        // bars can run past the right margin.
        var ruler = Math.Max(100, bounds.Width);
        graphics.DrawRectangle(Pens.Black, left, y, ruler - 1, 36);
        graphics.FillRectangle(Brushes.Black, left, y, ruler / 4f, 36);
        graphics.FillRectangle(Brushes.DimGray, left + ruler / 4f, y, ruler / 4f, 36);
        graphics.FillRectangle(Brushes.LightGray, left + ruler / 2f, y, ruler / 4f, 36);
        graphics.FillRectangle(Brushes.White, left + ruler * 3f / 4f, y, ruler / 4f, 36);
        y += 52;
        // Each colour swatch is a quarter of the bar width; with ruler 400 the swatches start at
        // left, 100, 200 and 300.
        float sw = ruler / 4f;
        graphics.FillRectangle(Brushes.Red, left, y, sw, 36);
        graphics.FillRectangle(Brushes.Green, left + sw, y, sw, 36);
        graphics.FillRectangle(Brushes.Blue, left + sw * 2, y, sw, 36);
        graphics.FillRectangle(Brushes.Yellow, left + sw * 3, y, sw, 36);
        y += 56;
        graphics.DrawString("Schaalcontrole", heading, Brushes.Black, left, y); y += 22;
        // A tick is drawn every 25 units, long and labelled at multiples of 100. With ruler 400
        // this gives 17 ticks and labels 0, 100, 200, 300 and 400, each label in hundredths of an
        // inch.
        for (int i = 0; i <= ruler; i += 25)
        {
            int tick = i % 100 == 0 ? 14 : 7;
            graphics.DrawLine(Pens.Black, left + i, y, left + i, y + tick);
            if (i % 100 == 0) graphics.DrawString(i.ToString(), mono, Brushes.Black, left + i + 2, y + 14);
        }
        y += 40;
        // The closing box fills the space left to the bottom margin, minus 4 units, but is at
        // least 40 units high even when no space is left.
        int inset = Math.Max(40, bounds.Bottom - y - 4);
        graphics.DrawRectangle(Pens.Black, left, y, ruler - 1, inset);
        graphics.DrawLine(Pens.Gray, left, y, left + ruler, y + inset);
        graphics.DrawLine(Pens.Gray, left + ruler, y, left, y + inset);
        e.HasMorePages = false;
    }

    private static void ValidateCopies(int copies)
    {
        // The upper limit of 20 also keeps the later cast to short within range.
        if (copies is < 1 or > 20)
            throw new ArgumentOutOfRangeException(nameof(copies), "Aantal exemplaren moet tussen 1 en 20 liggen.");
    }

    private static void NormalizeExifOrientation(Image image)
    {
        try
        {
            if (!image.PropertyIdList.Contains(0x0112)) return;
            var orientation = image.GetPropertyItem(0x0112);
            // At least two bytes are required because the orientation is read as a 16-bit value.
            if (orientation?.Value is null || orientation.Value.Length < 2) return;
            var value = BitConverter.ToUInt16(orientation.Value, 0);
            // Values 2 to 8 map to the flips and rotations that bring the image upright. 1 and any
            // unknown value leave it as is.
            RotateFlipType rotate = value switch
            {
                2 => RotateFlipType.RotateNoneFlipX,
                3 => RotateFlipType.Rotate180FlipNone,
                4 => RotateFlipType.Rotate180FlipX,
                5 => RotateFlipType.Rotate90FlipX,
                6 => RotateFlipType.Rotate90FlipNone,
                7 => RotateFlipType.Rotate270FlipX,
                8 => RotateFlipType.Rotate270FlipNone,
                _ => RotateFlipType.RotateNoneFlipNone,
            };
            if (rotate != RotateFlipType.RotateNoneFlipNone)
                image.RotateFlip(rotate);
            // The tag is removed after rotating so nothing reading the image later applies the
            // orientation a second time. A failed removal is ignored because the pixels are
            // already upright.
            try { image.RemovePropertyItem(0x0112); } catch { }
        }
        catch
        {
            // Orientation metadata is advisory; a damaged EXIF block must not
            // prevent printing the image itself.
        }
    }

    /// <summary>
    /// Failures are stamped in UTC and carry no job id or fault.
    /// </summary>
    private static PrintResult Failure(string jobName, string message) => new(false, "failed", message, jobName, DateTimeOffset.UtcNow);
}
