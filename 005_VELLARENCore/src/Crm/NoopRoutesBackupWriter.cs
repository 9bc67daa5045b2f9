/*
 * Implements the routes backup writer without writing anything: AddRoute discards each route,
 * Dispose does nothing, and CompleteWrite reports an empty skipped list.
 */
using VELLAREN.Core.DataModels;
using System;
using System.Collections.Generic;

namespace VELLAREN.Core.Crm
{
    public class NoopRoutesBackupWriter : IRoutesBackupWriter, IDisposable
    {
        public void AddRoute(RouteInfo route)
        {
        }

        public void Dispose()
        {
        }

        public RoutesBackupResult CompleteWrite()
        {
            return new RoutesBackupResult()
            {
                RoutesSkipped = new List<RouteInfo>()
            };
        }
    }
}
