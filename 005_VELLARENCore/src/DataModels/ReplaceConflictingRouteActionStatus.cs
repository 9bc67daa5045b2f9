/*
 * Integer codes naming an action on a conflicting route: 0 means Delete and 1 means Add.
 */
namespace VELLAREN.Core.DataModels
{
    public static class ReplaceConflictingRouteActionStatus
    {
        public const int Delete = 0;
        public const int Add = 1;
    }
}
