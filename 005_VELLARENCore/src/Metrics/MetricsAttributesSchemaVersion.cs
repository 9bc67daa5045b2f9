/*
 * Holds the metrics attributes schema version as a string constant; MVP is "1".
 */
namespace VELLAREN.Core.Metrics
{
    public static class MetricsAttributesSchemaVersion
    {
        public const string MVP = "1";
    }
}
