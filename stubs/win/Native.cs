// Stand-in for the Win32 calls of src/Native.cs (kernel32, advapi32, ntdll, shell32, wtsapi32,
// userenv, user32) where Windows is absent: the same functions, doing the work in managed code over
// the Linux file system and /proc; the constants and structures they take are in
// src/Native.Shared.cs. Folders, links and whatever else is opened by path get handles above 2^24
// that stand for their paths in a table (Mono's own handles are file descriptors, far below that);
// a plain file opened for reading gets a real Mono handle, so a FileStream can take it. The last
// error is set as Windows sets it, through Marshal.SetLastWin32Error.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using Mono.Unix;
using Mono.Unix.Native;

namespace AdminIN
{
    internal static partial class Native
    {
        // ---------------------------------------------------------------- files

        private const uint GENERIC_READ = 0x80000000;
        private const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;
        private const int IO_REPARSE_TAG_SYMLINK = unchecked((int)0xA000000C);
        // Owner writes, everyone reads: what the locked descriptor of WorkFolder comes to here.
        private const FilePermissions Locked = FilePermissions.S_IRWXU | FilePermissions.S_IRGRP |
            FilePermissions.S_IXGRP | FilePermissions.S_IROTH | FilePermissions.S_IXOTH;

        public static SafeFileHandle CreateFileW(string lpFileName, uint dwDesiredAccess, uint dwShareMode,
            IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile)
        {
            // Every caller opens what is already there, so OPEN_EXISTING is the one disposition.
            string path = Full(lpFileName);
            Stat st;
            int r = (dwFlagsAndAttributes & FILE_FLAG_OPEN_REPARSE_POINT) != 0
                ? Syscall.lstat(path, out st) : Syscall.stat(path, out st);
            if (r != 0)
            {
                int err = UnixError();
                // Windows tells a missing name (2) from a missing folder on the way (3).
                if (err == 2 && !Directory.Exists(Path.GetDirectoryName(path))) err = 3;
                Marshal.SetLastWin32Error(err);
                return new SafeFileHandle(new IntPtr(-1), false);
            }
            if ((dwDesiredAccess & GENERIC_READ) != 0 &&
                (st.st_mode & FilePermissions.S_IFMT) == FilePermissions.S_IFREG)
            {
                try
                {
                    // Mono's FileStream accepts only a handle Mono opened. The stream that opened it
                    // never closes it (no finalizer); the handle handed out owns the descriptor and
                    // closes it when disposed or collected.
                    FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, (FileShare)(dwShareMode & 7));
                    GC.SuppressFinalize(fs);
                    return new SafeFileHandle(fs.SafeFileHandle.DangerousGetHandle(), true);
                }
                catch (Exception e)
                {
                    // Mono's exceptions carry the Win32 error as 0x8007xxxx.
                    Marshal.SetLastWin32Error(((uint)e.HResult >> 16) == 0x8007 ? e.HResult & 0xFFFF : 5);
                    return new SafeFileHandle(new IntPtr(-1), false);
                }
            }
            return AddFile(path);
        }

        public static bool CreateDirectoryW(string lpPathName, ref SECURITY_ATTRIBUTES lpSecurityAttributes)
        {
            if (Syscall.mkdir(Full(lpPathName), Locked) == 0) return true;
            int err = UnixError();
            // A missing parent is ERROR_PATH_NOT_FOUND here.
            return Fail(err == 2 ? 3 : err);
        }

        public static bool GetFileInformationByHandleEx(SafeFileHandle hFile, int FileInformationClass,
            IntPtr lpFileInformation, uint dwBufferSize)
        {
            IntPtr h = hFile.DangerousGetHandle();
            // FileFullDirectoryInfo (0xE) and FileFullDirectoryRestartInfo (0xF).
            if (FileInformationClass == 0xE || FileInformationClass == 0xF)
                return List(h, FileInformationClass == 0xF, lpFileInformation, (int)dwBufferSize);
            Stat st;
            if (FileInformationClass == 9)
            {
                // FILE_ATTRIBUTE_TAG_INFO: the attributes, then the reparse tag.
                if (dwBufferSize < 8) return Fail(24 /* ERROR_BAD_LENGTH */);
                if (!StatOf(h, out st)) return false;
                uint attrs = AttributesOf(st);
                Marshal.WriteInt32(lpFileInformation, 0, (int)attrs);
                Marshal.WriteInt32(lpFileInformation, 4,
                    (attrs & FILE_ATTRIBUTE_REPARSE_POINT) != 0 ? IO_REPARSE_TAG_SYMLINK : 0);
                return true;
            }
            if (FileInformationClass == 0)
            {
                // FILE_BASIC_INFO: four times, then the attributes at 32, padded to 40.
                if (dwBufferSize < 40) return Fail(24 /* ERROR_BAD_LENGTH */);
                if (!StatOf(h, out st)) return false;
                WriteTimes(lpFileInformation, st);
                Marshal.WriteInt64(lpFileInformation, 32, AttributesOf(st));
                return true;
            }
            return Fail(87 /* ERROR_INVALID_PARAMETER */);
        }

