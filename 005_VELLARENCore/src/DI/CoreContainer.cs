/*
 * Registers the shared service types with an Autofac ContainerBuilder, choosing for each the
 * interface it is exposed as (or itself) and a lifetime; most are single instances for the
 * container's life. Autofac makes the last registration of a service its default. So only the
 * lines marked PreserveExistingDefaults yield to a registration a program made before calling
 * RegisterTypes. The unmarked ones replace any earlier registration of the same service.
 */
using Autofac;

namespace VELLAREN.Core.DI
{
    /// <summary>
    /// Registrations shared by the desktop programs. Runs after the program's own registrations
    /// and keeps them: what a program registers itself wins.
    /// </summary>
    public static class CoreContainer
    {
        /// <summary>
        /// Computed once when the class is first used. SpecialFolderOption.Create makes the
        /// application data folder exist, but the subfolder combined onto it is not created here.
        /// </summary>
        public static readonly string VellarenAppDataFolderPath =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "MelnoRo");

        public static void RegisterTypes(ContainerBuilder builder)
        {
            builder.RegisterType<OpenVpn.GtkServiceClient>().As<OpenVpn.IGtkServiceClient>().SingleInstance().PreserveExistingDefaults();
            // One instance per lifetime scope, so each child scope gets its own.
            builder.RegisterType<OpenVpn.OvpnManagement>().AsSelf().InstancePerLifetimeScope().PreserveExistingDefaults();
            // With no PreserveExistingDefaults, this and the other unmarked registrations become
            // the default even over one a program registered earlier.
            builder.RegisterType<ConnectionProfileManager>().As<IConnectionProfileManager>().SingleInstance();
            builder.RegisterType<Utils.ProcessUtilsWrapper>().AsSelf().SingleInstance().PreserveExistingDefaults();
            builder.RegisterType<Crm.Dispatcher.CrmEventDispatcher>().As<Crm.Dispatcher.ICrmEventDispatcher>().SingleInstance().PreserveExistingDefaults();
            builder.RegisterType<Preferences.PreferencesManager>().As<IPreferencesManager>().SingleInstance();
            builder.RegisterType<Metrics.RegionManager>().As<Metrics.IRegionManager>().SingleInstance();
            builder.RegisterType<Metrics.ClientManager>().As<Metrics.IClientManager>().SingleInstance();
            builder.RegisterType<Metrics.MetricsAttributesManager>().As<Metrics.IMetricsAttributesManager>().SingleInstance();
            builder.RegisterType<Metrics.CloudwatchMetricsProcessor>().As<Metrics.ICloudwatchMetricsProcessor>().SingleInstance();
            builder.RegisterType<Metrics.CloudWatchAnalyticsProcessor>().As<Metrics.ICloudWatchAnalyticsProcessor>().SingleInstance();
            builder.RegisterType<Metrics.PinpointAnalyticsProcessor>().As<Metrics.IPinpointAnalyticsProcessor>().SingleInstance();
            builder.RegisterType<Metrics.MetricsClient>().As<Metrics.IMetricsClient>().SingleInstance();
            builder.RegisterType<Metrics.MetricsAgent>().AsSelf().SingleInstance();
            builder.RegisterType<Utils.TestWrapper>().AsSelf().SingleInstance().PreserveExistingDefaults();
            builder.RegisterType<Metrics.DiskUsageReporter>().AsSelf().SingleInstance();
            builder.RegisterType<Diagnostics.DiagnosticLogsUtility>().AsSelf().SingleInstance();
            builder.RegisterType<Metrics.CrashManager>().AsSelf().SingleInstance();
            // No lifetime is given, so Autofac's default applies: a new instance on every resolve.
            builder.RegisterType<Saml.SamlAcs>().As<Saml.ISamlAcs>();
            builder.RegisterType<Saml.SamlManager>().As<Saml.ISamlManager>();
            builder.RegisterType<Saml.SamlAuthenticator>().AsSelf();
            // A new instance per resolve, and ExternallyOwned keeps the container from disposing
            // it, so whoever resolves it owns its disposal.
            builder.RegisterType<ConnectionManager>().As<IConnectionManager>().InstancePerDependency().ExternallyOwned().PreserveExistingDefaults();
            builder.RegisterType<ConnectionCoordinator>().As<IConnectionCoordinator>().SingleInstance();
            builder.RegisterType<Auth.AuthenticatorFactory>().As<Auth.IAuthenticatorFactory>().SingleInstance();
            builder.RegisterType<Auth.AuthenticationManager>().As<Auth.IAuthenticationManager>().SingleInstance();
            builder.RegisterType<Utils.BannerMessageMetricsUtility>().AsSelf().SingleInstance();
        }
    }
}
