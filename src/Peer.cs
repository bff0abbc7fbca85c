using System;
using System.Text;

namespace AdminIN
{
    internal static class Peer
    {
        // The full path of the image a process runs, or null when it cannot be read.
        public static string ImageOf(uint pid)
        {
            IntPtr h = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED_INFORMATION, false, (int)pid);
            if (h == IntPtr.Zero) return null;
            try
            {
                StringBuilder sb = new StringBuilder(1024);
                int len = sb.Capacity;
                return Native.QueryFullProcessImageNameW(h, 0, sb, ref len) ? sb.ToString() : null;
            }
            catch (Exception) { return null; }
            finally { Native.CloseHandle(h); }
        }
    }
}