        public static bool SetFileInformationByHandle(SafeFileHandle hFile, int FileInformationClass,
            IntPtr lpFileInformation, uint dwBufferSize)
        {
            IntPtr h = hFile.DangerousGetHandle();
            string path = PathOf(h);
            if (path == null) return Fail(6);
            // FileDispositionInfoEx: FILE_DISPOSITION_DELETE (1) in its flags removes the name at once,
            // as POSIX_SEMANTICS asks.
            if (FileInformationClass == 21)
                return (Marshal.ReadInt32(lpFileInformation, 0) & 1) == 0 || Remove(path);
            // FileDispositionInfo: Windows removes the name when the last handle closes; here it goes
            // at once.
            if (FileInformationClass == 4)
                return Marshal.ReadByte(lpFileInformation, 0) == 0 || Remove(path);
            if (FileInformationClass == 0)
            {
                // FILE_BASIC_INFO: of the attributes only the read-only bit means anything here, and
                // zero leaves them as they are. A link keeps its own, since chmod would reach its target.
                uint attrs = (uint)Marshal.ReadInt32(lpFileInformation, 32);
                Stat st;
                if (!StatOf(h, out st)) return false;
                if (attrs == 0 || (st.st_mode & FilePermissions.S_IFMT) == FilePermissions.S_IFLNK) return true;
                FilePermissions mode = st.st_mode & ~FilePermissions.S_IFMT;
                mode = (attrs & FILE_ATTRIBUTE_READONLY) != 0
                    ? mode & ~(FilePermissions.S_IWUSR | FilePermissions.S_IWGRP | FilePermissions.S_IWOTH)
                    : mode | FilePermissions.S_IWUSR;
                return Syscall.chmod(path, mode) == 0 || Fail(UnixError());
            }
            return Fail(87 /* ERROR_INVALID_PARAMETER */);
        }

        public static int GetFinalPathNameByHandleW(SafeFileHandle hFile, StringBuilder lpszFilePath,
            int cchFilePath, int dwFlags)
        {
            IntPtr h = hFile.DangerousGetHandle();
            string final = PathOf(h);
            if (final == null) { Fail(6); return 0; }
            // A Mono handle's path from /proc is already resolved. A stand-in handle is on the last
            // name itself (a link there is not followed), so only the folders above it are resolved.
            string parent = Path.GetDirectoryName(final);
            if (IsStandIn(h) && parent != null)
            {
                try { final = Path.Combine(UnixPath.GetCompleteRealPath(parent), Path.GetFileName(final)); }
                catch (Exception) { Fail(3); return 0; }
            }
            // Too small a buffer gets the size it needs, counting the terminating zero.
            if (final.Length >= cchFilePath) return final.Length + 1;
            lpszFilePath.Length = 0;
            lpszFilePath.Append(final);
            return final.Length;
        }

        // Deleting at the next restart has no stand-in here: refused as access denied.
        public static bool MoveFileExW(string lpExistingFileName, string lpNewFileName, uint dwFlags)
        {
            return Fail(5);
        }

        public static int NtOpenFile(out SafeFileHandle FileHandle, uint DesiredAccess,
            ref OBJECT_ATTRIBUTES ObjectAttributes, out IO_STATUS_BLOCK IoStatusBlock,
            uint ShareAccess, uint OpenOptions)
        {
            FileHandle = new SafeFileHandle(IntPtr.Zero, false);
            IoStatusBlock = new IO_STATUS_BLOCK();
            string dir = PathOf(ObjectAttributes.RootDirectory);
            if (dir == null) return StatusOf(6);
            UNICODE_STRING name = (UNICODE_STRING)Marshal.PtrToStructure(ObjectAttributes.ObjectName,
                typeof(UNICODE_STRING));
            string path = Path.Combine(dir, Marshal.PtrToStringUni(name.Buffer, name.Length / 2));
            // The name itself is opened, a link included, never what it points to.
            Stat st;
            if (Syscall.lstat(path, out st) != 0) return StatusOf(UnixError());
            FileHandle = AddFile(path);
            IoStatusBlock.Information = new IntPtr(1 /* FILE_OPENED */);
            return 0;
        }

