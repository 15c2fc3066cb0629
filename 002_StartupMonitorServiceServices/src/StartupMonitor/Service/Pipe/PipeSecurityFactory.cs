using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace StartupMonitor.Service.Pipe;

/// <summary>
/// ACLs for the service's named pipes. The service runs as SYSTEM and the UI as the user, so
/// the pipe needs explicit access for logged-on users; what they are allowed to do is decided by
/// <see cref="PipeServer"/> based on the client's rights.
/// </summary>
internal static class PipeSecurityFactory
{
    public static PipeSecurity CreateDefault()
    {
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return security;
    }
}
