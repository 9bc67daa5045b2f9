/*
 * Names the operating systems CRM runs on, plus NotDefined.
 */
namespace VELLAREN.Core.Crm
{
    public enum CrmOSPlatform
    {
        Linux,
        OSX,
        Windows,
        NotDefined
    }
}