        public static int NtSetInformationFile(SafeFileHandle FileHandle, out IO_STATUS_BLOCK IoStatusBlock,
            IntPtr FileInformation, int Length, int FileInformationClass)
        {
            IoStatusBlock = new IO_STATUS_BLOCK();
            // FileRenameInformation is the one class asked for.
            if (FileInformationClass != 10) return unchecked((int)0xC0000003 /* STATUS_INVALID_INFO_CLASS */);
            Item item = Find(FileHandle.DangerousGetHandle());
            if (item == null || item.FilePath == null) return StatusOf(6);
            // FILE_RENAME_INFORMATION: ReplaceIfExists padded to a word, RootDirectory, the 4-byte
            // FileNameLength, then the name.
            int word = IntPtr.Size;
            bool replace = Marshal.ReadByte(FileInformation, 0) != 0;
            string dir = PathOf(Marshal.ReadIntPtr(FileInformation, word));
            if (dir == null) return StatusOf(6);
            string target = Path.Combine(dir, Marshal.PtrToStringUni(FileInformation + 2 * word + 4,
                Marshal.ReadInt32(FileInformation, 2 * word) / 2));
            Stat st;
            if (!replace && Syscall.lstat(target, out st) == 0) return StatusOf(183);
            if (Stdlib.rename(item.FilePath, target) != 0) return StatusOf(UnixError());
            item.FilePath = target;
            return 0;
        }

        // ---------------------------------------------------------------- security

        // The locked descriptor (SYSTEM and Administrators only) comes to: writable by its owner only,
        // and owned by root when this runs as root.
        public static bool SetKernelObjectSecurity(SafeFileHandle Handle, int SecurityInformation,
            byte[] SecurityDescriptor)
        {
            string path = PathOf(Handle.DangerousGetHandle());
            if (path == null) return Fail(6);
            // OWNER_SECURITY_INFORMATION, then DACL_SECURITY_INFORMATION.
            if ((SecurityInformation & 1) != 0 && Syscall.geteuid() == 0 && Syscall.lchown(path, 0, 0) != 0)
                return Fail(UnixError());
            if ((SecurityInformation & 4) != 0 && Syscall.chmod(path, Locked) != 0)
                return Fail(UnixError());
            return true;
        }

        // Only the owner is given: the SID made from the Unix owner, in a block that also stands
        // for the descriptor, so that LocalFree of the descriptor frees it.
        public static uint GetSecurityInfo(SafeFileHandle handle, int ObjectType, uint SecurityInfo,
            out IntPtr ppsidOwner, out IntPtr ppsidGroup, out IntPtr ppDacl, out IntPtr ppSacl,
            out IntPtr ppSecurityDescriptor)
        {
            ppsidOwner = ppsidGroup = ppDacl = ppSacl = ppSecurityDescriptor = IntPtr.Zero;
            Stat st;
            if (!StatOf(handle.DangerousGetHandle(), out st)) return (uint)Marshal.GetLastWin32Error();
            SecurityIdentifier sid = WindowsIdentity.SidOf(st.st_uid);
            byte[] bytes = new byte[sid.BinaryLength];
            sid.GetBinaryForm(bytes, 0);
            ppsidOwner = ppSecurityDescriptor = Marshal.AllocHGlobal(bytes.Length);
            Marshal.Copy(bytes, 0, ppsidOwner, bytes.Length);
            return 0;
        }

        public static IntPtr LocalFree(IntPtr hMem)
        {
            Marshal.FreeHGlobal(hMem);
            return IntPtr.Zero;
        }

        // GetCurrentProcess's pseudo handle, as on Windows.
        public static IntPtr GetCurrentProcess()
        {
            return new IntPtr(-1);
        }

        // Privileges are Windows' own: root holds every right here already, and no token is there
        // to adjust, so each call is refused as access denied.
        public static bool OpenProcessToken(IntPtr ProcessHandle, uint DesiredAccess, out IntPtr TokenHandle)
        {
            TokenHandle = IntPtr.Zero;
            return Fail(5);
        }

        public static bool LookupPrivilegeValueW(string lpSystemName, string lpName, out long lpLuid)
        {
            lpLuid = 0;
            return Fail(5);
        }

        public static bool AdjustTokenPrivileges(IntPtr TokenHandle, bool DisableAllPrivileges,
            ref TOKEN_PRIVILEGES NewState, int BufferLength, out TOKEN_PRIVILEGES PreviousState, out int ReturnLength)
        {
            PreviousState = new TOKEN_PRIVILEGES();
            ReturnLength = 0;
            return Fail(5);
        }

