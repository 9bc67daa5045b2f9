using VELLAREN.Core.Client.Wpf.Interceptors;
using VELLAREN.WPF.Service.Interceptors;
using VELLAREN.WPF.Service.Services;
using VELLAREN.WPF.Service.Services.Authentication;
using VELLAREN.WPF.Service.Utils;
using VELLAREN.WPF.Service.Wcf;
using Microsoft.AspNetCore.Server.Kestrel.Core;

namespace VELLAREN.WPF.Service;

internal static class Program
{
    private static void Main(string[] args)
    {
        // Create a WebApplicationBuilder instance
        var builder = WebApplication.CreateBuilder(args);

        // Register windows service
        builder.Services.AddWindowsService();

        // Register dependencies for gRPC services
        builder.Services.AddSingleton<IProcessValidator, ProcessValidator>();
        builder.Services.AddSingleton<IOvpnProcessRunner, OvpnProcessRunner>();
        builder.Services.AddSingleton<ProcessValidationInterceptor>();
        builder.Services.AddSingleton<LogContextGrpcServerInterceptor>();
        builder.Services.AddSingleton<IAuthenticationInterceptorHelper, AuthenticationInterceptorHelper>();
        builder.Services.AddSingleton<IAuthenticationBroker, AuthenticationBroker>();
        builder.Services.AddHostedService<AuthenticationBrokerHostedService>();
        builder.Services.AddSingleton<AuthenticationServerInterceptor>();

        // Configure gRPC services
        builder.Services.AddGrpc(options =>
        {
            options.MaxReceiveMessageSize = 1024 * 1024; // 1 MB
            options.MaxSendMessageSize = 1024 * 1024; // 1 MB
            options.Interceptors.Add<ProcessValidationInterceptor>();
            options.Interceptors.Add<LogContextGrpcServerInterceptor>();
            options.Interceptors.Add<AuthenticationServerInterceptor>();
        });

        // Configure named pipes to listen on
        builder.WebHost.UseNamedPipes(options =>
        {
            options.CurrentUserOnly = false;
            options.PipeSecurity = PipeSecurityUtil.CreateCrossUserPipeSecurity();
        });

        // Configure Kestrel server
        builder.WebHost.ConfigureKestrel(serverOptions =>
        {
            // Listen on named pipe, gRPC has to listen only using Http2
            // 'com.amazonaws.vellaren.wpf' will be the name of the named pipe by which the service can be called
            serverOptions.ListenNamedPipe("com.amazonaws.vellaren.wpf", listenOptions =>
            {
                listenOptions.Protocols = HttpProtocols.Http2;
            });

            // Set max request size, default is 30 MB
            serverOptions.Limits.MaxRequestBodySize = 1 * 1024 * 1024; // 1 MB
        });

        // Build application
        var app = builder.Build();

        // Enable gRPC service
        app.MapGrpcService<OvpnProcessGrpcService>();

        // Run the application
        app.Run();
    }
}
