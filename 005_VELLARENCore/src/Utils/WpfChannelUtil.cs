/*
 * Opens, checks and closes WCF client channels for IOvpnProcessRunner. Opening retries with fresh
 * channels. A channel counts as usable only in the Opened state. Closing falls back to Abort when
 * Close throws. WpfChannelUtilsWrapper forwards each call to the static methods through virtual
 * instance members, so callers can override them.
 */
using System;
using System.ServiceModel;
using VELLAREN.Core.Logging;
using VELLAREN.Core.OpenVpn;

namespace VELLAREN.Core.Utils
{
    public class WpfChannelUtilsWrapper
    {
        public virtual IOvpnProcessRunner CreateWcfChannel(ChannelFactory<IOvpnProcessRunner> wcfChannelFactory, int WcfChannelReadyRetry)
        {
            return WpfChannelUtil.CreateWcfChannel(wcfChannelFactory, WcfChannelReadyRetry);
        }

        public virtual bool IsWcfChannelReadyForCommunication(IClientChannel channel)
        {
            return WpfChannelUtil.IsWcfChannelReadyForCommunication(channel);
        }

        public virtual void CleanUpWcfChannel(IOvpnProcessRunner channel)
        {
            WpfChannelUtil.CleanUpWcfChannel(channel);
        }
    }
    
    public static class WpfChannelUtil
    {
        public static IOvpnProcessRunner CreateWcfChannel(ChannelFactory<IOvpnProcessRunner> wcfChannelFactory, int WcfChannelReadyRetry)
        {
            // Creating a WCF channel is lazy, so it doesn't make sure that it
            // can communicate with the counterpart right away. To make sure that
            // the channel can communicate, Open it explicitly.
            Log.Debug("Creating a WCF channel");
            var wcfChannel = wcfChannelFactory.CreateChannel();
            var retry = 0;
            // The loop allows WcfChannelReadyRetry + 1 open attempts. For example, a value of 3
            // gives up to 4 attempts with a 500 ms sleep after each failure, about 2 s before the
            // exception. A negative value skips the loop entirely.
            while (retry <= WcfChannelReadyRetry)
            {
                try
                {
                    ((ICommunicationObject)wcfChannel).Open();
                    Log.Debug("WCF channel opened successfully. Ready for communication");
                    return wcfChannel;
                }
                catch (CommunicationException ex)
                {
                    Log.Error("WCF channel went into a bad state during opening", ex);
                }
                catch (TimeoutException ex)
                {
                    Log.Error("Opening WCF channel timed out", ex);
                }

                // A channel that failed to open cannot be opened again, so it is aborted and
                // replaced by a newly created one rather than reused.
                var state = ((IClientChannel)wcfChannel).State;
                Log.Debug($"WCF channel is in {state}. Not usable for communication. Sleeping 500 ms before creating a new one");
                ((ICommunicationObject)wcfChannel).Abort();
                System.Threading.Thread.Sleep(500);
                Log.Debug("Creating a WCF channel");
                wcfChannel = wcfChannelFactory.CreateChannel();
                retry++;
            }
            ((ICommunicationObject)wcfChannel).Abort();
            throw new Exception($"WCF channel failed to reach {CommunicationState.Opened} state after {WcfChannelReadyRetry} retries");
        }

        public static bool IsWcfChannelReadyForCommunication(IClientChannel channel)
        {
            if (channel == null)
            {
                Log.Debug("No existing WCF channel");
                return false;
            }

            var state = channel.State;
            // Created, Opening, Faulted, Closing and Closed all report not ready.
            if (state == CommunicationState.Opened)
                return true;

            Log.Debug($"WCF channel state: {state} is not ready for communication");
            return false;
        }

        public static void CleanUpWcfChannel(IOvpnProcessRunner channel)
        {
            // Close shuts the channel down gracefully but can throw, for example on a faulted
            // channel. Abort then tears it down at once. The null-conditional operator makes a
            // null channel a no-op.
            try
            {
                ((IClientChannel)channel)?.Close();
            }
            catch (Exception ex)
            {
                Log.Warning("Abort a faulty channel with error: " + ex.Message + " \n " + ex.StackTrace);
                ((IClientChannel)channel)?.Abort();
            }
        }
    }
}
