/*
 * Maps the core data models onto gRPC messages to the service and back. A single channel, whose
 * HTTP handler opens a local named pipe for every connection, carries all calls. The interceptor
 * chain is attached once when the client is built. Start, Stop and KillAllVpn are awaited.
 * IsAlive, InitCrm, ScanRoutingTable and ValidateRouteChange block in Wait. Null inputs are sent
 * as empty strings, and empty strings in responses come back as null.
 */
using System.IO.Pipes;
using System.Net.Http;
using System.Security.Principal;
using System.Text;
using Google.Protobuf.Collections;
using Grpc.Core.Interceptors;
using Grpc.Net.Client;
using VELLAREN.Core.Client.Wpf.Interceptors;
using VELLAREN.Core.DataModels;
using VELLAREN.Core.Utils;
using VELLAREN.Ovpn;
using RouteInfo = VELLAREN.Core.DataModels.RouteInfo;

namespace VELLAREN.Core.Client.Wpf
{
    /// <summary>
    /// Calls the Windows service (006) over its named pipe, with HTTP/2 as the service requires.
    /// Every call goes through the asynchronous path, so the interceptors see each call's trailers;
    /// the synchronous members wait for it.
    /// </summary>
    public class OvpnGrpcClient : IOvpnGrpcClient
    {
        /// <summary>The pipe the service listens on (006 Program.cs).</summary>
        public const string PipeName = "com.amazonaws.vellaren.wpf";
        /// <summary>
        /// Applies to each pipe connection attempt, so a connect that takes more than 5 seconds
        /// fails with an exception.
        /// </summary>
        private const int PipeConnectTimeoutMilliseconds = 5000;
        /// <summary>
        /// 1024 * 1024 = 1,048,576 bytes, applied to both sent and received messages.
        /// </summary>
        private const int MaxMessageSize = 1024 * 1024;

        private readonly GrpcChannel channel;
        private readonly OvpnProcessService.OvpnProcessServiceClient client;

        /// <summary>
        /// The authentication interceptor is optional. The null filter drops it when absent, so the
        /// chain is then log context followed by metrics.
        /// </summary>
        public OvpnGrpcClient(
            LogContextGrpcClientInterceptor logContextInterceptor,
            GrpcClientMetricsInterceptor metricsInterceptor,
            AuthenticationClientInterceptor authenticationInterceptor = null)
            : this(CreatePipeChannel(PipeName), new Interceptor[] { logContextInterceptor, metricsInterceptor, authenticationInterceptor }.Where(i => i != null).ToArray())
        {
        }

        /// <summary>
        /// The first interceptor is the outermost one.
        /// </summary>
        public OvpnGrpcClient(GrpcChannel channel, params Interceptor[] interceptors)
        {
            this.channel = channel;
            // Every call made through client passes through the interceptors. channel is kept only
            // so that Dispose can release it.
            client = new OvpnProcessService.OvpnProcessServiceClient(channel.Intercept(interceptors));
        }

        private static GrpcChannel CreatePipeChannel(string pipeName)
        {
            // The handler replaces TCP with a pipe to the local machine ("."), so the host in the
            // channel address is never resolved.
            var handler = new SocketsHttpHandler
            {
                // Profile names (the log context header) may hold any letter; the service reads
                // request headers as UTF-8.
                RequestHeaderEncodingSelector = (_, _) => Encoding.UTF8,
                ConnectCallback = async (_, cancellationToken) =>
                {
                    // Impersonation lets the service read the caller's identity from the pipe.
                    var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.WriteThrough | PipeOptions.Asynchronous, TokenImpersonationLevel.Impersonation);
                    try
                    {
                        // The token lets the HTTP stack abandon a pending connect before the 5
                        // second timeout ends.
                        await pipe.ConnectAsync(PipeConnectTimeoutMilliseconds, cancellationToken).ConfigureAwait(false);
                        return pipe;
                    }
                    catch
                    {
                        // A failed connect disposes the pipe before rethrowing, so a handle is not
                        // left open for each retry.
                        await pipe.DisposeAsync().ConfigureAwait(false);
                        throw;
                    }
                }
            };
            return GrpcChannel.ForAddress("http://localhost", new GrpcChannelOptions
            {
                HttpHandler = handler,
                MaxReceiveMessageSize = MaxMessageSize,
                MaxSendMessageSize = MaxMessageSize
            });
        }

        public async Task<WcfServiceStartResult> StartAsync(string validationFilePath, string managementPortPasswordFile, bool shouldSkipDns)
        {
            var response = await client.StartAsync(new StartRequest
            {
                ValidationFilePath = validationFilePath,
                ManagementPortPasswordFile = managementPortPasswordFile,
                ShouldSkipDns = shouldSkipDns
            }).ResponseAsync.ConfigureAwait(false);
            // Protobuf strings are never null, so NullIfEmpty turns an unset
            // LocalNetworkCidrsString or FailureReason back into null for callers.
            return new WcfServiceStartResult
            {
                Pid = response.Pid,
                OvpnMgmtPort = response.OvpnMgmtPort,
                LocalNetworkCidrsString = NullIfEmpty(response.LocalNetworkCidrsString),
                OvpnStartedWithNoLanCidrsFlag = response.OvpnStartedWithNoLanCidrsFlag,
                FailureReason = NullIfEmpty(response.FailureReason)
            };
        }

