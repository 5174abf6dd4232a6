/*
 * Runs an end-to-end boomerang capture check on a throwaway database under the given root and
 * reports each step through the check callback. It swaps the window's native database, session
 * store, controller and handoff store for fresh ones seeded with a synthetic enrollment and
 * config. It also installs a fake motion recorder, then drives the guest flow: choose boomerang,
 * review, retake once, commit and show the QR. The checks look at UI state, the encoded GIF, the
 * outbox contents and the fake API's call counter. The finally block puts back the saved fields
 * and window size however far the run got.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Linq;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using QRCoder;
using DWColor = System.Windows.Media.Color;
using System.Windows.Media.Effects;
using SWColor = System.Windows.Media.Color;
using CydaTro.Infrastructure.Networking;
using CydaTro.Core.Motion;
using CydaTro.Core.Runtime;
using CydaTro.Core.Sessions;
using CydaTro.Core.Sync;
using CydaTro.Infrastructure.Storage;

namespace CydaTro.App;

public partial class BoothWindow
{
    private async Task RunNativeMotionSmokeAsync(string root,DeviceConfigResponse baseResponse,Action<string,bool,object> check,string report)
    {
        string motionRoot=System.IO.Path.Combine(root,"motion");
        Directory.CreateDirectory(motionRoot);
        // The previous stores and window geometry are captured before anything changes, so the
        // finally block can restore them after a throw or the early return below.
        var oldDb=_nativeDatabase;
        var oldSessions=_nativeSessions;
        var oldController=_nativeController;
        var oldHandoff=_nativeSmokeHandoff;
        double oldWidth=Width,oldHeight=Height;WindowState oldState=WindowState;
        double oldBoothWidth=BoothRoot.Width,oldBoothHeight=BoothRoot.Height;
        try{
            // Clears session state left from earlier use so the chooser, retake counter and QR
            // image start empty for this run.
            _nativeSession=null;_nativeCommitted=false;_session.Reset();_nativeRetakes=0;ResetMotionSession(true);
            _nativeAiReview=null;_aiStripPending=false;_nativeAiResults.Clear();_nativeFilterResults.Clear();_nativeShare=null;NativeQrImage.Source=null;
            // Points the window at its own booth.db under motionRoot and clears _nativeSessions;
            // the originals were saved above and come back in the finally block.
            _nativeDatabase=new LocalDatabase(System.IO.Path.Combine(motionRoot,"booth.db"));_nativeSessions=null;
            await NativeDatabase.InitializeAsync();
            await new EnrollmentStateStore(NativeDatabase).SaveAsync(new LocalEnrollmentState("enrolled","synthetic-enrollment",null,null,"synthetic-booth","synthetic-tenant",DateTimeOffset.UtcNow));
            // GuestSha256 is the lowercase hex SHA-256 of the exact same JSON text as GuestJson,
            // so the two literals must be edited together. The session allows one photo, no
            // countdown or preview delay, three capture modes, one-second motion and one retake;
            // payment is marked done and only QR output is on.
            var response=baseResponse with{DesiredVersion="16",ConfigFingerprint=new string('b',64),GuestJson="{\"schema\":1,\"brand\":{\"settings\":{\"socialConsent\":\"off\",\"templateMode\":\"single\",\"looks\":{\"filterMode\":\"geen\"}},\"screens\":[{\"id\":\"g\",\"layout\":\"experience-grid\",\"blocks\":[]}]},\"device\":{\"screenId\":\"g\",\"nativePrerequisites\":{\"surveyKnown\":true,\"surveyPre\":false}}}",CashInterface2=null,GuestSha256=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes("{\"schema\":1,\"brand\":{\"settings\":{\"socialConsent\":\"off\",\"templateMode\":\"single\",\"looks\":{\"filterMode\":\"geen\"}},\"screens\":[{\"id\":\"g\",\"layout\":\"experience-grid\",\"blocks\":[]}]},\"device\":{\"screenId\":\"g\",\"nativePrerequisites\":{\"surveyKnown\":true,\"surveyPre\":false}}}"))).ToLowerInvariant(),
                Experience=baseResponse.Experience with{Session=new DeviceExperienceSession{PhotoCount=1,CountdownSeconds=0,PreviewMs=0,ReviewMode="confirm",CaptureModes=["photo","gif","boomerang"],MotionSeconds=1.0,MaxRetakes=1},Payment=new DeviceExperiencePayment{Paid=true,Method="qr"},Outputs=new DeviceExperienceOutputs{PrintActive=false,QrActive=true},Screen=new DeviceExperienceScreen{BackgroundColor="#203040"}}};
            await new DeviceConfigStore(NativeDatabase).SaveAsync(response);
            // The config is read back through the store rather than taken from response, so the
            // rest of the run sees what persistence returns.
            _config=await new DeviceConfigStore(NativeDatabase).LoadAsync()??throw new Exception("motion_config_missing");
            var boothOutbox=new OutboxStore(NativeDatabase);
            await boothOutbox.InitializeAsync();
            _nativeSmokeHandoff=new MediaHandoffStore(boothOutbox,System.IO.Path.Combine(motionRoot,"handoff"));
            // With Lose false, the fake API echoes the requested session id unchanged.
            var api=new SmokeSessionApi{Lose=false};
            _nativeController=new NativeSessionController(NativeSessions,_nativeSmokeHandoff,api);
            var scope=new NativeSessionScope("synthetic-tenant","synthetic-booth","synthetic-enrollment","16",new string('b',64),null);
            string sid=Guid.NewGuid().ToString();
            await NativeSessions.PrepareQrAsync(scope,sid);
            _nativeSession=await _nativeController.ClaimQrAsync(scope,sid,NativeStartReady);
            // The call count taken right after the QR claim is the baseline; later checks require
            // api.Calls to stay equal, proving capture, retake and commit make no further create
            // calls.
            int calls=api.Calls;var recordings=0;
            // Replaces the camera recording. Each call counts itself and builds four 48x48 BGRA
            // frames, each filled with one colour; for example, frame 3 is bytes 160,120,180,255.
            // Stride 192 is 48 pixels times 4 bytes, and the aspect it sets is 1.0.
            _nativeSmokeMotion=async(seed,seconds,ct)=>
            {
                Interlocked.Increment(ref recordings);
                var sourceFrames=Enumerable.Range(0,4).Select(i=>{var image=new WriteableBitmap(48,48,96,96,
                    PixelFormats.Bgra32,null);image.WritePixels(new(0,0,48,48),Enumerable.Repeat(new byte[]{(byte)(40+i*40),(byte)(60+i*20),180,255},48*48).SelectMany(p=>p).ToArray(),192,0);return image;}).ToArray();
                _motionLayoutAspect=(float)sourceFrames[0].PixelWidth/sourceFrames[0].PixelHeight;
                var motion=DeterministicMotion.CreateRecording(sourceFrames,seed,seconds);
                return await Task.FromResult(motion);
            };
            _guestDesignSmoke=true;
            (double designWidth,double designHeight)=await ResizeSmokeStageAsync(960,540);
            check("motion_layout_unclipped",StageLayoutDiag(designWidth,designHeight,out var stageDiag),stageDiag);
            _designKey=null;
            SetGuestPhase(GuestPhase.Idle);
            await WaitForAssignedWelcomeAsync("motion",check);
            // Yielding at ApplicationIdle lets the chooser render before its borders are searched.
            StartFromWelcomeDesign();await Dispatcher.InvokeAsync(()=>{},DispatcherPriority.ApplicationIdle);
            // Clickable options are found as Borders with a hand cursor; three are expected, one
            // per configured capture mode.
            var choices=BoothWindow.Descendants(_stageContent).OfType<Border>().Where(b=>b.Cursor==Cursors.Hand).ToList();
            check("motion_chooser_shows_startable_modes",_guestPhase==GuestPhase.Choose&&choices.Count==3&&!_nativeStarting,new{phase=_guestPhase.ToString(),choices=choices.Count});
            var boomerangChoice=choices.FirstOrDefault(c=>BoothWindow.Descendants(c).OfType<TextBlock>().Any(t=>t.Text.Equals("Boomerang",StringComparison.OrdinalIgnoreCase)));
            // Raising MouseLeftButtonUp directly stands in for a tap; if no Boomerang option was
            // found nothing is clicked and the next check fails.
            if(boomerangChoice is not null)boomerangChoice.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice,0,MouseButton.Left){RoutedEvent=MouseLeftButtonUpEvent});
            while(_nativeStarting)await Task.Delay(20);
            string? gifPath=_lastAnimationPath;
            check("motion_capture_review_boomerang",boomerangChoice is not null&&_activeMode=="boomerang"&&_session.State==BoothSessionState.Review&&gifPath is not null&&File.Exists(gifPath)&&api.Calls==calls,new{mode=_activeMode,state=_session.State.ToString(),phase=_guestPhase.ToString(),status=RuntimeDescriptionText.Text});
            // Without a GIF there is nothing to decode, so the rest is skipped; the failed check
            // above already holds the status.
            if(gifPath is null)return;
            var gifBytes=File.ReadAllBytes(gifPath);BitmapFrame[] frames;
            using(var gifStream=File.OpenRead(gifPath))frames=new GifBitmapDecoder(gifStream,BitmapCreateOptions.None,BitmapCacheOption.OnLoad).Frames.ToArray();
            // A boomerang plays forward then back without repeating the end frames, so n recorded
            // frames give 2n-2 GIF frames; for example, 4 recorded frames give 6.
            check("motion_real_gif_boomerang_order",Encoding.ASCII.GetString(gifBytes,0,6)=="GIF89a"&&(_lastMotion?.Frames.Count??0)>=2&&frames.Length==2*(_lastMotion!.Frames.Count)-2&&_lastMotion.Distinct,new{motionFrames=_lastMotion?.Frames.Count??0,gifFrames=frames.Length});
            int oldTicks=_gifPreviewTicks;var oldPreview=CameraPreviewImage.Source;
            // Over 600 ms the preview timer must tick more than three times past its starting
            // value and replace the image source.
            await Task.Delay(600);
            check("motion_preview_moves_from_encoded_file",_gifPreviewTicks>oldTicks+3&&!ReferenceEquals(oldPreview,CameraPreviewImage.Source),new{before=oldTicks,after=_gifPreviewTicks});
            await RenderAndSave(report+".motion-review.png");
            string? priorGif=gifPath;
            bool retake=await RetakePhotoAsync();
            // A refused retake throws instead of reporting a check, ending the run with the
            // on-screen status in the message.
            if(!retake)throw new InvalidOperationException("motion_retake_refused: "+RuntimeDescriptionText.Text);
            _guestPhase=GuestPhase.Idle;StartFromWelcomeDesign();
            while(_nativeStarting)await Task.Delay(20);
            // The retake must reuse the claimed session and mode: one retake, a second recording,
            // a new GIF path and still no extra API call.
            check("motion_retake_same_owner_mode_no_new_claim",_activeMode=="boomerang"&&_nativeRetakes==1&&api.Calls==calls&&recordings==2&&_lastAnimationPath is not null&&_lastAnimationPath!=priorGif,new{recordings,calls=api.Calls,retakes=_nativeRetakes,state=_session.State.ToString(),phase=_guestPhase.ToString(),status=RuntimeDescriptionText.Text});
            // The committed copy is looked up where the handoff store files the Boomerang role for
            // this session.
            await CommitNativeMediaAsync();var session=_nativeSession!;string animation=_nativeSmokeHandoff!.PathFor(session.SessionId,MediaRole.Boomerang,null,"image/gif");
            string prep=await NativeSessions.PreparationAsync(session);
            var preparation=JsonSerializer.Deserialize<NativePreparation>(prep,new JsonSerializerOptions(JsonSerializerDefaults.Web));
            // The committed file must be byte-identical to the reviewed GIF, and four open outbox
            // entries are expected.
            check("motion_commit_animation_role_kind_outbox",_nativeCommitted&&File.Exists(animation)&&Enumerable.SequenceEqual(File.ReadAllBytes(animation),File.ReadAllBytes(_lastAnimationPath!))&&preparation!.Session.Kind=="boomerang"&&preparation.Items.Any(i=>i.Role==MediaRole.Boomerang)&&preparation.Items.Any(i=>i.Role==MediaRole.Original)&&(await boothOutbox.ListOpenAsync(100)).Count==4,preparation!.Items.Select(i=>i.Role.ToString()));
            check("motion_result_qr",_nativeShare?.SessionId==session.SessionId&&NativeQrImage.Source is not null,null);
            // Ends and resets the session as a finished guest would, so the last check can confirm
            // no motion state, preview timer or start mode lingers.
            _session.Complete();_session.Reset();ResetMotionSession(true);_nativeSession=null;_nativeCommitted=false;_nativeRetakes=0;SetGuestPhase(GuestPhase.Idle);
            check("motion_back_to_start_clean",_chosenMode is null&&_lastAnimationPath is null&&_gifPreviewTimer is null&&ResolveStartMode() is null,null);
        }finally{
            // The synthetic motion hook and design flag are cleared and the GIF preview stopped
            // before the size and stores are restored.
            _nativeSmokeMotion=null;_guestDesignSmoke=false;StopGifPreview();BoothRoot.Width=oldBoothWidth;BoothRoot.Height=oldBoothHeight;_designKey=null;Width=oldWidth;Height=oldHeight;WindowState=oldState;
            _nativeDatabase=oldDb;_nativeSessions=oldSessions;_nativeController=oldController;_nativeSmokeHandoff=oldHandoff;
            // The welcome and stage layers are hidden, not removed, and only if they exist.
            if(_welcomeLayer is not null)_welcomeLayer.Visibility=Visibility.Collapsed;
            if(_stageLayer is not null)_stageLayer.Visibility=Visibility.Collapsed;
        }
    }
}
