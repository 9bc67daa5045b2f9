/*
 * Passes process starts straight to Process.Start through a virtual method that a subclass can
 * override.
 */
using System.Diagnostics;

namespace VELLAREN.Core.Utils
{
    public class ProcessStartWrapper
    {
        public ProcessStartWrapper()
        {
        }

        public virtual Process Start(ProcessStartInfo processStartInfo)
        {
            return Process.Start(processStartInfo);
        }
    }
}
