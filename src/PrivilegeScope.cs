using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace AdminIN
{
    // Enables privileges of this process's token for a block, and gives back at the end those
    // that were off before. A privilege the token does not hold is simply not enabled.
    internal sealed class PrivilegeScope : IDisposable
    {
        private readonly IntPtr _token;
        private readonly List<long> _enabled = new List<long>();

        private PrivilegeScope(IntPtr token) { _token = token; }

        public static IDisposable Enable(params string[] privileges)
        {
            IntPtr token;
            if (!Native.OpenProcessToken(Native.GetCurrentProcess(),
                    Native.TOKEN_ADJUST_PRIVILEGES | Native.TOKEN_QUERY, out token))
                return new PrivilegeScope(IntPtr.Zero);
            PrivilegeScope scope = new PrivilegeScope(token);
            foreach (string name in privileges)
            {
                long luid;
                if (!Native.LookupPrivilegeValueW(null, name, out luid)) continue;
                Native.TOKEN_PRIVILEGES on = new Native.TOKEN_PRIVILEGES
                    { PrivilegeCount = 1, Luid = luid, Attributes = Native.SE_PRIVILEGE_ENABLED };
                Native.TOKEN_PRIVILEGES before;
                int size;
                // Success with ERROR_NOT_ALL_ASSIGNED means the token lacks it; only what was off
                // and is now on is turned off again.
                if (Native.AdjustTokenPrivileges(token, false, ref on, Marshal.SizeOf(typeof(Native.TOKEN_PRIVILEGES)), out before, out size)
                    && Marshal.GetLastWin32Error() == 0
                    && before.PrivilegeCount == 1 && (before.Attributes & Native.SE_PRIVILEGE_ENABLED) == 0)
                    scope._enabled.Add(luid);
            }
            return scope;
        }

        public void Dispose()
        {
            if (_token == IntPtr.Zero) return;
            foreach (long luid in _enabled)
            {
                Native.TOKEN_PRIVILEGES off = new Native.TOKEN_PRIVILEGES { PrivilegeCount = 1, Luid = luid, Attributes = 0 };
                Native.TOKEN_PRIVILEGES before;
                int size;
                Native.AdjustTokenPrivileges(_token, false, ref off, Marshal.SizeOf(typeof(Native.TOKEN_PRIVILEGES)), out before, out size);
            }
            Native.CloseHandle(_token);
        }
    }
}
