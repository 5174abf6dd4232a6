/*
 * Polls one QR payment intent until it is paid and usable, retired, the caller's current check
 * fails, or the token is cancelled. Each pass waits, reads the intent, and passes the result to
 * caller callbacks: paid, waiting messages, observed, delayed-payment and retirement hooks. Its
 * only state is a failure count for backoff, an observation count and the time the payment was
 * first seen paid. A stalled paid payment is sent to reviewStalled after two minutes.
 */
namespace CydaTro.Infrastructure.Networking; public sealed class NativeQrMonitor{private Func<string,CancellationToken,Task<NativeQrIntent>> read; private Func<TimeSpan,CancellationToken,Task> delay; private TimeProvider? clock;
 public NativeQrMonitor(Func<string,CancellationToken,Task<NativeQrIntent>> read,Func<TimeSpan,CancellationToken,Task> delay,TimeProvider? clock=null){this.read=read;this.delay=delay;this.clock=clock;}
 /// <summary>
 /// The wait is 2s normally and 2+2×failures seconds after errors, capped at 30s (1 failure → 4s,
 /// 14 → 30s). A mismatched or failed read only reports waiting and does not back off. firstPaid is
 /// never reset, so the two-minute review age runs from the first paid sighting. When reviewStalled
 /// is set, a paid callback does not end the loop.
 /// </summary>
 public async Task RunAsync(string intent,Func<CancellationToken,Task<bool>> current,Func<bool> ready,Func<bool> autoStart,Action<NativeQrIntent,bool> paid,Action<string> waiting,CancellationToken ct,Func<NativeQrIntent,CancellationToken,Task>? retired=null,Action<NativeQrIntent>? observed=null,Func<bool>? canObserve=null,Func<string,CancellationToken,Task<NativeQrIntent>>? reviewStalled=null,Action? paidDelayed=null,Func<bool>? wasStartAttempted=null){var failures=0;var observations=0;long? firstPaid=null;var time=clock??TimeProvider.System;while(!ct.IsCancellationRequested){try{await delay(TimeSpan.FromSeconds(failures>0?Math.Min(30,2+failures*2):2),ct);if(!await current(ct))return;var observing=canObserve??ready;if(!observing())continue;var s=await read(intent,ct);if(!await current(ct))return;if(!s.Ok||s.IntentId!=intent){waiting("Betaling niet bevestigd; dezelfde betaling wordt opnieuw gecontroleerd.");continue;}failures=0;observations++;if(CanRetire(s,intent)&&retired!=null){await retired(s,ct);break;}if(!observing())continue;observed?.Invoke(s);if(s.Paid)firstPaid??=time.GetTimestamp();var paidAge=firstPaid.HasValue?time.GetElapsedTime(firstPaid.GetValueOrDefault()):TimeSpan.Zero;if(s.Paid&&s.CreditState!="claimed"&&retired!=null&&reviewStalled!=null&&paidAge>=TimeSpan.FromMinutes(2)&&(s.CreditState!="claimable"||(wasStartAttempted?.Invoke()??false)||!ready())){var review=await reviewStalled(intent,ct);if(!await current(ct))return;if(CanRetire(review,intent)){await retired(review,ct);break;}}if(s.Paid&&(s.CreditState=="claimable"||s.CreditState=="claimed")&&ready()){paid(s,autoStart());if(reviewStalled==null)break;}
// At the 2s interval, the unpaid reminder comes roughly every two minutes. Failures cap at 14,
// where the delay reaches its 30s ceiling.
if(s.Paid){if(paidAge>=TimeSpan.FromSeconds(15)&&(s.CreditState!="claimable"||(wasStartAttempted?.Invoke()??false)||!ready()))paidDelayed?.Invoke();}else{if(observations%60==0)waiting("Betaling nog niet bevestigd; automatische controle blijft actief.");}}catch(OperationCanceledException) when(ct.IsCancellationRequested){return;}catch(Exception){failures=Math.Min(14,failures+1);try{if(await current(ct))waiting("Verbinding onderbroken; betaling blijft bewaard en wordt automatisch opnieuw gecontroleerd.");else return;}catch(OperationCanceledException) when(ct.IsCancellationRequested){return;}catch{}}}}
 /// <summary>
 /// A paid intent retires only as credit "review" with status "paid"; an unpaid one only with
 /// credit "none" and a terminal status.
 /// </summary>
 public static bool CanRetire(NativeQrIntent status,string intent)=>status.Ok&&status.IntentId==intent&&status.RetirementConfirmed&&(status.Paid?status.CreditState=="review"&&status.Status=="paid":status.CreditState=="none"&&status.Status is "canceled" or "cancelled" or "expired" or "failed");
 /// <summary>
 /// Matches a confirmed checkout that was never created: no intent id, unpaid, status
 /// "not_created".
 /// </summary>
 public static bool IsUnusedCheckout(NativeQrIntent status)=>status.Ok&&status.IntentId is null&&!status.Paid&&status.Status=="not_created"&&status.RetirementConfirmed;
}
