/*
 * Stands up an in-process gRPC server on a Unix socket, so the client under test reaches a
 * scripted service, and records the metrics that client reports. FakeServiceHost builds a Kestrel
 * app that speaks HTTP/2 on the socket path derived from the client's pipe name. It registers its
 * one FakeOvpnService as a DI singleton, so MapGrpcService serves that same object, and starts the
 * app before the constructor returns. Tests set the response fields first, make the call, then
 * read the captured request fields and header. Every handler ends in Answer, and
 * RecordingMetricsClient keeps only RecordMetric calls.
 */
using Grpc.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using VELLAREN.Core;
using VELLAREN.Core.Client.Wpf;
using VELLAREN.Core.DataModels;
using VELLAREN.Core.Metadata;
using VELLAREN.Core.Metrics;
using VELLAREN.Ovpn;
using AddressFamily = VELLAREN.Core.Utils.AddressFamily;

namespace VELLAREN.Wpf.Tests;

/// <summary>
/// The service's side of the contract (the generated base class), answering what a test sets
/// and keeping what it was sent. It adds the timing trailers the real service's caller check adds.
/// </summary>
public class FakeOvpnService : OvpnProcessService.OvpnProcessServiceBase
{
    /// <summary>
    /// When set, every call throws with this status before any header or trailer is handled, so
    /// ProfileNameHeader keeps the value from the last call that was answered.
    /// </summary>
    public StatusCode? RefuseWith;
    public string ProfileNameHeader;
    public StartRequest StartRequest;
    /// <summary>
    /// Responses start as empty messages, so a test that never sets one still gets a valid answer.
    /// </summary>
    public StartResponse StartResponse = new StartResponse();
    public StopRequest StopRequest;
    public StopResponse StopResponse = new StopResponse();
    /// <summary>
    /// Read afresh on each IsAlive call, so a test can flip it while a connection is running.
    /// </summary>
    public bool Alive = true;
    public ScanRoutingTableRequest ScanRequest;
    public ScanRoutingTableResponse ScanResponse = new ScanRoutingTableResponse();
    public ValidateRouteChangeRequest ValidateRequest;
    public ValidateRouteChangeResponse ValidateResponse = new ValidateRouteChangeResponse();

    /// <summary>
    /// Shared answer path: refusal check first, then header capture, then two fixed timing trailers
    /// (12 and 3) that the client's metrics interceptor is expected to turn into metrics.
    /// </summary>
    private T Answer<T>(ServerCallContext context, T response)
    {
        if (RefuseWith != null)
        {
            throw new RpcException(new Status(RefuseWith.Value, "refused"));
        }
        ProfileNameHeader = context.RequestHeaders.GetValue("connection-profile-name");
        context.ResponseTrailers.Add("x-interceptor-time-ms", "12");
        context.ResponseTrailers.Add("x-module-validation-time-ms", "3");
        return response;
    }

    /// <summary>
    /// The request is stored before Answer runs, so even a refused call leaves its request visible
    /// to the test.
    /// </summary>
    public override Task<StartResponse> Start(StartRequest request, ServerCallContext context)
    {
        StartRequest = request;
        return Task.FromResult(Answer(context, StartResponse));
    }

    public override Task<StopResponse> Stop(StopRequest request, ServerCallContext context)
    {
        StopRequest = request;
        return Task.FromResult(Answer(context, StopResponse));
    }

    public override Task<IsAliveResponse> IsAlive(IsAliveRequest request, ServerCallContext context)
    {
        // Builds a fresh response on each call from the current Alive value.
        return Task.FromResult(Answer(context, new IsAliveResponse { IsAlive = Alive }));
    }

    public override Task<ScanRoutingTableResponse> ScanRoutingTable(ScanRoutingTableRequest request, ServerCallContext context)
    {
        ScanRequest = request;
        return Task.FromResult(Answer(context, ScanResponse));
    }

    public override Task<ValidateRouteChangeResponse> ValidateRouteChange(ValidateRouteChangeRequest request, ServerCallContext context)
    {
        ValidateRequest = request;
        return Task.FromResult(Answer(context, ValidateResponse));
    }

    public override Task<KillAllVpnResponse> KillAllVpn(KillAllVpnRequest request, ServerCallContext context)
    {
        // Reports success on every call that is not refused.
        return Task.FromResult(Answer(context, new KillAllVpnResponse { Succeeded = true }));
    }
}

/// <summary>
/// Serves the fake service where the program's client looks for the service's named pipe: on
/// Linux .NET carries a pipe named N over the Unix socket &lt;temp&gt;/CoreFxPipe_N.
/// </summary>
public sealed class FakeServiceHost : IAsyncDisposable
{
    /// <summary>
    /// The same instance the host registers in DI, so tests script and inspect what the server
    /// actually uses.
    /// </summary>
    public readonly FakeOvpnService Service = new FakeOvpnService();
    private readonly WebApplication app;

    public FakeServiceHost()
    {
        var socketPath = Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + OvpnGrpcClient.PipeName);
        // A socket file left from an earlier run would block binding to the path; File.Delete does
        // nothing when the file is missing.
        File.Delete(socketPath);
        var builder = WebApplication.CreateBuilder();
        // Clearing providers keeps the server's logging out of test output.
        builder.Logging.ClearProviders();
        builder.Services.AddGrpc();
        builder.Services.AddSingleton(Service);
        // gRPC needs HTTP/2, and with no TLS negotiation on a Unix socket the protocol must be
        // fixed explicitly.
        builder.WebHost.ConfigureKestrel(o => o.ListenUnixSocket(socketPath, l => l.Protocols = HttpProtocols.Http2));
        app = builder.Build();
        app.MapGrpcService<FakeOvpnService>();
        // Blocks until Kestrel is listening, so the socket exists before any test makes a call.
        app.StartAsync().GetAwaiter().GetResult();
    }

    public async ValueTask DisposeAsync()
    {
        await app.StopAsync();
        await app.DisposeAsync();
    }
}

public class RecordingMetricsClient : IMetricsClient
{
    /// <summary>
    /// Adds are locked on the list itself; tests read it only after their calls have completed.
    /// </summary>
    public readonly List<(string Name, long Value)> Metrics = new List<(string, long)>();

    public string DatabaseFilePath => null;
    public Task SendBatches() => Task.CompletedTask;
    public Task RecordBytesMetricsAndAnalytics(IConnectionManager connectionManager) => Task.CompletedTask;

    public void RecordMetric(string metricEvent, long metricValue = 1)
    {
        lock (Metrics)
        {
            Metrics.Add((metricEvent, metricValue));
        }
    }

    /// <summary>
    /// The address-family overload drops the family and records the same name and value pair.
    /// </summary>
    public void RecordMetric(string metricEvent, long metricValue, AddressFamily addressFamily) => RecordMetric(metricEvent, metricValue);
    /// <summary>
    /// Analytics are ignored; only metrics are asserted on.
    /// </summary>
    public void RecordAnalytic(string analyticEvent, long analyticValue = 1, string message = "", string endpointId = "") { }
    public void RecordAnalytic(string analyticEvent, long analyticValue, AddressFamily addressFamily, string message = "", string endpointId = "") { }
    public void RecordConnectionProfileType(OvpnConnectionProfile profile) { }
}
