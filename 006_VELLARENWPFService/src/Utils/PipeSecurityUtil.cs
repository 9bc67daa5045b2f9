using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace VELLAREN.WPF.Service.Utils;

/// <summary>
/// Access rules of the service's named pipes: any signed-in user may connect, whoever runs the
/// service; only SYSTEM and administrators own the pipe.
/// </summary>
public static class PipeSecurityUtil
{
    public static PipeSecurity CreateCrossUserPipeSecurity()
    {
        var pipeSecurity = new PipeSecurity();
        pipeSecurity.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite,
            AccessControlType.Allow));
        pipeSecurity.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Allow));
        pipeSecurity.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Allow));
        return pipeSecurity;
    }
}
