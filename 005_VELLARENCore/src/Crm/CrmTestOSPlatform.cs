namespace VELLAREN.Core.Crm
{
    public enum CrmTestOSPlatform
    {
        Linux,
        OSX,
        Windows,
        NotDefined
    }
}
