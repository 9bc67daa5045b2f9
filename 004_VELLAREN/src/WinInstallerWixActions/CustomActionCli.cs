/*
 * A console tool that dispatches its first argument to a command in a fixed table and returns that
 * command's integer result as the process exit code. The single command runs openssl.exe
 * fipsinstall from the app's OpenVPN resources folder to write a FIPS module configuration,
 * printing progress and errors to the console.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace VELLAREN.WinInstallerWixActions
{
    internal class CustomActionCli
    {
        static readonly string _appInstallationFolder = Environment.ExpandEnvironmentVariables(@"%ProgramW6432%") + @"\Amazon\BELLATIA VPN Client";
        static readonly string _openVpnResourcesFolder = _appInstallationFolder + @"\Resources\openvpn";

        /// <summary>
        /// Keys are matched case-sensitively by the default string comparer; each value pairs the
        /// handler, whose return becomes the exit code, with its usage text.
        /// </summary>
        static readonly Dictionary<string, (Func<int> Action, string HelpText)> _commands =
            new Dictionary<string, (Func<int> Action, string HelpText)>
            {
                { "generate-fips-config", (GenerateFipsConfiguration, "Generate FIPS configuration") },
            };

        static int Main(string[] args)
        {
            // {0,-20} left-aligns names in a 20-character column, so generate-fips-config, exactly
            // 20 characters long, is followed only by the separating space.
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: InstallerCustomActionCli.exe <command>");
                Console.WriteLine("Commands:");
                foreach (var commandEntry in _commands)
                {
                    Console.WriteLine("  {0,-20} {1}", commandEntry.Key, commandEntry.Value.HelpText);
                }
                // Usage and unknown commands both exit with 1, the same code a failed command can
                // return.
                return 1;
            }

            // Arguments after the first are ignored.
            var command = args[0];
            if (!_commands.TryGetValue(command, out var commandDetails))
            {
                Console.WriteLine("Unknown command: " + command);
                return 1;
            }

            return commandDetails.Action.Invoke();
        }

        /// <summary>
        /// Returns 0 on success, openssl's own nonzero exit code on failure, or 1 when starting or
        /// reading the process throws.
        /// </summary>
        static int GenerateFipsConfiguration()
        {
            Console.WriteLine("Starting generate-fips-config");

            using (var generateFipsConfigProcess = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = _openVpnResourcesFolder + @"\openssl.exe",
                    Arguments = $"fipsinstall -out \"{_openVpnResourcesFolder}\\fipsmodule.cnf\" -module \"{_openVpnResourcesFolder}\\fips.dll\"",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                }
            })
            {
                try
                {
                    Console.WriteLine("Creating Fips module configuration. Running command: " + generateFipsConfigProcess.StartInfo.FileName + " " + generateFipsConfigProcess.StartInfo.Arguments);

                    // OPENSSL_CONF must be set before Start because the child's environment is
                    // fixed at launch; it points openssl at the openssl.cnf in the same resources
                    // folder.
                    generateFipsConfigProcess.StartInfo.EnvironmentVariables["OPENSSL_CONF"] = $"{_openVpnResourcesFolder}\\openssl.cnf";

                    generateFipsConfigProcess.Start();

                    // Stdout is read to its end before stderr, and WaitForExit follows both reads,
                    // so these strings hold all output once the child has closed its streams.
                    string stdout = generateFipsConfigProcess.StandardOutput.ReadToEnd();
                    string stderr = generateFipsConfigProcess.StandardError.ReadToEnd();

                    generateFipsConfigProcess.WaitForExit();

                    if (!string.IsNullOrEmpty(stdout))
                    {
                        Console.WriteLine("openssl.exe stdout: " + stdout);
                    }

                    if (generateFipsConfigProcess.ExitCode != 0)
                    {
                        string errorMessage = $"Failed to generate Fips configuration. Exit code: {generateFipsConfigProcess.ExitCode}";
                        // stderr is printed only on failure; on success it is discarded.
                        if (!string.IsNullOrEmpty(stderr))
                        {
                            errorMessage += " openssl.exe stderr: " + stderr;
                        }
                        Console.WriteLine(errorMessage);

                        return generateFipsConfigProcess.ExitCode;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine($"Unexpected error occurred while creating Fips module configuration: {e}");
                    return 1;
                }
            }

            return 0;
        }
    }
}
