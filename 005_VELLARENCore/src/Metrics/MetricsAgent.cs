/*
 * Start runs once until Shutdown. It resets the attributes store when its schema version is
 * unsupported, and stores the OS platform, OS version and runtime description. It then creates a
 * timer whose first tick comes one interval after start. Each tick sends at most one set of
 * batches, skips the tick while a previous send is running, and sends only when the preference
 * allows it. Shutdown disposes the timer, after which Start may run again.
 */
using System.Runtime.InteropServices;
using VELLAREN.Core.Logging;
using VELLAREN.Core.Utils;

namespace VELLAREN.Core.Metrics
{
    /// <summary>
    /// Sends the recorded metrics and analytics in the background, at a fixed interval and only
    /// while the user allows it in the preferences. One send runs at a time.
    /// </summary>
    public class MetricsAgent
    {
        private static readonly TimeSpan DefaultSendInterval = TimeSpan.FromMinutes(1);

        private readonly IMetricsClient metricsClient;
        private readonly IPreferencesManager preferencesManager;
        private readonly IMetricsAttributesManager metricsAttributesManager;
        private readonly TimeSpan sendInterval;
        /// <summary>
        /// Guards timer so concurrent Start and Shutdown calls cannot create two timers or dispose
        /// one mid-creation.
        /// </summary>
        private readonly object timerLock = new object();
        private Timer timer;
        /// <summary>
        /// 0 when idle and 1 while a send runs; changed only with Interlocked.
        /// </summary>
        private int sending;

        public MetricsAgent(IMetricsClient metricsClient, IPreferencesManager preferencesManager,
            IMetricsAttributesManager metricsAttributesManager, TimeSpan? sendInterval = null)
        {
            this.metricsClient = metricsClient;
            this.preferencesManager = preferencesManager;
            this.metricsAttributesManager = metricsAttributesManager;
            this.sendInterval = sendInterval ?? DefaultSendInterval;
        }

        public void Start()
        {
            lock (timerLock)
            {
                if (timer != null)
                {
                    return;
                }
                if (!metricsAttributesManager.CheckAttributesSchemaVersion())
                {
                    metricsAttributesManager.ResetAttributesStore();
                }
                metricsAttributesManager.SetOsPlatform(VersionUtils.GetOsPlatform());
                metricsAttributesManager.SetOsVersion(VersionUtils.GetOsDescription());
                metricsAttributesManager.SetNetFrameworkVersion(RuntimeInformation.FrameworkDescription);
                // The due time equals the period, so with the default the first send happens one
                // minute after Start, not immediately.
                timer = new Timer(_ => SendIfEnabled(), null, sendInterval, sendInterval);
                Log.Information("Metrics agent started");
            }
        }

        public void Shutdown()
        {
            lock (timerLock)
            {
                timer?.Dispose();
                timer = null;
            }
            Log.Information("Metrics agent stopped");
        }

        private void SendIfEnabled()
        {
            // Exchange sets the flag and returns its previous value. A tick arriving while a
            // longer send is still running sees 1 and returns.
            if (Interlocked.Exchange(ref sending, 1) == 1)
            {
                return;
            }
            try
            {
                if (preferencesManager.IsMetricsEnabled())
                {
                    // The callback blocks until SendBatches finishes, so the flag stays 1 for the
                    // whole send.
                    metricsClient.SendBatches().GetAwaiter().GetResult();
                }
            }
            catch (Exception e)
            {
                // The error is logged, and the timer keeps its schedule for the next tick.
                Log.Error("Sending metrics failed", e);
            }
            finally
            {
                Interlocked.Exchange(ref sending, 0);
            }
        }
    }
}
