using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CydaTro.Core.Looks;
using CydaTro.Core.Motion;
using CydaTro.Core.Payments;
using CydaTro.Core.Sessions;
using CydaTro.Infrastructure.Networking;

namespace CydaTro.App;

/// <summary>Helpers the smoke runners use to drive and observe the booth (guest controls, Cash2 program).</summary>
public partial class BoothWindow
{
    /// <summary>
    /// The first guest-stage control of type <typeparamref name="T"/>, with the given Tag when one is
    /// given. Throws when the stage holds no such control.
    /// </summary>
    private T GuestControl<T>(string? tag = null) where T : FrameworkElement =>
        Descendants(NativeGuestLayer).OfType<T>().FirstOrDefault(c => tag is null || Equals(c.Tag, tag))
        ?? throw new InvalidOperationException("guest_control_missing:" + typeof(T).Name + ":" + tag);

    /// <summary>Waits up to ten seconds for <see cref="GuestControl{T}"/> to appear on the guest stage.</summary>
    private async Task<T> WaitForGuestControlAsync<T>(string? tag = null) where T : FrameworkElement
    {
        var deadline = Environment.TickCount64 + 10_000;
        while (true)
        {
            var found = Descendants(NativeGuestLayer).OfType<T>().FirstOrDefault(c => tag is null || Equals(c.Tag, tag));
            if (found is not null) return found;
            if (Environment.TickCount64 >= deadline) return GuestControl<T>(tag);
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Runs a guest survey on the stage (<see cref="SubmitGuestSurveyAsync"/>) for a smoke. With
    /// <paramref name="allowAnswerUpdates"/> the first visible field is shown even when already
    /// answered, and each saved answer set is written back into <paramref name="answers"/>.
    /// </summary>
    private Task AskGuestSurveyAsync(GuestSurvey survey, Dictionary<string, JsonElement> answers,
        Func<Dictionary<string, JsonElement>, Task> save, bool allowAnswerUpdates = false) =>
        SubmitGuestSurveyAsync(survey, answers, allowAnswerUpdates, saved =>
        {
            if (allowAnswerUpdates)
            {
                answers.Clear();
                foreach (var (key, value) in saved) answers[key] = value;
            }
            return save(saved);
        }, CancellationToken.None);

    /// <summary>
    /// Runs the Cash2 program supervision by hand while the smoke holds its timer stopped: one tick
    /// per second, <paramref name="ticks"/> times.
    /// </summary>
    internal static async Task Pump(int ticks)
    {
        for (var i = 0; i < ticks; i++)
        {
            await Task.Delay(TimeSpan.FromSeconds(1));
            foreach (var window in Application.Current.Windows.OfType<BoothWindow>())
                window.Ci2KeystrokeProgramTick();
        }
    }

    /// <summary>
    /// Ticks the Cash2 program supervision every 250 ms until <paramref name="condition"/> holds or
    /// <paramref name="timeoutMs"/> has passed; false on timeout.
    /// </summary>
    private async Task<bool> WaitUntilAsync(Func<bool> condition, int timeoutMs)
    {
        var deadline = Environment.TickCount64 + timeoutMs;
        while (true)
        {
            Ci2KeystrokeProgramTick();
            if (condition()) return true;
            if (Environment.TickCount64 >= deadline) return false;
            await Task.Delay(250);
        }
    }

    /// <summary>Number of running keystroke processes that match the validated executable.</summary>
    private static int Ci2CountByIdentity()
    {
        var processes = Ci2ValidatedProcesses();
        foreach (var process in processes) process.Dispose();
        return processes.Count;
    }

    /// <summary>True when a visible OSD of the fixture is observed while the booth keeps the focus.</summary>
    private bool Ci2SmokeFocusBothOnFixture(out object detail)
    {
        var focus = PagerWire.FocusBothOnFixtureWindows();
        detail = new { focus, Ci2LastWindows };
        return Ci2LastWindows.Any(w => w.Kind == Ci2WindowKind.Osd && w.Visible)
            && focus.Contains((uint)Environment.ProcessId);
    }

    /// <summary>A colour match for pixel probes: each channel within 48 of <paramref name="ink"/>.</summary>
    private static Func<Color, bool> IsInk(Color ink) =>
        c => Math.Abs(c.R - ink.R) <= 48 && Math.Abs(c.G - ink.G) <= 48 && Math.Abs(c.B - ink.B) <= 48;

    /// <summary>A segmentation fixture shipped under fixtures/ beside the app, or null when absent.</summary>
    private static string? FindSegmentationFixture(string name)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "fixtures", name);
        return File.Exists(path) ? path : null;
    }

