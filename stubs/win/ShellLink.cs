// Stand-in for the shell's link object (the COM class CLSID_ShellLink) under Mono, where
// creating a [ComImport] class needs ole32.dll: a managed object behind the same IShellLinkW and
// IPersistFile that keeps a link's fields and saves them to a .lnk file, the shell link header
// first (as Shortcut.LinkHeader), then its strings.
using System;
using System.IO;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace AdminIN
{
    internal static partial class Shortcut
    {
        private sealed class ShellLink : IShellLinkW, IPersistFile
        {
            // The ShellLinkHeader of [MS-SHLLINK] is 76 bytes; LinkHeader is its first 20 (size
            // and CLSID). The fields written here sit at these offsets.
            private const int HeaderSize = 76;
            private const int FlagsAt = 20, IconIndexAt = 56, ShowCommandAt = 60;
            private const int SW_SHOWNORMAL = 1;
            // LinkFlags that say which strings follow the header, all in UTF-16.
            private const int HasName = 0x4, HasRelativePath = 0x8, HasWorkingDir = 0x10,
                HasArguments = 0x20, HasIconLocation = 0x40, IsUnicode = 0x80;

            private string _path = "", _args = "", _dir = "", _description = "", _icon = "";
            private int _iconIndex;

            // Values longer than the caller's buffer come back cut short, as the shell's do.
            private static void Put(StringBuilder b, int cch, string value)
            {
                b.Clear();
                b.Append(value.Length < cch ? value : value.Substring(0, Math.Max(0, cch - 1)));
            }

            public void GetPath(StringBuilder file, int cch, IntPtr fd, uint flags)
            {
                // No WIN32_FIND_DATA of the target is kept to fill in.
                if (fd != IntPtr.Zero) throw new NotSupportedException();
                Put(file, cch, _path);
            }
            public void SetPath(string file) { _path = file ?? ""; }

            // Only what the program sets or reads back is kept; the members it never calls throw.
            public void GetIDList(out IntPtr pidl) { throw new NotSupportedException(); }
            public void SetIDList(IntPtr pidl) { throw new NotSupportedException(); }

            public void GetDescription(StringBuilder name, int cch) { throw new NotSupportedException(); }
            public void SetDescription(string name) { _description = name ?? ""; }

            public void GetWorkingDirectory(StringBuilder dir, int cch) { Put(dir, cch, _dir); }
            public void SetWorkingDirectory(string dir) { _dir = dir ?? ""; }

            public void GetArguments(StringBuilder args, int cch) { Put(args, cch, _args); }
            public void SetArguments(string args) { _args = args ?? ""; }

            public void GetHotkey(out short hotkey) { throw new NotSupportedException(); }
            public void SetHotkey(short hotkey) { throw new NotSupportedException(); }

            public void GetShowCmd(out int cmd) { throw new NotSupportedException(); }
            public void SetShowCmd(int cmd) { throw new NotSupportedException(); }

            public void GetIconLocation(StringBuilder path, int cch, out int index) { throw new NotSupportedException(); }
            public void SetIconLocation(string path, int index) { _icon = path ?? ""; _iconIndex = index; }

            public void SetRelativePath(string rel, uint reserved) { throw new NotSupportedException(); }
            public void Resolve(IntPtr hwnd, uint flags) { throw new NotSupportedException(); }

            public void GetClassID(out Guid pClassID) { throw new NotSupportedException(); }
            public int IsDirty() { throw new NotSupportedException(); }
            public void GetCurFile(out string ppszFileName) { throw new NotSupportedException(); }
            public void SaveCompleted(string pszFileName) { throw new NotSupportedException(); }

            // With no ID list or LinkInfo written, the target goes in the relative-path string,
            // where an absolute path stands for itself.
            public void Save(string pszFileName, bool fRemember)
            {
                int flags = IsUnicode;
                string[] strings = new string[] { _description, _path, _dir, _args, _icon };
                int[] bits = new int[] { HasName, HasRelativePath, HasWorkingDir, HasArguments, HasIconLocation };
                for (int i = 0; i < strings.Length; i++) { if (strings[i].Length > 0) flags |= bits[i]; }

                byte[] header = new byte[HeaderSize];
                Array.Copy(LinkHeader, header, LinkHeader.Length);
                BitConverter.GetBytes(flags).CopyTo(header, FlagsAt);
                BitConverter.GetBytes(_iconIndex).CopyTo(header, IconIndexAt);
                BitConverter.GetBytes(SW_SHOWNORMAL).CopyTo(header, ShowCommandAt);

                using (MemoryStream m = new MemoryStream())
                using (BinaryWriter w = new BinaryWriter(m, Encoding.Unicode))
                {
                    w.Write(header);
                    // Each string is its count of UTF-16 units, then the units, no terminator.
                    foreach (string s in strings)
                    {
                        if (s.Length == 0) continue;
                        w.Write(checked((ushort)s.Length));
                        w.Write(Encoding.Unicode.GetBytes(s));
                    }
                    // The empty extra-data block ends the file.
                    w.Write(0);
                    w.Flush();
                    File.WriteAllBytes(pszFileName, m.ToArray());
                }
            }

            public void Load(string pszFileName, int dwMode)
            {
                byte[] data = File.ReadAllBytes(pszFileName);
                if (data.Length < HeaderSize) throw new InvalidDataException(pszFileName + " is not a shell link");
                for (int i = 0; i < LinkHeader.Length; i++)
                {
                    if (data[i] != LinkHeader[i]) throw new InvalidDataException(pszFileName + " is not a shell link");
                }
                int flags = BitConverter.ToInt32(data, FlagsAt);
                using (BinaryReader r = new BinaryReader(new MemoryStream(data, HeaderSize, data.Length - HeaderSize)))
                {
                    _description = (flags & HasName) != 0 ? Text(r) : "";
                    _path = (flags & HasRelativePath) != 0 ? Text(r) : "";
                    _dir = (flags & HasWorkingDir) != 0 ? Text(r) : "";
                    _args = (flags & HasArguments) != 0 ? Text(r) : "";
                    _icon = (flags & HasIconLocation) != 0 ? Text(r) : "";
                }
            }

            private static string Text(BinaryReader r)
            {
                int count = r.ReadUInt16();
                byte[] units = r.ReadBytes(count * 2);
                if (units.Length != count * 2) throw new EndOfStreamException();
                return Encoding.Unicode.GetString(units);
            }
        }
    }
}
