/*
 * Turns the text a helper daemon prints after starting or stopping the VPN process into result
 * objects, or into exceptions. The start parser first checks the whole output against fixed
 * failure messages. If none match, it reads the output by '\n'-separated line position: the second
 * line is the PID, the third the local network CIDRs and the fourth a flag. The kill parser needs
 * "Kill success." as its first line. An optional second line must split on '|' into exactly three
 * fields: two booleans and a ';'-separated list of JSON route objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VELLAREN.Core.DataModels;
using VELLAREN.Core.Logging;
using VELLAREN.Core.OpenVpn;
using Newtonsoft.Json;

namespace VELLAREN.Core.Utils
{
    public static class MacHelperAppResponseParser
    {
        public static VpnProcessStartResult ParseStartCommandOutput(string startStdout)
        {
            // These are exact, case-sensitive comparisons against the whole output, so any extra
            // whitespace or newline stops a match. "port in use" and "sec code validation failed"
            // each get their own exception type. Every other listed message becomes a generic
            // start failure.
            if (startStdout.Equals("port in use"))
            {
                throw new OvpnPortTakenException(Strings.PortInUseMessage);
            }
            if (startStdout.Equals("log file override failed"))
            {
                throw new OvpnProcessFailedToStartException(Strings.FailedToConnectMessage);
            }
            if (startStdout.Equals("invalid flag"))
            {
                throw new OvpnProcessFailedToStartException(Strings.FailedToConnectMessage);
            }
            if (startStdout.Equals("validation failed"))
            {
                throw new OvpnProcessFailedToStartException(Strings.FailedToConnectMessage);
            }
            if (startStdout.Equals("pid write failed"))
            {
                throw new OvpnProcessFailedToStartException(Strings.FailedToConnectMessage);
            }
            if (startStdout.Equals("disable ip forwarding failed"))
            {
                throw new OvpnProcessFailedToStartException(Strings.FailedToConnectMessage);
            }
            if (startStdout.Equals("openvpn code signing validation failed"))
            {
                throw new OvpnProcessFailedToStartException(Strings.FailedToConnectMessage);
            }
            if (startStdout.Equals("sec code validation failed"))
            {
                throw new OsxSecCodeValidationFailedException("Daemon failed to validate SecCode of helper app");
            }

            var result = new VpnProcessStartResult();
            var processIdsOutput = startStdout.Split('\n');

            // A missing or non-integer second line does not fail the start. The PID instead falls
            // back to the current seconds since epoch.
            if (processIdsOutput.Length > 1 && int.TryParse(processIdsOutput[1].Trim(), out int processId))
            {
                result.VpnProcessId = processId;
            }
            else
            {
                // Unlikely that the daemon will return back a 0 or a negative PID.
                result.VpnProcessId = DateUtils.SecondsSinceEpoch();
                Log.Debug("Did not receive Ovpn PID from daemon. Proceeding connection without it.");
            }

            // The CIDRs are only set when a third line exists, and the flag only when a fourth
            // does. Otherwise both keep the defaults of VpnProcessStartResult.
            if (processIdsOutput.Length > 2)
            {
                Log.Debug("Received local network CIDRs from daemon: " + processIdsOutput[2]);
                result.LocalNetworkCidrsString = processIdsOutput[2].Trim();
                if (processIdsOutput.Length > 3)
                {
                    var ovpnStartedWithNoLanCidrsFlagString = processIdsOutput[3].Trim();
                    Log.Debug("Received ovpnStartedWithNoLanCidrsFlagString from daemon: " + ovpnStartedWithNoLanCidrsFlagString);
                    // Only the exact lowercase "true" counts, so "True" yields false. This differs
                    // from the case-insensitive checks in the kill parser.
                    result.OvpnStartedWithNoLanCidrsFlag = ovpnStartedWithNoLanCidrsFlagString == "true"; 
                }
            }
            else
            {
                Log.Debug("Daemon output does not contain local network CIDRs");
            }

            return result;
        }

        public static VpnProcessStopResult ParseKillCommandOutput(string killStdout)
        {
            // This splits on Environment.NewLine rather than '\n' and drops empty entries, so
            // blank lines never count as the first or second line.
            var killOutput = killStdout.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            if (killOutput.Length == 0 || !killOutput.First().Equals("Kill success."))
            {
                throw new Exception("Kill failed");
            }

            var result = new VpnProcessStopResult { Succeeded = true };
            // A lone success line returns Succeeded with the route-restore fields left at their
            // defaults.
            if (killOutput.Length > 1)
            {
                // Expect something like: 'CrmRestoreRoutesMissingFile|CrmRestoreRoutesChecksumMismatch|serializedRouteInfo;serializedRouteInfo;'
                var splitKillStdout = killOutput[1].Split('|');
                // For example, "false|true|" passes with an empty skipped list, but a line with
                // two or four fields throws even though the first line reported success.
                if (splitKillStdout.Length != 3)
                {
                    Log.Debug("Unexpected result of restore after disconnect: " + killStdout);
                    throw new Exception("Kill failed due to unexpected result of restore after disconnect.");
                }

                // The comparison with "True" ignores case, so "true" and "TRUE" both count. Any
                // other text counts as false.
                result.CrmRestoreRoutesMissingFile = string.Equals(splitKillStdout[0], bool.TrueString, StringComparison.OrdinalIgnoreCase);
                result.CrmRestoreRoutesChecksumMismatch = string.Equals(splitKillStdout[1], bool.TrueString, StringComparison.OrdinalIgnoreCase);
                result.CrmRestoreRoutesSkipped = new List<RouteInfo>();
                try
                {
                    // The filter skips the empty piece left by the trailing ';', so "a;b;" yields
                    // two JSON strings.
                    var serializedSkippedRestoreRoutes = splitKillStdout[2].Split(';').Where(s => !string.IsNullOrEmpty(s));
                    foreach (var serializedRouteInfo in serializedSkippedRestoreRoutes)
                    {
                        var routeInfo = JsonConvert.DeserializeObject<RouteInfo>(serializedRouteInfo);
                        result.CrmRestoreRoutesSkipped.Add(routeInfo);
                    }
                }
                catch (Exception ex)
                {
                    Log.Debug($"Couldn't parse skipped restore routes: {ex}");
                    // Any error while deserializing any route makes the whole kill result a
                    // failure, and the original exception appears only in the debug log.
                    throw new Exception("Kill failed due to couldn't parse skipped restore routes.");
                }
            }

            return result;
        }
    }
}
