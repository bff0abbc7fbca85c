// Stand-in for the framework's Marshal under Mono: it hands every call to
// System.Runtime.InteropServices.Marshal, except that ReleaseComObject accepts the managed
// shell link (ShellLink.cs), and it adds SetLastWin32Error, which the framework keeps internal,
// for the managed Native (stubs/win/Native.cs).
using System;
using System.Reflection;
using M = System.Runtime.InteropServices.Marshal;

namespace AdminIN
{
    internal static class Marshal
    {
        // Sets what GetLastWin32Error returns on this thread, as a failing Win32 call would.
        private static readonly Action<int> SetLastError = (Action<int>)Delegate.CreateDelegate(typeof(Action<int>),
            typeof(M).GetMethod("SetLastWin32Error", BindingFlags.NonPublic | BindingFlags.Static, null, new Type[] { typeof(int) }, null));

        public static void SetLastWin32Error(int error) { SetLastError(error); }
        public static int GetLastWin32Error() { return M.GetLastWin32Error(); }

        // A managed stand-in holds no COM reference, so there is nothing to release.
        public static int ReleaseComObject(object o)
        {
            if (!M.IsComObject(o)) return 0;
            return M.ReleaseComObject(o);
        }

        public static int SizeOf(Type t) { return M.SizeOf(t); }

        public static IntPtr AllocHGlobal(int cb) { return M.AllocHGlobal(cb); }
        public static void FreeHGlobal(IntPtr hglobal) { M.FreeHGlobal(hglobal); }

        public static byte ReadByte(IntPtr ptr, int ofs) { return M.ReadByte(ptr, ofs); }
        public static int ReadInt32(IntPtr ptr, int ofs) { return M.ReadInt32(ptr, ofs); }
        public static IntPtr ReadIntPtr(IntPtr ptr, int ofs) { return M.ReadIntPtr(ptr, ofs); }

        public static void WriteByte(IntPtr ptr, int ofs, byte val) { M.WriteByte(ptr, ofs, val); }
        public static void WriteInt32(IntPtr ptr, int ofs, int val) { M.WriteInt32(ptr, ofs, val); }
        public static void WriteInt64(IntPtr ptr, int ofs, long val) { M.WriteInt64(ptr, ofs, val); }
        public static void WriteIntPtr(IntPtr ptr, int ofs, IntPtr val) { M.WriteIntPtr(ptr, ofs, val); }

        public static void Copy(byte[] source, int startIndex, IntPtr destination, int length) { M.Copy(source, startIndex, destination, length); }

        public static void StructureToPtr(object structure, IntPtr ptr, bool fDeleteOld) { M.StructureToPtr(structure, ptr, fDeleteOld); }
        public static object PtrToStructure(IntPtr ptr, Type structureType) { return M.PtrToStructure(ptr, structureType); }

        public static string PtrToStringUni(IntPtr ptr, int len) { return M.PtrToStringUni(ptr, len); }
        public static IntPtr StringToHGlobalUni(string s) { return M.StringToHGlobalUni(s); }
    }
}
