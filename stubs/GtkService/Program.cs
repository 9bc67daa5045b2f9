// Stand-in of the privileged Linux service that the GTK program reaches over the system D-Bus
// (IOvpnGtkService). The real service is not part of this repository; this one owns the interface's
// bus name and runs Debian's openvpn for the client. Started as root by stubs/GtkService/start.sh.
using Tmds.DBus;
using VELLAREN.Core.OpenVpn;

namespace VELLAREN.Stubs.GtkService
{
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            var service = new OvpnGtkService();
            var connection = new Connection(Address.System);
            await connection.ConnectAsync();
            await connection.RegisterObjectAsync(service);
            await connection.RegisterServiceAsync(GtkServiceClient.BusName, ServiceRegistrationOptions.None);
            OvpnGtkService.Trace($"Serving {GtkServiceClient.BusName} at {GtkServiceClient.ObjectPath}");

            var stop = new TaskCompletionSource();
            AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
            await stop.Task;
            return 0;
        }
    }
}
