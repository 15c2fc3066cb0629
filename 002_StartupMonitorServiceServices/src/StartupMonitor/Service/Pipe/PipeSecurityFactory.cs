using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace StartupMonitor.Service.Pipe;

/// <summary>
/// ACL именованных каналов службы. Служба работает от SYSTEM, а UI — от пользователя, поэтому
/// каналу нужен явный доступ для вошедших пользователей; что им разрешено, решает
/// <see cref="PipeServer"/> по правам клиента.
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
