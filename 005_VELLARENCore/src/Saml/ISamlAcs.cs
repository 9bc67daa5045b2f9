/*
 * Declares a server started by StartServer, which returns an int, stopped by StopServer, and
 * raising SamlAssertionHandler events.
 */
using System;

namespace VELLAREN.Core.Saml
{
    public interface ISamlAcs
    {
        event EventHandler<SamlAcsEvent> SamlAssertionHandler;

        int StartServer();

        void StopServer();
    }
}
