using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32.SafeHandles;

namespace AdminIN
{
    // The folder AdminIN works in while it runs. The engine scripts are extracted
    // here from resources, hash-checked, and held open until it ends.
    //
    // Elevated, under ProgramData, every level on the way is checked through its
    // handle: it must be a real folder with no reparse flag, owned by SYSTEM or by
    // the Administrators group. A level owned by anyone else is renamed aside and a
    // new, locked one is made in its place. Each checked level is locked and a
    // handle on it is held until the folder is released.
    // Outside ProgramData the folder is made and used as it is.
    internal sealed class WorkFolder : IDisposable
    {
        // SYSTEM and the Administrators group: nothing a standard account can make in
        // ProgramData.
        private static readonly SecurityIdentifier SystemSid =
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        private static readonly SecurityIdentifier AdminsSid =
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);

        // Enabled while folders are checked, taken over and removed.
        private static readonly string[] FolderPrivileges =
            { "SeTakeOwnershipPrivilege", "SeRestorePrivilege", "SeBackupPrivilege" };

        // Names AdminIN puts in the folder; any left from an earlier run are removed
        // before the scripts are extracted again.
        private static readonly string[] Leftovers = { "agent.ps1", "snapshot.ps1", "jobs", "incoming" };

        // The copy of the program itself, left by HostExe and removed with the rest.
        public const string ProgramName = "AdminIN.exe";
        // SYNCHRONIZE | DELETE | FILE_WRITE_ATTRIBUTES | FILE_READ_ATTRIBUTES | FILE_LIST_DIRECTORY
        private const uint RelativeDeleteAccess = 0x00110181;

        private bool _ready;

        private struct Entry
        {
            public string Name;
            public uint Attributes;
            public bool IsRealDirectory
            {
                get { return (Attributes & Native.FILE_ATTRIBUTE_DIRECTORY) != 0 &&
                             (Attributes & Native.FILE_ATTRIBUTE_REPARSE_POINT) == 0; }
            }
        }

        public string Path { get; private set; }
        public bool Elevated { get; private set; }
        // A folder the person chose; its parent is never removed.
        public bool Custom { get; private set; }
        // The file this process is running from.
        public string ExePath { get; private set; }
        // Whether the program is copied into the folder and run from there.
        public bool CopyProgram { get; private set; }

        // The extracted scripts and the copy of the program, held open until the end.
        private readonly List<FileStream> _held = new List<FileStream>();
        // Handles held on each checked level of the folder.
        private readonly List<SafeFileHandle> _holds = new List<SafeFileHandle>();

        public WorkFolder(string path, bool elevated, bool custom, string exePath = null,
                          bool copyProgramSeam = false)
        {
            Path = path.TrimEnd('\\');
            Elevated = elevated;
            Custom = custom;
            ExePath = exePath;
            CopyProgram = exePath != null && (elevated && UnderProgramData || copyProgramSeam);
        }

        public static string DefaultPath(bool elevated)
        {
            // Places gives the same folders, rooted under the test root in the test layout.
            return elevated
                ? System.IO.Path.Combine(Places.ProgramData,
                                         "AdminIN", "visit")
                : System.IO.Path.Combine(Places.MyLocalAppData,
                                         "AdminIN", "visit");
        }

