/*
 * Fake session-creation endpoint for the smoke checks that counts its calls and returns a fixed
 * session reply as JSON.
 */
using System.Text.Json;
using CydaTro.Infrastructure.Storage;

namespace CydaTro.App;

public partial class BoothWindow
{
    private sealed partial class SmokeSessionApi
    {
        /// <summary>
        /// With Lose set, the returned id gets "-lost" appended and so differs from sid.
        /// </summary>
        public Task<string> CreateAsync(NativeSessionScope s,string sid,double p,string q,CancellationToken _)
        { Calls++; string id=s.EnrollmentId+":"+s.ConfigVersion+":"+s.ConfigHash; string o=Lose?sid+"-lost":sid; return Task.FromResult(JsonSerializer.Serialize(new { sessionId=o,capabilityId=id+":"+o,sequence=1L,state=new{phase="localMedia",mediaReady=true,shareState="notCreated"},share=new{status="available",qrStatus="creating",printStatus="disabled"} })); }
    }
}
