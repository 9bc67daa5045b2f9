namespace VELLAREN.Core.Crm.Exceptions
{
    /// <summary>A CRM failure that ends the connection; MetricName is the metric recorded for it.</summary>
    public class CrmFatalException : Exception
    {
        public string MetricName { get; }

        public CrmFatalException(string message, string metricName, Exception inner = null) : base(message, inner)
        {
            MetricName = metricName;
        }
    }

    /// <summary>A CRM failure that is reported while the connection stays up.</summary>
    public class CrmNonFatalException : Exception
    {
        public string MetricName { get; }

        public CrmNonFatalException(string message, string metricName, Exception inner = null) : base(message, inner)
        {
            MetricName = metricName;
        }
    }
}
