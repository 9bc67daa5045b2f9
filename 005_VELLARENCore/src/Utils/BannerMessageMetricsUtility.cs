using VELLAREN.Core.DataModels;
using VELLAREN.Core.Logging;
using VELLAREN.Core.Metrics;

namespace VELLAREN.Core.Utils
{
    /// <summary>
    /// Records why a server banner could not be shown: each BannerEchoMessageUtils exception has
    /// its BANNER_* analytic, and every failure counts as an invalid banner message.
    /// </summary>
    public class BannerMessageMetricsUtility
    {
        private readonly IMetricsClient _metricsClient;

        public BannerMessageMetricsUtility(IMetricsClient metricsClient)
        {
            _metricsClient = metricsClient;
        }

        public void HandleBannerMessageErrorMetrics(BannerMessageEvent bannerMessageEvent)
        {
            var exception = bannerMessageEvent?.Exception;
            if (exception == null)
            {
                return;
            }
            Log.Error("Banner message could not be read", exception);
            string analytic = exception switch
            {
                BannerMessageChecksumMismatchException => AnalyticNames.BANNER_MESSAGE_RECEIVED_CHECKSUM_FAILED,
                BannerMessageEmptyException => AnalyticNames.BANNER_MESSAGE_EMPTY_MESSAGE,
                _ => AnalyticNames.BANNER_MESSAGE_RECEIVED_INVALID_FORMAT
            };
            _metricsClient.RecordMetric(MetricNames.UiAppVpnConnectInvalidBannerMessage);
            _metricsClient.RecordAnalytic(analytic, message: exception.Message);
        }
    }
}