        public async Task<WcfServiceStopResult> StopAsync(int vpnProcessId, BackupChecksum routesBackupChecksum)
        {
            var response = await client.StopAsync(new StopRequest
            {
                VpnProcessId = vpnProcessId,
                RoutesBackupChecksumIpv4 = routesBackupChecksum?.IPv4 ?? string.Empty,
                RoutesBackupChecksumIpv6 = routesBackupChecksum?.IPv6 ?? string.Empty
            }).ResponseAsync.ConfigureAwait(false);
            return new WcfServiceStopResult
            {
                Succeeded = response.Succeeded,
                CrmRestoreRoutesChecksumMismatchV4 = response.CrmRestoreRoutesChecksumMismatchV4,
                CrmRestoreRoutesChecksumMismatchV6 = response.CrmRestoreRoutesChecksumMismatchV6,
                CrmRestoreRoutesMissingFileV4 = response.CrmRestoreRoutesMissingFileV4,
                CrmRestoreRoutesMissingFileV6 = response.CrmRestoreRoutesMissingFileV6,
                CrmRestoreRoutesSkippedV4 = ToRoutes(response.CrmRestoreRoutesSkippedV4),
                CrmRestoreRoutesSkippedV6 = ToRoutes(response.CrmRestoreRoutesSkippedV6)
            };
        }

        public bool IsAlive(int pid)
        {
            // These synchronous calls block the calling thread until the service answers or the
            // call fails.
            return Wait(client.IsAliveAsync(new IsAliveRequest { Pid = pid })).IsAlive;
        }

        public InitCrmResult InitCrm(int ovpnPid, string crmInfo)
        {
            // A null crmInfo is sent as "", since assigning null to a protobuf string field
            // throws.
            var response = Wait(client.InitCrmAsync(new InitCrmRequest { OvpnPid = ovpnPid, CrmInfo = crmInfo ?? string.Empty }));
            return new InitCrmResult
            {
                StatusCode = response.StatusCode,
                ErrorMessage = NullIfEmpty(response.ErrorMessage)
            };
        }

        public ScanRoutingTableResult ScanRoutingTable(int ovpnPid, string crmInfoSha256Checksum, bool backupFixedRoutes, AddressFamily addressFamily)
        {
            var response = Wait(client.ScanRoutingTableAsync(new ScanRoutingTableRequest
            {
                OvpnPid = ovpnPid,
                CrmInfoSha256Checksum = crmInfoSha256Checksum ?? string.Empty,
                BackupFixedRoutes = backupFixedRoutes,
                AddressFamily = addressFamily.ToString()
            }));
            return new ScanRoutingTableResult
            {
                StatusCode = response.StatusCode,
                ErrorMessage = NullIfEmpty(response.ErrorMessage),
                RoutesBackupChecksum = NullIfEmpty(response.RoutesBackupChecksum),
                ConflictRoutes = ToRoutes(response.ConflictRoutes),
                MissedVpnRoutes = ToRoutes(response.MissedVpnRoutes),
                SkippedBackupRoutes = ToRoutes(response.SkippedBackupRoutes)
            };
        }

        public ValidateRouteChangeResult ValidateRouteChange(RouteInfo routeInfo, string action, string crmInfoSha256Checksum, int ovpnPid)
        {
            var response = Wait(client.ValidateRouteChangeAsync(new ValidateRouteChangeRequest
            {
                Action = action,
                RouteInfo = routeInfo.ToGrpcRouteInfo(),
                OvpnPid = ovpnPid,
                CrmInfoSha256Checksum = crmInfoSha256Checksum ?? string.Empty
            }));
            return new ValidateRouteChangeResult
            {
                StatusCode = response.StatusCode,
                IsRouteChangeValid = response.IsRouteChangeValid,
                RouteChangeResponse = NullIfEmpty(response.RouteChangeResponse),
                ErrorMessage = NullIfEmpty(response.ErrorMessage)
            };
        }

        public async Task<bool> KillAllVpnAsync()
        {
            var response = await client.KillAllVpnAsync(new KillAllVpnRequest()).ResponseAsync.ConfigureAwait(false);
            // Only the Succeeded flag is returned; the rest of the response, if any, is dropped.
            return response.Succeeded;
        }

        public void Dispose()
        {
            // The channel owns the HTTP handler and its pipes, so this ends every connection the
            // client opened.
            channel.Dispose();
        }

        private static T Wait<T>(Grpc.Core.AsyncUnaryCall<T> call)
        {
            // The using disposes the call after the response arrives or fails. GetResult rethrows
            // the RpcException itself rather than an AggregateException.
            using (call)
            {
                return call.ResponseAsync.ConfigureAwait(false).GetAwaiter().GetResult();
            }
        }

        private static List<RouteInfo> ToRoutes(RepeatedField<Ovpn.RouteInfo> routes)
        {
            // An empty repeated field gives an empty list, never null.
            return routes.Select(route => route.FromGrpcRouteInfo()).ToList();
        }

        private static string NullIfEmpty(string value)
        {
            // Both null and "" become null, so callers only need to test for null.
            return string.IsNullOrEmpty(value) ? null : value;
        }
    }
}
