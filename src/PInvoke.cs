/*
 * Declares the native calls the agent uses: a session's user token from wtsapi32, closing a
 * handle, and turning off the registry's cache of predefined keys.
 */
using System;
using System.Runtime.InteropServices;

namespace Torritix.TechHub.Instrumentation.UserSessionAgent
{
    internal static class PInvoke
    {
        internal static class Kernel32
        {
            /// <summary>
            /// Returns false on failure; the token it gives must be released with CloseHandle.
            /// </summary>
            [DllImport("wtsapi32.dll", SetLastError = true)]
            internal static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

            [DllImport("kernel32.dll", SetLastError = true)]
            internal static extern bool CloseHandle(IntPtr handle);
        }

        internal static class Advapi32
        {
            [DllImport("advapi32.dll")]
            internal static extern int RegDisablePredefinedCache();
        }
    }
}
