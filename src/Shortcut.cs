/*
 * Writes and reads .lnk files through the COM shell link object, and recognizes 1.0's links to the
 * kept PC from their raw bytes. Create and Read each make a new ShellLink, reach IPersistFile on
 * that same object to save or load, and release it in finally. IsOldKeptPcLink uses no COM and
 * works only on the byte array.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace AdminIN
{
    /// <summary>A .lnk written and read through the COM shell link.</summary>
    internal static partial class Shortcut
    {
        /// <summary>Tells 1.0's links to the kept PC: a shell link header, then \AdminIN-PC somewhere in the file, read as UTF-16 at both byte alignments and as Latin-1.</summary>
        public static bool IsOldKeptPcLink(byte[] data)
        {
            // Null data, or data shorter than LinkHeader plus 2 * 28 bytes, returns false before
            // any decoding.
            if (data == null || data.Length < LinkHeader.Length + 2 * 28) { return false; }
            for (int i = 0; i < LinkHeader.Length; i++) { if (data[i] != LinkHeader[i]) { return false; } }
            string unicode = Encoding.Unicode.GetString(data, 0, data.Length & ~1);
            // The odd pass starts at byte 1 and keeps an even count. For 101 bytes both passes
            // decode 100 bytes. For 100 bytes the even pass decodes 100 and the odd pass 98, so a
            // name stored at either alignment is found.
            string unicodeOdd = Encoding.Unicode.GetString(data, 1, data.Length - 1 & ~1);
            string ansi = Encoding.GetEncoding(28591).GetString(data);
            foreach (string text in new string[] { unicode, unicodeOdd, ansi })
            {
                // Forward slashes become backslashes and case is ignored, so "/adminin-pc" matches
                // too.
                string f = text.Replace('/', '\\');
                if (f.IndexOf(@"\AdminIN-PC", StringComparison.OrdinalIgnoreCase) >= 0) { return true; }
            }
            return false;
        }

        public static void Create(string lnk, string target, string args, string workDir, string description, string icon)
        {
            // Exceptions from any setter or from Save reach the caller. The second Save argument
            // makes the saved file the link's current file.
            IShellLinkW link = (IShellLinkW)new ShellLink();
            try
            {
                link.SetPath(target);
                link.SetArguments(args);
                link.SetWorkingDirectory(workDir);
                link.SetDescription(description);
                link.SetIconLocation(icon, 0);
                ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(lnk, true);
            }
            finally { Marshal.ReleaseComObject(link); }
        }
        public static bool Read(string lnk, out string target, out string args, out string workDir)
        {
            // The outputs start empty, so a failed read returns false with empty strings.
            target = args = workDir = "";
            object link = null;
            try
            {
                link = new ShellLink();
                ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Load(lnk, 0);
                IShellLinkW l = (IShellLinkW)link;
                StringBuilder b = new StringBuilder(1024);
                // Each getter writes into the same 1024-character buffer, which is cleared before
                // reuse.
                l.GetPath(b, b.Capacity, IntPtr.Zero, 4);
                target = b.ToString();
                b.Clear(); l.GetArguments(b, b.Capacity); args = b.ToString();
                b.Clear(); l.GetWorkingDirectory(b, b.Capacity); workDir = b.ToString();
                return true;
            }
            catch (Exception) { return false; }
            finally { if (link != null) { Marshal.ReleaseComObject(link); } }
        }

        /// <summary>
        /// Methods must stay in the interface's vtable order, so unused ones are declared only to
        /// hold their slots. Reordering or removing one would make calls reach the wrong method.
        /// </summary>
        [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellLinkW
        {
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int cch, IntPtr fd, uint flags);
            void GetIDList(out IntPtr pidl); void SetIDList(IntPtr pidl);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int cch);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int cch);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int cch);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
            void GetHotkey(out short hotkey); void SetHotkey(short hotkey);
            void GetShowCmd(out int cmd); void SetShowCmd(int cmd);
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int cch, out int index);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string rel, uint reserved);
            void Resolve(IntPtr hwnd, uint flags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
        }

        private static readonly byte[] LinkHeader = new byte[] {
            0x4C, 0x00, 0x00, 0x00, 0x01, 0x14, 0x02, 0x00, 0x00, 0x00, 0x00, 0x00, 0xC0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46 };
    }
}
