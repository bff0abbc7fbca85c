// Stand-in for Windows' named Mutex and EventWaitHandle under Mono: Mono's named ones live in
// one process only, so a second start would not see the first. Here a name is a file in the
// shared IPC folder (Pipes.cs): a mutex is an flock held by its creator, an event a Unix
// socket on which its creator hears the Set calls of the processes that opened it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Threading;
using Mono.Unix;
using Mono.Unix.Native;

namespace AdminIN
{
    // A named mutex as far as a second start can see it: the name exists while its creator
    // holds the name's lock, until Dispose or the end of the process. The creator is its first
    // owner, so a mutex that another process created never becomes this one's.
    internal sealed class Mutex : IDisposable
    {
        private int _lock;

        public Mutex(bool initiallyOwned, string name, out bool createdNew)
        {
            _lock = IpcFolder.TryLock(IpcFolder.FileFor("mutex", name));
            createdNew = _lock >= 0;
        }

        public void Dispose()
        {
            int fd = Interlocked.Exchange(ref _lock, -1);
            if (fd >= 0) IpcFolder.Unlock(fd);
        }
    }

    // A named event. The creator's own event is the base, so its WaitOne and WaitHandle.WaitAny
    // work as always; a process that opens the name holds a connection to the creator, and each
    // of its Set calls sets the creator's event. An opener's own wait sees none of this.
    internal sealed class EventWaitHandle : System.Threading.EventWaitHandle
    {
        private readonly string _path;
        private readonly int _lock = -1;
        private readonly Socket _listener;
        private readonly List<Socket> _openers = new List<Socket>();
        private readonly Socket _creator;
        private readonly object _signal = new object();
        private bool _disposed;

        public EventWaitHandle(bool initialState, EventResetMode mode, string name, out bool createdNew,
            EventWaitHandleSecurity eventSecurity)
            : base(initialState, mode)
        {
            _path = IpcFolder.FileFor("event", name);
            DateTime deadline = DateTime.UtcNow.AddSeconds(2);
            for (;;)
            {
                _lock = IpcFolder.TryLock(_path + ".lock");
                if (_lock >= 0) break;
                // A live creator has the lock: this instance opens its event instead.
                _creator = Connect(_path);
                if (_creator != null)
                {
                    createdNew = false;
                    return;
                }
                // The creator is still starting to listen, or has just gone.
                if (DateTime.UtcNow >= deadline) throw new IOException("the event " + name + " is held but not served");
                Thread.Sleep(20);
            }
            _listener = IpcFolder.Listen(_path, eventSecurity, _lock);
            createdNew = true;
            new Thread(AcceptLoop) { IsBackground = true, Name = "event-accept" }.Start();
        }

        private EventWaitHandle(Socket creator) : base(false, EventResetMode.AutoReset)
        {
            _creator = creator;
        }

        // The rights have no counterpart here: the socket file's mode already decided who may
        // connect.
        public static new EventWaitHandle OpenExisting(string name, EventWaitHandleRights rights)
        {
            Socket s = Connect(IpcFolder.FileFor("event", name));
            if (s == null) throw new WaitHandleCannotBeOpenedException("No handle of the given name exists.");
            return new EventWaitHandle(s);
        }

        // A connection to the creator of the event at path, or null when none listens there.
        private static Socket Connect(string path)
        {
            Socket s = IpcFolder.NewSocket();
            try
            {
                s.Connect(new UnixEndPoint(path));
                return s;
            }
            catch (SocketException e)
            {
                s.Close();
                if (e.SocketErrorCode == SocketError.AccessDenied) throw new UnauthorizedAccessException("Access to the event " + path + " is denied.", e);
                return null;
            }
        }

        // An opener's Set returns once the creator's event is set, as Windows' does.
        public new bool Set()
        {
            if (_creator == null) return base.Set();
            lock (_signal)
            {
                byte[] b = new byte[] { 1 };
                try
                {
                    _creator.Send(b);
                    if (_creator.Receive(b) == 1) return true;
                }
                catch (SocketException) { }
                throw new IOException("the event's creator is gone");
            }
        }

        private void AcceptLoop()
        {
            for (;;)
            {
                Socket c;
                try { c = _listener.Accept(); }
                catch (Exception) { return; }   // the event was disposed
                lock (_openers)
                {
                    if (_disposed) { c.Close(); return; }
                    _openers.Add(c);
                }
                new Thread(delegate() { Serve(c); }) { IsBackground = true, Name = "event-opener" }.Start();
            }
        }

        // Each byte from an opener is one Set, answered once done.
        private void Serve(Socket c)
        {
            byte[] b = new byte[1];
            try
            {
                while (c.Receive(b) == 1)
                {
                    base.Set();
                    c.Send(b);
                }
            }
            catch (Exception) { }   // the opener went away, or this event was disposed
            lock (_openers) _openers.Remove(c);
            c.Close();
        }

        protected override void Dispose(bool explicitDisposing)
        {
            List<Socket> open;
            lock (_openers)
            {
                if (_disposed) return;
                _disposed = true;
                open = new List<Socket>(_openers);
            }
            if (_listener != null)
            {
                // The file goes before the lock, so that a creator starting afterwards never
                // loses its fresh socket file to this one.
                Syscall.unlink(_path);
                _listener.Close();
                IpcFolder.Unlock(_lock);
            }
            foreach (Socket c in open) Drop(c);
            if (_creator != null) Drop(_creator);
            base.Dispose(explicitDisposing);
        }

        // Shutdown first, so that a thread blocked reading the socket wakes up.
        private static void Drop(Socket s)
        {
            try { s.Shutdown(SocketShutdown.Both); } catch (Exception) { }
            s.Close();
        }
    }
}
