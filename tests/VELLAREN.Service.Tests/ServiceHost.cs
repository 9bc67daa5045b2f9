using System.Diagnostics;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Principal;
using Grpc.Core;
using Grpc.Net.Client;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using VELLAREN.Core.Crm;
using VELLAREN.Core.DataModels;
using VELLAREN.Core.Utils;
using VELLAREN.Ovpn;
using VELLAREN.WPF.Service.Interceptors;
using VELLAREN.WPF.Service.Services;
using VELLAREN.WPF.Service.Utils;
using VELLAREN.WPF.Service.Wcf;
using Xunit;
using AddressFamily = VELLAREN.Core.Utils.AddressFamily;
using RouteInfo = VELLAREN.Core.DataModels.RouteInfo;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VELLAREN.Service.Tests;

/// <summary>
/// The service's gRPC host as Program builds it, on a Unix socket instead of the Windows named
/// pipe and without the authentication broker and its interceptor (the broker's pipe needs
/// Windows), with the generated client on the other end.
/// </summary>
public sealed class ServiceHost : IAsyncDisposable
{
    private readonly WebApplication app;
    private readonly GrpcChannel channel;

    public OvpnProcessService.OvpnProcessServiceClient Client { get; }

    /// <summary>The channel for the library's own client (OvpnGrpcClient).</summary>
    public GrpcChannel Channel => channel;

    public ServiceHost(IOvpnProcessRunner runner, IProcessValidator processValidator = null)
    {
        var socketPath = Path.Combine(Path.GetTempPath(), $"vellaren-{Guid.NewGuid():N}.sock");
        var builder = WebApplication.CreateBuilder();
        builder.Services.AddSingleton(runner);
        builder.Services.AddSingleton<LogContextGrpcServerInterceptor>();
        if (processValidator != null)
        {
            builder.Services.AddSingleton(processValidator);
            builder.Services.AddSingleton<ProcessValidationInterceptor>();
        }
        builder.Services.AddGrpc(options =>
        {
            if (processValidator != null) options.Interceptors.Add<ProcessValidationInterceptor>();
            options.Interceptors.Add<LogContextGrpcServerInterceptor>();
        });
        builder.WebHost.ConfigureKestrel(o => o.ListenUnixSocket(socketPath, l => l.Protocols = HttpProtocols.Http2));
        app = builder.Build();
        app.MapGrpcService<TestOvpnProcessGrpcService>();
        app.StartAsync().GetAwaiter().GetResult();

        channel = GrpcChannel.ForAddress("http://localhost", new GrpcChannelOptions
        {
            HttpHandler = new SocketsHttpHandler
            {
                ConnectCallback = async (_, token) =>
                {
                    var socket = new Socket(System.Net.Sockets.AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
                    await socket.ConnectAsync(new UnixDomainSocketEndPoint(socketPath), token);
                    return new NetworkStream(socket, true);
                }
            }
        });
        Client = new OvpnProcessService.OvpnProcessServiceClient(channel);
    }

    public async ValueTask DisposeAsync()
    {
        channel.Dispose();
        await app.StopAsync();
        await app.DisposeAsync();
    }
}

/// <summary>The gRPC service without impersonation, which needs the Windows named pipe.</summary>
public class TestOvpnProcessGrpcService : OvpnProcessGrpcService
{
    public TestOvpnProcessGrpcService(IOvpnProcessRunner runner) : base(runner)
    {
    }

    internal override WindowsIdentity GetCallerIdentity(ServerCallContext context) => null;
}

/// <summary>
/// The service's runner with the Windows-only parts (file ACLs, TAP adapters, the IP Helper
/// routing table) replaced: the routing table is a list.
/// </summary>
public class TestRunner : OvpnProcessRunner
{
    public List<RouteInfo> Routes { get; } = new List<RouteInfo>();
    public bool CallerMayRead { get; set; } = true;
    public bool FailRouteChanges { get; set; }
    public bool FailRoutingTableRead { get; set; }

    public TestRunner(string folder)
    {
        DataFolder = Path.Combine(folder, "data");
        OpenVpnResourcesFolder = Path.Combine(folder, "openvpn");
    }

    internal override bool IsAuthorizedToRead(WindowsIdentity callerIdentity, string filePath) => CallerMayRead;

    internal override void ProtectFile(string filePath)
    {
    }

    internal override string FindTapAdapterId(int activeOvpnProcessesCount) => "{tap}";

    internal override WpfCrmPrivilegedOperations CreateCrm(string folder) => new ListCrm(this, folder);

    /// <summary>The library's Windows CRM operations, as the runner creates them, on the list.</summary>
    private class ListCrm : WpfCrmPrivilegedOperations
    {
        private readonly TestRunner runner;

        public ListCrm(TestRunner runner, string folder) : base(folder, runner.IsAlive, runner.ProtectFile)
        {
            this.runner = runner;
        }

        protected override List<RouteInfo> GetSystemRoutes(AddressFamily addressFamily)
        {
            if (runner.FailRoutingTableRead) throw new IOException("table unreadable");
            return runner.Routes.Where(r => r.AddressFamily == addressFamily).ToList();
        }

        protected override void AddVpnRoute(RouteInfo route)
        {
            if (runner.FailRouteChanges) throw new IOException("add refused");
            runner.Routes.Add(route);
        }

        protected override void DeleteRoute(RouteInfo route)
        {
            if (runner.FailRouteChanges) throw new IOException("delete refused");
            runner.Routes.Remove(route);
        }
    }
}

/// <summary>A process that carries the OpenVPN process name: a copy of sleep.</summary>
public sealed class FakeOvpnProcess : IDisposable
{
    public Process Process { get; }

    public FakeOvpnProcess(string folder)
    {
        var executable = Path.Combine(folder, "vellaren-openvpn");
        if (!File.Exists(executable)) File.Copy("/bin/sleep", executable);
        File.SetUnixFileMode(executable, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        Process = Process.Start(executable, "60");
    }

    public void Dispose()
    {
        if (!Process.HasExited) Process.Kill();
        Process.Dispose();
    }
}

/// <summary>
/// Any of the program's interfaces (connection, process manager, dispatcher): does nothing, and
/// raises the one event the test needs to the handler the program added.
/// </summary>
public class Events : DispatchProxy
{
    private Delegate handler;

    public static void Raise(object proxy, object args) => ((Events)proxy).handler.DynamicInvoke(proxy, args);

    protected override object Invoke(MethodInfo method, object[] args)
    {
        if (method.Name.StartsWith("add_"))
        {
            handler = Delegate.Combine(handler, (Delegate)args[0]);
        }

        return null;
    }
}
