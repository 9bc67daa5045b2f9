/*
 * Names three timed spans: connection initialization, connection duration and tunnel provisioning.
 */
namespace VELLAREN.Core.Metrics
{
    public enum MetricsStopwatchType
    {
        ConnectionInitialization,
        ConnectionDuration,
        TunnelProvisioning
    }
}
