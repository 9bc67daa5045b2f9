/*
 * Decides whether a Windows identity holds a file right by gathering the access rules on the file
 * that name the user's SID or any group SID. One matching deny outweighs every allow. The class
 * can also replace a file's ACL with a single full-control entry for Administrators.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using VELLAREN.Core.Logging;

namespace VELLAREN.WPF.Service.Wcf;

public static class FilePermissionUtils
{
    public static bool IsAuthorized(WindowsIdentity user, FileSystemRights right, string filePath)
    {
        int allowedRules = 0;
        Log.Debug($"Checking if user: {user.Name} has permission: {right.ToString()} on file: {filePath}");
        // ACEs in folders are explicitly for either Users, Administrators or SYSTEM
        foreach (var rule in GetACEsForUserAndGroups(user, filePath))
        {
            // HasFlag requires every bit of right to be present. A rule granting only ReadData
            // does not match a check for Read, which combines several read bits.
            if (rule.FileSystemRights.HasFlag(right))
            {
                if (rule.AccessControlType == AccessControlType.Deny)
                {
                    Log.Debug("File: " + filePath + " has a rule that denies access for user: " + user.Name);
                    // The method returns as soon as it finds a deny, so rule order does not matter
                    // and one deny beats any number of allows.
                    return false;
                }

                if (rule.AccessControlType == AccessControlType.Allow)
                {
                    allowedRules++;
                }
            }
        }

        Log.Debug($"File: {filePath} has {allowedRules} rules that allow access for user: {user.Name}");
        // With no matching rules, or only rules lacking the right, the result is false.
        return allowedRules > 0;
    }

    // Returns every ACE for the principal: one may allow and a later one deny.
    private static List<FileSystemAccessRule> GetACEsForPrincipal(IdentityReference principal, string path)
    {
        var fileSecurity = new FileSecurity(path, AccessControlSections.Access);
        var rules = new List<FileSystemAccessRule>();

        // The call includes both explicit and inherited rules, with identities given as SIDs, so
        // comparing SID strings against the user and group values matches them.
        foreach (var value in fileSecurity.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            var rule = value as FileSystemAccessRule;

            if (rule != null && rule.IdentityReference.Value.Equals(principal.Value))
            {
                rules.Add(rule);
            }
        }

        return rules;
    }

    // Returns a list of ACEs for the user being impersonated.
    private static List<FileSystemAccessRule> GetACEsForUserAndGroups(WindowsIdentity user, string filePath)
    {
        List<FileSystemAccessRule> aceList = new List<FileSystemAccessRule>();

        aceList.AddRange(GetACEsForPrincipal(user.User!, filePath));

        foreach (IdentityReference groupSID in user.Groups!)
        {
            aceList.AddRange(GetACEsForPrincipal(groupSID, filePath));
        }

        return aceList;
    }

    public static void ChangeFileToAdminOnly(string TargetFilePath)
    {
        var SID = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);

        FileInfo fileInfo = new FileInfo(TargetFilePath);
        // A fresh, empty FileSecurity is used, so the file's existing explicit rules are not
        // carried over.
        FileSecurity fileSecurity = new FileSecurity();

        fileSecurity.AddAccessRule(new FileSystemAccessRule(SID, FileSystemRights.FullControl, AccessControlType.Allow));
        // This blocks inheritance and discards inherited rules, leaving only the Administrators
        // entry once the next line applies it.
        fileSecurity.SetAccessRuleProtection(true, false);
        fileInfo.SetAccessControl(fileSecurity);
    }
}
