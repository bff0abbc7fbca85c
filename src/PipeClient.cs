using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Threading;

namespace AdminIN {
    // The client side of the bridge's pipe. Asynchronous both ways over one
    // duplex stream: a reading thread dispatches responses to the waiting
    // caller and pushes events to OnEvent, and Write is serialized under a
    // lock. Request blocks on its own response with a deadline -- never
    // inside an event -- so the reader thread can keep delivering while a
    // request is pending.
    internal sealed class PipeClient : IDisposable {
        readonly NamedPipeClientStream _pipe;
        readonly object _lock = new object();
        readonly LineChannel _ch;
        readonly Dictionary<long, IDictionary<string, object>> _replies = new Dictionary<long, IDictionary<string, object>>();
        long _next;
        volatile bool _closed;

        public event Action<IDictionary<string, object>> Event;
        public event Action Closed;

        PipeClient(NamedPipeClientStream p) {
            _pipe = p;
            _ch = new LineChannel(p);
        }

        // Connects and checks who is on the other side: the process serving
        // the pipe must be the installed AdminIN.exe (refusing anything else
        // that happens to own the name), and in the real service the pipe's
        // owner must be SYSTEM or Administrators. Asks for exactly the rights
        // these flags use and nothing more: the right to create a pipe
        // instance is effectively a right to impersonate its server, so a
        // connect with access the caller does not need would hand over more
        // than was asked for.
        public static PipeClient Connect(int timeoutMs, out string error) {
            error = null;
            var pipe = new NamedPipeClientStream(".", Places.PipeName,
                PipeAccessRights.ReadData | PipeAccessRights.WriteData
                | PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes
                | PipeAccessRights.ReadPermissions | PipeAccessRights.Synchronize,
                PipeOptions.Asynchronous, TokenImpersonationLevel.Identification, HandleInheritability.None);
            try {
                pipe.Connect(timeoutMs);
                uint pid;
                if (!Native.GetNamedPipeServerProcessId(pipe.SafePipeHandle, out pid))
                    throw new IOException("no server process id");
                string image = Peer.ImageOf(pid);
                if (Places.Test) {
                    // Test layout: the server must be the exe under the test
                    // root, and the pipe's session and owner are not checked.
                    if (!Places.IsInstalledExe(image))
                        throw new IOException("the pipe's server is not the installed AdminIN.exe: " + (image ?? "?"));
                } else {
                    // A null image, where the server path could not be read, is let through here;
                    // the session and owner checks below still apply.
                    if (image != null && !Places.IsInstalledExe(image))
                        throw new IOException("the pipe's server is not the installed AdminIN.exe: " + image);
                    uint session;
                    // Session 0 is the non-interactive session that services run in, so a server
                    // in a user's session is refused.
                    if (!Native.GetNamedPipeServerSessionId(pipe.SafePipeHandle, out session) || session != 0)
                        throw new IOException("the pipe's server is not a service");
                    var owner = pipe.GetAccessControl().GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
                    if (owner == null || (!owner.IsWellKnown(WellKnownSidType.LocalSystemSid)
                        && !owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid)))
                        throw new IOException("the pipe does not belong to the system");
                }
            } catch (Exception ex) {
                pipe.Dispose();
                // A connect timeout means nothing is serving the pipe; every other failure keeps
                // its own message.
                error = ex is TimeoutException ? "no AdminIN service" : ex.Message;
                return null;
            }
            return new PipeClient(pipe);
        }

        public void StartReading() {
            var th = new Thread(() => {
                try {
                    string line;
                    while ((line = _ch.ReadLine()) != null) {
                        var msg = Json.Parse(line);
                        if (msg == null) continue;
                        long? re = Json.Long(msg, "re");
                        // A message counts as a reply only when it carries a numeric "re";
                        // anything else, including a non-numeric "re", is handed to Event.
                        if (re != null && msg.ContainsKey("re")) {
                            // Store the reply and wake every waiter; each Request rechecks the
                            // table for its own id, so PulseAll rather than Pulse keeps one waiter
                            // from swallowing another's wakeup.
                            lock (_lock) { _replies[re.Value] = msg; Monitor.PulseAll(_lock); }
                            continue;
                        }
                        // Copy the delegate first so an unsubscribe on another thread between the
                        // null check and the call cannot cause a null call.
                        var ev = Event;
                        if (ev != null) ev(msg);
                    }
                } catch (Exception) { /* the pipe broke: treated as closed below */ }
                // Set _closed under the lock and pulse so every pending Request returns null at
                // once instead of waiting out its deadline.
                lock (_lock) { _closed = true; Monitor.PulseAll(_lock); }
                var closed = Closed;
                if (closed != null) closed();
            }) { IsBackground = true, Name = "pipe-client" };
            th.Start();
        }

        public bool IsClosed { get { return _closed; } }

        // Sends a request and waits for its response, up to timeoutMs.
        // Returns null on timeout or a closed pipe.
        public IDictionary<string, object> Request(Dictionary<string, object> op, int timeoutMs) {
            long id;
            // Ids come from the same counter as Send, so two callers never share an id and a reply
            // cannot reach the wrong waiter.
            lock (_lock) id = ++_next;
            op["id"] = id;
            // The write happens outside the lock so the reader thread can keep storing replies and
            // pulsing while this caller writes.
            if (!_ch.Write(op)) return null;
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (_lock) {
                while (true) {
                    IDictionary<string, object> r;
                    if (_replies.TryGetValue(id, out r)) { _replies.Remove(id); return r; }
                    if (_closed) return null;
                    // Recompute the remaining time after each wake, since a pulse for another id
                    // wakes this waiter early; a zero or negative timeoutMs returns null after one
                    // check.
                    int left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                    if (left <= 0) return null;
                    Monitor.Wait(_lock, left);
                }
            }
        }

        /// <summary>
        /// Fire-and-forget: the op gets an id like a request, but no reply is waited for, and one
        /// that arrives stays in the reply table.
        /// </summary>
        public bool Send(Dictionary<string, object> op) {
            lock (_lock) { op["id"] = ++_next; }
            return _ch.Write(op);
        }

        /// <summary>
        /// Closing the pipe ends ReadLine, so the reader thread then marks the client closed and
        /// raises Closed.
        /// </summary>
        public void Dispose() { try { _pipe.Dispose(); } catch (Exception) { } }
    }
}
