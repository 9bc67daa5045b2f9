/*
 * Does the service side of route monitoring. InitCrm stores the client's serialized CrmInfo as
 * connection-info-<pid> in the state folder. Every scan and validation reads that file back and
 * accepts it only if its SHA-256 equals the checksum the client sends. Both compare the routing
 * table with the VPN routes derived from the info, leave routes on other monitored connections'
 * interfaces alone, and check the OpenVPN process and interface before changing anything. Deleted
 * routes are added to routes-backup-<pid>-<family>, and RestoreRoutes adds them back when the VPN
 * stops. operationLock lets only one scan, validation or restore of an instance run at a time.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using VELLAREN.Core.DataModels;
using VELLAREN.Core.Logging;
using VELLAREN.Core.Utils;

namespace VELLAREN.Core.Crm
{
    /// <summary>
    /// The CRM work of the privileged service (root on Linux, the Windows service): keeps each
    /// connection's CRM info as a connection-info file in its own folder, scans the routing table
    /// for routes that conflict with the VPN's or are missing and fixes them, validates single
    /// route changes, backs up the routes it deletes and restores them when the VPN stops.
    /// The platform classes read and change the routing table.
    /// </summary>
    public abstract class CrmPrivilegedOperations
    {
        /// <summary>
        /// Holds the connection-info and routes-backup files of every connection this service
        /// monitors.
        /// </summary>
        private readonly string stateFolder;
        /// <summary>
        /// Keeps the backup files and the route changes of one operation from interleaving with
        /// another's.
        /// </summary>
        private readonly object operationLock = new object();

        protected CrmPrivilegedOperations(string stateFolder)
        {
            this.stateFolder = stateFolder;
        }

        /// <summary>
        /// In a scan a throw gives FAILED_TO_READ_ROUTING_TABLE. In a validation it gives
        /// FAILED_TO_FIX_CONFLICTING_ROUTE.
        /// </summary>
        protected abstract List<RouteInfo> GetSystemRoutes(AddressFamily addressFamily);

        /// <summary>
        /// A throw stops a scan at that route. Routes deleted before it stay deleted, and they are
        /// already backed up.
        /// </summary>
        protected abstract void DeleteRoute(RouteInfo route);

        /// <summary>Adds a VPN route back; throws NetworkInterfaceDoesNotExists when its interface is gone.</summary>
        protected abstract void AddVpnRoute(RouteInfo route);

        /// <summary>Adds a backed-up route back as it was; false when it could not be added.</summary>
        protected abstract bool RestoreRoute(RouteInfo route);

        /// <summary>
        /// A delete action is checked against the VPN routes, as a VPN route going missing. Any
        /// other action is checked for a conflict.
        /// </summary>
        protected abstract bool IsDeleteAction(string action);

        /// <summary>How the routes of the routing table name the interface.</summary>
        protected virtual string RouteInterfaceId(NetworkInterface networkInterface, int interfaceIndex)
        {
            // Must match the NetworkInterfaceId strings that GetSystemRoutes produces, because
            // IsConflictingRoute, ContainsRoute and the other-interface filter compare them as
            // plain strings.
            return networkInterface.Name;
        }

        /// <summary>Whether the connection's OpenVPN process still runs.</summary>
        protected virtual bool IsOvpnProcessRunning(int ovpnPid)
        {
            try
            {
                // Process.GetProcessById throws ArgumentException when no process with that id
                // runs. The Process object is only disposed.
                using var process = Process.GetProcessById(ovpnPid);
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        /// <summary>Limits a CRM file just written to the service's own account.</summary>
        protected virtual void ProtectFile(string path)
        {
        }

        /// <summary>What ValidateRouteChange answers when it deleted a conflicting route or added a VPN route back.</summary>
        protected virtual string RouteChangeFixResponse(bool deletedConflictingRoute, RouteInfo route)
        {
            // The default text used for both kinds of fix.
            return deletedConflictingRoute ? $"Deleted the conflicting route {route}" : $"Added the VPN route {route} back";
        }

        /// <summary>
        /// For example, pid 1234 gives "connection-info-1234". OtherVpnInterfaceIds finds every
        /// connection by this prefix.
        /// </summary>
        public string ConnectionInfoFilePath(int ovpnPid) => Path.Combine(stateFolder, $"connection-info-{ovpnPid}");

        /// <summary>
        /// For example, pid 1234 and IPv4 give "routes-backup-1234-IPv4", one backup per connection
        /// and family.
        /// </summary>
        public string RoutesBackupFilePath(int ovpnPid, AddressFamily addressFamily) => Path.Combine(stateFolder, $"routes-backup-{ovpnPid}-{addressFamily}");

        public InitCrmResult InitCrm(int ovpnPid, string crmInfo)
        {
            try
            {
                // Overwrites any earlier file for the same pid.
                CreateConnectionInfoFile(ovpnPid, crmInfo);
                return new InitCrmResult { StatusCode = InitCrmResult.SUCCESS };
            }
            catch (ConnectionInfoFileCreateFailedException e)
            {
                // A file failure gets its own status. Any other failure is logged and reported as
                // FAILED.
                return new InitCrmResult { StatusCode = InitCrmResult.FAILED_TO_CREATE_CONNECTION_INFO_FILE, ErrorMessage = e.Message };
            }
            catch (Exception e)
            {
                Log.Error("InitCrm failed", e);
                return new InitCrmResult { StatusCode = InitCrmResult.FAILED, ErrorMessage = e.Message };
            }
        }

        public ScanRoutingTableResult ScanRoutingTable(int ovpnPid, string crmInfoSha256Checksum, bool backupFixedRoutes, AddressFamily addressFamily)
        {
            lock (operationLock)
            {
                return Scan(ovpnPid, crmInfoSha256Checksum, backupFixedRoutes, addressFamily);
            }
        }

        public ValidateRouteChangeResult ValidateRouteChange(RouteInfo route, string action, string crmInfoSha256Checksum, int ovpnPid)
        {
            lock (operationLock)
            {
                return Validate(route, action, crmInfoSha256Checksum, ovpnPid);
            }
        }

        private ScanRoutingTableResult Scan(int ovpnPid, string crmInfoSha256Checksum, bool backupFixedRoutes, AddressFamily addressFamily)
        {
            var result = new ScanRoutingTableResult();
            try
            {
                if (backupFixedRoutes)
                {
                    // With an empty list nothing is written, so the result still carries the
                    // checksum of the existing backup, or null, even when the scan fixes nothing.
                    result.RoutesBackupChecksum = BackupRoutes(ovpnPid, addressFamily, new List<RouteInfo>(), out _);
                }

                // Throws for a missing, unreadable, mismatched or unparsable file. The outer catch
                // turns this into that file's status code.
                var crmInfo = ReadConnectionInfoFile(ovpnPid, crmInfoSha256Checksum);
                List<RouteInfo> routes;
                try
                {
                    routes = GetSystemRoutes(addressFamily);
                }
                catch (Exception e)
                {
                    return Fail(result, ScanRoutingTableResult.FAILED_TO_READ_ROUTING_TABLE, e);
                }

                // Null when the interface is not found. The VPN routes then carry a null interface
                // id.
                var interfaceId = FindInterface(crmInfo, out _)?.Id;
                var vpnRoutes = crmInfo.GetVpnRoutes(addressFamily, interfaceId);
                var otherVpnInterfaces = OtherVpnInterfaceIds(ovpnPid);
                // A route conflicts only if it is not on another monitored VPN's interface and
                // IsConflictingRoute holds for it.
                result.ConflictRoutes = routes.Where(r => !otherVpnInterfaces.Contains(r.NetworkInterfaceId) && crmInfo.IsConflictingRoute(r, vpnRoutes, interfaceId)).ToList();
                // A VPN route is missing when no table route on the VPN interface has its network
                // and mask.
                result.MissedVpnRoutes = vpnRoutes.Where(v => !CrmInfo.ContainsRoute(routes, v)).ToList();
                Log.Debug($"Scan found {result.ConflictRoutes.Count} conflicting and {result.MissedVpnRoutes.Count} missing VPN route(s)".Prepend(addressFamily));

                // When there is nothing to fix, success is returned without checking the process
                // or the interface.
                if (result.ConflictRoutes.Count == 0 && result.MissedVpnRoutes.Count == 0)
                {
                    return result;
                }

                // No route is touched unless the OpenVPN process runs and its interface exists
                // with the pushed address.
                var targetStatus = CheckTarget(ovpnPid, crmInfo, addressFamily, out var targetError);
                if (targetStatus != ScanRoutingTableResult.SUCCESS)
                {
                    result.StatusCode = targetStatus;
                    result.ErrorMessage = targetError;
                    return result;
                }

                if (backupFixedRoutes && result.ConflictRoutes.Count > 0)
                {
                    // The backup is written before any deletion, so each deleted route is already
                    // recorded. This checksum replaces the one set earlier in the scan.
                    result.RoutesBackupChecksum = BackupRoutes(ovpnPid, addressFamily, result.ConflictRoutes, out var skipped);
                    result.SkippedBackupRoutes = skipped;
                }

                foreach (var route in result.ConflictRoutes)
                {
                    try
                    {
                        DeleteRoute(route);
                    }
                    catch (Exception e)
                    {
                        return Fail(result, ScanRoutingTableResult.FAILED_TO_FIX_CONFLICTING_ROUTE, e);
                    }
                }

                // Missing VPN routes are added only after every conflicting route was deleted.
                foreach (var route in result.MissedVpnRoutes)
                {
                    try
                    {
                        AddVpnRoute(route);
                    }
                    catch (NetworkInterfaceDoesNotExists e)
                    {
                        return Fail(result, ScanRoutingTableResult.TARGET_OVPN_INTERFACE_DOES_NOT_EXIST, e);
                    }
                    catch (Exception e)
                    {
                        return Fail(result, ScanRoutingTableResult.FAILED_TO_ADD_VPN_ROUTE, e);
                    }
                }

                return result;
            }
            catch (Exception e)
            {
                // Connection-info failures keep their own codes. Anything else is FAILED.
                return Fail(result, ConnectionInfoFileStatus(e) ?? ScanRoutingTableResult.FAILED, e);
            }
        }

        private ValidateRouteChangeResult Validate(RouteInfo route, string action, string crmInfoSha256Checksum, int ovpnPid)
        {
            // A change counts as valid unless it is found to remove a VPN route or to add a
            // conflicting one.
            var result = new ValidateRouteChangeResult { IsRouteChangeValid = true };
            try
            {
                var crmInfo = ReadConnectionInfoFile(ovpnPid, crmInfoSha256Checksum);
                var addressFamily = route.AddressFamily;
                var interfaceId = FindInterface(crmInfo, out _)?.Id;
                var vpnRoutes = crmInfo.GetVpnRoutes(addressFamily, interfaceId);
                // The route counts as a VPN route when it has the same network, mask and interface
                // id as one of them.
                var deletedVpnRoute = IsDeleteAction(action) ? vpnRoutes.FirstOrDefault(v => CrmInfo.ContainsRoute(new[] { route }, v)) : null;
                var conflicting = !IsDeleteAction(action) && !OtherVpnInterfaceIds(ovpnPid).Contains(route.NetworkInterfaceId)
                                  && crmInfo.IsConflictingRoute(route, vpnRoutes, interfaceId);
                if (deletedVpnRoute == null && !conflicting)
                {
                    result.RouteChangeResponse = "The route change doesn't conflict with the VPN routes";
                    return result;
                }

                // Stays invalid even when the target check or the fix below fails.
                result.IsRouteChangeValid = false;
                var targetStatus = CheckTarget(ovpnPid, crmInfo, addressFamily, out var targetError);
                if (targetStatus != ValidateRouteChangeResult.SUCCESS)
                {
                    result.StatusCode = targetStatus;
                    result.ErrorMessage = targetError;
                    return result;
                }

                try
                {
                    if (conflicting)
                    {
                        // The table's own entry carries what restores the route later.
                        var tableRoute = GetSystemRoutes(addressFamily).FirstOrDefault(r => r.Equals(route));
                        // The route may already be gone from the table, and then there is nothing
                        // to back up or delete.
                        if (tableRoute != null)
                        {
                            // Backed up before deletion, so RestoreRoutes can add it back when the
                            // VPN stops.
                            BackupRoutes(ovpnPid, addressFamily, new List<RouteInfo> { tableRoute }, out _);
                            DeleteRoute(tableRoute);
                        }

                        result.RouteChangeResponse = tableRoute != null ? RouteChangeFixResponse(true, route) : $"The conflicting route {route} is gone already";
                    }
                    else
                    {
                        // Reached only for a delete action that removed a VPN route, so
                        // deletedVpnRoute is set here.
                        AddVpnRoute(deletedVpnRoute);
                        result.RouteChangeResponse = RouteChangeFixResponse(false, deletedVpnRoute);
                    }
                }
                catch (NetworkInterfaceDoesNotExists e)
                {
                    result.StatusCode = ValidateRouteChangeResult.TARGET_OVPN_INTERFACE_DOES_NOT_EXIST;
                    result.ErrorMessage = e.Message;
                }
                catch (Exception e)
                {
                    Log.Error("Could not fix the route change", e);
                    result.StatusCode = ValidateRouteChangeResult.FAILED_TO_FIX_CONFLICTING_ROUTE;
                    result.ErrorMessage = e.Message;
                }

                return result;
            }
            catch (Exception e)
            {
                Log.Error("ValidateRouteChange failed", e);
                // Connection-info failures use the status constants of ScanRoutingTableResult, the
                // same values as for a scan.
                result.StatusCode = ConnectionInfoFileStatus(e) ?? ValidateRouteChangeResult.FAILED;
                result.ErrorMessage = e.Message;
                return result;
            }
        }

        /// <summary>
        /// When the VPN has stopped: adds the backed-up routes of each family back, if their backup
        /// still has the checksum the client was given, and removes the connection's CRM files (a backup
        /// only when its checksum was given).
        /// </summary>
        public void RestoreRoutes(int ovpnPid, string routesBackupChecksumV4, string routesBackupChecksumV6, GtkServiceStopResult stopResult)
        {
            lock (operationLock)
            {
                Restore(ovpnPid, routesBackupChecksumV4, routesBackupChecksumV6, stopResult);
            }
        }

        private void Restore(int ovpnPid, string routesBackupChecksumV4, string routesBackupChecksumV6, GtkServiceStopResult stopResult)
        {
            // Pairs each family with the checksum the client holds for its backup.
            foreach (var (addressFamily, checksum) in new[] { (AddressFamily.IPv4, routesBackupChecksumV4), (AddressFamily.IPv6, routesBackupChecksumV6) })
            {
                var path = RoutesBackupFilePath(ovpnPid, addressFamily);
                bool missingFile = false, checksumMismatch = false;
                var skipped = new List<RouteInfo>();
                // Without a checksum, no route is restored, the flags stay false and the backup
                // file is kept.
                if (!string.IsNullOrEmpty(checksum))
                {
                    // The backup only grows: the client's checksum may be that of an earlier part of it.
                    var routes = ReadRoutesBackup(path, out var checksums);
                    // Separates a missing file from a checksum mismatch in the stop result. For
                    // example, routes A, B and C give checksums c1, c2 and c3, and a client
                    // holding c2 still matches, so all three routes are restored.
                    missingFile = routes == null;
                    checksumMismatch = !missingFile && !checksums.Contains(checksum);
                    if (!missingFile && !checksumMismatch)
                    {
                        // Each route is tried. Those RestoreRoute reports as not added go to the
                        // skipped list of the stop result.
                        skipped.AddRange(routes.Where(route => !RestoreRoute(route)));
                        Log.Information($"Restored {routes.Count - skipped.Count} of {routes.Count} backed-up route(s)".Prepend(addressFamily));
                    }

                    // Deleted even after a mismatch, so the file does not outlive the connection.
                    DeleteFile(path);
                }

                // Writes the flags and the skipped list, empty when nothing was tried, into the
                // fields of that family.
                addressFamily.Map(
                    () => { stopResult.CrmRestoreRoutesMissingFileV4 = missingFile; stopResult.CrmRestoreRoutesChecksumMismatchV4 = checksumMismatch; stopResult.CrmRestoreRoutesSkippedV4 = skipped; },
                    () => { stopResult.CrmRestoreRoutesMissingFileV6 = missingFile; stopResult.CrmRestoreRoutesChecksumMismatchV6 = checksumMismatch; stopResult.CrmRestoreRoutesSkippedV6 = skipped; });
            }

            // The connection info goes last, after both families' backups.
            DeleteFile(ConnectionInfoFilePath(ovpnPid));
        }

        private static void DeleteFile(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// The routes of a backup file, null when there is no file, and the checksums RoutesBackupWriter
        /// gives its first route, first two routes, ..., all routes.
        /// </summary>
        public static List<RouteInfo> ReadRoutesBackup(string path, out List<string> checksums)
        {
            // Left empty when there is no file.
            checksums = new List<string>();
            if (!File.Exists(path))
            {
                return null;
            }

            var lines = File.ReadAllLines(path);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            foreach (var line in lines)
            {
                // Each line is hashed with a newline after it. GetCurrentHash does not reset the
                // hash, so the i-th checksum covers the first i lines.
                hash.AppendData(Encoding.UTF8.GetBytes(line + Environment.NewLine));
                checksums.Add(Convert.ToHexString(hash.GetCurrentHash()).ToLowerInvariant());
            }

            // Each line holds one route as JSON.
            return lines.Select(JsonConvert.DeserializeObject<RouteInfo>).ToList();
        }

        private void CreateConnectionInfoFile(int ovpnPid, string crmInfo)
        {
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    // Windows takes no Unix mode. Elsewhere a folder this call creates is
                    // readable, writable and searchable by its owner only.
                    Directory.CreateDirectory(stateFolder);
                }
                else
                {
                    Directory.CreateDirectory(stateFolder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                }

                File.WriteAllText(ConnectionInfoFilePath(ovpnPid), crmInfo);
                ProtectFile(ConnectionInfoFilePath(ovpnPid));
            }
            catch (Exception e)
            {
                // Any failure, from the folder, the write or ProtectFile, becomes the exception
                // that InitCrm turns into its own status.
                throw new ConnectionInfoFileCreateFailedException($"Could not create the connection info file: {e.Message}");
            }
        }

        private CrmInfo ReadConnectionInfoFile(int ovpnPid, string expectedChecksum)
        {
            var path = ConnectionInfoFilePath(ovpnPid);
            if (!File.Exists(path))
            {
                throw new ConnectionInfoFileMissingException($"No connection info file for process {ovpnPid}");
            }

            string content;
            try
            {
                content = File.ReadAllText(path);
            }
            catch (Exception e)
            {
                throw new ConnectionInfoFileReadException($"Could not read the connection info file: {e.Message}");
            }

            // The hash covers the exact file text, so it matches only the exact text whose
            // checksum the client sends.
            if (CrmInfo.Sha256Hex(content) != expectedChecksum)
            {
                throw new ConnectionInfoFileChecksumValidationException("The connection info file doesn't match the client's checksum");
            }

            return CrmInfo.Deserialize(content);
        }

        /// <summary>Status code shared by scan and validate for a connection-info file failure.</summary>
        private static int? ConnectionInfoFileStatus(Exception e)
        {
            // Null for any other exception, so the caller falls back to FAILED.
            return e switch
            {
                ConnectionInfoFileMissingException => ScanRoutingTableResult.FAILED_TO_READ_CONNECTION_INFO_FILE_MISSING,
                ConnectionInfoFileReadException => ScanRoutingTableResult.FAILED_TO_READ_CONNECTION_INFO_FILE,
                ConnectionInfoFileChecksumValidationException => ScanRoutingTableResult.CHECKSUM_VALIDATION_FAILED,
                ConnectionInfoFileParseFailedException => ScanRoutingTableResult.FAILED_TO_PARSE_CONNECTION_INFO_FILE,
                _ => null
            };
        }

        private static ScanRoutingTableResult Fail(ScanRoutingTableResult result, int statusCode, Exception e)
        {
            Log.Error($"ScanRoutingTable failed with status {statusCode}", e);
            result.StatusCode = statusCode;
            result.ErrorMessage = e.Message;
            return result;
        }

        private (NetworkInterface Interface, string Id)? FindInterface(CrmInfo crmInfo, out int index)
        {
            // With no interface id, -1 is used, and CheckTarget reports that number.
            index = crmInfo.VpnNetworkInterfaceId ?? -1;
            // Copied because an out parameter cannot be used inside a lambda.
            var interfaceIndex = index;
            var networkInterface = NetworkUtils.GetAllNetworkInterfaces().FirstOrDefault(i =>
            {
                var properties = i.GetIPProperties();
                // The interface matches if its IPv4 or its IPv6 index equals the pushed id.
                return (i.Supports(NetworkInterfaceComponent.IPv4) && properties.GetIPv4Properties()?.Index == interfaceIndex)
                       || (i.Supports(NetworkInterfaceComponent.IPv6) && properties.GetIPv6Properties()?.Index == interfaceIndex);
            });
            // Returns the interface together with the id that the routes use for it.
            return networkInterface == null ? null : (networkInterface, RouteInterfaceId(networkInterface, interfaceIndex));
        }

        /// <summary>The interfaces of the other connections this service monitors: their routes are VPN routes too.</summary>
        private HashSet<string> OtherVpnInterfaceIds(int ovpnPid)
        {
            var ids = new HashSet<string>();
            // Without a state folder there are no other connections, so the set is empty.
            foreach (var path in Directory.Exists(stateFolder) ? Directory.GetFiles(stateFolder, "connection-info-*") : Array.Empty<string>())
            {
                try
                {
                    // This connection's own file is skipped. A file whose interface is not found
                    // adds nothing.
                    var id = path != ConnectionInfoFilePath(ovpnPid) ? FindInterface(CrmInfo.Deserialize(File.ReadAllText(path)), out _)?.Id : null;
                    if (id != null)
                    {
                        ids.Add(id);
                    }
                }
                catch (Exception e)
                {
                    // A bad file of another connection is skipped so that it does not make this
                    // scan fail.
                    Log.Warning($"Skipping the connection info file {path}: {e.Message}");
                }
            }

            return ids;
        }

        /// <summary>
        /// Before changing routes: the connection's OpenVPN process runs and its interface exists
        /// with the pushed address. The codes are the same for scan and validate.
        /// </summary>
        private int CheckTarget(int ovpnPid, CrmInfo crmInfo, AddressFamily addressFamily, out string error)
        {
            error = null;
            if (!IsOvpnProcessRunning(ovpnPid))
            {
                error = $"OpenVPN process {ovpnPid} doesn't exist";
                // Checked first: without the process, its interface is not looked up.
                return ScanRoutingTableResult.TARGET_OVPN_PROCESS_DOES_NOT_EXIST_BUT_CRM_PROCESS_DOES;
            }

            var found = FindInterface(crmInfo, out var index);
            if (found == null)
            {
                error = $"VPN network interface {index} doesn't exist";
                return ScanRoutingTableResult.TARGET_OVPN_INTERFACE_DOES_NOT_EXIST;
            }

            var expected = crmInfo.GetInterfaceAddress(addressFamily);
            if (expected != null && !found.Value.Interface.GetIPProperties().UnicastAddresses.Any(a => a.Address.Equals(IPAddress.Parse(expected))))
            {
                error = $"VPN network interface {found.Value.Id} doesn't have the address {expected}";
                return ScanRoutingTableResult.TARGET_OVPN_INTERFACE_IP_MISMATCH;
            }

            return ScanRoutingTableResult.SUCCESS;
        }

        /// <summary>
        /// Adds routes to the connection's backup of the family (the backup keeps all the routes
        /// deleted so far) and returns the backup's checksum, null when nothing is backed up.
        /// </summary>
        private string BackupRoutes(int ovpnPid, AddressFamily addressFamily, List<RouteInfo> routes, out List<RouteInfo> skipped)
        {
            var path = RoutesBackupFilePath(ovpnPid, addressFamily);
            // No file means an empty backup with no checksum.
            var backedUp = ReadRoutesBackup(path, out var checksums) ?? new List<RouteInfo>();
            var checksum = checksums.LastOrDefault();
            skipped = new List<RouteInfo>();
            // With nothing to add, the file stays as it is and its latest checksum, possibly null,
            // is returned.
            if (routes.Count == 0)
            {
                return checksum;
            }

            var newPath = path + ".new";
            RoutesBackupResult backupResult;
            using (var writer = new RoutesBackupWriter(newPath))
            {
                // The whole backup is rewritten, the old routes first and the new ones after them,
                // so earlier checksums remain prefixes of the new file.
                foreach (var route in backedUp.Concat(routes))
                {
                    writer.AddRoute(route);
                }

                backupResult = writer.CompleteWrite();
            }

            skipped = backupResult.RoutesSkipped;
            // With no checksum from the writer, the existing backup and its checksum are kept.
            if (backupResult.Checksum == null)
            {
                return checksum;
            }

            // The new file replaces the backup only once it is complete, so the file at path is
            // always the old backup or the full new one.
            File.Move(newPath, path, true);
            ProtectFile(path);
            return backupResult.Checksum;
        }
    }
}
