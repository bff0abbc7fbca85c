// Stand-in for Windows' named pipes under Mono: Mono refuses NamedPipeClientStream with
// PipeAccessRights and NamedPipeServerStream with a PipeSecurity, so these carry the same
// constructors and members over Unix-domain sockets, one socket file per pipe name in the
// folder that root and ordinary users share (IpcFolder, also used by Named.cs).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using Mono.Unix;
using Mono.Unix.Native;

namespace AdminIN
{
    // The one folder where pipes, mutexes and events of every account meet, as the object
    // namespace does on Windows.
    internal static class IpcFolder
    {
        // sun_path holds 108 bytes with its terminating zero.
        private const int MaxSocketPath = 107;

        public static string Dir
        {
            get
            {
                string dir = Places.Test ? Path.Combine(Places.TestRoot, "ipc") : "/tmp/AdminIN-ipc";
                Directory.CreateDirectory(dir);
                // Root and ordinary users both create names here, and the sticky bit keeps each one
                // from removing another's. Whoever does not own the folder cannot change its mode,
                // and need not: its owner made it so.
                Syscall.chmod(dir, FilePermissions.S_ISVTX | FilePermissions.ACCESSPERMS);
                return dir;
            }
        }

        // The file for a name of one kind ("pipe", "mutex", "event"). Every character outside
        // letters, digits, '.' and '-' becomes '_' and four hex digits, so distinct names stay
        // distinct (Local\X gives Local_005cX).
        public static string FileFor(string kind, string name)
        {
            StringBuilder b = new StringBuilder(kind).Append('-');
            foreach (char c in name)
            {
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '.' || c == '-') b.Append(c);
                else b.Append('_').Append(((int)c).ToString("x4"));
            }
            string dir = Dir;
            string path = Path.Combine(dir, b.ToString());
            // A socket's path must fit sun_path; a long test root or name then takes a digest of
            // the name instead.
            if (Encoding.UTF8.GetByteCount(path) > MaxSocketPath)
            {
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] d = sha.ComputeHash(Encoding.UTF8.GetBytes(name));
                    path = Path.Combine(dir, kind + "-" + BitConverter.ToString(d, 0, 12).Replace("-", "").ToLowerInvariant());
                }
            }
            return path;
        }

        [DllImport("libc")]
        private static extern int flock(int fd, int operation);
        private const int LOCK_EX = 2, LOCK_NB = 4;

        // An exclusive flock on path (created if missing), held until Unlock or the process ends;
        // -1 when another holder has it. flock belongs to the open file, so a second try in the
        // same process fails as well.
        public static int TryLock(string path)
        {
            // The file is opened without O_CREAT first: in a sticky world-writable folder
            // fs.protected_regular refuses O_CREAT on another account's existing file.
            int fd = Syscall.open(path, OpenFlags.O_RDONLY | OpenFlags.O_CLOEXEC);
            if (fd < 0 && Stdlib.GetLastError() == Errno.ENOENT)
                fd = Syscall.open(path, OpenFlags.O_RDONLY | OpenFlags.O_CREAT | OpenFlags.O_CLOEXEC,
                    FilePermissions.S_IRUSR | FilePermissions.S_IWUSR | FilePermissions.S_IRGRP | FilePermissions.S_IROTH);
            if (fd < 0) throw new IOException("cannot open " + path + ": " + Stdlib.GetLastError());
            if (flock(fd, LOCK_EX | LOCK_NB) == 0) return fd;
            Syscall.close(fd);
            return -1;
        }

        public static void Unlock(int fd) { Syscall.close(fd); }

        // Who may connect to a socket: everyone, unless the security object allows no account but
        // the creator, Administrators and SYSTEM (root, which is both, passes file modes anyway).
        public static void Publish(string socketPath, CommonObjectSecurity security)
        {
            bool everyone = security == null;
            if (!everyone)
            {
                SecurityIdentifier me = WindowsIdentity.GetCurrent().User;
                foreach (AuthorizationRule r in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
                {
                    AccessRule a = r as AccessRule;
                    SecurityIdentifier sid = r.IdentityReference as SecurityIdentifier;
                    if (a == null || a.AccessControlType != AccessControlType.Allow || sid == null) continue;
                    if (sid == me || sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid)
                        || sid.IsWellKnown(WellKnownSidType.LocalSystemSid)) continue;
                    everyone = true;
                }
            }
            FilePermissions mode = FilePermissions.S_IRUSR | FilePermissions.S_IWUSR;
            if (everyone) mode |= FilePermissions.S_IRGRP | FilePermissions.S_IWGRP | FilePermissions.S_IROTH | FilePermissions.S_IWOTH;
            if (Syscall.chmod(socketPath, mode) != 0)
                throw new IOException("cannot set the mode of " + socketPath + ": " + Stdlib.GetLastError());
        }

        // A listening socket at path, open to whom Publish says. A socket file left by an owner
        // that died is in the way of bind; on failure the lock held for the name goes too.
        public static Socket Listen(string path, CommonObjectSecurity security, int lockFd)
        {
            Socket s = NewSocket();
            try
            {
                Syscall.unlink(path);
                s.Bind(new UnixEndPoint(path));
                Publish(path, security);
                s.Listen(16);
                return s;
            }
            catch
            {
                s.Close();
                Syscall.unlink(path);
                Unlock(lockFd);
                throw;
            }
        }

        public static Socket NewSocket()
        {
            return new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct Ucred { public int Pid; public uint Uid; public uint Gid; }

        [DllImport("libc")]
        private static extern int getsockopt(int fd, int level, int name, out Ucred value, ref int length);
        private const int SOL_SOCKET = 1, SO_PEERCRED = 17;

        // The process at the other end of a connected socket and its account; for a client this
        // is the process that listens.
        public static bool PeerCred(Socket s, out int pid, out uint uid)
        {
            Ucred c;
            int len = Marshal.SizeOf(typeof(Ucred));
            if (getsockopt(s.Handle.ToInt32(), SOL_SOCKET, SO_PEERCRED, out c, ref len) != 0 || c.Pid <= 0)
            {
                pid = 0; uid = 0;
                return false;
            }
            pid = c.Pid; uid = c.Uid;
            return true;
        }
    }

    // The handles that stand for pipes: values no Mono handle can take, each naming one stream,
    // so the stand-ins of GetNamedPipeClientProcessId and GetNamedPipeServerProcessId can find
    // the socket behind a SafePipeHandle.
    internal static class PipeRegistry
    {
        private static readonly Dictionary<IntPtr, PipeSocketStream> Streams = new Dictionary<IntPtr, PipeSocketStream>();
        private static int _next;

        internal static IntPtr Add(PipeSocketStream s)
        {
            lock (Streams)
            {
                IntPtr h = new IntPtr(0x4000000 + ++_next);
                Streams.Add(h, s);
                return h;
            }
        }

        internal static void Remove(IntPtr h) { lock (Streams) Streams.Remove(h); }

        // The process id at the other end of the pipe the handle names; false when the handle
        // names no pipe or the pipe is not connected.
        public static bool PeerPid(IntPtr handle, out uint pid)
        {
            pid = 0;
            PipeSocketStream s;
            lock (Streams) { if (!Streams.TryGetValue(handle, out s)) return false; }
            Socket c = s.Connection;
            int p;
            uint uid;
            try { if (c == null || !IpcFolder.PeerCred(c, out p, out uid)) return false; }
            catch (ObjectDisposedException) { return false; }
            pid = (uint)p;
            return true;
        }
    }

    // What both ends share: the connected socket as a byte stream that ends (Read gives 0) when
    // the other end disconnects or closes, as a broken pipe does for .NET's PipeStream.
    internal abstract class PipeSocketStream : Stream
    {
        protected readonly object Gate = new object();
        private volatile Socket _conn;
        private volatile bool _disposed;
        private readonly bool _canRead, _canWrite;
        private readonly IntPtr _handle;
        private readonly SafePipeHandle _safe;

        protected PipeSocketStream(bool canRead, bool canWrite)
        {
            _canRead = canRead;
            _canWrite = canWrite;
            _handle = PipeRegistry.Add(this);
            _safe = new SafePipeHandle(_handle, false);
        }

        internal Socket Connection { get { return _conn; } }
        protected bool IsDisposed { get { return _disposed; } }

        public SafePipeHandle SafePipeHandle
        {
            get
            {
                if (_disposed) throw new ObjectDisposedException(GetType().Name);
                return _safe;
            }
        }

        // Takes a newly connected socket, or closes it when this end was disposed meanwhile.
        protected void Attach(Socket s)
        {
            lock (Gate)
            {
                if (_disposed)
                {
                    s.Close();
                    throw new ObjectDisposedException(GetType().Name);
                }
                _conn = s;
            }
        }

        // Ends the connection so that the other end reads the end of the stream.
        protected void Detach()
        {
            Socket s;
            lock (Gate) { s = _conn; _conn = null; }
            if (s == null) return;
            try { s.Shutdown(SocketShutdown.Both); } catch (SocketException) { }
            s.Close();
        }

        private Socket Live()
        {
            if (_disposed) throw new ObjectDisposedException(GetType().Name);
            Socket s = _conn;
            if (s == null) throw new InvalidOperationException("Pipe hasn't been connected yet.");
            return s;
        }

        public override bool CanRead { get { return !_disposed && _canRead; } }
        public override bool CanWrite { get { return !_disposed && _canWrite; } }
        public override bool CanSeek { get { return false; } }

        public override int Read(byte[] buffer, int offset, int count)
        {
            Socket s = Live();
            if (count == 0) return 0;
            try
            {
                return s.Receive(buffer, offset, count, SocketFlags.None);
            }
            catch (SocketException e)
            {
                // A peer that closed with data still unread here resets the socket; Windows
                // reports that as a broken pipe, which PipeStream reads as the end.
                if (e.SocketErrorCode == SocketError.ConnectionReset) return 0;
                throw new IOException(e.Message, e);
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            Socket s = Live();
            try
            {
                while (count > 0)
                {
                    int n = s.Send(buffer, offset, count, SocketFlags.None);
                    offset += n;
                    count -= n;
                }
            }
            catch (SocketException e)
            {
                throw new IOException(e.Message, e);
            }
        }

        // Nothing is buffered on this side, as with PipeStream, whose Flush only checks state.
        public override void Flush()
        {
            Live();
        }

        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }

        protected override void Dispose(bool disposing)
        {
            lock (Gate)
            {
                if (_disposed) return;
                _disposed = true;
            }
            Detach();
            PipeRegistry.Remove(_handle);
            Disposed();
            base.Dispose(disposing);
        }

        // Called once, by the first Dispose.
        protected virtual void Disposed() { }
    }

    internal sealed class NamedPipeServerStream : PipeSocketStream
    {
        public const int MaxAllowedServerInstances = -1;

        private readonly Listener _listener;
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();

        // The buffer sizes and transmission mode have nothing to set on a stream socket.
        public NamedPipeServerStream(string pipeName, PipeDirection direction, int maxNumberOfServerInstances,
            PipeTransmissionMode transmissionMode, PipeOptions options, int inBufferSize, int outBufferSize,
            PipeSecurity pipeSecurity)
            : base(direction != PipeDirection.Out, direction != PipeDirection.In)
        {
            try { _listener = Listener.Join(pipeName, maxNumberOfServerInstances, pipeSecurity); }
            catch
            {
                // The base took a handle already.
                Dispose();
                throw;
            }
        }

        public void WaitForConnection()
        {
            if (IsDisposed) throw new ObjectDisposedException(GetType().Name);
            if (Connection != null) throw new InvalidOperationException("Already in a connected state.");
            Socket s;
            try { s = _listener.Take(_stop.Token); }
            catch (OperationCanceledException) { throw new ObjectDisposedException(GetType().Name); }
            catch (InvalidOperationException) { throw new ObjectDisposedException(GetType().Name); }
            Attach(s);
        }

        // The wait runs on a thread of its own; disposing the stream ends it, and End then throws.
        public IAsyncResult BeginWaitForConnection(AsyncCallback callback, object state)
        {
            Task t = Task.Factory.StartNew(delegate(object st) { WaitForConnection(); }, state,
                CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            if (callback != null) t.ContinueWith(delegate(Task done) { callback(done); });
            return t;
        }

        public void EndWaitForConnection(IAsyncResult asyncResult)
        {
            // GetResult throws what the wait threw, not an AggregateException.
            ((Task)asyncResult).GetAwaiter().GetResult();
        }

        // The client reads the end of the stream; this instance may wait for another client.
        public void Disconnect()
        {
            if (IsDisposed) throw new ObjectDisposedException(GetType().Name);
            if (Connection == null) throw new InvalidOperationException("Pipe hasn't been connected yet.");
            Detach();
        }

        protected override void Disposed()
        {
            _stop.Cancel();
            // Null when the constructor failed to join a listener.
            if (_listener != null) _listener.Leave();
        }

        // One listening socket per name in this process, shared by its server instances (each
        // takes one connection at a time); the socket file goes with the last instance. The
        // name's lock file tells other processes that the name is served here.
        private sealed class Listener
        {
            private static readonly Dictionary<string, Listener> Open = new Dictionary<string, Listener>();

            private readonly string _path;
            private readonly int _max;
            private readonly int _lock;
            private readonly Socket _socket;
            private readonly BlockingCollection<Socket> _ready = new BlockingCollection<Socket>();
            private int _instances;

            private Listener(string path, int max, int lockFd, Socket socket)
            {
                _path = path; _max = max; _lock = lockFd; _socket = socket;
                new Thread(AcceptLoop) { IsBackground = true, Name = "pipe-accept" }.Start();
            }

            public static Listener Join(string name, int max, PipeSecurity security)
            {
                // Pipe names ignore case on Windows.
                string path = IpcFolder.FileFor("pipe", name.ToLowerInvariant());
                lock (Open)
                {
                    Listener l;
                    if (!Open.TryGetValue(path, out l))
                    {
                        // Another process serving the name holds its lock; Windows would let it
                        // add instances, but one socket cannot be shared across processes.
                        int fd = IpcFolder.TryLock(path + ".lock");
                        if (fd < 0) throw new IOException("All pipe instances are busy.");
                        Socket s = IpcFolder.Listen(path, security, fd);
                        l = new Listener(path, max, fd, s);
                        Open.Add(path, l);
                    }
                    else if (l._max != MaxAllowedServerInstances && l._instances >= l._max)
                    {
                        throw new IOException("All pipe instances are busy.");
                    }
                    l._instances++;
                    return l;
                }
            }

            private void AcceptLoop()
            {
                for (;;)
                {
                    Socket c;
                    try { c = _socket.Accept(); }
                    catch (Exception) { return; }   // the listener was closed
                    try { _ready.Add(c); }
                    catch (InvalidOperationException) { c.Close(); return; }
                }
            }

            // The next client, in the order they connected.
            public Socket Take(CancellationToken stop) { return _ready.Take(stop); }

            public void Leave()
            {
                lock (Open)
                {
                    if (--_instances > 0) return;
                    Open.Remove(_path);
                    // The file goes before the lock, so that a server starting afterwards never
                    // loses its fresh socket file to this one.
                    Syscall.unlink(_path);
                    _socket.Close();
                    IpcFolder.Unlock(_lock);
                    _ready.CompleteAdding();
                    Socket c;
                    while (_ready.TryTake(out c)) c.Close();
                }
            }
        }
    }

    internal sealed class NamedPipeClientStream : PipeSocketStream
    {
        private readonly string _path;

        // Only this machine (".") exists here; the impersonation level and inheritability have
        // nothing to set on a socket.
        public NamedPipeClientStream(string serverName, string pipeName, PipeAccessRights desiredAccessRights,
            PipeOptions options, TokenImpersonationLevel impersonationLevel, HandleInheritability inheritability)
            : base((desiredAccessRights & PipeAccessRights.ReadData) != 0, (desiredAccessRights & PipeAccessRights.WriteData) != 0)
        {
            _path = IpcFolder.FileFor("pipe", pipeName.ToLowerInvariant());
        }

        // Tries again until a server listens on the name or the time is up, as Windows waits
        // for the pipe to exist.
        public void Connect(int timeout)
        {
            if (IsDisposed) throw new ObjectDisposedException(GetType().Name);
            if (Connection != null) throw new InvalidOperationException("Already in a connected state.");
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeout);
            for (;;)
            {
                Socket s = IpcFolder.NewSocket();
                try
                {
                    s.Connect(new UnixEndPoint(_path));
                    Attach(s);
                    return;
                }
                catch (SocketException)
                {
                    s.Close();
                }
                int left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                if (timeout != Timeout.Infinite && left <= 0) throw new TimeoutException("The operation has timed out.");
                Thread.Sleep(timeout == Timeout.Infinite ? 50 : Math.Min(50, left));
            }
        }

        // The pipe's owner is the account of the process that serves it.
        public PipeSecurity GetAccessControl()
        {
            if (IsDisposed) throw new ObjectDisposedException(GetType().Name);
            Socket s = Connection;
            if (s == null) throw new InvalidOperationException("Pipe hasn't been connected yet.");
            int pid;
            uint uid;
            if (!IpcFolder.PeerCred(s, out pid, out uid)) throw new IOException("the pipe's server is unknown");
            PipeSecurity sec = new PipeSecurity();
            sec.SetOwner(WindowsIdentity.SidOf(uid));
            return sec;
        }
    }
}
