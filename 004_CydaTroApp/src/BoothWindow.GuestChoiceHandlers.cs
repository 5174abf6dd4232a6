/*
 * Builds the guest-choice interactions of the booth window: click and touch handlers that record a
 * picked option, a tick handler that refreshes the live filter preview and its thumbnails from the
 * newest guest camera frame, a per-question answer object with yes, no, submit and back actions,
 * and a draft plan editor that saves the guest plan. Every handler captures the config instance,
 * unpair epoch and question it was built for, and does nothing once any of them has moved on.
 * Controls left over from a replaced config or a re-pair therefore cannot change the current
 * choice. The plan editor checks its owner before and after each awaited call, and publishes the
 * saved plan to the window only after the last check passes.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CydaTro.Core.Runtime;
using CydaTro.Core.Sessions;
using CydaTro.Infrastructure.Networking;
using CydaTro.Infrastructure.Storage;

namespace CydaTro.App;

public partial class BoothWindow : Window, IRemoteCommandExecutor
{
    /// <summary>
    /// Both sides are trimmed and compared case-insensitively, so " Glossy " matches "glossy".
    /// </summary>
    private static bool IsRequestedMedia(string name, string requestedMedia)
        => string.Equals(name.Trim(), requestedMedia.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>A guest choice stays actionable only for the config, unpair epoch and question it was built for.</summary>
    private bool IsGuestChoiceCurrent(LocalDeviceConfig config, long epoch, NativeChoiceQuestion question)
        => ReferenceEquals(config, _config)
           && epoch == EnrollmentStateStore.CurrentUnpairEpoch
           && !ServerUnpairPending
           && _guestChoices.Current(question);

    /// <summary>
    /// Only the first element of the chosen option and of every option is passed on. A stale call
    /// is dropped silently.
    /// </summary>
    private void PickGuestChoice(
        LocalDeviceConfig config,
        long epoch,
        NativeChoiceQuestion question,
        (string, string, string) option,
        (string, string, string)[] options)
    {
        // The check runs at click time against values captured when the control was built, so it
        // compares old state with the window's present state.
        if (IsGuestChoiceCurrent(config, epoch, question))
        {
            _guestChoices.Pick(question, option.Item1, options.Select(o => o.Item1).ToArray());
        }
    }

    private RoutedEventHandler GuestChoiceClickHandler(
        LocalDeviceConfig config,
        long epoch,
        NativeChoiceQuestion question,
        (string, string, string) option,
        (string, string, string)[] options)
        => (_, _) => PickGuestChoice(config, epoch, question, option, options);

    /// <summary>
    /// Touch variant of the click handler, with the same captured state.
    /// </summary>
    private EventHandler<TouchEventArgs> GuestChoiceTouchHandler(
        LocalDeviceConfig config,
        long epoch,
        NativeChoiceQuestion question,
        (string, string, string) option,
        (string, string, string)[] options)
        => (_, e) =>
        {
            // Marking the touch handled keeps WPF from promoting it to mouse input, which would
            // also raise the click handler and pick the option twice.
            e.Handled = true;
            PickGuestChoice(config, epoch, question, option, options);
        };

    /// <summary>Refreshes the live filter preview from the newest guest camera frame; thumbnails every fourth frame.</summary>
    private EventHandler CreateGuestFilterPreviewTick(
        LocalDeviceConfig config,
        long epoch,
        NativeChoiceQuestion question,
        Image live,
        List<(string Filter, Image Thumb)> thumbs)
    {
        // Per-handler state shared across ticks. "shown" is the last frame array that was
        // displayed, and "tick" counts decoded frames.
        byte[]? shown = null;
        var tick = 0;
        return (_, _) =>
        {
            // The tick also stops while the design view is closed.
            if (!IsGuestChoiceCurrent(config, epoch, question) || _designClosed)
            {
                return;
            }
            // The stored frame must come from the current config and the camera's current frame
            // generation, so a frame left from an earlier camera start is never shown.
            if (!ReferenceEquals(_latestGuestCameraConfig, _config) || _latestGuestCameraGeneration != _cameraService.FrameGeneration)
            {
                return;
            }

            // Volatile.Read gives a fresh read of the field that the capture path replaces. The ==
            // comparison on a byte array checks the reference, so the same frame is not decoded
            // twice.
            var jpeg = Volatile.Read(ref _latestGuestCameraJpeg);
            if (jpeg is null || jpeg == shown)
            {
                return;
            }

            // The frame is recorded before decoding, so an undecodable frame is skipped on later
            // ticks instead of failing again.
            shown = jpeg;
            try
            {
                // Decode width follows the window but is clamped. An ActualWidth of 500 gives 640,
                // 1024 stays 1024, and 2000 gives 1600.
                live.Source = DecodePreview(jpeg, (int)Math.Clamp(BoothRoot.ActualWidth, 640d, 1600d));
                tick++;
                // The counter rises only after a live decode succeeds. Thumbnails therefore
                // refresh on the 4th, 8th, 12th and later decoded frames, which limits the
                // per-filter work.
                if (tick % 4 == 0)
                {
                    // A single 320-pixel decode is shared by every filter thumbnail.
                    var small = DecodePreview(jpeg, 320);
                    foreach (var (filter, thumb) in thumbs)
                    {
                        thumb.Source = FilterBitmap(small, filter);
                    }
                }
            }
            catch (NotSupportedException)
            {
                // A frame the decoder cannot read is skipped; the next frame replaces it.
            }
        };
    }

    /// <summary>Answer state of one guest question prompt with yes/no, submit and back actions.</summary>
    private sealed class GuestFieldAnswer
    {
        private readonly BoothWindow _owner;
        private readonly LocalDeviceConfig _config;
        private readonly long _epoch;
        private readonly NativeChoiceQuestion _question;
        private readonly GuestField _field;
        private readonly TextBlock _error;

        public GuestFieldAnswer(
            BoothWindow owner,
            LocalDeviceConfig config,
            long epoch,
            NativeChoiceQuestion question,
            GuestField field,
            TextBlock error,
            JsonElement? value)
        {
            _owner = owner;
            _config = config;
            _epoch = epoch;
            _question = question;
            _field = field;
            _error = error;
            // The starting value may be null or a prefilled answer. Yes and no only set it;
            // nothing is sent until submit.
            Value = value;
        }

        public JsonElement? Value { get; set; }

        private bool IsCurrent() => _owner.IsGuestChoiceCurrent(_config, _epoch, _question);

        public void OnYes(object sender, RoutedEventArgs e)
        {
            if (IsCurrent())
            {
                Value = JsonSerializer.SerializeToElement(true);
            }
        }

        public void OnNo(object sender, RoutedEventArgs e)
        {
            if (IsCurrent())
            {
                Value = JsonSerializer.SerializeToElement(false);
            }
        }

        public void OnSubmit(object sender, RoutedEventArgs e)
        {
            if (!IsCurrent())
            {
                return;
            }

            // A null refusal becomes "", which also clears any earlier error text. Only an empty
            // error leads to a submit.
            _error.Text = NativeGuestValidation.AnswerRefusal(_field, Value) ?? "";
            if (_error.Text.Length == 0)
            {
                _owner._guestChoices.Submit(_question, _field, Value);
            }
        }

        public void OnBack(object sender, RoutedEventArgs e)
        {
            if (IsCurrent())
            {
                _owner._guestChoices.Back(_question);
            }
        }
    }

    /// <summary>Draft guest plan that is saved only while its owner (generation, unpair epoch, config) is unchanged.</summary>
    private sealed class NativeGuestPlanEditor
    {
        private readonly BoothWindow _owner;
        private readonly LocalDeviceConfig _config;
        private readonly NativeSessionScope _scope;
        private readonly long _generation;
        private readonly long _epoch;
        private readonly CancellationTokenSource _cancel;
        private readonly CancellationToken _ct;

        public NativeGuestPlanEditor(
            BoothWindow owner,
            LocalDeviceConfig config,
            NativeSessionScope scope,
            long generation,
            long epoch,
            CancellationTokenSource cancel,
            CancellationToken ct,
            NativeGuestPlan plan)
        {
            _owner = owner;
            _config = config;
            _scope = scope;
            _generation = generation;
            _epoch = epoch;
            _cancel = cancel;
            _ct = ct;
            Plan = plan;
        }

        public NativeGuestPlan Plan { get; set; }

        public async Task VerifyOwnerAsync()
        {
            _ct.ThrowIfCancellationRequested();
            // Ownership means the same plan generation, the same unpair epoch, no pending server
            // unpair and the same config instance. A mismatch throws a cancellation so callers
            // stop like a cancelled operation.
            if (_generation != _owner._guestPlanGeneration
                || _epoch != EnrollmentStateStore.CurrentUnpairEpoch
                || _owner.ServerUnpairPending
                || !ReferenceEquals(_config, _owner._config))
            {
                throw new OperationCanceledException("choice_owner_changed");
            }

            // The window's state can change during this await, so generation, epoch and config are
            // checked again afterwards.
            await _owner.NativeSessions.VerifyOwnerAsync(new NativeSessionToken("", "", _scope, null, null, "draft", ""), _ct);
            if (_generation != _owner._guestPlanGeneration
                || _epoch != EnrollmentStateStore.CurrentUnpairEpoch
                || !ReferenceEquals(_config, _owner._config))
            {
                throw new OperationCanceledException("choice_owner_changed");
            }
        }

        public async Task SaveAsync()
        {
            _cancel.Token.ThrowIfCancellationRequested();
            // The order is verify, save, verify, then publish. If ownership changes during the
            // save, the window's plan and preview context are left untouched.
            await VerifyOwnerAsync();
            await _owner.NativeSessions.SaveGuestPlanAsync(_scope, Plan, _cancel.Token);
            await VerifyOwnerAsync();
            _owner._nativeGuestPlan = Plan;
            _owner.RefreshFilterPreviewContext();
        }

        public bool IsSelectedProduct(GuestProduct product) => product.Id == Plan.Selection.ProductId;

        public async Task SavePreAnswersAsync(Dictionary<string, JsonElement> answers)
        {
            // The with-expressions build new records. Plan is replaced before saving, so the
            // editor keeps the new answers even if the save throws.
            Plan = Plan with { Selection = Plan.Selection with { PreAnswers = answers } };
            await SaveAsync();
        }
    }
}
