/*
 * Keeps the kiosk window and its health reporting in step with the machine. A dependency report is
 * built from WebView2, print queue, camera and payment state and written to a shared status file;
 * a background loop rebuilds it every minute along with Windows, spooler and tuning telemetry. The
 * operator can pause into the Windows desktop or a settings page, and there is a single restore
 * path that clears the operator hold. It also shows a live filter picker overlay whose answer is
 * checked against config and enrollment changes, keeps the filtered camera preview current, and
 * runs a one-second guard that pulls the kiosk back to the foreground.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using CydaTro.Core.Printing;
using CydaTro.Core.Runtime;
using CydaTro.Core.Payments;
using CydaTro.Infrastructure.Networking;
using CydaTro.Infrastructure.Storage;
using CydaTro.Core.Tools;
using CydaTro.Hardware.Printing;
using Microsoft.Web.WebView2.Core;
using Color = System.Windows.Media.Color;
using Media = System.Windows.Media;
using CydaTro.Core.Looks;
using CydaTro.Core.Operator;
using Button = System.Windows.Controls.Button;
using Panel = System.Windows.Controls.Panel;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;

namespace CydaTro.App;
public partial class BoothWindow
{
		/// <summary>
		/// Collects facts, evaluates them, writes the JSON atomically, publishes the report to
		/// operator status and refreshes the tool registry; the diagnostics loop calls it on the UI
		/// thread each round.
		/// </summary>
		private CydaTro.Core.Runtime.DependencyReport WriteDependencyStatus(bool printRequired, bool printerProofValid, string paymentAdapter)
		{
			// A null version with webView2Probed true means the runtime is missing; a null version
			// with it false means the probe itself failed and the state is unknown.
			string? webView2Version = null;
			bool webView2Probed = false;
			try
			{
				webView2Version = CoreWebView2Environment.GetAvailableBrowserVersionString();
				webView2Probed = true;
			}
			catch (WebView2RuntimeNotFoundException)
			{
				// Het runtime is definitief afwezig, niet alleen tijdelijk onleesbaar.
				webView2Probed = true;
			}
			catch
			{
				// Lees/probe-fout: onbekend houden. False zou een openlopende
				// professionele levering onterecht laten falen.
			}
			// queueInstalled stays null both when no queue is selected and when the inventory read
			// throws; it only becomes true or false after a successful lookup by exact,
			// case-sensitive name.
			var queue = EffectivePrinterName();
			bool? queueInstalled = null;
			string? driver = null;
			try
			{
				if (!string.IsNullOrWhiteSpace(queue))
				{
					var printer = new WindowsPrinterInventory().GetCurrent().Printers
						.FirstOrDefault(p => string.Equals(p.Name, queue, StringComparison.Ordinal));
					queueInstalled = printer is not null;
					driver = printer?.DriverName;
				}
			}
			catch { queueInstalled = null; /* leesfout = onbekend, niet "ontbreekt" */ }
			var facts = new CydaTro.Core.Runtime.DependencyFacts
			{
				WebView2Version = webView2Version,
				WebView2Probed = webView2Probed,
				SelfContained = true,
				PrintRequired = printRequired,
				SelectedQueue = queue,
				QueueInstalled = queueInstalled,
				PrinterDriver = driver,
				PrinterProofValid = printerProofValid,
				// De live preview-stream is zelf het cameramechanisme. Eerder was dit
				// ongezet: het rapport schreef dan "USB-camera niet gevonden" terwijl
				// de preview direct daarna over dezelfde camera liep. Sla camera over
				// is geen equipment-oordeel.
				UvcCameraPresent = _cameraReady ? true : null,
				RelayBoard = null,
				PaymentAdapter = paymentAdapter,
				PaymentAdapterRuntime = _ci2?.State,
				PayterRuntime = _payter?.State,
				PaymentAdapterError = _ci2?.LastError ?? _ci2Error
			};
			// Evaluated against the current UTC time, with "app" passed as the source argument.
			var report = CydaTro.Core.Runtime.DependencyMatrix.Evaluate(facts, DateTimeOffset.UtcNow, "app");
			try
			{
				AppPaths.EnsureSharedCreated();
				var path = AppPaths.DependencyStatusPath;
				// Writing to a .tmp sibling and then moving it over the target means a reader of
				// the status path sees either the old or the new complete file, never a
				// half-written one.
				var temp = path + ".tmp";
				File.WriteAllText(temp, report.ToJson());
				File.Move(temp, path, overwrite: true);
			}
			catch { }
			// Updates through a function of the previous status, starting from Empty when there is
			// none, and replaces only Dependencies through the record copy.
			BoothOperatorStatus.Update(previous => (previous ?? BoothOperatorStatus.Empty()) with { Dependencies = report });
			RefreshToolRegistry(false);
			return report;
		}

	/// <summary>
	/// Looks for a top-level window of the Windows taskbar class; any non-zero handle counts as
	/// present.
	/// </summary>
	private static bool TaskbarPresent() =>
		FindWindow("Shell_TrayWnd", null) != IntPtr.Zero;

	/// <summary>Knop 2b: eindig de kioskmodus naar het Windows-bureaublad.</summary>
	private async void OpenWindowsDesktop_Click(object sender, RoutedEventArgs e)
	{
		// Passes true for preserveRetainedQr and sends progress text to the service status label.
		await EnterDesktopPauseAsync(text => ServiceDesktopStatusText.Text = text, true);
	}

	private async System.Threading.Tasks.Task OpenWindowsSettingsAsync(string uri, Action<string> report)
	{
		// The URI is checked against policy before any pausing, so a refused page never takes the
		// booth out of kiosk mode.
		if (!CydaTro.Core.Runtime.DesktopPausePolicy.SettingsUriAllowed(uri))
		{
			report("Deze Windows-pagina is niet toegestaan.");
			return;
		}
		// An existing pause is reused; if entering the pause fails, the report callback has
		// already received the reason, so this only returns.
		if (!_desktopPaused && !await EnterDesktopPauseAsync(report))
		{
			return;
		}
		try
		{
			// UseShellExecute lets the shell resolve a settings URI, which is not an executable
			// path.
			Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
			AppendRuntimeLog("Windows-instellingen geopend onder desktop_pause (" + uri + ").");
			report("Windows-instellingen geopend; booth staat gepauzeerd. Tik daarna op ‘Terug naar booth’.");
		}
		catch (Exception ex)
		{
			// There is no rollback here: the pause stays active and the operator has to leave
			// through the return button.
			report("Windows-instellingen openen lukte niet (" + ex.GetType().Name
				+ "). Booth blijft gepauzeerd; tik op ‘Terug naar booth’.");
		}
	}

	private async System.Threading.Tasks.Task<bool> EnterDesktopPauseAsync(Action<string> report, bool preserveRetainedQr = false)
	{
		// Refuses while a session, studio composition or cash step is running, or while the
		// post-start busy window is still open; a default _startBusyUntil means no such window is
		// set.
		if (_sessionRunning || _studioCompositionActive || _cashStepRunning ||
			(_startBusyUntil != default && DateTimeOffset.UtcNow < _startBusyUntil))
		{
			report("Rond eerst de huidige activiteit of beurt af voordat je het bureaublad opent.");
			return false;
		}
		// The pause itself (policy check, operator hold, explorer shell, minimising the kiosk and
		// rolling back on failure) is OpenDesktopAsync.
		return await OpenDesktopAsync(preserveRetainedQr, report);
	}

	/// <summary>Knop 2e: kioskmodus weer actief uit de pauze.</summary>
	private void ReturnFromDesktop_Click(object sender, RoutedEventArgs e)
	{
		// Ignoring the click when not paused keeps a stray tap from re-running the restore and
		// clearing the hold.
		if (!_desktopPaused)
			return;
		if (RestoreKioskAfterDesktop())
			ServiceDesktopStatusText.Text = "Terug in de booth.";
		else
			ServiceDesktopStatusText.Text = "Terugkeren naar kioskstand mislukt; pauze blijft actief. Probeer opnieuw.";
	}

	/// <summary>Eén terugweg uit de bureaublad-pauze naar de kioskstand.</summary>
	private bool RestoreKioskAfterDesktop()
	{
		// The flag is cleared first and the window restored, then the check below sets it back if
		// the window did not actually come forward.
		_desktopPaused = false;
		WindowState = WindowState.Normal;
		Show();
		ApplyKioskScreen();
		Activate();
		// Alleen een zichtbaar, niet-geminimaliseerd kioskvenster geeft de
		// operator-hold vrij; anders blijft de pauze actief.
		if ((!Topmost && !_noPhysicalGuestScreen) || WindowState == WindowState.Minimized || !IsVisible)
		{
			_desktopPaused = true;
			return false;
		}
		// The hold file is cleared only after the check passes, so a failed restore leaves both
		// the flag and the hold in place.
		CydaTro.Core.Runtime.OperatorHoldStore.Clear(AppPaths.OperatorHoldPath);
		DesktopPauseBanner.Visibility = Visibility.Collapsed;
		AppendRuntimeLog("Terug van Windows-bureaublad; desktop_pause vrijgegeven.");
		if (ServicePanel.Visibility == Visibility.Visible)
			StartServiceIdleWatch();
		// The QR resume is started without being awaited, and only when no service menu is open
		// anywhere.
		if (!ServiceMenuOpenAnywhere)
			ResumeNativeQrAsync();
		return true;
	}

	/// <summary>
	/// Records a "stopped" hold with reason service_menu_exit and the current UTC time at the
	/// shared hold path.
	/// </summary>
	private static void WriteOperatorStopHold()
	{
		try
		{
			CydaTro.Core.Runtime.OperatorHoldStore.Write(
				AppPaths.OperatorHoldPath,
				new CydaTro.Core.Runtime.OperatorHold("stopped", DateTimeOffset.UtcNow, "service_menu_exit"));
		}
		catch { /* best effort; de exit gaat ook door als de share tijdelijk onbereikbaar is */ }
	}

	private void EnsureDiagnosticsLoop()
	{
		// The exchange to 1 lets only the first caller start the loop; every later call returns at
		// once.
		if (Interlocked.Exchange(ref _diagnosticsLoopStarted, 1) == 1)
			return;
		// The assembly version is read once and passed into every diagnostics collection.
		var version = typeof(BoothWindow).Assembly.GetName().Version?.ToString();
		_ = Task.Run(async () =>
		{
			while (!_remoteCommandLifetime.IsCancellationRequested)
			{
				try
				{
					// One timestamp is captured so the collected data and its telemetry carry the
					// same time.
					var diagnosticsTimestamp = DateTimeOffset.UtcNow;
					// WaitAsync stops waiting after 10 seconds and throws TimeoutException, which
					// skips the rest of this round.
					ExternalDeviceTelemetry.WindowsDiagnostics = (await System.Threading.Tasks.Task
						.Run(() => WindowsDiagnostics.Collect(diagnosticsTimestamp, version))
						.WaitAsync(TimeSpan.FromSeconds(10))
						.ConfigureAwait(false))
						.ToTelemetry(diagnosticsTimestamp);
					// The spooler query gets its own 5-second limit.
					var spoolerState = await Task.Run(() => new CydaTro.Infrastructure.Printing.WindowsSpoolerServiceControl().Query())
						.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
					ExternalDeviceTelemetry.PrintSpooler = PrintSpoolerMaintenance.Telemetry(
						spoolerState, DateTimeOffset.UtcNow);
					_spoolerStateText = SpoolerLabel(spoolerState);
					// The dependency report (webview, print queue and proof, payment adapter) is
					// rewritten every round on the UI thread, where its inputs live.
					await Dispatcher.InvokeAsync(() =>
					{
						// A missing Experience counts as print not required; the stored printer
						// proof counts as valid when it is Valid or NotRequired.
						var printRequired = _config.Experience?.Outputs.PrintActive == true;
						WriteDependencyStatus(printRequired,
							EvaluateStoredPrinterProof(printRequired).State is CydaTro.Core.Printing.PrinterProofState.Valid
								or CydaTro.Core.Printing.PrinterProofState.NotRequired,
							_config.Experience?.Payment.PaymentAdapter ?? "");
					});
					// Tuning-status leest traag: hooguit eens per 10 minuten.
					if (DateTimeOffset.UtcNow - _tuningReadAt > TimeSpan.FromMinutes(10))
					{
						// The read time is stamped before the probe, so a timed-out or failed
						// tuning read also waits ten minutes before the next try.
						_tuningReadAt = DateTimeOffset.UtcNow;
						var tuning = await Task.Run(WindowsTuningProbe.Read)
							.WaitAsync(TimeSpan.FromSeconds(30)).ConfigureAwait(false);
						ExternalDeviceTelemetry.WindowsTuning = CydaTro.Core.Runtime.BoothWindowsTuning
							.ToTelemetry(tuning, DateTimeOffset.UtcNow);
						_lastTuning = tuning;
					}
				}
				catch (TimeoutException)
				{
					// Whichever awaited step timed out, the spooler telemetry is set to unknown
					// with reason "timeout" and the label is updated.
					ExternalDeviceTelemetry.PrintSpooler = new
					{
						State = "unknown", Reason = "timeout", CheckedAt = DateTimeOffset.UtcNow
					};
					_spoolerStateText = "onbekend (Windows reageerde niet)";
				}
				catch (Exception ex)
				{
					// Other failures record only the exception type name; _spoolerStateText keeps
					// its previous value.
					ExternalDeviceTelemetry.PrintSpooler = new
					{
						State = "unknown", Reason = ex.GetType().Name, CheckedAt = DateTimeOffset.UtcNow
					};
				}
				try
				{
					// Spoolertelemetrie elke minuut.
					await Task.Delay(TimeSpan.FromSeconds(60), _remoteCommandLifetime.Token)
						.ConfigureAwait(false);
				}
				catch
				{
					// The delay throws when the lifetime token is cancelled, and that is the
					// loop's exit.
					break;
				}
			}
		});
	}

	/// <summary>
	/// Any state not listed, including values added later, maps to "onbekend".
	/// </summary>
	private static string SpoolerLabel(SpoolerState state) =>
		state switch
		{
			SpoolerState.Running => "draait",
			SpoolerState.Stopped => "gestopt",
			SpoolerState.NotFound => "niet gevonden",
			SpoolerState.StartPending => "start op",
			SpoolerState.StopPending => "stopt",
			_ => "onbekend",
		};

	/// <summary>
	/// Builds a back pill whose press cancels the question only while that question is still the
	/// current one, so a pill left on an old overlay does nothing.
	/// </summary>
	private Button GuestBackPill(NativeChoiceQuestion question)
	{
		var label = new TextBlock
		{
			Text = "←  Terug",
			FontSize = 20,
			FontWeight = FontWeights.SemiBold,
			// Lichte tekst op donkere pil: leesbaarheidsvloer in het
			// gast-palet (nooit lichtgrijs op donker, WCAG AA).
			Foreground = ChoiceBrush("TorriniaSurfaceBrush")
		};
		// Donkere pil, leesbaar boven elke foto.
		var chrome = new Border
		{
			Background = ChoiceBrush("TorriniaCharcoalBrush"),
			CornerRadius = new CornerRadius(28),
			Padding = new Thickness(28, 14, 28, 14),
			Child = label,
			Opacity = 0.92
		};
		var button = new Button
		{
			Content = chrome,
			Background = System.Windows.Media.Brushes.Transparent,
			BorderThickness = new Thickness(0),
			Padding = new Thickness(0),
			MinHeight = 56,
			MinWidth = 120,
			Tag = "guest-cancel",
			Cursor = System.Windows.Input.Cursors.Hand,
			Template = PlainButtonTemplate()
		};
		button.Click += (_, _) => { if (_guestChoices.Current(question)) _guestChoices.Cancel(); };
		// The touch is marked handled and the cancel runs straight from TouchUp, behind the same
		// Current check as Click.
		button.TouchUp += (_, e) =>
		{
			e.Handled = true;
			if (_guestChoices.Current(question)) _guestChoices.Cancel();
		};
		return button;
	}

	/// <summary>
	/// A template made of only a ContentPresenter drops the default button chrome, so the pressable
	/// area shows just its content.
	/// </summary>
	private static ControlTemplate PlainButtonTemplate()
	{
		var template = new ControlTemplate(typeof(Button));
		template.VisualTree = new FrameworkElementFactory(typeof(ContentPresenter));
		return template;
	}

	/// <summary>
	/// OnLoad decodes fully inside EndInit, so the stream can be disposed when the method returns;
	/// DecodePixelWidth scales during the decode, and Freeze makes the bitmap usable from other
	/// threads.
	/// </summary>
	private static System.Windows.Media.Imaging.BitmapSource DecodePreview(byte[] jpeg, int width)
	{
		using var stream = new MemoryStream(jpeg, writable: false);
		var bitmap = new System.Windows.Media.Imaging.BitmapImage();
		bitmap.BeginInit();
		bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
		bitmap.DecodePixelWidth = width;
		bitmap.StreamSource = stream;
		bitmap.EndInit();
		bitmap.Freeze();
		return bitmap;
	}

	/// <summary>
	/// Shows the overlay, waits for a tap, back pill or cancellation, and returns the chosen key
	/// only if config and enrollment owner are unchanged; the overlay is always torn down in the
	/// finally.
	/// </summary>
	private async Task<string?> PickFilterLiveAsync(string title,
		(string Key, string Name, string Subtitle)[] options, CancellationToken ct)
	{
		var question = _guestChoices.Begin();
		var config = _config;
		// The unpair epoch is captured now so that a re-enrollment during the wait can be detected
		// afterwards.
		var epoch = EnrollmentStateStore.CurrentUnpairEpoch;
		var overlay = new Grid
		{
			Background = ChoiceBrush("TorriniaCharcoalDeepBrush"),
			Tag = "native-guest-choices"
		};
		// Z-index 950 places the overlay above the booth content in BoothRoot.
		Panel.SetZIndex(overlay, 950);
		var live = new System.Windows.Controls.Image
		{
			Stretch = Media.Stretch.UniformToFill,
			HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
			VerticalAlignment = System.Windows.VerticalAlignment.Center
		};
		overlay.Children.Add(live);
		// Verloop: transparant boven, donker onder voor leesbare tekst.
		var gradient = new Media.LinearGradientBrush
		{
			StartPoint = new Point(0, 0),
			EndPoint = new Point(0, 1)
		};
		gradient.GradientStops.Add(new Media.GradientStop(Color.FromArgb(0x00, 0x00, 0x00, 0x00), 0.0));
		gradient.GradientStops.Add(new Media.GradientStop(Color.FromArgb(0x00, 0x00, 0x00, 0x00), 0.5));
		gradient.GradientStops.Add(new Media.GradientStop(Color.FromArgb(0xD7, 0x00, 0x00, 0x00), 1.0));
		overlay.Children.Add(new Border { Background = gradient, IsHitTestVisible = false });
		var column = new StackPanel
		{
			VerticalAlignment = VerticalAlignment.Bottom,
			Margin = new Thickness(0, 0, 0, 28)
		};
		column.Children.Add(new TextBlock
		{
			Text = title,
			FontSize = 38,
			FontWeight = FontWeights.Bold,
			Foreground = ChoiceBrush("TorriniaSurfaceBrush"),
			HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
			Margin = new Thickness(16, 0, 16, 6)
		});
		column.Children.Add(new TextBlock
		{
			Text = "Tik op een filter. Je ziet jezelf live.",
			FontSize = 18,
			Foreground = ChoiceBrush("TorriniaSurfaceBrush"),
			Opacity = 0.8,
			HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
			Margin = new Thickness(16, 0, 16, 18)
		});
		var row = new StackPanel
		{
			Orientation = System.Windows.Controls.Orientation.Horizontal,
			Margin = new Thickness(20, 0, 20, 0)
		};
		column.Children.Add(new ScrollViewer
		{
			Content = row,
			HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
			VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
			PanningMode = System.Windows.Controls.PanningMode.HorizontalOnly,
			HorizontalAlignment = System.Windows.HorizontalAlignment.Center
		});
		overlay.Children.Add(column);
		// Thumbnail width is a quarter-ish of the root width, clamped: 800 px gives 173.9, 1200 px
		// gives 260.9 which clamps to 220, so the height is 275.
		var size = Math.Clamp(BoothRoot.ActualWidth / 4.6, 130, 220);
		var thumbs = new List<(string Key, System.Windows.Controls.Image Image)>();
		// The cached JPEG is only reused if it came from this same config object and the current
		// camera generation; otherwise the thumbnails stay empty until the preview tick fills
		// them.
		var latestLook = ReferenceEquals(_latestGuestCameraConfig, _config) && _latestGuestCameraGeneration == _cameraService.FrameGeneration
			? Volatile.Read(ref _latestGuestCameraJpeg)
			: null;
		// Decoded once at 320 px and shared by every thumbnail, each of which is filtered
		// separately.
		var previewSource = latestLook == null ? null : DecodePreview(latestLook, 320);
		foreach (var option in options)
		{
			var thumb = new System.Windows.Controls.Image
			{
				Width = size,
				Height = size * 1.25,
				Stretch = Media.Stretch.UniformToFill,
				Source = previewSource == null
					? null
					: FilterBitmap(previewSource, option.Key),
				Clip = new Media.RectangleGeometry(
					new Rect(0, 0, size, size * 1.25), 18, 18)
			};
			var label = new TextBlock
			{
				Text = option.Name,
				FontSize = 18,
				FontWeight = FontWeights.SemiBold,
				Foreground = ChoiceBrush("TorriniaSurfaceBrush"),
				HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
				Margin = new Thickness(0, 10, 0, 0)
			};
			var card = new StackPanel();
			card.Children.Add(thumb);
			card.Children.Add(label);
			// The closures below capture this option's key.
			var key = option.Key;
			var button = new Button
			{
				Content = card,
				Background = System.Windows.Media.Brushes.Transparent,
				BorderThickness = new Thickness(0),
				Padding = new Thickness(0),
				Margin = new Thickness(8, 0, 8, 0),
				MinWidth = 44,
				MinHeight = 44,
				Tag = "guest-option:" + key,
				Template = PlainButtonTemplate()
			};
			button.Click += (_, _) =>
			{
				// TryComplete only runs for the current question, so taps on an overlay that is
				// already closing are ignored.
				if (_guestChoices.Current(question)) _guestChoices.TryComplete(question, key);
			};
			button.TouchUp += (_, e) =>
			{
				e.Handled = true;
				if (_guestChoices.Current(question)) _guestChoices.TryComplete(question, key);
			};
			row.Children.Add(button);
			thumbs.Add((key, thumb));
		}
		var back = GuestBackPill(question);
		back.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
		back.VerticalAlignment = VerticalAlignment.Top;
		back.Margin = new Thickness(24);
		overlay.Children.Add(back);
		BoothRoot.Children.Add(overlay);
		_guestChoiceOverlay = overlay;
		ApplyCash2GuestLock();
		int tick = 0;
		// 66 ms is about 15 Hz. The preview tick shows each new frame live and refreshes the
		// thumbnails; every 8th tick (about 528 ms) also refreshes the camera surface.
		var timer = new System.Windows.Threading.DispatcherTimer(
			System.Windows.Threading.DispatcherPriority.Render)
		{
			Interval = TimeSpan.FromMilliseconds(66)
		};
		timer.Tick += CreateGuestFilterPreviewTick(config, epoch, question, live, thumbs);
		timer.Tick += (_, _) => { if (++tick % 8 == 0) _ = RefreshGuestCameraSurfaceAsync(); };
		if (latestLook != null)
		{
			// The full-screen image is decoded at the root width clamped to 640–1600 px, so it has
			// something to show before the first timer tick.
			live.Source = DecodePreview(latestLook,
				(int)Math.Clamp(BoothRoot.ActualWidth, 640, 1600));
		}
		timer.Start();
		try
		{
			// If the config was swapped while the overlay was being built, the choice is cancelled
			// before waiting; the finally still stops the timer and closes the overlay.
			if (!ReferenceEquals(config, _config))
			{
				throw new OperationCanceledException("choice_config_changed");
			}
			var selected = await _guestChoices.WaitAsync(question, ct);
			// After the wait the answer is discarded as a cancellation if the config object
			// changed, the unpair epoch moved or a server unpair is pending.
			if (!ReferenceEquals(config, _config) ||
				epoch != EnrollmentStateStore.CurrentUnpairEpoch || ServerUnpairPending)
			{
				throw new OperationCanceledException("choice_owner_changed");
			}
			return selected;
		}
		finally
		{
			// Runs on return, cancellation and any exception alike.
			timer.Stop();
			CloseGuestSurface(overlay, question);
		}
	}
	/// <summary>Gekozen fotofilter van de huidige beurt; "none" buiten de fotomodus.</summary>
	private string SelectedPhotoFilter => _activeMode != "photo"
		? "none"
		: _nativeGuestPlan?.Selection.Filter ?? "none";

	/// <summary>Past het gekozen filter toe op een bitmap voor de preview.</summary>
	private static System.Windows.Media.Imaging.BitmapSource FilterBitmap(System.Windows.Media.Imaging.BitmapSource source, string filter)
	{
		// "none" returns the same source without copying pixels.
		if (filter == "none") { return source; }
		// Converting to Bgra32 fixes the layout at 4 bytes per pixel, so the stride is width × 4:
		// a 320×240 preview gives a 1280-byte stride and a 307,200-byte buffer.
		var bgra = new System.Windows.Media.Imaging.FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Bgra32, null, 0);
		var buffer = new byte[bgra.PixelWidth * bgra.PixelHeight * 4];
		bgra.CopyPixels(buffer, bgra.PixelWidth * 4, 0);
		var pixels = CydaTro.Core.Looks.PhotoFilters.Copy(buffer, filter);
		// The filtered pixels are rebuilt at 96 DPI in the same size and format.
		var result = System.Windows.Media.Imaging.BitmapSource.Create(
			bgra.PixelWidth, bgra.PixelHeight, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, pixels, bgra.PixelWidth * 4);
		result.Freeze();
		return result;
	}

	/// <summary>
	/// Keeps the filtered camera preview pipeline in step with the current config, session, preview
	/// phase, camera generation and filter, rebuilding the context only when one of these changed.
	/// </summary>
	private void RefreshFilterPreviewContext()
	{
		var filter = SelectedPhotoFilter;
		// With no live camera, a suppressed preview, no filter or a closed design, the context is
		// cleared on the publisher so no further frames are applied.
		if (!LiveGuestCamera || _suppressCameraPreview || filter == "none" || _designClosed)
		{
			_filterPreviewContext = null;
			_filterPreviewPublisher?.SetContext(null);
			return;
		}
		// Interlocked.Read gives an atomic read of the 64-bit phase counter.
		var phase = Interlocked.Read(ref _previewPhaseGeneration);
		var current = _filterPreviewContext;
		// An identical context returns early, so the publisher is not handed a fresh context on
		// every call.
		if (current is not null && ReferenceEquals(current.Config, _config) &&
			ReferenceEquals(current.Session, _nativeSession) &&
			current.PhaseGeneration == phase &&
			current.CameraGeneration == _cameraService.FrameGeneration &&
			current.Filter == filter)
		{
			return;
		}
		_filterPreviewContext = new FilterPreviewContext(
			_config, _nativeSession, phase, _cameraService.FrameGeneration, filter);
		// The publisher is created once; it decodes and filters each JPEG and delivers the result
		// through the dispatcher at Background priority.
		_filterPreviewPublisher ??= new LatestFramePublisher<FilterPreviewContext, byte[], System.Windows.Media.Imaging.BitmapSource>(
			(context, jpeg) => Task.FromResult(FilterBitmap(DecodePreview(jpeg, PreviewDecodeWidth), context.Filter)),
			action => Dispatcher.InvokeAsync(action, System.Windows.Threading.DispatcherPriority.Background).Task,
			(context, bitmap) =>
			{
				// State may change between decoding and delivery, so every condition is checked
				// again and a frame built for an older context is dropped.
				if (_designClosed || _suppressCameraPreview || !LiveGuestCamera ||
					!ReferenceEquals(context, _filterPreviewContext) ||
					!ReferenceEquals(context.Config, _config) ||
					!ReferenceEquals(context.Session, _nativeSession) ||
					context.Filter != SelectedPhotoFilter ||
					context.CameraGeneration != _cameraService.FrameGeneration ||
					context.PhaseGeneration != Interlocked.Read(ref _previewPhaseGeneration))
				{
					return;
				}
				CameraPreviewImage.Source = bitmap;
				CameraPreviewPlaceholder.Visibility = Visibility.Collapsed;
			},
			null);
		_filterPreviewPublisher.SetContext(_filterPreviewContext);
	}

	/// <summary>
	/// Starts a one-second timer that calls ForegroundGuardTick, and stops it when the window
	/// closes.
	/// </summary>
	private void EnsureForegroundGuard()
	{
		// Eén guard per levensduur: opnieuw aanroepen dubbelt niets op.
		if (_foregroundGuardTimer != null)
			return;
		_foregroundGuardTimer = new System.Windows.Threading.DispatcherTimer
		{
			Interval = TimeSpan.FromSeconds(1)
		};
		_foregroundGuardTimer.Tick += (_, _) => ForegroundGuardTick();
		Closed += (_, _) => _foregroundGuardTimer?.Stop();
		_foregroundGuardTimer.Start();
	}

	/// <summary>
	/// Brings the kiosk window back to the top and activates it once per tick when another window
	/// holds the foreground and none of the allowed exceptions applies.
	/// </summary>
	private void ForegroundGuardTick()
	{
		try
		{
			// Desktop-pauze, een booth zonder fysiek gastscherm, het servicemenu of een
			// betaalvenster mogen de voorgrond hebben; de guard haalt het kioskvenster
			// alleen terug als iets anders ervoor kwam.
			if (_desktopPaused || _noPhysicalGuestScreen || ServiceMenuOpenAnywhere ||
				Ci2WindowIdentity.BoothMayYieldForeground(_ci2ProgShown == true, _ci2OsdSummary))
			{
				return;
			}
			// The handle is zero until the window has a native source, and the tick then skips.
			var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
			if (hwnd == IntPtr.Zero)
				return;
			var foreground = GetForegroundWindow();
			if (foreground == hwnd)
				return;
			// Topmost is set in WPF as well as through SetWindowPos, so the property and the
			// native z-order agree.
			Topmost = true;
			// SWP_NOSIZE | SWP_NOMOVE | SWP_SHOWWINDOW
			SetWindowPos(hwnd, HwndTopmost, 0, 0, 0, 0, 0x0043);
			Activate();
		}
		catch
		{
			// Geen kiosk-venster te bewaken (bv. vroege bootfase): stilzwijgend overslaan.
		}
	}

}
