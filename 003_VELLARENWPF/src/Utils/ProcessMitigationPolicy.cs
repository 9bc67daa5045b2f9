/*
 * Applies two Windows process mitigation policies to the running process through
 * SetProcessMitigationPolicy: first the extension point disable policy, then the image load
 * policy. Each is set independently with its own flag structure. A failure is logged with the
 * Win32 error code and stops neither the other policy nor the application.
 */
using VELLAREN.Core;
using VELLAREN.Core.Logging;
using System;
using System.Runtime.InteropServices;

namespace VELLAREN.WPF.Utils
{
    public static class ProcessMitigationPolicy
    {
        /// <summary>
        /// Two overloads of the same kernel32 entry point, one per structure type, let each policy
        /// struct be passed by reference; SetLastError lets Marshal.GetLastWin32Error read the
        /// failure code.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetProcessMitigationPolicy(
            int mitigationPolicy,
            ref PROCESS_MITIGATION_EXTENSION_POINT_DISABLE_POLICY lpBuffer,
            int dwLength);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetProcessMitigationPolicy(
            int mitigationPolicy,
            ref PROCESS_MITIGATION_IMAGE_LOAD_POLICY lpBuffer,
            int dwLength);

        // Policy constants
        private const int ProcessExtensionPointDisablePolicy = 6;

        private const int ProcessImageLoadPolicy = 10;

        // Policy structures
        private struct PROCESS_MITIGATION_EXTENSION_POINT_DISABLE_POLICY
        {
            public uint Flags;
        }

        private struct PROCESS_MITIGATION_IMAGE_LOAD_POLICY
        {
            public uint Flags;
        }

        public static void Apply()
        {
            ApplyExtensionPointDisablePolicy();
            ApplyImageLoadPolicy();
        }

        private static void ApplyExtensionPointDisablePolicy()
        {
            var policy = new PROCESS_MITIGATION_EXTENSION_POINT_DISABLE_POLICY { Flags = 1 };

            // The length argument is the struct size, 4 bytes for its single uint, which the
            // function checks together with the policy number when reading the buffer.
            var result = SetProcessMitigationPolicy(
                ProcessExtensionPointDisablePolicy,
                ref policy,
                Marshal.SizeOf(policy));

            if (!result)
            {
                Log.Warning($"Failed to set ExtensionPointDisablePolicy. Error: {Marshal.GetLastWin32Error()}");
                return;
            }

            Log.Debug("ExtensionPointDisablePolicy applied successfully");
        }

        private static void ApplyImageLoadPolicy()
        {
            var policy = new PROCESS_MITIGATION_IMAGE_LOAD_POLICY
            {
                Flags = 7
            };

            var result = SetProcessMitigationPolicy(ProcessImageLoadPolicy, ref policy, Marshal.SizeOf(policy));

            if (!result)
            {
                Log.Warning($"Failed to set ImageLoadPolicy. Error: {Marshal.GetLastWin32Error()}");
                return;
            }

            Log.Debug("ImageLoadPolicy applied successfully");
        }
    }
}