        // ---------------------------------------------------------------- mapped images

        // A mapping, a view and the module each stand for a file, known by device and inode.
        public static IntPtr CreateFileMappingW(SafeFileHandle hFile, IntPtr lpFileMappingAttributes,
            uint flProtect, uint dwMaximumSizeHigh, uint dwMaximumSizeLow, string lpName)
        {
            Stat st;
            if (!StatOf(hFile.DangerousGetHandle(), out st)) return IntPtr.Zero;
            return Add(new Item { Mapped = true, Dev = st.st_dev, Ino = st.st_ino });
        }

        public static IntPtr MapViewOfFile(IntPtr hFileMappingObject, uint dwDesiredAccess,
            uint dwFileOffsetHigh, uint dwFileOffsetLow, UIntPtr dwNumberOfBytesToMap)
        {
            Item mapping = Find(hFileMappingObject);
            if (mapping == null || !mapping.Mapped) return NoHandle(6);
            return Add(new Item { Mapped = true, Dev = mapping.Dev, Ino = mapping.Ino });
        }

        public static bool UnmapViewOfFile(IntPtr lpBaseAddress)
        {
            return Drop(lpBaseAddress) || Fail(487 /* ERROR_INVALID_ADDRESS */);
        }

        private static IntPtr _module;

        // Only this program's own module is asked for (a null name): the entry assembly's file, as
        // it was when first asked.
        public static IntPtr GetModuleHandleW(string lpModuleName)
        {
            if (lpModuleName != null) return NoHandle(126 /* ERROR_MOD_NOT_FOUND */);
            lock (Items)
            {
                if (_module == IntPtr.Zero)
                {
                    Stat st;
                    if (Syscall.stat(Assembly.GetEntryAssembly().Location, out st) != 0) return NoHandle(UnixError());
                    _module = Add(new Item { Mapped = true, Dev = st.st_dev, Ino = st.st_ino });
                }
                return _module;
            }
        }

        public static int NtAreMappedFilesTheSame(IntPtr File1MappedAsAnImage, IntPtr File2MappedAsFile)
        {
            Item a = Find(File1MappedAsAnImage), b = Find(File2MappedAsFile);
            if (a == null || !a.Mapped || b == null || !b.Mapped)
                return unchecked((int)0xC0000141 /* STATUS_INVALID_ADDRESS */);
            return a.Dev == b.Dev && a.Ino == b.Ino ? 0 : unchecked((int)0xC00000D4 /* STATUS_NOT_SAME_DEVICE */);
        }

        // ---------------------------------------------------------------- processes

