using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace AdminIN
{
    // One engine process: its stdin takes protocol lines, its stdout and stderr come back line
    // by line, and its whole tree can be ended.
    internal sealed class EngineHost : IDisposable
    {
        private Process _p;
        private readonly object _lock = new object();
        private readonly ManualResetEvent _outputEnded = new ManualResetEvent(false);
        private bool _stdinClosed;

        public event Action<string> StdoutLine;
        public event Action Exited;

        public int Pid { get { return _p == null ? 0 : _p.Id; } }
        public uint ExitCode { get { try { return unchecked((uint)_p.ExitCode); } catch (Exception) { return 0; } } }

        // commandLine is the whole command line, its first token the program, as CreateProcess
        // takes it; Process puts the program in front by itself, so that token is dropped.
        public void Start(string exe, string commandLine, string workDir, IDictionary<string, string> env)
        {
            string args = commandLine;
            string q = "\"" + exe + "\"";
            if (args.StartsWith(q, StringComparison.Ordinal)) args = args.Substring(q.Length).TrimStart();
            ProcessStartInfo psi = new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = workDir,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = new UTF8Encoding(false), StandardErrorEncoding = new UTF8Encoding(false)
            };
            if (env != null)
            {
                psi.EnvironmentVariables.Clear();
                foreach (KeyValuePair<string, string> kv in env) psi.EnvironmentVariables[kv.Key] = kv.Value;
            }
            _p = Process.Start(psi);
            if (_p == null) throw new IOException("the engine did not start");
            // Protocol lines are UTF-8 without a byte-order mark, which the engine would read as
            // part of the first line.
            _p.StandardInput.AutoFlush = true;
            Thread err = Reader(_p.StandardError, "engine-stderr");
            Thread output = Reader(_p.StandardOutput, "engine-stdout");
            new Thread(delegate()
            {
                output.Join();
                err.Join(2000);
                Raise(null);
                _outputEnded.Set();
            }) { IsBackground = true, Name = "engine-output" }.Start();
            new Thread(delegate()
            {
                _p.WaitForExit();
                Action h = Exited;
                if (h != null) h();
            }) { IsBackground = true, Name = "engine-exit" }.Start();
        }

        private Thread Reader(StreamReader r, string name)
        {
            Thread t = new Thread(delegate()
            {
                try
                {
                    string line;
                    while ((line = r.ReadLine()) != null) Raise(line);
                }
                catch (Exception) { }
            }) { IsBackground = true, Name = name };
            t.Start();
            return t;
        }

        private void Raise(string line)
        {
            Action<string> h = StdoutLine;
            if (h != null) h(line);
        }

        public bool Send(string line)
        {
            lock (_lock)
            {
                if (_p == null || _stdinClosed) return false;
                try { _p.StandardInput.Write(line + "\n"); return true; }
                catch (Exception) { return false; }
            }
        }

        public void CloseStdin()
        {
            lock (_lock)
            {
                if (_p == null || _stdinClosed) return;
                _stdinClosed = true;
                try { _p.StandardInput.Close(); } catch (Exception) { }
            }
        }

        public bool WaitOutput(int ms) { return _outputEnded.WaitOne(ms); }

        // The engine's children first, found through their parents, then the engine itself.
        public void KillAll()
        {
            if (_p == null) return;
            List<int> tree = new List<int>();
            tree.Add(_p.Id);
            Dictionary<int, int> parents = Parents();
            for (int i = 0; i < tree.Count; i++)
                foreach (KeyValuePair<int, int> kv in parents)
                    if (kv.Value == tree[i] && !tree.Contains(kv.Key)) tree.Add(kv.Key);
            for (int i = tree.Count - 1; i >= 0; i--)
            {
                try { using (Process p = Process.GetProcessById(tree[i])) p.Kill(); }
                catch (Exception) { }
            }
        }

        private static Dictionary<int, int> Parents()
        {
            Dictionary<int, int> d = new Dictionary<int, int>();
            IntPtr snap = Native.CreateToolhelp32Snapshot(Native.TH32CS_SNAPPROCESS, 0);
            if (snap == IntPtr.Zero || snap == new IntPtr(-1)) return d;
            try
            {
                Native.PROCESSENTRY32 e = new Native.PROCESSENTRY32 { dwSize = Marshal.SizeOf(typeof(Native.PROCESSENTRY32)) };
                if (!Native.Process32FirstW(snap, ref e)) return d;
                do { d[e.th32ProcessID] = e.th32ParentProcessID; } while (Native.Process32NextW(snap, ref e));
            }
            finally { Native.CloseHandle(snap); }
            return d;
        }

        public void Dispose()
        {
            CloseStdin();
            try { if (_p != null) _p.Dispose(); } catch (Exception) { }
        }

        // One argument as CommandLineToArgvW reads it back: quoted when it holds a space, a tab
        // or a quote, with the backslashes before a quote doubled.
        public static string Quote(string arg)
        {
            if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return arg;
            StringBuilder sb = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in arg)
            {
                if (c == '\\') { slashes++; continue; }
                if (c == '"') sb.Append('\\', slashes * 2 + 1);
                else sb.Append('\\', slashes);
                slashes = 0;
                sb.Append(c);
            }
            sb.Append('\\', slashes * 2);
            return sb.Append('"').ToString();
        }

        public static string SystemFolder()
        {
            return Places.Test ? Path.Combine(Places.TestRoot, "Windows", "System32") : Environment.SystemDirectory;
        }

        // Windows PowerShell 5.1, which every supported Windows has.
        public static string PowerShellPath()
        {
            return Path.Combine(SystemFolder(), "WindowsPowerShell", "v1.0", "powershell.exe");
        }
    }
}
