/*
 * Declares how CRM managers register with, and leave, a dispatcher of CRM events.
 */
using VELLAREN.Core.Crm;

namespace VELLAREN.Core.Crm.Dispatcher
{
    public interface ICrmEventDispatcher
    {
        void Subscribe(ICrmManager crmManager);
        void Unsubscribe(ICrmManager crmManager);
    }
}
