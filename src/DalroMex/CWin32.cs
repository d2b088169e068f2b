using System;
using System.Runtime.InteropServices;

namespace DalroMex
{
    /// <summary>
    /// netapi32 calls, declared as the Win32 API has them. Where the DLL is absent a call throws
    /// DllNotFoundException, which the caller logs.
    /// </summary>
    public static class CWin32
    {
        public enum NetJoinStatus
        {
            NetSetupUnknownStatus = 0,
            NetSetupUnjoined,
            NetSetupWorkgroupName,
            NetSetupDomainName
        }

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int NetGetJoinInformation(string lpServer, out IntPtr lpNameBuffer, out NetJoinStatus BufferType);

        [DllImport("netapi32.dll", SetLastError = true)]
        public static extern int NetApiBufferFree(IntPtr Buffer);
    }
}