        private static string ProgramData
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData).TrimEnd('\\'); }
        }

        private bool UnderProgramData
        {
            get
            {
                return Path.StartsWith(ProgramData + "\\", StringComparison.OrdinalIgnoreCase);
            }
        }

        // Whether every level is checked, locked and held.
        private bool Locked
        {
            get { return Elevated && UnderProgramData; }
        }

        // Whether this process runs from its own copy inside the folder.
        private bool RunsFromHere
        {
            get
            {
                return ExePath != null && string.Equals(System.IO.Path.GetFullPath(ExePath),
                    System.IO.Path.Combine(Path, ProgramName), StringComparison.OrdinalIgnoreCase);
            }
        }

        public void Prepare()
        {
            // A null in a using is allowed; privileges are enabled only when elevated.
            using (Elevated ? PrivilegeScope.Enable(FolderPrivileges) : null)
            {
                if (Locked) PrepareProgramDataChain();
                else PrepareSimple();
                // Set before the leftovers are deleted, so RemoveAtEnd cleans up even when a later
                // step throws.
                _ready = true;
                foreach (string name in Leftovers)
                    DeleteChild(Path, name);
                // The copy that is running cannot be removed, so it is left where it is.
                bool self = RunsFromHere;
                if (!self) DeleteChild(Path, ProgramName);
                // Run after the clean-up, so any AdminIN name still present means it could not be
                // removed.
                if (Locked) CheckLeaf(self);
            }
            // Extract opens with CreateNew, so a file placed there after the clean-up makes it
            // fail instead of being reused.
            Extract("agent.ps1", "470E45A7C46F41F9F14B06A0F9560BEF26C5056B1F0896795727E6D733FC03A1");
            Extract("snapshot.ps1", "2DC470CD03CF09FBB255E5D1E0FCEF7CA51B6E9F33B9607BD23E3E79FA613AE7");
            HostExe = PickHostExe();
        }

        // Makes and secures the folder without extracting anything, then lets go of it.
        public void SecureOnly()
        {
            try
            {
                using (Elevated ? PrivilegeScope.Enable(FolderPrivileges) : null)
                {
                    if (Locked) PrepareProgramDataChain();
                    else PrepareSimple();
                }
            }
            finally { ReleaseHeld(); }
        }

        // Removes a file or folder and everything in it through handles, without
        // following links. Returns whether it is gone at the end.
        public static bool DeleteTree(string path, bool expectFinal = false)
        {
            try
            {
                using (PrivilegeScope.Enable(FolderPrivileges))
                using (SafeFileHandle dir = OpenNoFollow(path, 0x00110081 /* SYNCHRONIZE | DELETE | READ_ATTRIBUTES | LIST */))
                {
                    if (dir == null) return true;
                    // With expectFinal, a path whose handle resolves elsewhere (through a link
                    // higher up) is left alone and reported as not removed.
                    if (expectFinal && !SameFinalPath(dir, path)) return false;
                    if (IsRealFolder(Attributes(dir)))
                    {
                        // A failure inside still lets the folder itself be marked; if it is not
                        // empty the check below reports it as remaining.
                        try { DeleteContents(dir); } catch (Exception) { }
                    }
                    MarkDelete(dir);
                }
                // With POSIX semantics the name is gone once marked; with the plain disposition it
                // only goes on close, which is why this check comes after the using.
                return !File.Exists(path) && !Directory.Exists(path);
            }
            catch (Exception) { return false; }
        }

        // Reads a file below `under` through one handle, without following links, and
        // deletes it through that same handle when `judge` accepts it and `delete` is set.
        // Returns null for a folder, a link, a file that is too large or one that
        // cannot be read.
        public static byte[] HandleFileNoFollow(string path, string under, int maxBytes,
            Func<byte[], bool> judge, bool delete, out bool deleted)
        {
            deleted = false;
            try
            {
                string full = System.IO.Path.GetFullPath(path);
                string prefix = System.IO.Path.GetFullPath(under).TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
                // A path that normalises outside `under` (for example through "..") is refused
                // before anything is opened.
                if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return null;
                // GENERIC_READ | SYNCHRONIZE | FILE_READ_ATTRIBUTES, plus DELETE when asked
                uint access = 0x80100080u | (delete ? 0x00010000u : 0u);
                using (PrivilegeScope.Enable(FolderPrivileges))
                {
                    SafeFileHandle h = Native.CreateFileW(full, access,
                        Native.FILE_SHARE_READ,
                        IntPtr.Zero, Native.OPEN_EXISTING,
                        Native.FILE_FLAG_OPEN_REPARSE_POINT | Native.FILE_FLAG_BACKUP_SEMANTICS,
                        IntPtr.Zero);
                    if (h.IsInvalid) { h.Dispose(); return null; }
                    // The stream takes ownership of the handle and closes it; the handle is still
                    // used below while the stream is open.
                    using (FileStream fs = new FileStream(h, FileAccess.Read, 4096, false))
                    {
                        if ((Attributes(h) & (Native.FILE_ATTRIBUTE_REPARSE_POINT |
                                              Native.FILE_ATTRIBUTE_DIRECTORY)) != 0)
                            return null;
                        // The content is read through this handle, so it must be the file
                        // that was asked for.
                        if (!SameFinalPath(h, full)) return null;
                        if (fs.Length > maxBytes) return null;
                        byte[] bytes = new byte[fs.Length];
                        int got = 0;
                        while (got < bytes.Length)
                        {
                            int n = fs.Read(bytes, got, bytes.Length - got);
                            if (n <= 0) break;
                            got += n;
                        }
                        // A file that shrank while read is rejected rather than returned in part.
                        if (got != bytes.Length) return null;
                        // Deletion goes through the handle the bytes came from, so the file judged
                        // is the one deleted.
                        if (judge != null && judge(bytes) && delete) deleted = MarkDelete(h);
                        return bytes;
                    }
                }
            }
            catch (Exception) { return null; }
        }

        // Whether the final path the volume gives for the handle is `path`.
        private static bool SameFinalPath(SafeFileHandle h, string path)
        {
            StringBuilder sb = new StringBuilder(1024);
            int len = Native.GetFinalPathNameByHandleW(h, sb, sb.Capacity, 0);
            // A result as long as the buffer means the path did not fit; such a path is treated as
            // not matching.
            if (len <= 0 || len >= sb.Capacity) return false;
            string final = sb.ToString();
            // "\\?\UNC\server\share" becomes "\\server\share", "\\?\C:\x" becomes "C:\x", to
            // compare with GetFullPath.
            if (final.StartsWith(@"\\?\UNC\", StringComparison.Ordinal))
                final = @"\\" + final.Substring(8);
            else if (final.StartsWith(@"\\?\", StringComparison.Ordinal))
                final = final.Substring(4);
            return string.Equals(final.TrimEnd('\\'), System.IO.Path.GetFullPath(path).TrimEnd('\\'),
                                 StringComparison.OrdinalIgnoreCase);
        }

        // ---------------------------------------------------------------- paths

        private void PrepareSimple()
        {
            string parent = System.IO.Path.GetDirectoryName(Path);
            if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
            // Each pass either finds a real folder or removes or creates one; three passes give up
            // on a path that keeps changing.
            for (int pass = 0; pass < 3; pass++)
            {
                using (SafeFileHandle h = OpenNoFollow(Path, 0x00110080 /* SYNCHRONIZE | DELETE | READ_ATTRIBUTES */))
                {
                    // Directory.CreateDirectory also succeeds if something appeared in between;
                    // the next pass checks it.
                    if (h == null) { Directory.CreateDirectory(Path); continue; }
                    if (!IsRealFolder(Attributes(h))) { MarkDelete(h); continue; }
                    // Whatever is there is used as is.
                }
                return;
            }
            throw new IOException(Texts.FolderFailed(Path, "it keeps changing"));
        }

        private void PrepareProgramDataChain()
        {
            string root = ProgramData;
            // The path is below ProgramData (Locked ensures this), so the part after
            // "ProgramData\" is split; "C:\ProgramData\AdminIN\visit" gives AdminIN then visit,
            // visit being the leaf.
            string[] parts = Path.Substring(root.Length + 1).Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            string current = root;
            for (int i = 0; i < parts.Length; i++)
            {
                current = current + "\\" + parts[i];
                // Levels are secured from the top down, so each one is held before the next below
                // it is opened.
                SecureFolder(current, i == parts.Length - 1);
            }
        }

        // Ensures one level exists, is a real folder owned by SYSTEM or the
        // Administrators group and holds no reparse point, locks it, and keeps a
        // handle open on it that shares no deleting, so it cannot be swapped while
        // AdminIN runs. A level owned by someone else is renamed aside and made again.
        private void SecureFolder(string path, bool leaf)
        {
            // Four attempts; each may create, remove or rename the level, and a level that keeps
            // changing ends in the exception below.
            for (int attempt = 0; attempt < 4; attempt++)
            {
                // SYNCHRONIZE | WRITE_OWNER | WRITE_DAC | READ_CONTROL | DELETE | READ_ATTRIBUTES | LIST
                SafeFileHandle h = OpenChain(path, 0x001F0081, true);
                if (h == null)
                {
                    // ERROR_ALREADY_EXISTS is accepted in CreateLocked, so a level made by someone
                    // else in between is caught by the next attempt's checks.
                    CreateLocked(path);
                    continue;
                }
                using (h)
                {
                    if (!IsRealFolder(Attributes(h)))
                    {
                        // A link or file in the way is removed through its handle; its target is
                        // never touched because the handle was opened without following it.
                        if (!MarkDelete(h))
                            throw new IOException(
                                Texts.FolderFailed(path, "a link there cannot be removed"));
                        continue;
                    }
                    if (!Trusted(OwnerOf(h)))
                    {
                        // The untrusted level keeps its contents under the new name; only at the
                        // leaf are they emptied, so nothing foreign stays inside the work folder's
                        // own tree.
                        RenameAside(h, path);
                        if (leaf)
                        {
                            try { DeleteContents(h); MarkDelete(h); }
                            catch (Exception) { }
                        }
                        continue;
                    }
                    // The lock is set before the held handle is opened, so the owner and access
                    // checked below are the locked ones.
                    Lock(h);
                }
                // Reopened without sharing deletes, and checked again before it is held.
                // SYNCHRONIZE | READ_CONTROL | READ_ATTRIBUTES | LIST
                SafeFileHandle held = OpenChain(path, 0x00120081, false);
                if (held != null)
                {
                    // Checked again because the level may have changed between closing the first
                    // handle and opening this one; a failure falls through to another attempt.
                    if (!IsRealFolder(Attributes(held)) || !Trusted(OwnerOf(held)))
                    {
                        held.Dispose();
                    }
                    else
                    {
                        _holds.Add(held);
                        return;
                    }
                }
            }
            throw new IOException(Texts.FolderFailed(path, "it keeps changing"));
        }

        private static bool IsRealFolder(uint attrs)
        {
            return (attrs & Native.FILE_ATTRIBUTE_DIRECTORY) != 0 &&
                   (attrs & Native.FILE_ATTRIBUTE_REPARSE_POINT) == 0;
        }

        private static bool Trusted(SecurityIdentifier owner)
        {
            return owner != null && (owner.Equals(SystemSid) || owner.Equals(AdminsSid));
        }

        // Makes the folder already locked; one that already exists is checked by the caller.
        private static void CreateLocked(string path)
        {
            // Pinned so the descriptor's address stays fixed while CreateDirectoryW reads it.
            GCHandle pin = GCHandle.Alloc(LockedSecurity().GetSecurityDescriptorBinaryForm(), GCHandleType.Pinned);
            try
            {
                Native.SECURITY_ATTRIBUTES sa = new Native.SECURITY_ATTRIBUTES
                {
                    nLength = Marshal.SizeOf(typeof(Native.SECURITY_ATTRIBUTES)),
                    lpSecurityDescriptor = pin.AddrOfPinnedObject(),
                    bInheritHandle = 0
                };
                if (!Native.CreateDirectoryW(path, ref sa))
                {
                    int err = Marshal.GetLastWin32Error();
                    if (err != 183 /* ERROR_ALREADY_EXISTS */)
                        throw new Win32Exception(err, "CreateDirectory " + path);
                }
            }
            finally { pin.Free(); }
        }

        // Owned by the Administrators group, full control for SYSTEM and the
        // Administrators group only, nothing inherited.
        private static DirectorySecurity LockedSecurity()
        {
            DirectorySecurity security = new DirectorySecurity();
            // Protected with no inherited rules kept, so nothing from ProgramData's own entries
            // applies.
            security.SetAccessRuleProtection(true, false);
            security.SetOwner(AdminsSid);
            InheritanceFlags inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
            security.AddAccessRule(new FileSystemAccessRule(SystemSid, FileSystemRights.FullControl,
                inherit, PropagationFlags.None, AccessControlType.Allow));
            security.AddAccessRule(new FileSystemAccessRule(AdminsSid, FileSystemRights.FullControl,
                inherit, PropagationFlags.None, AccessControlType.Allow));
            return security;
        }

        private static void Lock(SafeFileHandle h)
        {
            byte[] descriptor = LockedSecurity().GetSecurityDescriptorBinaryForm();
            // PROTECTED_DACL | DACL | OWNER
            if (!Native.SetKernelObjectSecurity(h, unchecked((int)0x80000005), descriptor))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "SetKernelObjectSecurity");
        }

        private static SecurityIdentifier OwnerOf(SafeFileHandle h)
        {
            IntPtr owner, group, dacl, sacl, descriptor;
            if (Native.GetSecurityInfo(h, 1 /* SE_FILE_OBJECT */, 1 /* OWNER_SECURITY_INFORMATION */,
                    out owner, out group, out dacl, out sacl, out descriptor) != 0)
                return null;
            // The SID points into the descriptor, so it is copied before the descriptor is freed.
            try { return new SecurityIdentifier(owner); }
            finally { Native.LocalFree(descriptor); }
        }

        // Renames the level aside through its own handle, under a random name, so the
        // name that might take its place is never the one renamed.
        private static void RenameAside(SafeFileHandle h, string path)
        {
            string parent = System.IO.Path.GetDirectoryName(path);
            string leaf = System.IO.Path.GetFileName(path) + "-old-" + RandomHex(4);
            using (SafeFileHandle hp = OpenNoFollow(parent, 0x00100001 /* SYNCHRONIZE | LIST */))
            {
                if (hp == null) throw new IOException(Texts.FolderFailed(path, "its parent is gone"));
                byte[] name = Encoding.Unicode.GetBytes(leaf);
                // FILE_RENAME_INFORMATION, hand-laid for the word size this process has.
                bool x64 = IntPtr.Size == 8;
                // FILE_RENAME_INFORMATION starts with a 4-byte flag, padded to the word size, then
                // RootDirectory, a 4-byte FileNameLength and the name: on x64 the handle sits at
                // 8, the length at 16 and the name at 20; on x86 at 4, 8 and 12.
                int rootOff = x64 ? 8 : 4;
                int lenOff = x64 ? 16 : 8;
                int nameOff = x64 ? 20 : 12;

                // The name plus two zero bytes; for "visit-old-1a2b3c4d" (18 characters) on x64
                // that is 20 + 36 + 2 = 58 bytes.
                int size = nameOff + name.Length + 2;
                IntPtr buf = Marshal.AllocHGlobal(size);
                try
                {
                    // Zeroing leaves the replace flag off, so a name already taken fails the
                    // rename instead of overwriting what is there.
                    for (int i = 0; i < size; i++) Marshal.WriteByte(buf, i, 0);
                    // The new name is relative to this parent handle, so the level is renamed
                    // within the folder that was opened, not whatever the parent path names later.
                    Marshal.WriteIntPtr(buf, rootOff, hp.DangerousGetHandle());
                    Marshal.WriteInt32(buf, lenOff, name.Length);
                    Marshal.Copy(name, 0, buf + nameOff, name.Length);
                    Native.IO_STATUS_BLOCK io;
                    int status = Native.NtSetInformationFile(h, out io, buf, size,
                                                             10 /* FileRenameInformation */);
                    // NTSTATUS values below zero are errors; warnings and success are zero or
                    // above.
                    if (status < 0)
                        throw new IOException(Texts.FolderFailed(path,
                            "it is not ours and cannot be moved aside (0x" + status.ToString("x8") + ")"));
                }
                finally { Marshal.FreeHGlobal(buf); }
            }
        }

        // ---------------------------------------------------------------- primitives

        private static string RandomHex(int bytes)
        {
            byte[] rnd = new byte[bytes];
            using (RandomNumberGenerator r = RandomNumberGenerator.Create()) r.GetBytes(rnd);
            return ToHex(rnd);
        }

        // After the tidying-up, none of AdminIN's own names may be left, and everything
        // else in the folder must be a real file or folder owned by SYSTEM, the
        // Administrators group or this process's account.
        private void CheckLeaf(bool self)
        {
            SecurityIdentifier me = System.Security.Principal.WindowsIdentity.GetCurrent().User;
            using (SafeFileHandle dir = OpenNoFollow(Path, 0x00100081 /* SYNCHRONIZE | READ_ATTRIBUTES | LIST */))
            {
                if (dir == null) throw new IOException(Texts.FolderFailed(Path, "it is gone"));
                foreach (Entry e in List(dir))
                {
                    if (Array.Exists(Leftovers, delegate(string n)
                        { return string.Equals(n, e.Name, StringComparison.OrdinalIgnoreCase); }) ||
                        (!self && string.Equals(e.Name, ProgramName, StringComparison.OrdinalIgnoreCase)))
                        throw new IOException(Texts.FolderFailed(Path, e.Name + " could not be removed"));
                    CheckEntry(dir, e.Name, me, 0);
                }
            }
        }

        private void CheckEntry(SafeFileHandle dir, string name, SecurityIdentifier me, int depth)
        {
            // Nesting past 32 levels is refused rather than walked.
            if (depth > 32) throw new IOException(Texts.FolderFailed(Path, "too deep"));
            using (SafeFileHandle h = OpenRelative(dir, name, 0x00120081 /* SYNCHRONIZE | READ_CONTROL | READ_ATTRIBUTES | LIST */))
            {
                if (h == null) throw new IOException(Texts.FolderFailed(Path, name + " cannot be checked"));
                uint attrs = Attributes(h);
                if ((attrs & Native.FILE_ATTRIBUTE_REPARSE_POINT) != 0)
                    throw new IOException(Texts.FolderFailed(Path, name + " is a link"));
                SecurityIdentifier owner = OwnerOf(h);
                if (!Trusted(owner))
                {
                    // Files this account made may stay; anything owned by another account, or
                    // whose owner cannot be read, stops the run.
                    if (owner == null || me == null || !owner.Equals(me))
                        throw new IOException(Texts.FolderFailed(Path, name + " belongs to someone else"));
                }
                if ((attrs & Native.FILE_ATTRIBUTE_DIRECTORY) != 0)
                    foreach (Entry e in List(h)) CheckEntry(h, e.Name, me, depth + 1);
            }
        }

        private void Extract(string name, string expectedHex)
        {
            byte[] bytes;
            using (Stream s = typeof(WorkFolder).Assembly.GetManifestResourceStream(name))
            {
                if (s == null) throw new InvalidDataException(Texts.EngineMissing(name));
                using (MemoryStream ms = new MemoryStream()) { s.CopyTo(ms); bytes = ms.ToArray(); }
            }
            string target = System.IO.Path.Combine(Path, name);
            using (FileStream f = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                f.Write(bytes, 0, bytes.Length);
            // held read-only and shared-read, so nothing can change it while AdminIN runs
            FileStream held = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.Read);
            _held.Add(held);
            string actual;
            using (SHA256 sha = SHA256.Create()) actual = ToHex(sha.ComputeHash(held));
            // Rewound so whoever reads it next starts at the beginning.
            held.Position = 0;
            if (!string.Equals(actual, expectedHex, StringComparison.OrdinalIgnoreCase))
                throw new HashMismatchException(name, expectedHex, actual);
        }

        public static string ToHex(byte[] b)
        {
            StringBuilder sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        // The file the host will run from: the program itself, or, when CopyProgram is
        // set, a copy of it made in this folder and held open until the end. Null when
        // the copy could not be made.
        public string HostExe { get; private set; }

        private string PickHostExe()
        {
            if (ExePath == null) return null;       // tests do not run the program itself
            if (!CopyProgram) return ExePath;
            if (RunsFromHere) return ExePath;       // already the copy
            try { return CopySelf(); }
            catch (Exception) { return null; }
        }

        private string CopySelf()
        {
            string target = System.IO.Path.Combine(Path, ProgramName);
            using (FileStream src = new FileStream(ExePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // What is copied is checked through the same handle it is read from.
                if (!IsRunningImage(src.SafeFileHandle))
                    throw new IOException("the file at " + ExePath + " is not the program that is running");
                // CreateNew refuses a file already there; shared read only so the copy can be run
                // but not changed while held.
                FileStream dst = new FileStream(target, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read);
                _held.Add(dst);
                // The mapping check does not move the position, but rewinding makes the copy start
                // at byte 0 regardless.
                src.Position = 0;
                src.CopyTo(dst);
                dst.Flush(true);
            }
            return target;
        }

        // Whether the file behind the handle is the image this process is running
        // from: a view of it is mapped and compared with this process's own module.
        internal static bool IsRunningImage(SafeFileHandle file)
        {
            IntPtr mapping = Native.CreateFileMappingW(file, IntPtr.Zero,
                                                       Native.PAGE_READONLY, 0, 0, null);
            // Closing a mapping or view handle does not close `file`; the caller still owns it.
            if (mapping == IntPtr.Zero) return false;
            try
            {
                IntPtr view = Native.MapViewOfFile(mapping, Native.FILE_MAP_READ,
                                                   0, 0, UIntPtr.Zero);
                if (view == IntPtr.Zero) return false;
                try
                {
                    // STATUS_SUCCESS means both views come from the same file.
                    return Native.NtAreMappedFilesTheSame(
                        Native.GetModuleHandleW(null), view) == 0;
                }
                finally { Native.UnmapViewOfFile(view); }
            }
            finally { Native.CloseHandle(mapping); }
        }

        public void ReleaseHeld()
        {
            // Streams are closed before the folder handles, and each failure is ignored so all are
            // released.
            foreach (FileStream f in _held)
            {
                try { f.Dispose(); }
                catch (Exception) { }
            }
            _held.Clear();
            foreach (SafeFileHandle h in _holds)
            {
                try { h.Dispose(); }
                catch (Exception) { }
            }
            _holds.Clear();
        }

        // ---------------------------------------------------------------- cleanup

        // Removes everything this folder holds except a backup that holds files,
        // then the folder itself, and its parent when nothing else is left there.
        public void RemoveAtEnd()
        {
            ReleaseHeld();
            // Nothing is removed for a folder Prepare never got to, so a folder that failed its
            // checks is left as found.
            if (!_ready) return;
            using (Elevated ? PrivilegeScope.Enable(FolderPrivileges) : null)
            {
                // The running copy cannot be deleted, so it is moved out of the way first.
                if (RunsFromHere)
                    MoveSelfAside();
                using (SafeFileHandle dir = OpenNoFollow(Path, 0x00110081 /* SYNCHRONIZE | DELETE | READ_ATTRIBUTES | LIST */))
                {
                    if (dir == null) return;
                    if (!IsRealFolder(Attributes(dir)))
                    {
                        MarkDelete(dir);
                        return;
                    }
                    bool keepFolder = false;
                    foreach (Entry e in List(dir))
                    {
                        // A "backup" folder with at least one file anywhere in it is kept, and
                        // with it the work folder.
                        if (string.Equals(e.Name, "backup", StringComparison.OrdinalIgnoreCase)
                            && e.IsRealDirectory)
                        {
                            using (SafeFileHandle b = OpenRelative(dir, e.Name))
                            {
                                if (b != null && HasAnyFile(b)) { keepFolder = true; continue; }
                            }
                        }
                        DeleteEntry(dir, e.Name);
                    }
                    // With a backup kept the folder stays; its other entries are already gone.
                    if (!keepFolder) MarkDelete(dir);
                }
            }
            if (!Custom)
            {
                string parent = System.IO.Path.GetDirectoryName(Path);
                try
                {
                    // Only an empty parent is removed, and never for a custom folder, whose parent
                    // the person chose.
                    if (Directory.Exists(parent) &&
                        Directory.GetFileSystemEntries(parent).Length == 0)
                        Directory.Delete(parent, false);
                }
                catch (Exception) { }
            }
        }

        // Moves the running copy next to the folder; elevated, it and (unless the
        // folder is a custom one) the parent are removed at the next restart.
        private void MoveSelfAside()
        {
            string parent = System.IO.Path.GetDirectoryName(Path);
            string target = System.IO.Path.Combine(parent, "AdminIN-ended-" + RandomHex(4) + ".exe");
            try
            {
                File.Move(System.IO.Path.Combine(Path, ProgramName), target);
                if (Elevated)
                {
                    // A null target with MOVEFILE_DELAY_UNTIL_REBOOT deletes at restart; this
                    // needs administrator rights, so it is done only elevated, and the parent goes
                    // then only if it is empty.
                    Native.MoveFileExW(target, null, Native.MOVEFILE_DELAY_UNTIL_REBOOT);
                    if (!Custom) Native.MoveFileExW(parent, null, Native.MOVEFILE_DELAY_UNTIL_REBOOT);
                }
            }
            catch (Exception) { }
        }

        private static bool HasAnyFile(SafeFileHandle dir)
        {
            foreach (Entry e in List(dir))
            {
                // Any entry that is not a plain folder counts as a file, links included.
                if (!e.IsRealDirectory) return true;
                using (SafeFileHandle h = OpenRelative(dir, e.Name))
                    if (h != null && HasAnyFile(h)) return true;
            }
            return false;
        }

        // What the saved session says the connection started from, or null when it
        // says nothing or cannot be read.
        public static string SavedBase(string folder)
        {
            IDictionary<string, object> session = ReadSession(folder);
            if (session == null || !session.ContainsKey("base")) return null;
            string b = session["base"] as string;
            return string.IsNullOrWhiteSpace(b) ? null : b.Trim();
        }

        // The saved session file, or null when it is missing, too large or unreadable.
        private static IDictionary<string, object> ReadSession(string folder)
        {
            try
            {
                string path = System.IO.Path.Combine(folder, "session.json");
                FileInfo f = new FileInfo(path);
                // Files over 64 KiB are not parsed.
                if (!f.Exists || f.Length > 64 * 1024) return null;
                return new JavaScriptSerializer().DeserializeObject(File.ReadAllText(path))
                    as IDictionary<string, object>;
            }
            catch (Exception) { return null; }
        }

        // Whether the saved session asks for a return that has not happened yet.
        // Without an expiry, with one that cannot be read, or when the file cannot be
        // read at all, the return is taken as still pending; an expired one is not.
        public bool ReturnPending()
        {
            try
            {
                string path = System.IO.Path.Combine(Path, "session.json");
                if (!File.Exists(path)) return false;
                IDictionary<string, object> s = new JavaScriptSerializer()
                    .DeserializeObject(File.ReadAllText(path)) as IDictionary<string, object>;
                if (s == null || !s.ContainsKey("ret") || s["ret"] == null) return false;
                IDictionary<string, object> r = s["ret"] as IDictionary<string, object>;
                // A "ret" that is not an object, or has no "until", counts as pending.
                if (r == null || !r.ContainsKey("until")) return true;
                long until;
                // "until" is Unix seconds; 1700000000 with now at 1699999000 is pending for 1000
                // more seconds.
                if (long.TryParse(Convert.ToString(r["until"], CultureInfo.InvariantCulture), out until))
                    return DateTimeOffset.UtcNow.ToUnixTimeSeconds() < until;
                return true;
            }
            catch (Exception) { return true; }
        }

        // What the saved session asks to return to; both null when there is nothing.
        public void SavedReturn(out string way, out string name)
        {
            way = null;
            name = null;
            IDictionary<string, object> session = ReadSession(Path);
            IDictionary<string, object> ret = session != null && session.ContainsKey("ret")
                ? session["ret"] as IDictionary<string, object> : null;
            if (ret == null) return;
            way = ret.ContainsKey("way") ? ret["way"] as string : null;
            name = ret.ContainsKey("name") ? ret["name"] as string : null;
        }

        // ---------------------------------------------------------------- win32 wrappers

        // Opens an existing file or folder without following a link; null when it is
        // not there.
        private static SafeFileHandle OpenNoFollow(string path, uint access)
        {
            SafeFileHandle h = Native.CreateFileW(path, access,
                Native.FILE_SHARE_READ | Native.FILE_SHARE_WRITE | Native.FILE_SHARE_DELETE,
                IntPtr.Zero, Native.OPEN_EXISTING,
                Native.FILE_FLAG_OPEN_REPARSE_POINT | Native.FILE_FLAG_BACKUP_SEMANTICS,
                IntPtr.Zero);
            if (h.IsInvalid)
            {
                int err = Marshal.GetLastWin32Error();
                h.Dispose();
                // 2 and 3 are file-not-found and path-not-found; any other failure, such as access
                // denied, is thrown.
                if (err == 2 || err == 3) return null;
                throw new Win32Exception(err, "open " + path);
            }
            return h;
        }

        // Opens one level of the chain without following a link. Without
        // `shareDelete` nothing else can delete or rename the level while it is held;
        // a level someone else holds in the way is reported as busy.
        private static SafeFileHandle OpenChain(string path, uint access, bool shareDelete)
        {
            uint share = Native.FILE_SHARE_READ | Native.FILE_SHARE_WRITE | (shareDelete ? Native.FILE_SHARE_DELETE : 0);
            SafeFileHandle h = Native.CreateFileW(path, access, share,
                IntPtr.Zero, Native.OPEN_EXISTING,
                Native.FILE_FLAG_OPEN_REPARSE_POINT | Native.FILE_FLAG_BACKUP_SEMANTICS,
                IntPtr.Zero);
            if (h.IsInvalid)
            {
                int err = Marshal.GetLastWin32Error();
                h.Dispose();
                if (err == 2 || err == 3) return null;
                // 32 is a sharing violation: another handle holds the level in a way this open
                // cannot share.
                if (err == 32) throw new FolderBusyException(path);
                throw new Win32Exception(err, "open " + path);
            }
            return h;
        }

        // A name within a folder already open, opened as a file or a folder alike.
        private static SafeFileHandle OpenRelative(SafeFileHandle dir, string name)
        { return OpenRelative(dir, name, RelativeDeleteAccess); }

        private static SafeFileHandle OpenRelative(SafeFileHandle dir, string name, uint access)
        {
            IntPtr nameBuf = Marshal.StringToHGlobalUni(name);
            IntPtr us = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Native.UNICODE_STRING)));
            try
            {
                Native.UNICODE_STRING str = new Native.UNICODE_STRING
                {
                    Length = (ushort)(name.Length * 2),
                    MaximumLength = (ushort)(name.Length * 2),
                    Buffer = nameBuf
                };
                Marshal.StructureToPtr(str, us, false);
                Native.OBJECT_ATTRIBUTES a = new Native.OBJECT_ATTRIBUTES
                {
                    Length = Marshal.SizeOf(typeof(Native.OBJECT_ATTRIBUTES)),
                    RootDirectory = dir.DangerousGetHandle(),
                    ObjectName = us,
                    Attributes = Native.OBJ_CASE_INSENSITIVE
                };
                SafeFileHandle h;
                Native.IO_STATUS_BLOCK io;
                int status = Native.NtOpenFile(out h, access, ref a, out io,
                    Native.FILE_SHARE_READ | Native.FILE_SHARE_WRITE | Native.FILE_SHARE_DELETE,
                    Native.FILE_SYNCHRONOUS_IO_NONALERT | Native.FILE_OPEN_REPARSE_POINT |
                    Native.FILE_OPEN_FOR_BACKUP_INTENT);
                // Failure gives null whatever the reason, so callers treat a missing and an
                // unopenable entry the same.
                if (status < 0) { if (h != null) h.Dispose(); return null; }
                return h;
            }
            finally
            {
                Marshal.FreeHGlobal(us);
                Marshal.FreeHGlobal(nameBuf);
            }
        }

        private static uint Attributes(SafeFileHandle h)
        {
            IntPtr buf = Marshal.AllocHGlobal(8);
            try
            {
                if (!Native.GetFileInformationByHandleEx(h, 9 /* FileAttributeTagInfo */, buf, 8))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "GetFileInformationByHandleEx");
                // FileAttributeTagInfo is the attributes then the reparse tag, 4 bytes each; only
                // the attributes are read.
                return (uint)Marshal.ReadInt32(buf, 0);
            }
            finally { Marshal.FreeHGlobal(buf); }
        }

        // Deletes the entry through its own handle. Returns whether it was marked for
        // deletion.
        private static bool MarkDelete(SafeFileHandle h)
        {
            IntPtr dis = Marshal.AllocHGlobal(40);
            try
            {
                // DELETE | POSIX_SEMANTICS | IGNORE_READONLY_ATTRIBUTE
                Marshal.WriteInt32(dis, 0, 0x13);
                if (Native.SetFileInformationByHandle(h, 21 /* FileDispositionInfoEx */, dis, 4)) return true;
                // Where that is not supported, the read-only bit is cleared first and the
                // plain disposition is used.
                for (int i = 0; i < 40; i++) Marshal.WriteByte(dis, i, 0);
                if (Native.GetFileInformationByHandleEx(h, 0 /* FileBasicInfo */, dis, 40))
                {
                    // FileAttributes lies at offset 32 in FILE_BASIC_INFO, after four 8-byte
                    // times; the times read back are written back unchanged.
                    uint attrs = (uint)Marshal.ReadInt32(dis, 32);
                    if ((attrs & Native.FILE_ATTRIBUTE_READONLY) != 0)
                    {
                        Marshal.WriteInt32(dis, 32, (int)(attrs & ~Native.FILE_ATTRIBUTE_READONLY));
                        // Zero is FileBasicInfo; a failure here is left to show up in the
                        // disposition call below.
                        Native.SetFileInformationByHandle(h, 0, dis, 40);
                    }
                }
                // Byte 0 of FILE_DISPOSITION_INFO is DeleteFile; the entry goes when the last
                // handle on it closes.
                Marshal.WriteByte(dis, 0, 1);
                return Native.SetFileInformationByHandle(h, 4 /* FileDispositionInfo */, dis, 1);
            }
            finally { Marshal.FreeHGlobal(dis); }
        }

        private static List<Entry> List(SafeFileHandle dir)
        {
            List<Entry> result = new List<Entry>();
            IntPtr buf = Marshal.AllocHGlobal(64 * 1024);
            try
            {
                bool first = true;
                while (true)
                {
                    // The first call uses the restart class so the listing begins at the start
                    // even if the handle was listed before; later calls continue from where the
                    // last one stopped.
                    if (!Native.GetFileInformationByHandleEx(dir,
                            first ? 0xF /* FileFullDirectoryRestartInfo */
                                  : 0xE /* FileFullDirectoryInfo */,
                            buf, 64 * 1024))
                    {
                        int err = Marshal.GetLastWin32Error();
                        // ERROR_NO_MORE_FILES ends the listing normally; an empty folder still
                        // returns "." and "..", which are skipped.
                        if (err == 18 /* ERROR_NO_MORE_FILES */) break;
                        throw new Win32Exception(err, "list folder");
                    }
                    first = false;
                    int off = 0;
                    while (true)
                    {
                        IntPtr p = buf + off;
                        // Each FILE_FULL_DIR_INFO record starts with the offset to the next
                        // one; zero marks the last record in the buffer.
                        int next = Marshal.ReadInt32(p, 0);
                        // FileAttributes sits at 56, FileNameLength (in bytes) at 60 and FileName
                        // at 68 in that record; a name of 10 bytes is 5 characters.
                        uint attrs = (uint)Marshal.ReadInt32(p, 56);
                        int nameLen = Marshal.ReadInt32(p, 60);
                        string name = Marshal.PtrToStringUni(IntPtr.Add(p, 68), nameLen / 2);
                        if (name != "." && name != "..")
                            result.Add(new Entry { Name = name, Attributes = attrs });
                        if (next == 0) break;
                        off += next;
                    }
                }
            }
            finally { Marshal.FreeHGlobal(buf); }
            return result;
        }

        // Removes what is inside a directory already open for deleting children -
        // by name, through the handle, so nothing can be swapped mid-walk.
        private static void DeleteContents(SafeFileHandle dir)
        {
            foreach (Entry e in List(dir)) DeleteEntry(dir, e.Name);
        }

        private static void DeleteEntry(SafeFileHandle dir, string name)
        {
            using (SafeFileHandle h = OpenRelative(dir, name))
            {
                if (h == null) return;
                uint attrs;
                try { attrs = Attributes(h); }
                catch (Exception) { return; }
                if (IsRealFolder(attrs))
                {
                    try { DeleteContents(h); }
                    catch (Exception) { }
                }
                MarkDelete(h);
            }
        }

        // A specifically named entry, when something left that name there.
        private static void DeleteChild(string folder, string name)
        {
            using (SafeFileHandle dir = OpenNoFollow(folder, 0x00100081 /* SYNCHRONIZE | READ_ATTRIBUTES | LIST */))
            {
                if (dir == null) return;
                DeleteEntry(dir, name);
            }
        }

        public void Dispose() { ReleaseHeld(); }
    }
}
