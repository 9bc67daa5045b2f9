using VELLAREN.Core.DataModels;

namespace VELLAREN.Core
{
    /// <summary>
    /// Lets a profile row record at most one uncategorized connect failure per connect the user
    /// started: armed by the click, spent by the first failure recorded, dropped once the
    /// connection is up (a later failure is no longer a failure to connect).
    /// </summary>
    public class UncategorizedConnectFailureThrottle
    {
        private bool _armed;

        public void OnUserInitiatedConnect()
        {
            _armed = true;
        }

        public void OnConnectionStateChanged(ConnectionState connectionState)
        {
            if (connectionState == ConnectionState.Connected)
            {
                _armed = false;
            }
        }

        public bool ShouldRecordUncategorizedFailure()
        {
            var record = _armed;
            _armed = false;
            return record;
        }
    }
}
