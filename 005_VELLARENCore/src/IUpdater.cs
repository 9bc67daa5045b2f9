/*
 * Declares a single entry point that begins update checks.
 */
namespace VELLAREN.Core
{
    public interface IUpdater
    {
        void StartUpdateChecks();
    }
}
