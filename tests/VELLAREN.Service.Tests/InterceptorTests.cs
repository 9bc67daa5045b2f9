/*
 * Hosts the service through ServiceHost, or builds an interceptor directly, and checks three
 * things. Logged lines must carry a thread id and the connection-profile-name sent in call
 * metadata. The per-user logger must remove large service logs when it is set up. A refusing
 * process validator or an unregistered authentication request must stop a call before its handler
 * runs. Each test has its own temporary folder, which Dispose deletes after Serilog is flushed and
 * closed.
 */
using System.Security.Principal;
using Grpc.Core;
using VELLAREN.Core.Client.Wpf.Interceptors;
using VELLAREN.Ovpn;
using VELLAREN.WPF.Service.Interceptors;
using VELLAREN.WPF.Service.Services.Authentication;
using VELLAREN.WPF.Service.Utils;
using Xunit;
using Logger = VELLAREN.WPF.Service.Wcf.Logger;

namespace VELLAREN.Service.Tests;

/// <summary>The interceptors around every call (S9-S11) and the per-user service log (S15).</summary>
public class InterceptorTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("vellaren-service").FullName;

    public void Dispose()
    {
        Serilog.Log.CloseAndFlush();
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task ServiceLogCarriesTheThreadAndTheProfileNameOfTheCall()
    {
        // InitLogger resolves the user's log folder from ProgramW6432, so the variable must be set
        // before it is called.
        Environment.SetEnvironmentVariable("ProgramW6432", folder + "/");
        var runner = new TestRunner(folder);
        await using var host = new ServiceHost(runner);
        Logger.InitLogger("alice");
        // InitLogger creates a folder named after the user somewhere under the test folder. Single
        // fails if none or more than one exists.
        var userFolder = Directory.GetDirectories(folder, "alice", SearchOption.AllDirectories).Single();
        var largeLog = Path.Combine(userFolder, "win_service_bellatia_client_vpn_connect_20240101.log");
        var smallLog = Path.Combine(userFolder, "win_service_bellatia_client_vpn_connect_20240102.log");
        // Both logs are written after the first InitLogger. Only the second call can remove the 2
        // MiB file, and the small one must survive it.
        File.WriteAllBytes(largeLog, new byte[2 * 1024 * 1024]);
        File.WriteAllText(smallLog, "kept");

        // The metadata value Office is what appears in the log line as [Office].
        await host.Client.IsAliveAsync(new IsAliveRequest { Pid = 4242 }, new Metadata { { "connection-profile-name", "Office" } });
        // The second InitLogger removes the large log. CloseAndFlush then writes out pending
        // entries so the files can be read in full.
        Logger.InitLogger("alice");
        Serilog.Log.CloseAndFlush();

        Assert.False(File.Exists(largeLog));
        Assert.True(File.Exists(smallLog));
        var log = string.Concat(Directory.GetFiles(userFolder, "win_service_bellatia_client_vpn_connect_*.log").Select(File.ReadAllText));
        Assert.Matches(@"\[TI=\d+\]\[Office\] IsAlive request received - Pid: 4242", log);
        // This line is logged outside any call, so its profile part is empty.
        Assert.Matches(@"\[TI=\d+\]\[\] Logger initialized", log);
    }

    [Fact]
    public async Task CallsFromAProcessThatFailsValidationAreRefused()
    {
        var runner = new TestRunner(folder);
        // With a validator, ProcessValidationInterceptor is added before the log interceptor. The
        // UnauthorizedAccessException from GetClientProcessId reaches the client as
        // Unauthenticated.
        await using var host = new ServiceHost(runner, new RefusingValidator());

        var error = await Assert.ThrowsAsync<RpcException>(async () =>
            await host.Client.InitCrmAsync(new InitCrmRequest { OvpnPid = 1, CrmInfo = "{}" }));

        Assert.Equal(StatusCode.Unauthenticated, error.StatusCode);
        // No data folder means the InitCrm handler never ran.
        Assert.False(Directory.Exists(runner.DataFolder));
    }

    [Fact]
    public async Task AuthenticationInterceptorRefusesAnUnregisteredRequest()
    {
        // EmptyBroker returns null for every hash, so no request counts as registered.
        var interceptor = new AuthenticationServerInterceptor(new AuthenticationInterceptorHelper(), new EmptyBroker());
        var called = false;

        // The context is null and the continuation only records that it was called, so the check
        // must refuse before touching either.
        var error = await Assert.ThrowsAsync<RpcException>(() => interceptor.UnaryServerHandler<IsAliveRequest, IsAliveResponse>(
            new IsAliveRequest { Pid = 1 }, null, (_, _) => { called = true; return Task.FromResult(new IsAliveResponse()); }));

        Assert.Equal(StatusCode.Unauthenticated, error.StatusCode);
        Assert.False(called);
    }

    /// <summary>
    /// Refuses at the first check. Every other member throws NotSupportedException, so any later
    /// use would also fail the call.
    /// </summary>
    private class RefusingValidator : IProcessValidator
    {
        public uint GetClientProcessId(ServerCallContext context) => throw new UnauthorizedAccessException("not the desktop program");
        public WindowsIdentity CaptureClientIdentity(ServerCallContext context) => throw new NotSupportedException();
        public void ValidateBinaryPath(int pid) => throw new NotSupportedException();
        public void ValidateProcessModules(int pid) => throw new NotSupportedException();
    }

    private class EmptyBroker : IAuthenticationBroker
    {
        public bool IsRunning => true;
        public void Start() { }
        public void Stop() { }
        public WindowsIdentity ValidateAndConsumeHash(string payloadHash) => null;
        public void Dispose() { }
    }
}
