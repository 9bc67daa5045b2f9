/*
 * Keys for route attributes; LINUX_PREFSRC is the only key, with value 1.
 */
namespace VELLAREN.Core.DataModels
{
    public enum RouteAttrKey
    {
        LINUX_PREFSRC = 1,
    }
}
