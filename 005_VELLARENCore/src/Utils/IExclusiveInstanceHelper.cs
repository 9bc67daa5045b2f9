/*
 * Declares one check, by app name, that returns whether this is the exclusive app instance.
 */
namespace VELLAREN.Core.Utils
{
    public interface IExclusiveInstanceHelper
    {
        bool IsExclusiveAppInstance(string appName);
    }
}
