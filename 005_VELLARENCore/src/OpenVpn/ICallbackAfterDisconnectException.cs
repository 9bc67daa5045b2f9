using System.Threading.Tasks;

namespace VELLAREN.Core.OpenVpn
{
    public interface ICallbackAfterDisconnectException
    {
        /// <summary>
        /// Callback called after OpenVpn Disconnects on an Unexpected Exception
        /// </summary>
        /// <returns></returns>
        public Task Callback();
    }
}
