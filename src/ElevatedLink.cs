/*
 * Links the visiting process to an elevated copy of itself over a named pipe, with identity checks
 * on both ends. The visit calls Create, Launch and Accept in that order: Create makes a random
 * pipe name with access for the current user and Administrators, Launch starts the elevated copy
 * with that name on its command line, and Accept keeps a client only if its process id is the
 * launched child's. Once accepted, a background thread parses incoming lines into a queue that
 * Receive drains with a timeout. The elevated side calls Connect, which requires the pipe's server
 * to be its parent and to run the same executable.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;

namespace AdminIN
{
    // The visit's line to the elevated AdminIN: a named pipe whose client
    // must be the very process that was started.
    internal sealed class ElevatedLink : IDisposable
    {
        public readonly string Name;
        private readonly NamedPipeServerStream _pipe;
        private LineChannel _ch;
        private Process _child;
        /// <summary>
        /// Filled by ReadLoop; CompleteAdding when the pipe ends lets Receive return null early
        /// instead of waiting out its timeout.
        /// </summary>
        private readonly BlockingCollection<IDictionary<string, object>> _in
            = new BlockingCollection<IDictionary<string, object>>();

        private ElevatedLink(string name, NamedPipeServerStream pipe)
        {
            Name = name; _pipe = pipe;
        }

        public static ElevatedLink Create()
        {
            // 16 random bytes become 32 hex digits after the prefix, the only name shape
            // ElevatedInstall accepts.
            byte[] rnd = new byte[16];
            using (RandomNumberGenerator g = RandomNumberGenerator.Create()) g.GetBytes(rnd);
            string name = "AdminIN-link-" + WorkFolder.ToHex(rnd);

            // Open only to this user and to Administrators.
            PipeSecurity sec = new PipeSecurity();
            sec.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User,
                PipeAccessRights.FullControl, AccessControlType.Allow));
            // Administrators get read/write access but not full control, which lets an elevated
            // copy running under another administrator's account connect.
            sec.AddAccessRule(new PipeAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                PipeAccessRights.ReadData | PipeAccessRights.WriteData |
                PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes |
                PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes |
                PipeAccessRights.ReadPermissions | PipeAccessRights.Synchronize,
                AccessControlType.Allow));
            // One instance only, so a wrong client must be disconnected before the child can
            // connect.
            NamedPipeServerStream p = new NamedPipeServerStream(name,
                PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous, 4096, 4096, sec);
            return new ElevatedLink(name, p);
        }

        public bool Launch(string exe, out bool refused)
        {
            // These arguments start the copy in its link-install mode; Accept relies on _child, so
            // Launch must succeed first.
            _child = Elevate.Start(exe, "--elevated install --link " + Name, out refused);
            return _child != null;
        }

        public bool Accept(int timeoutMs)
        {
            // Waits for connections until the deadline, polling every 250 ms so it also gives up
            // as soon as the child has exited.
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < deadline)
            {
                IAsyncResult ar = _pipe.BeginWaitForConnection(null, null);
                while (!ar.AsyncWaitHandle.WaitOne(250))
                {
                    if (DateTime.UtcNow >= deadline || _child.HasExited)
                    {
                        try { _pipe.Dispose(); } catch { }
                        return false;
                    }
                }
                try { _pipe.EndWaitForConnection(ar); }
                catch { return false; }
                uint pid;
                // The client's process id must equal the launched child's; only then does reading
                // start.
                if (Native.GetNamedPipeClientProcessId(_pipe.SafePipeHandle, out pid)
                    && (int)pid == _child.Id)
                {
                    _ch = new LineChannel(_pipe);
                    new Thread(ReadLoop) { IsBackground = true, Name = "link-read" }.Start();
                    return true;
                }
                // A guess squatted the moment it was free: refuse and keep
                // waiting for the child we started.
                try { _pipe.Disconnect(); }
                catch { return false; }
            }
            return false;
        }

        /// <summary>
        /// Lines that do not parse as JSON objects are skipped; an end of stream or a read error
        /// completes the queue.
        /// </summary>
        private void ReadLoop()
        {
            try
            {
                string line;
                while ((line = _ch.ReadLine()) != null)
                {
                    IDictionary<string, object> o = Json.Parse(line);
                    if (o != null) _in.Add(o);
                }
            }
            catch { }
            _in.CompleteAdding();
        }

        /// <summary>
        /// Returns false until Accept has made the channel.
        /// </summary>
        public bool Send(object o) { return _ch != null && _ch.Write(o); }

        /// <summary>
        /// Returns null on timeout, once the pipe has ended and the queue is empty, or when abort
        /// is set; each of these is checked every 250 ms.
        /// </summary>
        public IDictionary<string, object> Receive(int timeoutMs, WaitHandle abort)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < deadline)
            {
                try
                {
                    IDictionary<string, object> o;
                    if (_in.TryTake(out o, 250)) return o;
                }
                catch (InvalidOperationException) { return null; }
                if (_in.IsCompleted) return null;
                if (abort != null && abort.WaitOne(0)) return null;
            }
            return null;
        }

        /// <summary>
        /// Releases the pipe and the child's handle only; the child itself keeps running.
        /// </summary>
        public void Dispose()
        {
            try { _pipe.Dispose(); } catch { }
            try { if (_child != null) _child.Dispose(); } catch { }
        }

        // The elevated copy's end: the pipe's server must be its parent
        // process and run this same program image.
        public static LineChannel Connect(string name, out NamedPipeClientStream pipe, out string error)
        {
            error = null;
            // Identification level lets the server identify this client but not impersonate it.
            pipe = new NamedPipeClientStream(".", name,
                PipeAccessRights.ReadData | PipeAccessRights.WriteData |
                PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes |
                PipeAccessRights.Synchronize,
                PipeOptions.Asynchronous, TokenImpersonationLevel.Identification, HandleInheritability.None);
            try
            {
                pipe.Connect(15000);
                uint srv;
                if (!Native.GetNamedPipeServerProcessId(pipe.SafePipeHandle, out srv))
                    throw new IOException("no server process id");
                // The server must be the parent process, and its image path must match this
                // program's after full-path normalisation, compared without case.
                int parent = Program.ParentPid();
                if (parent <= 0 || parent != (int)srv)
                    throw new IOException("the link's server is not the process that started this one");
                string image = Peer.ImageOf(srv);
                string mine = System.Reflection.Assembly.GetEntryAssembly().Location;
                if (image == null || !string.Equals(System.IO.Path.GetFullPath(image),
                    System.IO.Path.GetFullPath(mine), StringComparison.OrdinalIgnoreCase))
                    throw new IOException("the link's server is not this program");
                return new LineChannel(pipe);
            }
            catch (Exception e)
            {
                // On any failure, the pipe is disposed, the out pipe is null, and the exception
                // message becomes the error.
                pipe.Dispose();
                pipe = null;
                error = e.Message;
                return null;
            }
        }
    }
}
