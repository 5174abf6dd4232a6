/*
 * Translates print requests between the app's own types and the agent wire types, in both
 * directions. ToAgent turns a photo request into a job that points at a private spool copy plus
 * that copy's SHA-256. It turns a test request into a test_page payload and passes an already
 * built AgentPayload through. FromAgent rebuilds the app request from a submitted payload, taking
 * the printer name and job name from the submit envelope.
 */
namespace CydaTro.Hardware.Printing;

using System;
using System.IO;
using System.Security.Cryptography;
using CydaTro.Core.Printing.Agent;

/// <summary>Converteert de appwaarden voor de client↔agent-codering en terug.</summary>
public static class PrintAgentPayloads
{
    /// <summary>Een foto wordt als vers spoolbestand, met de SHA-256 van dat bestand,
    /// aan de agent doorgegeven.</summary>
    public static AgentPayload ToAgent(object payload, string spoolDirectory, string? expectedDriverSignature = null)
    {
        switch (payload)
        {
            case PhotoPrintRequest photo:
                Directory.CreateDirectory(spoolDirectory);
                // A new GUID name keeps the original extension, so each call spools its own file,
                // and with overwrite false a name clash throws rather than replacing a file.
                var spooled = Path.Combine(spoolDirectory, $"job-{Guid.NewGuid():n}{Path.GetExtension(photo.ImagePath)}");
                File.Copy(photo.ImagePath, spooled, overwrite: false);
                string hash;
                // The hash is taken from the spooled copy, not the source, so it describes exactly
                // the file the job points at.
                using (var stream = File.OpenRead(spooled))
                {
                    hash = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
                }
                var s = photo.Settings;
                // The scale mode is sent as its enum name, and FromAgent parses it back with
                // Enum.Parse, which throws on a name the enum does not know.
                return new AgentPayload("photo", new AgentPhotoJob
                {
                    ImagePath = spooled,
                    ImageSha256 = hash,
                    Settings = new AgentPhotoSettings
                    {
                        Copies = s.Copies,
                        Landscape = s.Landscape,
                        ScaleMode = s.ScaleMode.ToString(),
                        MarginHundredthsInch = s.MarginHundredthsInch,
                        MediaName = s.MediaName,
                        RequireExactMediaName = s.RequireExactMediaName,
                        DoubleStrip = s.DoubleStrip,
                        DriverCut = s.DriverCut,
                    },
                }, null, expectedDriverSignature);
            case TestPrintRequest test:
                return new AgentPayload("test_page", null, new AgentTestPage
                {
                    Copies = test.Copies,
                    Landscape = test.Landscape,
                    BoothVersion = test.BoothVersion,
                }, expectedDriverSignature);
            // An already built agent payload is returned unchanged, so the expectedDriverSignature
            // argument is not applied to it.
            case AgentPayload agent:
                return agent;
        }
        throw new ArgumentException("unsupported_payload");
    }

    /// <summary>
    /// A photo or test_page tag whose matching body is null falls through to the
    /// unsupported_payload exception, as does any other tag.
    /// </summary>
    public static object FromAgent(AgentSubmit s) => s.Payload switch
    {
        "photo" when s.Photo is { } p => new PhotoPrintRequest
        {
            PrinterName = s.Printer,
            ImagePath = p.ImagePath,
            JobName = s.JobName,
            Settings = new PhotoPrintSettings
            {
                Copies = p.Settings.Copies,
                Landscape = p.Settings.Landscape,
                ScaleMode = Enum.Parse<PhotoScaleMode>(p.Settings.ScaleMode),
                MarginHundredthsInch = p.Settings.MarginHundredthsInch,
                MediaName = p.Settings.MediaName,
                RequireExactMediaName = p.Settings.RequireExactMediaName,
                DoubleStrip = p.Settings.DoubleStrip,
                DriverCut = p.Settings.DriverCut,
            },
        },
        "test_page" when s.Test is { } t => new TestPrintRequest
        {
            PrinterName = s.Printer,
            Copies = t.Copies,
            Landscape = t.Landscape,
            BoothVersion = t.BoothVersion,
        },
        _ => throw new ArgumentException("unsupported_payload"),
    };
}
