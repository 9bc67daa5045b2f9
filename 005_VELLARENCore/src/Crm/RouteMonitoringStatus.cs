using VELLAREN.Core.Crm.Dispatcher;
using VELLAREN.Core.DataModels;
using VELLAREN.Core.Metadata;
using VELLAREN.Core.Logging;


namespace VELLAREN.Core.Crm
{
    public enum RouteMonitoringStatus
    {
        /// <summary>
        /// Monitoring completed successfully.
        /// </summary>
        RouteMonitoringCompletedSuccessfully = 0,
        /// <summary>
        /// Failed to create socket.
        /// </summary>
        RouteMonitoringFailedToCreateSocket = 1,
        /// <summary>
        /// Failed while performing a blocking read from socket.
        /// </summary>
        RouteMonitoringSocketReadFailedException = 2,
        /// <summary>
        /// Route monitoring has already been activated.
        /// </summary>
        RouteMonitoringAlreadyActive = 3,
    }
}
