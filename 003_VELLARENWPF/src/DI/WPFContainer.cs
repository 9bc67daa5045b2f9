/*
 * Lazily builds one Autofac container on first access and returns that same instance on later
 * reads.
 */
using Autofac;

namespace VELLAREN.WPF.DI
{
    public static partial class WPFContainer
    {
        private static IContainer container;
        public static IContainer Container
        {
            get
            {
                // The lock keeps concurrent first reads from building more than one container.
                lock (typeof(WPFContainer))
                {
                    if (container is null)
                    {
                        container = BuildWPFContainer();
                    }
                }

                return container;
            }
        }
    }
}
