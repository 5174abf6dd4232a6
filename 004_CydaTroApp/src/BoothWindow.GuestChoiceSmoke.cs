/*
 * Runs a UI smoke test of the guest choice and survey flows in BoothWindow and reports each named
 * result through the check callback. It resizes BoothRoot to portrait (540x960) and landscape
 * (960x540), starts PickGuestAsync or AskGuestSurveyAsync tasks, and then drives the controls they
 * build by raising click or touch-up events or by setting values directly. It awaits each task to
 * read the chosen key or the saved answers. The camera preview fields and the BoothRoot size are
 * swapped during the run and put back in finally blocks. The steps run one after another, and each
 * flow's controls are looked up only after the previous task has finished or been cancelled.
 */
using CydaTro.Core.Sessions;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;

namespace CydaTro.App;

public partial class BoothWindow
{
    /// <summary>
    /// check receives a result name, a pass flag and an optional detail, and every call here passes
    /// null as the detail.
    /// </summary>
    async Task RunGuestChoiceSmokeAsync(Action<string, bool, object?> check)
    {
        // Captured so that the outer finally can restore the window size whatever the steps below
        // leave behind.
        var originalWidth = BoothRoot.Width;
        var originalHeight = BoothRoot.Height;
        try
        {
            // Re-encodes the template preview photo as JPEG bytes, so the filter buttons have a
            // camera preview image to render without a live camera.
            var smokeSource = LoadBitmapFromFile(NativeTemplatePreviewPhoto());
            var filterRenderSource = new JpegBitmapEncoder();
            filterRenderSource.Frames.Add(BitmapFrame.Create(smokeSource));
            using var filterRenderData = new MemoryStream();
            filterRenderSource.Save(filterRenderData);
            // The real preview state is saved here and restored by the inner finally, even if a
            // filter step throws.
            var previousGuestPreview = _latestGuestCameraJpeg;
            var previousGuestConfig = _latestGuestCameraConfig;
            var previousGuestGeneration = _latestGuestCameraGeneration;
            try
            {
                _latestGuestCameraJpeg = filterRenderData.ToArray();
                _latestGuestCameraConfig = _config;
                // Pairs the injected JPEG with the camera service's current frame generation.
                _latestGuestCameraGeneration = _cameraService.FrameGeneration;
                foreach (var portrait in new[] { true, false })
                {
                    // Each orientation swaps the same two sizes: 540x960 for portrait and 960x540
                    // for landscape.
                    BoothRoot.Width = portrait ? 540 : 960;
                    BoothRoot.Height = portrait ? 960 : 540;
                    // The layout is updated before the picker opens and again after it, so
                    // ActualWidth and ActualHeight reflect the new size when they are checked.
                    BoothRoot.UpdateLayout();
                    var filterTask = PickGuestAsync("Kies je filter", new[] { ("none", "Origineel", (string?)null), ("bw", "Zwart-wit", (string?)null) }, CancellationToken.None, filterChoices: true);
                    BoothRoot.UpdateLayout();
                    var bw = GuestControl<Button>("guest-option:bw");
                    var image = (bw.Content as StackPanel)?.Children.OfType<Image>().SingleOrDefault();
                    // The "bw" button must contain an Image with a source (the injected preview)
                    // and be at least 44x44 pixels.
                    check($"filter_real_camera_preview_{(portrait ? "portrait" : "landscape")}", image?.Source != null && bw.ActualWidth >= 44 && bw.ActualHeight >= 44, null);
                    bw.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    // Raising Click on the button completes the task with that option's key, "bw".
                    check($"filter_exact_choice_{(portrait ? "portrait" : "landscape")}", await filterTask == "bw", null);
                }
                // Filters a single Bgra32 pixel with bytes 30, 50, 100, 255 in B, G, R, A order,
                // with a stride of 4 bytes for one pixel.
                var filteredGray = FilterBitmap(BitmapSource.Create(1, 1, 96, 96, PixelFormats.Bgra32, null, new byte[] { 30, 50, 100, 255 }, 4), "bw");
                var filteredGrayPixel = new byte[4];
                filteredGray.CopyPixels(filteredGrayPixel, 4, 0);
                // The expected output is exactly 51 on all three colour channels with alpha kept
                // at 255, and the size must stay 1x1.
                check("filter_wpf_preview_canonical_pixels", filteredGrayPixel.SequenceEqual(new byte[] { 51, 51, 51, 255 }) && filteredGray.PixelWidth == 1 && filteredGray.PixelHeight == 1, null);
            }
            finally
            {
                _latestGuestCameraJpeg = previousGuestPreview;
                _latestGuestCameraConfig = previousGuestConfig;
                _latestGuestCameraGeneration = previousGuestGeneration;
            }
            foreach (var portrait in new[] { true, false })
            {
                BoothRoot.Width = portrait ? 540 : 960;
                BoothRoot.Height = portrait ? 960 : 540;
                BoothRoot.UpdateLayout();
                // Thirty-two options make the list overflow, so option-31 is only reachable by
                // scrolling.
                var choices = Enumerable.Range(0, 32)
                    .Select(i => ($"option-{i}", $"Keuze {i}", (string?)null)).ToArray();
                var task = PickGuestAsync("Kies je fotostrip", choices, CancellationToken.None);
                BoothRoot.UpdateLayout();
                // The task must still be pending before any input, which shows the picker waits
                // for the guest.
                check($"guest_choices_await_input_{(portrait ? "portrait" : "landscape")}", !task.IsCompleted, null);
                var thirtyFirst = GuestControl<Button>("guest-option:option-31");
                var scroller = GuestControl<ScrollViewer>();
                // ScrollToEnd brings the last option into view, and a ScrollableHeight above 0
                // proves the list actually overflows.
                scroller.ScrollToEnd();
                scroller.UpdateLayout();
                check($"guest_choices_scroll_{(portrait ? "portrait" : "landscape")}", scroller.ScrollableHeight > 0 && thirtyFirst.ActualWidth >= 44 && thirtyFirst.ActualHeight >= 44, null);
                thirtyFirst.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                check($"guest_choices_click_{(portrait ? "portrait" : "landscape")}", await task == "option-31", null);
                // Opens a new picker while keeping the old option-31 button, whose click must not
                // complete the new task.
                var staleThirtyFirst = PickGuestAsync("Kies je print", choices, CancellationToken.None);
                thirtyFirst.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                check($"guest_choices_stale_{(portrait ? "portrait" : "landscape")}", !staleThirtyFirst.IsCompleted, null);
                var first = GuestControl<Button>("guest-option:option-0");
                // A touch-up event with a ChoiceSmokeTouch device on the new picker's first button
                // must select it just as a click would.
                first.RaiseEvent(new TouchEventArgs(new ChoiceSmokeTouch(), Environment.TickCount) { RoutedEvent = TouchUpEvent });
                check($"guest_choices_touch_{(portrait ? "portrait" : "landscape")}", await staleThirtyFirst == "option-0", null);
            }

            // A single required short_text field, "name", used to test the required-field block
            // and, later, the on-screen keyboard.
            var survey = new GuestSurvey("native-survey", "Voor", "", "1",
            [new GuestField("name", "short_text", "Naam", "", true, [], null)]);
            var blockedSurvey = new Dictionary<string, JsonElement>();
            // Clone keeps each JsonElement valid after the survey's own JSON data is gone.
            var blockedTask = AskGuestSurveyAsync(survey, new Dictionary<string, JsonElement>(),
                answers => { foreach (var pair in answers) blockedSurvey[pair.Key] = pair.Value.Clone(); return Task.CompletedTask; });
            var surveyNext = GuestControl<Button>("guest-survey-next");
            surveyNext.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            // Pressing Next with the required field empty must leave the task pending and call the
            // save callback with nothing.
            check("guest_required_blocks", !blockedTask.IsCompleted && blockedSurvey.Count == 0, null);
            GuestControl<TextBox>().Text = "Native gast";
            surveyNext.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            await blockedTask;
            check("guest_required_answer_saved", blockedSurvey["name"].GetString() == "Native gast", null);

            // "pick" is required but has a GuestCondition on "enabled" with the value "true", so
            // it appears only when the checkbox is ticked.
            var fields = new[]
            {
                new GuestField("enabled", "checkbox", "Extra vraag", "", false, [], null),
                new GuestField("pick", "multi_choice", "Keuzes", "", true, [new("a", "A", null), new("b", "B", null)], new GuestCondition("enabled", "true")),
                new GuestField("email", "email", "E-mail", "", true, [], null)
            };
            var conditionalSurvey = new GuestSurvey("multi", "Voor", "", "1", fields);
            var multiSaved = new Dictionary<string, JsonElement>();
            var stagedTask = AskGuestSurveyAsync(conditionalSurvey, new Dictionary<string, JsonElement>(),
                answers => { foreach (var pair in answers) multiSaved[pair.Key] = pair.Value.Clone(); return Task.CompletedTask; });
            GuestControl<CheckBox>("guest-survey-checkbox").IsChecked = true;
            GuestControl<Button>("guest-survey-next").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            // The next page appears after Next is pressed, so the test waits for its controls
            // instead of looking them up immediately.
            var optionA = await WaitForGuestControlAsync<CheckBox>("guest-survey-option:a");
            optionA.IsChecked = true;
            GuestControl<CheckBox>("guest-survey-option:b").IsChecked = true;
            GuestControl<Button>("guest-survey-next").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            await WaitForGuestControlAsync<TextBox>();
            // Both options of "pick" must already reach the save callback once the survey moves on
            // to the email page.
            check("guest_multiselect_durable", multiSaved["pick"].GetArrayLength() == 2, null);
            // Going back must re-tick both options, and a second Back returns to the checkbox
            // page.
            GuestControl<Button>("guest-survey-back").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            await WaitForGuestControlAsync<CheckBox>("guest-survey-option:a");
            check("guest_back_restores_multiselect", GuestControl<CheckBox>("guest-survey-option:a").IsChecked == true && GuestControl<CheckBox>("guest-survey-option:b").IsChecked == true, null);
            GuestControl<Button>("guest-survey-back").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            var checkboxAfterBack = await WaitForGuestControlAsync<CheckBox>("guest-survey-checkbox");
            // Unticking the checkbox hides "pick", and the check below expects its saved answer to
            // be removed.
            checkboxAfterBack.IsChecked = false;
            GuestControl<Button>("guest-survey-next").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            var emailBox = await WaitForGuestControlAsync<TextBox>();
            check("guest_condition_clears_hidden_answers", !multiSaved.ContainsKey("pick"), null);
            // A value without an email shape must keep the task pending.
            emailBox.Text = "niet-geldig";
            GuestControl<Button>("guest-survey-next").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            check("guest_email_invalid_blocks", !stagedTask.IsCompleted, null);
            emailBox.Text = "gast@example.invalid";
            GuestControl<Button>("guest-survey-next").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            await stagedTask;
            // The unticked checkbox is saved as the JSON boolean false.
            check("guest_conditional_survey_complete", multiSaved["email"].GetString() == "gast@example.invalid" && !multiSaved["enabled"].GetBoolean(), null);

            // Reuses the one-field survey, and this callback replaces blockedSurvey rather than
            // merging into it.
            var keyboardTask = AskGuestSurveyAsync(survey, new Dictionary<string, JsonElement>(),
                answer => { blockedSurvey = answer.ToDictionary(x => x.Key, x => x.Value.Clone()); return Task.CompletedTask; });
            var keyboardText = GuestControl<TextBox>();
            keyboardText.Text = "AB";
            // With both characters selected, a touch-up on key "q" must replace the selection,
            // leaving "q" with the caret at 1.
            keyboardText.Select(0, 2);
            GuestControl<Button>("guest-key:q").RaiseEvent(new TouchEventArgs(new ChoiceSmokeTouch(), Environment.TickCount) { RoutedEvent = TouchUpEvent });
            check("guest_touch_keyboard_replaces_selection", keyboardText.Text == "q" && keyboardText.CaretIndex == 1, null);
            GuestControl<Button>("guest-survey-next").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            await keyboardTask;

            var templatePath = NativeTemplatePreviewPhoto();
            // Registers the preview photo under the key "smoke-choice-image", which both image
            // options reference.
            _guestTemplatePreviews["smoke-choice-image"] = templatePath;
            var imageSurvey = new GuestSurvey("image", "", "", "1",
            [new GuestField("picture", "image_choice", "Afbeelding", "", true, [new("a", "A", "smoke-choice-image"), new("b", "B", "smoke-choice-image")], null)]);
            // The prefilled answer "a" must show as already ticked when the page opens.
            var imageAnswers = new Dictionary<string, JsonElement> { ["picture"] = JsonSerializer.SerializeToElement("a") };
            // The callback discards its input, and the check on "picture" reads imageAnswers
            // itself, so this flow expects the passed dictionary to receive the new choice.
            var imageTask = AskGuestSurveyAsync(imageSurvey, imageAnswers, _ => Task.CompletedTask, allowAnswerUpdates: true);
            // Gives the page 20 ms before its controls are inspected.
            await Task.Delay(20);
            check("guest_image_choice_restores_and_renders", GuestControl<CheckBox>("guest-survey-option:a").IsChecked == true && GuestControl<Image>().Source != null, null);
            GuestControl<CheckBox>("guest-survey-option:b").IsChecked = true;
            GuestControl<Button>("guest-survey-next").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            await imageTask;
            check("guest_image_choice_saves_exact_option", imageAnswers["picture"].GetString() == "b", null);

            var cancellable = PickGuestAsync("Toestemming", new[] { ("yes", "Akkoord", (string?)null) }, CancellationToken.None);
            // Cancelling must make the pending task throw OperationCanceledException and set
            // _guestChoiceOverlay to null.
            CancelGuestChoiceFlow();
            var cancelled = false; try { await cancellable; } catch (OperationCanceledException) { cancelled = true; }
            check("guest_cancel_no_choice", cancelled && _guestChoiceOverlay is null, null);
        }
        finally
        {
            // Restores the size captured at the start, including after a failed step.
            BoothRoot.Width = originalWidth;
            BoothRoot.Height = originalHeight;
        }
    }
}