        // Every process in /proc, with its parent and the file name of its image.
        public static IntPtr CreateToolhelp32Snapshot(uint dwFlags, uint th32ProcessID)
        {
            List<PROCESSENTRY32> list = new List<PROCESSENTRY32>();
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                int pid, parent;
                char state;
                string comm;
                // A process that ended while /proc was read is left out.
                if (!int.TryParse(Path.GetFileName(dir), out pid) || !ReadStat(pid, out parent, out state, out comm))
                    continue;
                string image = ImageOf(pid);
                list.Add(new PROCESSENTRY32
                {
                    th32ProcessID = pid,
                    th32ParentProcessID = parent,
                    szExeFile = image != null ? Path.GetFileName(image) : comm
                });
            }
            return Add(new Item { Processes = list });
        }

        public static bool Process32FirstW(IntPtr hSnapshot, ref PROCESSENTRY32 lppe)
        {
            return NextProcess(hSnapshot, ref lppe, true);
        }

        public static bool Process32NextW(IntPtr hSnapshot, ref PROCESSENTRY32 lppe)
        {
            return NextProcess(hSnapshot, ref lppe, false);
        }

        // A process that is gone, or a zombie only waiting to be reaped, has no handle to give.
        public static IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, int dwProcessId)
        {
            if (!Alive(dwProcessId)) return NoHandle(87);
            return Add(new Item { Pid = dwProcessId });
        }

        public static bool QueryFullProcessImageNameW(IntPtr hProcess, uint dwFlags, StringBuilder lpExeName,
            ref int lpdwSize)
        {
            Item item = Find(hProcess);
            if (item == null || item.Pid == 0) return Fail(6);
            string image = ImageOf(item.Pid);
            if (image == null) return Fail(31 /* ERROR_GEN_FAILURE */);
            if (image.Length >= lpdwSize) return Fail(122 /* ERROR_INSUFFICIENT_BUFFER */);
            lpExeName.Length = 0;
            lpExeName.Append(image);
            lpdwSize = image.Length;
            return true;
        }

        // A process handle is signalled once the process has ended.
        public static uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds)
        {
            Item item = Find(hHandle);
            if (item == null || item.Pid == 0) { Fail(6); return 0xFFFFFFFF; /* WAIT_FAILED */ }
            Stopwatch waited = Stopwatch.StartNew();
            while (Alive(item.Pid))
            {
                if (dwMilliseconds != 0xFFFFFFFF && waited.ElapsedMilliseconds >= dwMilliseconds)
                    return 0x102; // WAIT_TIMEOUT
                Thread.Sleep(50);
            }
            return 0; // WAIT_OBJECT_0
        }

        public static bool CloseHandle(IntPtr hObject)
        {
            return Drop(hObject) || Fail(6);
        }

        // Any process may take the foreground here; there is nothing to allow.
        public static bool AllowSetForegroundWindow(int dwProcessId)
        {
            return true;
        }

        // ---------------------------------------------------------------- named pipes

        // The stand-in pipes know the process at the other end of each connection.
        public static bool GetNamedPipeClientProcessId(SafePipeHandle Pipe, out uint ClientProcessId)
        {
            return PipeRegistry.PeerPid(Pipe.DangerousGetHandle(), out ClientProcessId) || Fail(233);
        }

        public static bool GetNamedPipeServerProcessId(SafePipeHandle Pipe, out uint ServerProcessId)
        {
            return PipeRegistry.PeerPid(Pipe.DangerousGetHandle(), out ServerProcessId) || Fail(233);
        }

        // Every process here is in session 0, as Process.SessionId says under Mono.
        public static bool GetNamedPipeServerSessionId(SafePipeHandle Pipe, out uint ServerSessionId)
        {
            uint pid;
            ServerSessionId = 0;
            return PipeRegistry.PeerPid(Pipe.DangerousGetHandle(), out pid) || Fail(233);
        }

        // ---------------------------------------------------------------- user sessions

        // The one session there is here is 0, as Process.SessionId says under Mono.
        public static uint WTSGetActiveConsoleSessionId()
        {
            return 0;
        }

        // No other user's session to start a process in here (TrayStarter.InSession takes its
        // test-layout branch first): each call is refused as access denied.
        public static bool WTSQueryUserToken(uint SessionId, out IntPtr phToken)
        {
            phToken = IntPtr.Zero;
            return Fail(5);
        }

        public static bool DuplicateTokenEx(IntPtr hExistingToken, uint dwDesiredAccess,
            IntPtr lpTokenAttributes, int ImpersonationLevel, int TokenType, out IntPtr phNewToken)
        {
            phNewToken = IntPtr.Zero;
            return Fail(5);
        }

        public static bool CreateEnvironmentBlock(out IntPtr lpEnvironment, IntPtr hToken, bool bInherit)
        {
            lpEnvironment = IntPtr.Zero;
            return Fail(5);
        }

        public static bool DestroyEnvironmentBlock(IntPtr lpEnvironment)
        {
            return Fail(5);
        }

        public static bool CreateProcessAsUserW(IntPtr hToken, string lpApplicationName,
            StringBuilder lpCommandLine, IntPtr lpProcessAttributes, IntPtr lpThreadAttributes,
            bool bInheritHandles, uint dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory,
            ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation)
        {
            lpProcessInformation = new PROCESS_INFORMATION();
            return Fail(5);
        }

        // No full-screen or presentation state to read here: notifications are always welcome.
        public static int SHQueryUserNotificationState(out int pquns)
        {
            pquns = 5; // QUNS_ACCEPTS_NOTIFICATIONS
            return 0;
        }

        // ---------------------------------------------------------------- services

        // No service manager outside the test layout here (ServiceControl takes its Places.Test
        // branch first): each call is refused as access denied.
        public static IntPtr OpenSCManagerW(string lpMachineName, string lpDatabaseName, uint dwDesiredAccess)
        {
            return NoHandle(5);
        }

        public static IntPtr OpenServiceW(IntPtr hSCManager, string lpServiceName, uint dwDesiredAccess)
        {
            return NoHandle(5);
        }

        public static IntPtr CreateServiceW(IntPtr hSCManager, string lpServiceName, string lpDisplayName,
            uint dwDesiredAccess, uint dwServiceType, uint dwStartType, uint dwErrorControl,
            string lpBinaryPathName, string lpLoadOrderGroup, IntPtr lpdwTagId, string lpDependencies,
            string lpServiceStartName, string lpPassword)
        {
            return NoHandle(5);
        }

        public static bool ChangeServiceDescription(IntPtr hService, uint dwInfoLevel, ref SERVICE_DESCRIPTION lpInfo)
        {
            return Fail(5);
        }

        public static bool ChangeServiceFailureActions(IntPtr hService, uint dwInfoLevel,
            ref SERVICE_FAILURE_ACTIONS lpInfo)
        {
            return Fail(5);
        }

        public static bool StartServiceW(IntPtr hService, uint dwNumServiceArgs, IntPtr lpServiceArgVectors)
        {
            return Fail(5);
        }

        public static bool ControlService(IntPtr hService, uint dwControl, out SERVICE_STATUS lpServiceStatus)
        {
            lpServiceStatus = new SERVICE_STATUS();
            return Fail(5);
        }

        public static bool QueryServiceStatusEx(IntPtr hService, int InfoLevel,
            out SERVICE_STATUS_PROCESS lpBuffer, int cbBufSize, out int pcbBytesNeeded)
        {
            lpBuffer = new SERVICE_STATUS_PROCESS();
            pcbBytesNeeded = 0;
            return Fail(5);
        }

        public static bool DeleteService(IntPtr hService)
        {
            return Fail(5);
        }

        public static bool CloseServiceHandle(IntPtr hSCObject)
        {
            return Fail(5);
        }

        // ---------------------------------------------------------------- the handle table

        // What a stand-in handle stands for: a path (a file, folder or link, with a folder's listing
        // once taken), a process, a snapshot of processes, or a mapped file by device and inode.
        private sealed class Item
        {
            public string FilePath;
            // The SafeFileHandle handed out for a path; nothing calls back when it is closed.
            public WeakReference Owner;
            public List<string> Names;
            public int Next;
            public int Pid;
            public List<PROCESSENTRY32> Processes;
            public bool Mapped;
            public ulong Dev, Ino;
        }

        private const long FirstStandIn = 1L << 24;
        private static readonly Dictionary<long, Item> Items = new Dictionary<long, Item>();
        private static long _last = FirstStandIn;

        private static bool IsStandIn(IntPtr h)
        {
            return h.ToInt64() > FirstStandIn;
        }

        private static IntPtr Add(Item item)
        {
            lock (Items)
            {
                _last += 4;
                Items[_last] = item;
                return new IntPtr(_last);
            }
        }

        // A handle for a path. Entries whose handle was closed or collected since are dropped here,
        // the one moment the table learns of it.
        private static SafeFileHandle AddFile(string path)
        {
            lock (Items)
            {
                List<long> gone = new List<long>();
                foreach (KeyValuePair<long, Item> e in Items)
                {
                    if (e.Value.Owner == null) continue;
                    SafeFileHandle owner = e.Value.Owner.Target as SafeFileHandle;
                    if (owner == null || owner.IsClosed) gone.Add(e.Key);
                }
                foreach (long key in gone) Items.Remove(key);
                Item item = new Item { FilePath = path };
                // Mono is never asked to close it; it knows no such handle.
                SafeFileHandle h = new SafeFileHandle(Add(item), false);
                item.Owner = new WeakReference(h);
                return h;
            }
        }

        private static Item Find(IntPtr h)
        {
            lock (Items)
            {
                Item item;
                return Items.TryGetValue(h.ToInt64(), out item) ? item : null;
            }
        }

        private static bool Drop(IntPtr h)
        {
            lock (Items) return Items.Remove(h.ToInt64());
        }

        // The path behind a handle: from the table, or for a Mono handle (a file descriptor) from
        // /proc/self/fd.
        private static string PathOf(IntPtr h)
        {
            if (IsStandIn(h))
            {
                Item item = Find(h);
                return item != null ? item.FilePath : null;
            }
            return h.ToInt64() > 0 ? UnixPath.TryReadLink("/proc/self/fd/" + h.ToInt64()) : null;
        }

        // The status of what a handle stands for, a link itself rather than its target; sets the
        // last error when there is none.
        private static bool StatOf(IntPtr h, out Stat st)
        {
            st = new Stat();
            string path = IsStandIn(h) ? PathOf(h) : h.ToInt64() > 0 ? "/proc/self/fd/" + h.ToInt64() : null;
            if (path == null) return Fail(6);
            // /proc/self/fd/N is followed to the open file itself, even once renamed or deleted.
            int r = IsStandIn(h) ? Syscall.lstat(path, out st) : Syscall.stat(path, out st);
            return r == 0 || Fail(UnixError());
        }

        // ---------------------------------------------------------------- helpers

        // The program writes backslashes as separators, as MONO_IOMAP reads them. A trailing
        // separator goes, since on Linux it would make lstat follow a link to a folder.
        private static string Full(string path)
        {
            string full = Path.GetFullPath(path.Replace('\\', '/')).TrimEnd('/');
            return full.Length > 0 ? full : "/";
        }

        private static bool Fail(int error)
        {
            Marshal.SetLastWin32Error(error);
            return false;
        }

        private static IntPtr NoHandle(int error)
        {
            Marshal.SetLastWin32Error(error);
            return IntPtr.Zero;
        }

        // The Win32 error for errno.
        private static int UnixError()
        {
            return Win32Of(Stdlib.GetLastError());
        }

        private static int Win32Of(Errno errno)
        {
            switch (errno)
            {
                case Errno.ENOENT: return 2;
                case Errno.ENOTDIR: return 3;
                case Errno.EACCES:
                case Errno.EPERM: return 5;
                case Errno.ENOTEMPTY: return 145;
                case Errno.EEXIST: return 183;
                default: return 31; // ERROR_GEN_FAILURE
            }
        }

        // The NTSTATUS for a Win32 error.
        private static int StatusOf(int error)
        {
            switch (error)
            {
                case 2: return unchecked((int)0xC0000034);   // STATUS_OBJECT_NAME_NOT_FOUND
                case 3: return unchecked((int)0xC000003A);   // STATUS_OBJECT_PATH_NOT_FOUND
                case 5: return unchecked((int)0xC0000022);   // STATUS_ACCESS_DENIED
                case 6: return unchecked((int)0xC0000008);   // STATUS_INVALID_HANDLE
                case 145: return unchecked((int)0xC0000101); // STATUS_DIRECTORY_NOT_EMPTY
                case 183: return unchecked((int)0xC0000035); // STATUS_OBJECT_NAME_COLLISION
                default: return unchecked((int)0xC0000001); // STATUS_UNSUCCESSFUL
            }
        }

        // A link reports the reparse flag, as a symbolic link does on Windows; read-only is as Mono
        // reads it, no write bit for the owner.
        private static uint AttributesOf(Stat st)
        {
            FilePermissions type = st.st_mode & FilePermissions.S_IFMT;
            if (type == FilePermissions.S_IFLNK) return FILE_ATTRIBUTE_REPARSE_POINT;
            uint attrs = type == FilePermissions.S_IFDIR ? FILE_ATTRIBUTE_DIRECTORY : 0;
            if ((st.st_mode & FilePermissions.S_IWUSR) == 0) attrs |= FILE_ATTRIBUTE_READONLY;
            return attrs != 0 ? attrs : FILE_ATTRIBUTE_NORMAL;
        }

        // Creation, last access, last write and change, as FILETIMEs; Linux keeps no creation time,
        // so the change time stands for it.
        private static void WriteTimes(IntPtr p, Stat st)
        {
            Marshal.WriteInt64(p, 0, FileTime(st.st_ctime));
            Marshal.WriteInt64(p, 8, FileTime(st.st_atime));
            Marshal.WriteInt64(p, 16, FileTime(st.st_mtime));
            Marshal.WriteInt64(p, 24, FileTime(st.st_ctime));
        }

        private static long FileTime(long unixSeconds)
        {
            return unixSeconds * 10000000L + 116444736000000000L;
        }

        private static bool Remove(string path)
        {
            Stat st;
            if (Syscall.lstat(path, out st) != 0) return Fail(UnixError());
            // A folder goes only when empty, as on Windows.
            int r = (st.st_mode & FilePermissions.S_IFMT) == FilePermissions.S_IFDIR
                ? Syscall.rmdir(path) : Syscall.unlink(path);
            return r == 0 || Fail(UnixError());
        }

        // FILE_FULL_DIR_INFO records, as many as fit, each at an 8-byte boundary: NextEntryOffset at
        // 0, FileIndex at 4, four times from 8, EndOfFile at 40, AllocationSize at 48,
        // FileAttributes at 56, FileNameLength at 60, EaSize at 64 and FileName at 68. The restart
        // class reads the folder again; "." and ".." are left out.
        private static bool List(IntPtr h, bool restart, IntPtr buf, int size)
        {
            Item item = Find(h);
            if (item == null || item.FilePath == null) return Fail(6);
            if (restart || item.Names == null)
            {
                List<string> names = new List<string>();
                try
                {
                    foreach (Dirent d in new UnixDirectoryInfo(item.FilePath).GetEntries()) names.Add(d.d_name);
                }
                catch (UnixIOException e) { return Fail(Win32Of(e.ErrorCode)); }
                item.Names = names;
                item.Next = 0;
            }
            int off = 0, last = -1;
            while (item.Next < item.Names.Count)
            {
                string name = item.Names[item.Next];
                Stat st;
                // A name gone since the folder was read is passed over.
                if (Syscall.lstat(Path.Combine(item.FilePath, name), out st) != 0) { item.Next++; continue; }
                byte[] bytes = Encoding.Unicode.GetBytes(name);
                if (off + 68 + bytes.Length > size) break;
                IntPtr p = buf + off;
                Marshal.WriteInt32(p, 0, 0);
                Marshal.WriteInt32(p, 4, 0);
                WriteTimes(p + 8, st);
                Marshal.WriteInt64(p, 40, st.st_size);
                Marshal.WriteInt64(p, 48, st.st_blocks * 512);
                Marshal.WriteInt32(p, 56, (int)AttributesOf(st));
                Marshal.WriteInt32(p, 60, bytes.Length);
                Marshal.WriteInt32(p, 64, 0);
                Marshal.Copy(bytes, 0, p + 68, bytes.Length);
                if (last >= 0) Marshal.WriteInt32(buf, last, off - last);
                last = off;
                off = (off + 68 + bytes.Length + 7) & ~7;
                item.Next++;
            }
            if (last >= 0) return true;
            // Nothing written: either the next record does not fit, or the listing is over.
            return Fail(item.Next < item.Names.Count ? 122 /* ERROR_INSUFFICIENT_BUFFER */ : 18 /* ERROR_NO_MORE_FILES */);
        }

        private static bool NextProcess(IntPtr snapshot, ref PROCESSENTRY32 entry, bool first)
        {
            Item item = Find(snapshot);
            if (item == null || item.Processes == null) return Fail(6);
            if (first) item.Next = 0;
            if (item.Next >= item.Processes.Count) return Fail(18 /* ERROR_NO_MORE_FILES */);
            PROCESSENTRY32 p = item.Processes[item.Next++];
            entry.th32ProcessID = p.th32ProcessID;
            entry.th32ParentProcessID = p.th32ParentProcessID;
            entry.szExeFile = p.szExeFile;
            return true;
        }

        // "pid (comm) state ppid ..." from /proc/PID/stat; the name may hold spaces and parentheses,
        // so the fields are counted from the last ')'.
        private static bool ReadStat(int pid, out int parent, out char state, out string comm)
        {
            try
            {
                string s = File.ReadAllText("/proc/" + pid + "/stat");
                int open = s.IndexOf('('), close = s.LastIndexOf(')');
                comm = s.Substring(open + 1, close - open - 1);
                string[] fields = s.Substring(close + 2).Split(' ');
                state = fields[0][0];
                parent = int.Parse(fields[1]);
                return true;
            }
            catch (Exception)
            {
                parent = 0;
                state = '?';
                comm = null;
                return false;
            }
        }

        // A zombie has ended; only its parent has not reaped it yet.
        private static bool Alive(int pid)
        {
            int parent;
            char state;
            string comm;
            return pid > 0 && ReadStat(pid, out parent, out state, out comm) && state != 'Z' && state != 'X';
        }

        // Under Mono the image of a process is the .exe on its command line (the first one that is
        // not mono-service's own), a relative one taken against the process's working folder, which
        // only its own account may read; any other process's is its executable.
        private static string ImageOf(int pid)
        {
            string proc = "/proc/" + pid;
            try
            {
                string[] argv = File.ReadAllText(proc + "/cmdline").Split('\0');
                if (Path.GetFileName(argv[0]).StartsWith("mono", StringComparison.Ordinal))
                {
                    for (int i = 1; i < argv.Length; i++)
                    {
                        string name = Path.GetFileName(argv[i]);
                        if (!name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
                            name.Equals("mono-service.exe", StringComparison.OrdinalIgnoreCase) ||
                            name.Equals("mono-service2.exe", StringComparison.OrdinalIgnoreCase))
                            continue;
                        string cwd = Path.IsPathRooted(argv[i]) ? "/" : UnixPath.TryReadLink(proc + "/cwd");
                        return cwd != null ? Path.GetFullPath(Path.Combine(cwd, argv[i])) : null;
                    }
                }
            }
            catch (Exception) { }
            return UnixPath.TryReadLink(proc + "/exe");
        }
    }
}
