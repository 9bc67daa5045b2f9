/*
 * Builds the WPF client's Autofac container once and hands out that same instance afterwards. The
 * Container getter creates it on first access under a lock. BuildWPFContainer adds the WPF-side
 * registrations, then the core ones, and builds the result.
 */
using VELLAREN.Core;
using VELLAREN.Core.Client.Wpf;
using VELLAREN.Core.Client.Wpf.Interceptors;
using VELLAREN.Core.Crm;
using VELLAREN.Core.Crm.Dispatcher;
using VELLAREN.Core.DI;
using VELLAREN.Core.OpenVpn;
using VELLAREN.Core.Updater;
using VELLAREN.Core.Utils;
using VELLAREN.WPF.Utils;
using VELLAREN.WPF.ViewModels;
using VELLAREN.WPF.ViewModels.ConnectWindow;
using VELLAREN.WPF.Views;
using Autofac;

namespace VELLAREN.WPF.DI
{
	public static class WpfAppContainer
	{
		private static IContainer? container;

		public static IContainer Container
		{
			get
			{
				// The null check and the build both run inside the lock, so two threads reading
				// Container at the same time cannot each build a separate container.
				lock (typeof(WpfAppContainer))
				{
					container ??= BuildWPFContainer();
				}

				// Read outside the lock, which is safe here because nothing in this class resets
				// the field once it is set.
				return container;
			}
		}

		private static IContainer BuildWPFContainer()
		{
			var b = new ContainerBuilder();

			b.RegisterType<LogContextGrpcClientInterceptor>().AsSelf().SingleInstance();
			b.RegisterType<GrpcClientMetricsInterceptor>().AsSelf().SingleInstance();
			b.RegisterType<AuthenticationInterceptorHelper>().As<IAuthenticationInterceptorHelper>().SingleInstance();
			b.RegisterType<AuthenticationClientInterceptor>().AsSelf().SingleInstance();
			b.RegisterType<OvpnGrpcClient>().As<IOvpnGrpcClient>().SingleInstance();

			// InstancePerLifetimeScope gives one instance per lifetime scope, unlike the
			// SingleInstance registrations, which share one instance across the whole container.
			b.RegisterType<OvpnWpfProcessManager>().As<IProcessManager>().InstancePerLifetimeScope();
			b.RegisterType<WpfUpdater>().As<IUpdater>().SingleInstance();
			b.RegisterType<WpfCrmManager>().As<ICrmManager>().InstancePerLifetimeScope();
			// The same type is registered twice and told apart by key, with the AddressFamily
			// passed to its constructor. For example,
			// ResolveKeyed<IRoutingTableEventsListener>(AddressFamily.IPv6) returns the single
			// IPv6 listener.
			b.RegisterType<WpfRoutingTableEventsListener>().WithParameter(
				new TypedParameter(
					typeof(AddressFamily),
					AddressFamily.IPv4)).Keyed<IRoutingTableEventsListener>(AddressFamily.IPv4).SingleInstance();
			b.RegisterType<WpfRoutingTableEventsListener>().WithParameter(
				new TypedParameter(
					typeof(AddressFamily),
					AddressFamily.IPv6)).Keyed<IRoutingTableEventsListener>(AddressFamily.IPv6).SingleInstance();

			b.RegisterType<DeDuplicateNamedPipeServer>().AsSelf().SingleInstance();

			b.RegisterType<ConnectWindowViewModel>().AsSelf().SingleInstance();
			b.RegisterType<ConnectionDetailsWindowViewModel>().AsSelf().InstancePerLifetimeScope();
			b.RegisterType<ConnectableProfileViewModel>().AsSelf().
				InstancePerLifetimeScope();

			b.RegisterType<ConnectWindow>().AsSelf().SingleInstance();
			b.RegisterType<TrayIcon>().AsSelf().SingleInstance();
			b.RegisterType<App>().AsSelf().SingleInstance();
			// The library's connection raises its states under the names this program's rows read.
			b.RegisterType<ConnectionManager>().As<IConnectionManager>().WithParameter("wpfStateNames", true).InstancePerDependency().ExternallyOwned();

			// The core registrations are added last. Under Autofac's default that the last
			// registration wins, a service registered both here and there resolves to the core
			// component.
			CoreContainer.RegisterTypes(b);

			return b.Build();
		}
	}
}
