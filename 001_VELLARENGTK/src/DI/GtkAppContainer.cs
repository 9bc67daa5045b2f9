/*
 * Lazily builds one Autofac container for the GTK front end. It first registers the GTK process
 * manager, the CRM manager and two routing-table listeners keyed by address family, then adds the
 * core registrations. The Container getter builds it on first access inside a lock, so callers
 * racing on first use all get the same container.
 */
using VELLAREN.Core.Crm.Dispatcher;
using VELLAREN.Core.DI;
using VELLAREN.Core.OpenVpn;
using VELLAREN.Core.Utils;
using VELLAREN.Core;
using VELLAREN.Core.Crm;
using Autofac;

namespace VELLAREN.GTK.DI
{
    public static class GtkAppContainer
    {
        private static IContainer container;

        public static IContainer Container
        {
            get
            {
                lock (typeof(GtkAppContainer))
                {
                    container ??= BuildGtkContainer();
                }

                return container;
            }
        }

        private static IContainer BuildGtkContainer()
        {
            var builder = new ContainerBuilder();

            builder.RegisterType<OvpnGtkProcessManager>().As<IProcessManager>().InstancePerLifetimeScope();
            builder.RegisterType<GtkCrmManager>().As<ICrmManager>().InstancePerLifetimeScope();
            // Each address family gets its own singleton listener, built with that family as its
            // AddressFamily constructor argument and resolved by the matching key.
            builder.RegisterType<GtkRoutingTableEventsListener>().WithParameter(new TypedParameter(typeof(AddressFamily), AddressFamily.IPv4)).Keyed<IRoutingTableEventsListener>(AddressFamily.IPv4).SingleInstance();
            builder.RegisterType<GtkRoutingTableEventsListener>().WithParameter(new TypedParameter(typeof(AddressFamily), AddressFamily.IPv6)).Keyed<IRoutingTableEventsListener>(AddressFamily.IPv6).SingleInstance();

            CoreContainer.RegisterTypes(builder);

            return builder.Build();
        }
    }
}
