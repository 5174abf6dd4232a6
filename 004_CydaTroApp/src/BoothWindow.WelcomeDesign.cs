/*
 * Builds and refreshes the booth's welcome screen. It renders the grid of experience cards, loads
 * design images and backgrounds asynchronously, formats clock blocks in Amsterdam time and parses
 * CSS-style colours into brushes. It also drives startup from Window_Loaded, applies remote
 * configuration and gates whether a session may start. Image and background loads carry a
 * generation number, so results that arrive after the design has changed are dropped.
 * RefreshSessionUi uses a gate so that overlapping refreshes collapse into one follow-up pass on
 * the dispatcher.
 */
using CydaTro.Core.Cameras; using CydaTro.Core.Printing; using CydaTro.Core.Runtime; using CydaTro.Core.Screens; using CydaTro.Core.Sessions;
using CydaTro.Infrastructure.Networking;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WpfTextBlock = System.Windows.Controls.TextBlock;

namespace CydaTro.App; public partial class BoothWindow : IRemoteCommandExecutor
{
 /// <summary>
 /// Builds a centred stack with the chooser headline and a UniformGrid of cards, one per
 /// experience, positioned 30% down the given height. All sizes scale with unit. When interactive
 /// is false the cards get no click or touch handlers, so the result can serve as a passive
 /// preview.
 /// </summary>
 UIElement ExperienceGrid(WelcomeDesign design,System.Windows.Media.FontFamily font,double width,double height,double unit,bool interactive)
 {
     var chooser=design.Chooser;
     var borderBrush=WelcomeBrush(chooser.BorderColor)??WelcomeBrush(design.AccentColor)??System.Windows.Media.Brushes.White;
     var textBrush=WelcomeBrush(chooser.CardTextColor)??System.Windows.Media.Brushes.White;
     // A very large radius gives the pill shape, because Border shrinks oversized radii to fit the
     // card. With "rounded" and unit 10 the radius is 12. Any other shape gives square corners.
     var radius=chooser.CardShape=="pill"?9999d:chooser.CardShape=="rounded"?1.2*unit:0d;
     // Columns are capped at the number of experiences, so 4 configured columns with 3 experiences
     // gives 3. A value of 0 or less puts every card on one row.
     var columns=chooser.Columns>0?Math.Min(chooser.Columns,design.Experiences.Count):design.Experiences.Count;
     var panel=new StackPanel{Width=width,VerticalAlignment=VerticalAlignment.Center};
     Canvas.SetTop(panel,height*0.3);
     panel.Children.Add(new TextBlock{Text=chooser.Headline,FontFamily=font,FontSize=4*unit,FontWeight=FontWeights.SemiBold,Foreground=textBrush,
         TextAlignment=TextAlignment.Center,Margin=new(0,0,0,3*unit)});
     // Math.Max keeps the grid at one column or more even when there are no experiences and
     // columns is 0.
     var grid=new System.Windows.Controls.Primitives.UniformGrid{Columns=Math.Max(1,columns),HorizontalAlignment=System.Windows.HorizontalAlignment.Center};
     foreach(var experience in design.Experiences)
     {
         var content=new StackPanel{HorizontalAlignment=System.Windows.HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center};
         if(chooser.ShowIcon)
         {
             // An icon that is not a known Lucide path and is at most 4 characters long, such as
             // an emoji, is drawn as plain text. Anything else goes through LucideIcon with
             // "camera" as the fallback name.
             FrameworkElement icon=!LucideIcons.Paths.ContainsKey(experience.Icon)&&experience.Icon.Length<=4
                 ?new TextBlock{Text=experience.Icon,FontSize=chooser.IconSize*unit,Foreground=textBrush,HorizontalAlignment=System.Windows.HorizontalAlignment.Center}
                 :LucideIcon(experience.Icon,"camera",textBrush,chooser.IconSize*unit,System.Windows.HorizontalAlignment.Center);
             content.Children.Add(icon);
         }
         // Uppercasing uses Dutch culture rules rather than the current thread culture.
         content.Children.Add(new TextBlock{Text=chooser.Uppercase?experience.Label.ToUpper(CultureInfo.GetCultureInfo("nl-NL")):experience.Label,FontFamily=font,
             FontSize=chooser.LabelSize*unit,FontWeight=FontWeights.SemiBold,Foreground=textBrush,HorizontalAlignment=System.Windows.HorizontalAlignment.Center,Margin=new(0,unit,0,0)});
         // The hint line is added only when hints are enabled and the text is non-empty. Its font
         // size is floored at 1 so that a hint size of zero cannot produce an invalid size.
         if(chooser.ShowHint&&experience.Hint.Length>0)
             content.Children.Add(new TextBlock{Text=experience.Hint,FontFamily=font,FontSize=Math.Max(1,chooser.HintSize*unit),Foreground=textBrush,Opacity=0.8,
                 TextAlignment=TextAlignment.Center,TextWrapping=TextWrapping.Wrap});
         // Each card gets half the gap as margin on every side, so neighbouring cards end up one
         // full gap apart. Only "outline" draws a border. "solid" falls back to white at alpha
         // 26/255, about 10%, when CardBg does not parse.
         var card=new Border{MinWidth=18*unit,MinHeight=18*unit,Margin=new(chooser.Gap*unit/2),Padding=new(2*unit),CornerRadius=new(radius),BorderBrush=borderBrush,
             BorderThickness=new(chooser.CardStyle=="outline"?0.3*unit:0),
             Background=chooser.CardStyle=="solid"
                 ?WelcomeBrush(chooser.CardBg)??new SolidColorBrush(System.Windows.Media.Color.FromArgb(26,255,255,255))
                 :System.Windows.Media.Brushes.Transparent,
             Child=content,Cursor=System.Windows.Input.Cursors.Hand};
         // A card that cannot be started is dimmed and shows a "no" cursor. It gets no handlers
         // even in interactive mode.
         if(!experience.Startable)
         {
             card.Opacity=0.45;card.Cursor=System.Windows.Input.Cursors.No;
             content.Children.Add(new TextBlock{Text="Nog niet beschikbaar op deze booth",FontFamily=font,FontSize=Math.Max(1,chooser.HintSize*unit),Foreground=textBrush,
                 TextAlignment=TextAlignment.Center,TextWrapping=TextWrapping.Wrap,Margin=new(0,unit*0.6,0,0)});
         }
         else if(interactive)
         {
             // The slow-motion card shows the last camera measurement when one exists, either as
             // whole frames per second or as a note that no stable fast mode was found. Without a
             // measurement it says the camera is checked before payment.
             if(experience.Id=="slomo")
             {
                 var evidence=_cameraService.SlomoEvidence;
                 content.Children.Add(new TextBlock{
                     Text=evidence is not null
                         ?(evidence.Available?$"Laatst gemeten: {evidence.MeasuredFps:0} beelden/s":"Laatste controle: geen stabiele snelle cameramodus")
                         :"Cameracontrole vóór betaling",
                     FontFamily=font,FontSize=Math.Max(1,chooser.HintSize*unit),Foreground=textBrush,TextAlignment=TextAlignment.Center,TextWrapping=TextWrapping.Wrap});
             }
             var mode=experience.Id;
             // Both the mouse and the touch handlers mark the event handled so it does not bubble
             // further, then choose this card's experience id.
             card.MouseLeftButtonUp+=(_,e)=>{e.Handled=true;ChooseMode(mode);};
             card.TouchUp+=(_,e)=>{e.Handled=true;ChooseMode(mode);};
         }
         grid.Children.Add(card);
     }
     panel.Children.Add(grid);
     return panel;
 }
 /// <summary>
 /// Returns the Image at once with its stretch mode set; the bitmap arrives later through the
 /// un-awaited load. Fit values other than cover, stretch and original map to Uniform. The image
 /// ignores hit testing so it never blocks touches on the elements behind it.
 /// </summary>
 System.Windows.Controls.Image DesignImage(string source,string fit,System.Windows.HorizontalAlignment align,int generation)
 {
     var image=new System.Windows.Controls.Image
     {
         Stretch=fit switch{"cover"=>Stretch.UniformToFill,"stretch"=>Stretch.Fill,"original"=>Stretch.None,_=>Stretch.Uniform},
         HorizontalAlignment=align,IsHitTestVisible=false
     };
     _=LoadDesignImageAsync(image,source,generation);
     return image;
 }
 async Task LoadDesignImageAsync(System.Windows.Controls.Image target,string source,int generation)
 {
     // Counts loads in flight. The counter is decremented only in the finally block, and only
     // while the generation is still current.
     _designImageLoads++;
     try
     {
         var path=await ResolvePreparedDesignAssetAsync(source,_remoteCommandLifetime.Token);
         // A result that resolves after the design generation has moved on is discarded without
         // touching the target.
         if(!DesignCurrent(generation))return;
         // A missing prepared asset sets the failure flag instead of throwing.
         if(path is null||!File.Exists(path)){_designImageFailed=true;return;}
         target.Source=LoadBitmapFromFile(path,0);
     }
     catch(Exception error) when(error is not OperationCanceledException)
     {
         AppendRuntimeLog("Ontwerpafbeelding niet geladen: "+error.GetType().Name);
         if(DesignCurrent(generation))_designImageFailed=true;
     }
     finally
     {
         // After each current load, a guest stage update is queued that keeps the design as it is.
         if(DesignCurrent(generation)){_designImageLoads--;QueueGuestStageUpdateKeepDesign();}
     }
 }
 /// <summary>
 /// Sets a Border's background from a prepared asset. Unlike LoadDesignImageAsync it has no counter
 /// and no failure flag: a missing file or a stale generation simply leaves the background
 /// unchanged. Its default stretch is UniformToFill, and "contain" maps to Uniform.
 /// </summary>
 async Task LoadBrushAsync(Border target,string source,string fit,int generation)
 {
     try
     {
         var path=await ResolvePreparedDesignAssetAsync(source,_remoteCommandLifetime.Token);
         if(path is null||!File.Exists(path)||!DesignCurrent(generation))return;
         target.Background=new ImageBrush(LoadBitmapFromFile(path,0))
         {
             Stretch=fit switch{"contain"=>Stretch.Uniform,"stretch"=>Stretch.Fill,"original"=>Stretch.None,_=>Stretch.UniformToFill}
         };
     }
     catch(Exception error) when(error is not OperationCanceledException)
     {
         AppendRuntimeLog("Ontwerpachtergrond niet geladen: "+error.GetType().Name);
     }
 }
 /// <summary>
 /// Formats the current Amsterdam time for a clock block, with the prefix separated by one space
 /// when it is non-empty. With the 12h format and seconds, the pattern is "hh:mm:ss tt", formatted
 /// in invariant culture so the suffix reads AM or PM. With 24h the pattern is "HH:mm", formatted
 /// in Dutch culture.
 /// </summary>
 static string ClockTime(WelcomeBlock block)
 {
     var now=TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow,AmsterdamZone.Value);
     var twelveHour=block.ClockFormat=="12h";
     var format=(twelveHour?"hh:mm":"HH:mm")+(block.ClockSeconds?":ss":"")+(twelveHour?" tt":"");
     return (block.ClockPrefix.Length>0?block.ClockPrefix+" ":"")
         +now.ToString(format,twelveHour?CultureInfo.InvariantCulture:CultureInfo.GetCultureInfo("nl-NL"));
 }
 /// <summary>
 /// Returns the date in the block's chosen Dutch style: short (dd-MM-yyyy), long, or weekday with
 /// month name. Any other setting yields an empty string.
 /// </summary>
 static string ClockDate(WelcomeBlock block)
 {
     var now=TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow,AmsterdamZone.Value);
     var culture=CultureInfo.GetCultureInfo("nl-NL");
     return block.ClockDate switch
     {
         "short"=>now.ToString("dd-MM-yyyy",culture),
         "long"=>now.ToString("d MMMM yyyy",culture),
         "weekday"=>now.ToString("dddd d MMMM",culture),
         _=>""
     };
 }
 /// <summary>
 /// Timer handler that rewrites every registered clock. Date text is updated only for clocks that
 /// have a date element.
 /// </summary>
 void WelcomeClockTick(object? sender,EventArgs e)
 {
     foreach(var (time,date,block) in _welcomeClocks)
     {
         time.Text=ClockTime(block);
         if(date is not null)date.Text=ClockDate(block);
     }
 }
 /// <summary>
 /// Parses a CSS colour into a frozen brush, or returns null when it is blank or malformed. Frozen
 /// brushes cannot be modified and can be used from any thread.
 /// </summary>
 internal static SolidColorBrush? WelcomeBrush(string? css)
 {
     static byte Channel(string value)=>
         (byte)Math.Clamp(Math.Round(double.Parse(value.TrimEnd('%'),CultureInfo.InvariantCulture)*(value.EndsWith('%')?2.55:1d)),0d,255d);
     if(string.IsNullOrWhiteSpace(css))return null;
     var text=css.Trim();
     if(text.StartsWith("rgb",StringComparison.OrdinalIgnoreCase))
     {
         var open=text.IndexOf('(');var close=text.LastIndexOf(')');
         if(open<0||close<=open)return null;
         // Splitting on commas, spaces and slashes accepts both "rgb(255,0,0)" and "rgb(255 0 0 /
         // 50%)". Because the prefix check is case-insensitive and matches on "rgb", "rgba" is
         // accepted too. Any parts after the fourth are ignored.
         var parts=text.Substring(open+1,close-open-1).Split(new[]{',',' ','/'},StringSplitOptions.RemoveEmptyEntries);
         if(parts.Length<3)return null;
         try
         {
             // Alpha is read as a 0–1 value or as a percentage, so "50%" becomes 0.5 and then 128
             // after rounding. When no alpha is given the colour is opaque.
             var alpha=parts.Length>3
                 ?Math.Clamp(double.Parse(parts[3].TrimEnd('%'),CultureInfo.InvariantCulture)/(parts[3].EndsWith('%')?100:1),0d,1d)
                 :1d;
             var brush=new SolidColorBrush(System.Windows.Media.Color.FromArgb((byte)Math.Round(alpha*255d),Channel(parts[0]),Channel(parts[1]),Channel(parts[2])));
             brush.Freeze();
             return brush;
         }
         catch(FormatException){return null;}
     }
     // Moves the alpha of a CSS "#RRGGBBAA" colour to the front, which is the order WPF expects.
     // For example "#FF000080" becomes "#80FF0000".
     if(text.Length==9&&text[0]=='#')text="#"+text.Substring(7,2)+text.Substring(1,6);
     if(!TryParseExperienceColor(text,out var color))return null;
     var solid=new SolidColorBrush(color);
     solid.Freeze();
     return solid;
 }
 /// <summary>
 /// Returns the cached background path when nothing in the key has changed. The key combines the
 /// owner tenant, device and enrollment, the config fingerprint and the art value. A new key clears
 /// the cache, bumps the generation and starts resolving, then returns null for now; a later call
 /// with the same key returns whatever the resolution has stored. The generation is bumped even
 /// when the art is blank.
 /// </summary>
 string? PreparedBackgroundPath(string? art)
 {
     if(WaitingForPreparedDesign)return null;
     var key=$"{_config.OwnerTenantId}|{_config.OwnerDeviceId}|{_config.OwnerEnrollmentId}|{_config.ConfigFingerprint}|{art}";
     if(key==_bgArtKey)return _bgArtPath;
     _bgArtKey=key;_bgArtPath=null;_bgArtResolved=false;
     var generation=++_bgArtGeneration;
     if(string.IsNullOrWhiteSpace(art)||_designClosed)return null;
     ResolvePreparedBackground(art,generation);
     return null;
 }
 /// <summary>
 /// Records that new prepared assets exist. TryApplyPreparedAssetsRefresh applies them at once only
 /// if the presentation is idle; otherwise the dirty flag stays set for a later attempt.
 /// </summary>
 void OnPreparedAssetsActivated()
 {
     if(_designClosed)return;
     ObservePreparedGuestReplacement();
     _preparedAssetsDirty=true;
     TryApplyPreparedAssetsRefresh();
 }
 /// <summary>
 /// Idle means no native session is starting, finalizing or running, the session can start, and no
 /// service menu is open.
 /// </summary>
 bool PresentationIdle=>!_nativeStarting&&!_nativeFinalizing&&_nativeSession is null&&_session.CanStart&&!ServiceMenuOpenAnywhere;
 void TryApplyPreparedAssetsRefresh()
 {
     if(!_preparedAssetsDirty||_designClosed||!PresentationIdle)return;
     _preparedAssetsDirty=false;
     // Clearing the background, video and design keys forces the next presentation pass to rebuild
     // everything from the newly prepared assets. The generation bump makes pending background
     // results stale.
     _bgArtKey=null;_bgArtPath=null;_bgArtGeneration++;
     _nativeVideoKey="";
     _designKey=null;
     ApplyExperiencePresentation();
     UpdateGuestStage();
 }
 public bool IsRuntimeBlocked=>_runtimeBlocked;
 bool PrintFaultBlocked=>_printFailures.Tripped;
 /// <summary>
 /// Every report is recorded in the failure gate. Only failures that the gate counts are logged,
 /// and the out-of-service line is added when the gate reports it has tripped.
 /// </summary>
 void RecordGuestPrintOutcome(PrintSubmitReport report)
 {
     var tripped=_printFailures.Record(report);
     if(report.Ok||!PrintFailureGate.CountsAsFailure(report))return;
     AppendRuntimeLog($"Printstoring: gastprint mislukt ({_printFailures.ConsecutiveFailures} op rij, reden={report.Reason??report.State}).");
     if(tripped)AppendRuntimeLog("STORING: 2 gastprints op rij mislukt. Booth buiten gebruik tot een geslaagde testprint via het servicemenu of herstart.");
 }
 /// <summary>
 /// A session may start only when every blocking condition is clear and the license decision allows
 /// it.
 /// </summary>
 public bool CanStartSession=>!_runtimeBlocked && !_desktopPaused && !PrintFaultBlocked && !ServerUnpairPending && !_toolMaintenanceLock && !_activity.MaintenanceActive && !_noPhysicalGuestScreen
     && !_config.Config.Maintenance && !_config.Config.SessionsBlocked && !AdminBlock.Blocked && LicenseDecision.Allowed;
 WebcamRoute CurrentWebcamRoute=>new(_config.OwnerTenantId,_config.OwnerDeviceId,_config.OwnerEnrollmentId,EnrollmentStateStore.CurrentUnpairEpoch,OnlineEditionOwnsWebcam,CurrentCameraSettings);
 public void MarkConfigConfirmedByServer(DateTimeOffset nowUtc,int heartbeatSeconds){_configConfirmedAtUtc=nowUtc;_heartbeatSeconds=heartbeatSeconds;}
 /// <summary>
 /// Uses the configured service language when it normalises, otherwise the install language. If no
 /// table exists for that code, the English table is used.
 /// </summary>
 void ApplyServiceLanguage()
 {
     var code=CydaTro.Infrastructure.Storage.InstallLanguage.Normalize(_config.Config.ServiceLang)
         ??CydaTro.Infrastructure.Storage.InstallLanguage.Resolve();
     var translations=ServiceTranslations.GetValueOrDefault(code,ServiceTranslations["en"]);
     TranslateTree(this,translations);
 }
 /// <summary>
 /// Walks the logical tree recursively. A TextBlock or a string-content Button is replaced only
 /// when its whole text exactly matches a translation key.
 /// </summary>
 static void TranslateTree(System.Windows.DependencyObject parent,IReadOnlyDictionary<string,string> translations)
 {
     foreach(var child in System.Windows.LogicalTreeHelper.GetChildren(parent).OfType<System.Windows.DependencyObject>())
     {
         if(child is WpfTextBlock text&&translations.TryGetValue(text.Text,out var translated))text.Text=translated;
         else if(child is System.Windows.Controls.Button button&&button.Content is string label
             &&translations.TryGetValue(label,out var translatedButton))button.Content=translatedButton;
         TranslateTree(child,translations);
     }
 }
 async void Window_Loaded(object sender,RoutedEventArgs e)
 {
     // Each smoke-report mode runs its own routine and returns, skipping the normal kiosk startup
     // below. The cash2 program smoke mode needs both a report and a fixture directory.
     var smokeReport=NativeConnectedSmokeReport;
     if(smokeReport is not null){await RunNativeConnectedSmokeAsync(smokeReport);return;}
     var cash2ProgramReport=Cash2ProgramSmokeReport;
     var cash2ProgramFixtureDir=Cash2ProgramSmokeFixtureDir;
     if(cash2ProgramReport is not null&&cash2ProgramFixtureDir is not null)
     {await RunCash2ProgramSmokeAsync(cash2ProgramReport,cash2ProgramFixtureDir);return;}
     var servicePanelReport=ServicePanelSmokeReport;
     if(servicePanelReport is not null){RefreshServiceInformation();await RunServicePanelSmokeAsync(servicePanelReport);return;}
     // Normal startup: place the kiosk screen, start the update check and remote services, then
     // the local runtime and online kiosk, before the configuration is applied.
     ApplyKioskScreen();
     StartSoftwareUpdateCheck();
     RefreshServiceInformation();
     StartRemoteMaintenanceGate(_remoteCommandLifetime.Token);
     StartNativeRemote();
     _remoteCommandService??=new(this);
     _remoteCommandService.RunAsync(_remoteCommandLifetime.Token);
     await StartLocalRuntimeAsync(_remoteCommandLifetime.Token);
     await StartOnlineKioskAsync();
     // Applied once as a synced config is; only a server answer marks it confirmed, so the start keeps the confirmation it had.
     var confirmed=_configConfirmedAtUtc;ApplyRemoteConfig(_config);_configConfirmedAtUtc=confirmed;
     Focus();
     try
     {
         // When the online edition owns the webcam, local device discovery is skipped and the
         // service status says the guest screen is using the webcam.
         if(!OnlineEditionOwnsWebcam)await RefreshCameraDevicesAsync();
         else
         {
             _cameraInitializationPending=false;
             ServiceCameraStatusText.Text="Webcam wordt door het gastscherm gebruikt.";
         }
         var dslr=await DetectDslrAsync(_remoteCommandLifetime.Token);
         if(dslr.Detection==CydaTro.Core.Cameras.CameraCapabilityStatus.Confirmed)
             ServiceCameraStatusText.Text=DescribeCameraHardware();
     }
     catch(Exception error)
     {
         _cameraInitializationPending=false;
         // After a failure the camera counts as ready only if the active webcam route still
         // matches the current one and a fresh photo frame exists.
         _cameraReady=_activeWebcamRoute==CurrentWebcamRoute&&_cameraService.HasFreshPhotoFrame;
         ServiceCameraStatusText.Text="Camera automatisch zoeken mislukt: "+error.Message;CameraPreviewPlaceholder.Text="Camera kon niet automatisch worden gestart";
         CameraPreviewPlaceholder.Visibility=Visibility.Visible;RefreshSessionUi();
     }
 }
 public void ApplyRemoteConfig(LocalDeviceConfig config)
 {
     // The screen change is measured against the old config before _config is replaced.
     ArgumentNullException.ThrowIfNull(config);bool screenChanged=_config.Config.ScreenIndex!=config.Config.ScreenIndex;
     _config=config;RefreshVirtualPreviewContext();
     // Applying a config stamps it as confirmed now, which is why Window_Loaded saves and restores
     // the previous confirmation around its call.
     _configConfirmedAtUtc=DateTimeOffset.UtcNow;
     ApplyCash2GuestLock();InvalidatePreparedPrinter();
     PrepareOfflineSetSoon();
     ApplyLightingConfig();
     ApplyServiceSectionVisibility();
     // The cash interface and payment terminal configs are applied without awaiting the results.
     _ = ApplyCashInterface2ConfigAsync();
     _ = ApplyPayterConfigAsync();
     VersionText.Text=config.DesiredVersion;LanguageText.Text=config.Config.DefaultLang.ToUpperInvariant();
     InputText.Text=config.Config.Input switch{"touch"=>"Touch","button"=>"Drukknop","both"=>"Touch + drukknop",_=>config.Config.Input};
     OrientationText.Text=config.Config.Orientation=="landscape"?"Liggend":"Staand";
     ScreenText.Text=$"Scherm {config.Config.ScreenIndex+1}";SourceText.Text="Live van CydaTro";
     RuntimeDescriptionText.Text="De nieuwste boothconfiguratie is live toegepast en lokaal opgeslagen.";
     RuntimeCard.Width=config.Config.Orientation=="portrait"?580:720;WarningPanel.Visibility=Visibility.Collapsed;WarningText.Text=string.Empty;
     if(config.Config.Maintenance){WarningPanel.Visibility=Visibility.Visible;WarningText.Text="Deze booth staat in onderhoudsmodus. Nieuwe fotosessies worden niet gestart.";}
     else if(config.Config.SessionsBlocked){WarningPanel.Visibility=Visibility.Visible;WarningText.Text=string.IsNullOrWhiteSpace(config.Config.BlockReason)?"Nieuwe fotosessies zijn door de beheerder geblokkeerd.":config.Config.BlockReason;}
     if(screenChanged)
     {
         // While a service menu is open, moving the kiosk to another screen is deferred and only
         // flagged as pending.
         if(ServiceMenuOpenAnywhere)_kioskScreenMovePending=true;
         else ApplyKioskScreen();
     }
     RefreshSessionUi();
     if(NativeGuestOwned&&OnlineEditionOwnsWebcam&&!ServiceMenuOpenAnywhere)
         ActivateCash2NativeGuestAsync(true);
     // Service information is refreshed only while the service panel is hidden; otherwise a log
     // line records that the config was applied with the menu open.
     if(ServicePanel.Visibility!=Visibility.Visible)RefreshServiceInformation();
     else AppendRuntimeLog("Configuratie "+config.DesiredVersion+" toegepast terwijl het servicemenu open is; menu blijft open.");
 }
 /// <summary>
 /// Sets the runtime block, which CanStartSession checks, shows the message in the warning banner
 /// and blocks the session before the UI is refreshed.
 /// </summary>
 public void BlockRuntime(string message)
 {
     _runtimeBlocked=true;WarningPanel.Visibility=Visibility.Visible;WarningText.Text=message;
     SourceText.Text="Geblokkeerd door CydaTro";
     RuntimeDescriptionText.Text="Deze booth is op afstand geblokkeerd. Nieuwe fotosessies zijn niet toegestaan totdat de booth opnieuw is gekoppeld.";
     _session.Block();RefreshSessionUi();
 }
 async void StartSession_Click(object sender,RoutedEventArgs e)=>await StartNativeSessionAsync(automatic:false,allowConfigRetry:true);
 void RefreshSessionUi()
 {
     // Testimonial readiness is queued before the gate, so it still runs when another refresh is
     // already in progress.
     if(_session.State==BoothSessionState.WaitingForPayment)QueueTestimonialReadiness();
     // When the gate refuses entry the call returns at once. The pass already running handles the
     // follow-up through Exit.
     if(!_refreshGate.TryEnter())return;
     try{RefreshSessionUiCore();}finally
     {
         try{if(NativeConnectedSmokeReport is null||_guestDesignSmoke)
             UpdateNativeWelcomeDesign(_cameraReady&&!_runtimeBlocked&&!_config.Config.Maintenance&&!_config.Config.SessionsBlocked);}
         finally
         {
             // When Exit returns true, one more refresh is posted at Background priority instead
             // of being run recursively.
             if(_refreshGate.Exit())
                 Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                     () => RefreshSessionUi()
                 );
         }
     }
 }
}
