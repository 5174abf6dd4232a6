/*
 * Creates and connects to a named pipe limited to the current Windows user. The server sets an ACL
 * granting only that user, and the client refuses a pipe whose owner is anyone else.
 */
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace CydaTro.App;

public static class PrintAgentPipe
{
    public static SecurityIdentifier CurrentUser()
        => WindowsIdentity.GetCurrent().User ?? throw new InvalidOperationException("user_sid_unavailable");

    public static NamedPipeServerStream CreateServer(string name)
    {
        var sid = CurrentUser();
        var acl = new PipeSecurity();
        // The ACL is protected and has no inherited entries, so the single FullControl rule for
        // the owner makes up the whole access list.
        acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        acl.SetOwner(sid);
        acl.AddAccessRule(new PipeAccessRule(sid, PipeAccessRights.FullControl, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(
            name,
            PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            inBufferSize: 0,
            outBufferSize: 0,
            pipeSecurity: acl);
    }

    public static async Task<Stream> ConnectAsync(string name, CancellationToken ct)
    {
        var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            await client.ConnectAsync(ct).ConfigureAwait(false);
            // The pipe name alone does not show who created the server, so ownership is checked
            // after connecting. On any failure the client is disposed before the exception is
            // rethrown.
            var owner = client.GetAccessControl().GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
            if (owner is null || !owner.Equals(CurrentUser()))
            {
                throw new UnauthorizedAccessException("print_agent_pipe_owner_mismatch");
            }

            return client;
        }
        catch
        {
            await client.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
}