    /// <summary>
    /// Stores and loads a config with the virtual background on: the blue and orange fixture
    /// backgrounds (in that order), the given pick and capture modes, no payment and no outputs.
    /// </summary>
    private async Task ConfigureVirtualBackgroundAsync(DeviceConfigResponse baseResponse, string pick, string[] captureModes)
    {
        var experience = baseResponse.Experience ?? throw new InvalidOperationException("smoke_experience_missing");
        var looks = new DeviceExperienceLooks
        {
            BackgroundEnabled = true,
            BackgroundMode = VirtualBackgroundPolicy.Mode,
            BackgroundPick = pick,
            Backgrounds =
            [
                new DeviceExperienceLookBackground { Id = "blue", Url = "https://synthetic.invalid/vb/blue.png" },
                new DeviceExperienceLookBackground { Id = "orange", Url = "https://synthetic.invalid/vb/orange.png" }
            ]
        };
        var enabled = baseResponse with
        {
            CashInterface2 = null,
            Experience = experience with
            {
                Looks = looks,
                Session = experience.Session with { CaptureModes = captureModes },
                Payment = new() { Paid = false },
                Outputs = new() { PrintActive = false, QrActive = false }
            }
        };
        await new DeviceConfigStore(NativeDatabase).SaveAsync(enabled);
        _config = await new DeviceConfigStore(NativeDatabase).LoadAsync() ?? throw new InvalidOperationException("vb_config_missing");
    }

    /// <summary>Starts one guest session from the start button and waits until the start has run.</summary>
    private async Task TakeVirtualPhotoAsync()
    {
        StartSession_Click(this, new RoutedEventArgs());
        while (_nativeStarting) await Task.Delay(20);
    }

    /// <summary>Renders the template collage of the captures, as the native strip step does.</summary>
    private static Task<string> RenderTemplateCollageAsync(IReadOnlyList<string> inputs, DeviceExperienceTemplate design)
        => NativeStripRenderer.RenderAsync(design, inputs, 0.97, CancellationToken.None, null, null, null, null);

    /// <summary>
    /// Puts every motion frame on the session's first chosen background, so all frames of one take
    /// share the same background.
    /// </summary>
    private IReadOnlyList<MotionFrame> VirtualMotionFrames(IReadOnlyList<MotionFrame> frames)
    {
        var session = _vbSession ?? throw new InvalidOperationException("Virtuele achtergrond is niet voorbereid.");
        return frames.Select(frame =>
        {
            var background = CoverBgra(VbBackgroundFor(session, 0).Image, frame.Width, frame.Height);
            var mask = PersonMask.AlphaAt(session.Snapshot.Segmenter.Run(PersonMask.BuildInput(frame.Bgra, frame.Width, frame.Height, false), false),
                frame.Width, frame.Height, session.Choice.MaskAdjust, session.Choice.EdgeRefine);
            return frame with { Bgra = PersonMask.Composite(frame.Bgra, background, mask, frame.Width, frame.Height) };
        }).ToList();
    }

    /// <summary>What the Cash2 fixture and the booth show each other: program running, and who has the focus.</summary>
    private static class PagerWire
    {
        /// <summary>True while the Cash2 keystroke program runs.</summary>
        public static bool IsCi2 => Ci2KeystrokeProgramRunning();

        /// <summary>Process ids owning the foreground window; empty when there is none.</summary>
        public static HashSet<uint> FocusBothOnFixtureWindows()
        {
            var owners = new HashSet<uint>();
            var foreground = GetForegroundWindowKs();
            if (foreground != IntPtr.Zero && GetWindowThreadProcessId(foreground, out var pid) != 0) owners.Add(pid);
            return owners;
        }
    }
}
