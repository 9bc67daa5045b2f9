/*
 * Takes routes one at a time through AddRoute, then CompleteWrite returns the backup's
 * RoutesBackupResult.
 */
using VELLAREN.Core.DataModels;

namespace VELLAREN.Core.Crm
{
    public interface IRoutesBackupWriter : IDisposable
    {
        void AddRoute(RouteInfo route);
        RoutesBackupResult CompleteWrite();
    }
}
