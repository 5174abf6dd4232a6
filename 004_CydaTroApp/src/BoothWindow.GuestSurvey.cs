/*
 * Runs a guest survey on the booth screen one field at a time. For each field it builds a WPF
 * control that matches the field type, then waits for the guest's Next or Back choice through
 * _guestChoices. Answers are kept in a dictionary keyed by field id. It starts from the prior
 * answers, is passed through NativeGuestValidation.VisibleAnswers after each step, and is handed
 * as a copy to the save callback. After each wait, asset load or save, the method checks that
 * config, unpair epoch and pending server unpair are unchanged, and throws
 * OperationCanceledException if any changed. Each field's surface is closed in a finally block.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using CydaTro.Core.Cameras;
using CydaTro.Core.Runtime;
using CydaTro.Core.Sessions;
using CydaTro.Hardware.Camera;
using CydaTro.Hardware.Printing;
using CydaTro.Infrastructure.Networking;
using CydaTro.Infrastructure.Storage;
#pragma warning disable WPF0041
#pragma warning disable WPF0106

namespace CydaTro.App;

public partial class BoothWindow : IRemoteCommandExecutor
{
    /// <summary>
    /// prior may be null. Answers leave this method only through save, which runs after each
    /// accepted step and after a Back step whose edit passes validation, so saved progress survives
    /// a later cancellation.
    /// </summary>
    private async Task SubmitGuestSurveyAsync(
        GuestSurvey survey,
        Dictionary<string, JsonElement>? prior,
        bool editPrior,
        Func<Dictionary<string, JsonElement>, Task> save,
        CancellationToken ct)
    {
        if (survey is null) return;
        Dictionary<string, JsonElement> answers =
            NativeGuestValidation.VisibleAnswers(survey, prior)!;
        // refuse forces the next visible field to be shown even when its stored answer passes
        // validation. It starts as editPrior, so an edit pass opens on the first visible field. It
        // is cleared once a field is shown, so later answered fields are skipped again until Back
        // sets it.
        bool refuse = editPrior;
        for (int index = 0; index < survey.Fields.Length; index++)
        {
            var field = survey.Fields[index];
            // Hidden fields are always skipped. A visible field is skipped when refuse is off and
            // its stored answer draws no refusal from AnswerRefusal.
            if (!NativeGuestValidation.Visible(field, answers)
                || (!refuse && answers.TryGetValue(field.Id, out JsonElement checkedValue)
                    && NativeGuestValidation.AnswerRefusal(field, checkedValue) is null))
                continue;
            refuse = false;
            // question is the token that ties this step's buttons and wait together. config and
            // epoch are captured so the step can tell whether the booth was reconfigured or
            // unpaired while it waited.
            var question = _guestChoices.Begin();
            var config = _config;
            var epoch = EnrollmentStateStore.CurrentUnpairEpoch;
            var (root, stack) = GuestChoiceSurface(field.Label, field.Help, question);
            // value holds the live answer that the controls edit. It starts from the stored answer
            // and stays null if there is none.
            JsonElement? value = answers.TryGetValue(field.Id, out var current) ? current : null;
            var error = ChoiceText("", 18);
            var next = ChoiceButton("Verder");
            next.Tag = "guest-survey-next";
            bool StillOwner() => ReferenceEquals(config, _config)
                && epoch == EnrollmentStateStore.CurrentUnpairEpoch && !ServerUnpairPending;
            // Headings and rich text are never validated. For other fields a refusal message is
            // shown and the step stays open. Otherwise the raw JSON of value, or the literal
            // "null", completes the question; for example, a ticked checkbox sends "true".
            void Next_Click(object s, RoutedEventArgs e)
            {
                if (field.Type is not ("heading" or "richtext")
                    && NativeGuestValidation.AnswerRefusal(field, value) is { } refusal)
                {
                    error.Text = refusal;
                    return;
                }
                _guestChoices.TryComplete(question, value is { } answer ? answer.GetRawText() : "null");
            }
            try
            {
            switch (field.Type)
            {
                case "checkbox" or "marketing_consent":
                    {
                        var check = new CheckBox { Tag = "guest-survey-checkbox", Content = field.Label,
                            FontSize = 20, MinHeight = 52, Margin = new Thickness(8),
                            IsChecked = value is { ValueKind: JsonValueKind.True } };
                        check.Checked += (_, _) => value = JsonSerializer.SerializeToElement(true);
                        check.Unchecked += (_, _) => value = JsonSerializer.SerializeToElement(false);
                        stack.Children.Add(check);
                        // An untouched checkbox counts as false rather than unanswered, so Next
                        // sends "false".
                        value ??= JsonSerializer.SerializeToElement(false);
                        break;
                    }
                case "single_choice" or "image_choice" or "multi_choice":
                    {
                        // Seeds the selection from the stored answer: an array gives every string
                        // in it, a single string gives one entry, and anything else gives an empty
                        // set. Null strings become "".
                        var selected = new HashSet<string>(value is { ValueKind: JsonValueKind.Array } arr
                            ? arr.EnumerateArray().Select(v => v.GetString() ?? "")
                            : value is { ValueKind: JsonValueKind.String } one
                                ? new[] { one.GetString() ?? "" }
                                : Array.Empty<string>());
                        // Only types starting with "multi" store an array. Single and image choice
                        // store one string, so {"b"} becomes "b" and an empty set becomes "".
                        JsonElement SelectedValue() => field.Type.StartsWith("multi", StringComparison.Ordinal)
                            ? JsonSerializer.SerializeToElement(selected.ToArray())
                            : JsonSerializer.SerializeToElement(selected.FirstOrDefault() ?? "");
                        foreach (var option in field.Options)
                        {
                            var row = new StackPanel();
                            row.Children.Add(ChoiceText(option.Label, 20));
                            if (option.Image is string imageFile)
                            {
                            // Images come from the preview cache first, then from the prepared
                            // design assets. A missing file aborts with InvalidOperationException,
                            // and because the resolve awaits, ownership is rechecked before the
                            // image is used.
                            string? file = _guestTemplatePreviews.TryGetValue(imageFile, out var preview)
                                ? preview : await ResolvePreparedDesignAssetAsync(imageFile, ct);
                            if (file is null) throw new InvalidOperationException("Vraagafbeelding ontbreekt");
                            if (!StillOwner()) throw new OperationCanceledException("choice_owner_changed");
                                row.Children.Add(new Image
                                {
                                    Source = LoadBitmapFromFile(file),
                                    Height = 150, Stretch = Stretch.Uniform
                                });
                            }
                            var check = new CheckBox { Content = row, MinHeight = 52,
                                Margin = new Thickness(8),
                                IsChecked = selected.Contains(option.Value),
                                Tag = "guest-survey-option:" + option.Value };
                            // For single-answer types, ticking one option clears the set and
                            // unticks every other checkbox in the stack. Each untick runs
                            // Option_Unchecked, which recomputes value, before this option is
                            // added and value is set again.
                            void Option_Checked(object s, RoutedEventArgs e)
                            {
                                if (!field.Type.StartsWith("multi", StringComparison.Ordinal))
                                {
                                    selected.Clear();
                                    foreach (var other in stack.Children.OfType<CheckBox>())
                                        if (!ReferenceEquals(other, check)) other.IsChecked = false;
                                }
                                if (check.IsChecked == true) selected.Add(option.Value);
                                value = SelectedValue();
                            }
                            void Option_Unchecked(object s, RoutedEventArgs e)
                            {
                                selected.Remove(option.Value);
                                value = SelectedValue();
                            }
                            check.Checked += Option_Checked; check.Unchecked += Option_Unchecked;
                            stack.Children.Add(check);
                        }
                        break;
                    }
                case "signature":
                    {
                        // A previous signature is shown as an image above an empty canvas. The
                        // canvas does not reload it, and value keeps the old string until a new
                        // stroke or Wissen replaces it.
                        if (value is { ValueKind: JsonValueKind.String } old
                            && old.GetString() is { Length: > 0 } previous)
                            stack.Children.Add(new Image { Source = DecodeSignature(previous),
                                Height = 160, Stretch = Stretch.Uniform });
                        var ink = new InkCanvas { Height = 220, Background = ChoiceBrush("TorriniaSurfaceBrush"),
                                Margin = new Thickness(8) };
                        // Every collected stroke re-encodes the whole canvas, so value reflects
                        // all strokes drawn so far.
                        ink.StrokeCollected += (_, _) =>
                        {
                            value = JsonSerializer.SerializeToElement(
                                SignatureEncoding.Normalize(EncodeSignature(ink)));
                        };
                        stack.Children.Add(ink);
                        var clear = ChoiceButton("Wissen");
                        // Clearing sets value to null. On Back, a null value that passes
                        // validation removes the stored answer.
                        clear.Click += (_, _) => { ink.Strokes.Clear(); value = null; };
                        stack.Children.Add(clear);
                        break;
                    }
                // Headings and rich text get no input control; their step has only the surface
                // built from label and help, plus the buttons.
                case "heading" or "richtext":
                    break;
                default:
                    {
                        // Any other type becomes a free-text box. Only "long_text" accepts Enter
                        // for new lines, and input is capped at 4000 characters.
                        var input = new TextBox { Text = value?.GetString() ?? "", MinHeight = 52, FontSize = 22,
                            Margin = new Thickness(8), MaxLength = 4000,
                            AcceptsReturn = field.Type == "long_text",
                            TextWrapping = TextWrapping.Wrap };
                        input.TextChanged += (_, _) => value = JsonSerializer.SerializeToElement(input.Text);
                        stack.Children.Add(input);
                        stack.Children.Add(GuestTextKeyboard(input));
                        break;
                    }
            }
                next.Click += Next_Click;
                stack.Children.Add(error);
                stack.Children.Add(next);
                // Back is offered only after the first field. It completes the question with a
                // sentinel instead of an answer.
                if (index > 0)
                {
                    var back = ChoiceButton("Terug");
                    back.Tag = "guest-survey-back";
                    back.Click += (_, _) => _guestChoices.TryComplete(question, "__native_back__");
                    stack.Children.Add(back);
                }
                // Either button completes this wait. The check after it throws if the config,
                // unpair epoch or pending server unpair changed while the guest was answering.
                string answer = await _guestChoices.WaitAsync(question, ct);
                if (!ReferenceEquals(config, _config)
                    || epoch != EnrollmentStateStore.CurrentUnpairEpoch || ServerUnpairPending)
                    throw new OperationCanceledException("choice_owner_changed");
                if (answer == "__native_back__")
                {
                    // On Back, the current edit is kept only if it passes validation. An invalid
                    // edit is dropped unsaved, and the old stored answer stays.
                    if (field.Type is not ("heading" or "richtext")
                        && NativeGuestValidation.AnswerRefusal(field, value) is null)
                    {
                        if (value is { ValueKind: not JsonValueKind.Null })
                            answers[field.Id] = value.Value;
                        else
                            answers.Remove(field.Id);
                        answers = NativeGuestValidation.VisibleAnswers(survey, answers)!;
                        await save(new(answers));
                    }
                    // Walks back to the nearest visible earlier field. index is set one below the
                    // target because the loop's index++ still runs on continue. For example, at
                    // index 3 with field 2 hidden and field 1 visible, target becomes 1, index
                    // becomes 0, and the loop resumes at 1, where refuse forces it to show.
                    int target = index - 1;
                    while (target >= 0
                        && !NativeGuestValidation.Visible(survey.Fields[target], answers)) target--;
                    if (target >= 0)
                    {
                        index = target - 1;
                        refuse = true;
                    }
                    else
                    {
                        // With no visible earlier field, index-- followed by the loop's index++
                        // shows the current field again.
                        index--;
                        refuse = true;
                    }
                    continue;
                }
                // The answer arrives as raw JSON text from Next_Click. Headings and rich text
                // store nothing, and a JSON null removes the field's entry.
                if (field.Type is not ("heading" or "richtext"))
                {
                    var parsed = JsonSerializer.Deserialize<JsonElement>(answer);
                    if (parsed.ValueKind is not JsonValueKind.Null)
                        answers[field.Id] = parsed;
                    else
                        answers.Remove(field.Id);
                }
                answers = NativeGuestValidation.VisibleAnswers(survey, answers)!;
                // save receives a new dictionary built from answers, so later edits to answers
                // don't change what was handed over. Ownership is checked again after the save
                // awaits.
                await save(new(answers));
                if (!ReferenceEquals(config, _config)
                    || epoch != EnrollmentStateStore.CurrentUnpairEpoch || ServerUnpairPending)
                    throw new OperationCanceledException("choice_owner_changed");
            }
            finally
            {
                // Runs on every exit from the step, including Back, cancellation and thrown
                // errors, so each step's surface is closed before the next one is built.
                CloseGuestSurface(root, question);
            }
        }
    }
}
