using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace AdminIN
{
    // What a visit shows: the window and the headless run both implement it.
    // Every call may come from an engine thread.
    internal interface IVisitView
    {
        void State(string code);                  // a Texts.State code from the engine
        void Pin(string pin);
        void Line(string text);                   // log text
        void Consent(ConsentOffer offer, bool elevated);
        void ConsentStep(string step, string text);
        void Restart(int seconds);
        void RestartStep(string step);            // cancelling | cancelled | not-cancelled
        void Ended(string why, string text, int code);
    }

    // One visit: the work folder, the engine in it, and what the engine says.
    internal sealed class Visit
    {
        private const int CleanMax = 300;

        private readonly Options _o;
        private readonly IVisitView _view;
        private readonly VisitConsent _consent;
        private readonly EngineHost _host = new EngineHost();
        private readonly object _lock = new object();
        private WorkFolder _folder;
        private bool _started, _running, _stopping, _killed, _ended, _restarting;
        private string _bye;
        private Timer _killTimer;

        public Visit(Options o, IVisitView view)
        {
            _o = o; _view = view;
            _consent = new VisitConsent(o, view, delegate(string line) { return _host.Send(line); });
        }

        // Prepares the folder and starts the engine; any failure ends the visit
        // with its text. Returns once the engine runs or the visit has ended.
        public void Start()
        {
            string path = _o.WorkPath ?? WorkFolder.DefaultPath(_o.Elevated);
            WorkFolder folder;
            lock (_lock)
            {
                if (_started) return;
                _started = true;
                _folder = folder = new WorkFolder(path, _o.Elevated, _o.WorkPath != null, _o.ExePath, _o.SelfCopy);
            }
            try { folder.Prepare(); }
            catch (HashMismatchException e)
            {
                Fail("hash-mismatch", Texts.HashMismatch, e.Name + ": expected " + e.Expected + ", found " + e.Actual);
                return;
            }
            catch (InvalidDataException e)
            {
                // Extract throws it with the whole EngineMissing text.
                Fail("engine-missing", e.Message, null);
                return;
            }
            catch (Exception e)
            {
                // WorkFolder's own refusals already carry the whole FolderFailed text.
                string text = e.Message.StartsWith(FolderFailedHead, StringComparison.Ordinal)
                    ? e.Message : Texts.FolderFailed(path, Clean(e.Message));
                Fail("folder-failed", text, e.GetType().Name + ": " + e.Message);
                return;
            }

            bool stopped;
            lock (_lock) { stopped = _stopping; if (stopped) _ended = true; }
            if (stopped)
            {
                // Stopped while the folder was made: nothing to start.
                Finish(folder);
                _view.Ended("stop", Texts.Bye("stop"), 0);
                return;
            }

            _host.StdoutLine += OnLine;
            _host.Exited += OnExited;
            try
            {
                string ps = EngineHost.PowerShellPath();
                _host.Start(ps, CommandLine(ps, folder.Path), folder.Path, EngineEnvironment());
            }
            catch (Exception e)
            {
                try { _host.Dispose(); } catch (Exception) { }
                // Mono puts the whole command line, knock included, into a Win32Exception's
                // message; the system's text for its code says what went wrong.
                Win32Exception w = e as Win32Exception;
                string why = w != null ? new Win32Exception(w.NativeErrorCode).Message : e.Message;
                Fail("start-failed", Texts.StartFailed(Clean(why)), null);
                return;
            }
            bool stop;
            lock (_lock) { _running = true; stop = _stopping; }
            if (stop) SendStop();
        }

        // The person's stop: the engine says goodbye to the server, or is ended
        // after Options.StopWaitMs.
        public void Stop()
        {
            bool send;
            lock (_lock)
            {
                if (_ended || _stopping) return;
                _stopping = true;
                send = _running;
            }
            if (send) SendStop();
        }

        public void Consent(ConsentChoice c) { _consent.Answer(c); }

        public void ConsentScripted(string spec) { _consent.Scripted(spec); }

        public void CancelRestart()
        {
            _view.RestartStep("cancelling");
            new Thread(delegate()
            {
                int code = RunTool(ShutdownExe(), "/a", 30000);
                _view.Line("shutdown /a: " + code.ToString(CultureInfo.InvariantCulture));
                if (code != 0) { _view.RestartStep("not-cancelled"); return; }
                lock (_lock) _restarting = false;
                // No restart, so nothing has to come back after one.
                WorkFolder folder;
                lock (_lock) folder = _folder;
                if (folder != null) DropReturn(folder);
                _view.RestartStep("cancelled");
            }) { IsBackground = true, Name = "cancel-restart" }.Start();
        }

        private void SendStop()
        {
            _host.Send("@@stop");
            lock (_lock)
            {
                if (_ended || _killTimer != null) return;
                _killTimer = new Timer(delegate
                {
                    lock (_lock) { if (_ended) return; _killed = true; }
                    _view.Line(Texts.StoppedByForce);
                    _host.KillAll();
                }, null, _o.StopWaitMs, Timeout.Infinite);
            }
        }

        private string CommandLine(string ps, string home)
        {
            StringBuilder b = new StringBuilder();
            b.Append(LaneEngine.Q(ps))
             .Append(" -NoProfile -NonInteractive -ExecutionPolicy Bypass -File ")
             .Append(LaneEngine.Q(Path.Combine(home, "agent.ps1")));
            b.Append(" -Hosted -Base ").Append(LaneEngine.Q(_o.Base));
            b.Append(" -Home ").Append(LaneEngine.Q(home));
            b.Append(" -ExeVer 2.1.0");
            // Program lets only URL-safe characters into the knock, so it needs no quotes.
            b.Append(" -Knock ").Append(_o.Knock);
            if (_o.Back > 0) b.Append(" -Back ").Append(_o.Back.ToString(CultureInfo.InvariantCulture));
            return b.ToString();
        }

        private void OnLine(string raw)
        {
            if (raw == null) return;
            if (!raw.StartsWith("@@", StringComparison.Ordinal))
            {
                string text = Clean(raw);
                if (text.Length > 0) _view.Line(text);
                return;
            }
            string line = NoControl(raw.Length > 65536 ? raw.Substring(0, 65536) : raw);
            int cut = line.IndexOf(' ');
            string verb = cut < 0 ? line : line.Substring(0, cut);
            string arg = cut < 0 ? "" : line.Substring(cut + 1).Trim();
            switch (verb)
            {
                case "@@state": _view.State(Clean(arg)); break;
                case "@@pin": _view.Pin(Clean(arg)); break;
                case "@@consent": _consent.OnOffer(arg); break;
                case "@@result": _consent.OnResult(arg); break;
                case "@@restart": OnRestart(arg); break;
                case "@@job":
                {
                    IDictionary<string, object> j = Json.Parse(arg);
                    _view.Line(Clean("job " + (Json.Str(j, "kind") ?? "?") + " " + (Json.Str(j, "id") ?? "")));
                    break;
                }
                case "@@done":
                    _view.Line(Clean("done " + (Json.Str(Json.Parse(arg), "id") ?? "")));
                    break;
                case "@@bye":
                    // Only the first reason counts; an empty one means the engine just went.
                    lock (_lock) { if (_bye == null) _bye = arg.Length > 0 ? Clean(arg) : "gone"; }
                    break;
                default:
                    _view.Line(Clean(line));
                    break;
            }
        }

        private void OnRestart(string arg)
        {
            long delay = Json.Long(Json.Parse(arg), "delay_s").GetValueOrDefault();
            // Clamped before the cast, as the tray does: shutdown.exe takes at most an hour here.
            int seconds = (int)Math.Max(0, Math.Min(3600, delay));
            lock (_lock) { if (_ended) return; _restarting = true; }
            // The restart is started before the notice shows, so its Cancel always finds it.
            int code = RunTool(ShutdownExe(), "/r /t " + seconds.ToString(CultureInfo.InvariantCulture), 30000);
            _view.Line("shutdown /r /t " + seconds.ToString(CultureInfo.InvariantCulture) + ": " + code.ToString(CultureInfo.InvariantCulture));
            _view.Restart(seconds);
        }

        private void OnExited()
        {
            // The last lines, @@bye among them, may still be on their way.
            _host.WaitOutput(1500);
            string bye;
            bool killed;
            WorkFolder folder;
            lock (_lock)
            {
                if (_ended) return;
                _ended = true;
                if (_killTimer != null) _killTimer.Dispose();
                bye = _bye; killed = _killed; folder = _folder;
            }
            _host.KillAll();
            _host.CloseStdin();
            Finish(folder);
            if (bye != null)
                _view.Ended(bye, _consent.Installed ? Texts.ByeInstalled : Texts.Bye(bye), 0);
            else if (killed)
                _view.Ended("killed", Texts.Bye("killed"), 1);
            else
                _view.Ended("crashed", Texts.EngineCrashed(_host.ExitCode), 1);
        }

        private void Fail(string why, string text, string detail)
        {
            WorkFolder folder;
            lock (_lock)
            {
                if (_ended) return;
                _ended = true;
                folder = _folder;
            }
            if (detail != null) _view.Line(Clean(detail));
            Finish(folder);
            _view.Ended(why, text, 1);
        }

        // The end of the visit for the consent box and the folder. While a restart
        // this visit started is still to come, the folder keeps the saved session
        // that the return visit starts from.
        private void Finish(WorkFolder folder)
        {
            _consent.Abort();
            if (folder == null) return;
            bool restarting;
            lock (_lock) restarting = _restarting;
            try
            {
                if (restarting && folder.ReturnPending()) folder.ReleaseHeld();
                else folder.RemoveAtEnd();
            }
            catch (Exception e) { _view.Line(Clean("work folder: " + e.Message)); }
        }

        // Removes the return task the saved session names. The engine removes it once a
        // return visit is under way; a cancelled restart needs none, and the engine does not
        // hear of the cancel.
        private void DropReturn(WorkFolder folder)
        {
            string way, name;
            folder.SavedReturn(out way, out name);
            if (way != "task" || name == null || !name.StartsWith(Places.ReturnPrefix, StringComparison.Ordinal)
                || name.IndexOfAny(new[] { '"', '\\', '/' }) >= 0)
                return;
            if (Places.Test)
            {
                // In the test layout a task is a file in the tasks folder.
                try { File.Delete(Path.Combine(Places.TasksDir, name)); _view.Line("removed task " + name); }
                catch (Exception e) { _view.Line(Clean("task " + name + ": " + e.Message)); }
                return;
            }
            int code = RunTool(Path.Combine(EngineHost.SystemFolder(), "schtasks.exe"),
                "/Delete /TN \"" + name + "\" /F", 15000);
            _view.Line("schtasks /Delete " + name + ": " + code.ToString(CultureInfo.InvariantCulture));
        }

        private string ShutdownExe()
        {
            return _o.ShutdownExe ?? Path.Combine(EngineHost.SystemFolder(), "shutdown.exe");
        }

        // Runs a Windows tool and returns its exit code; -1 when it could not run or
        // did not finish in time.
        private static int RunTool(string exe, string args, int ms)
        {
            try
            {
                ProcessStartInfo i = new ProcessStartInfo(exe, args);
                i.UseShellExecute = false;
                i.CreateNoWindow = true;
                using (Process p = Process.Start(i))
                {
                    if (!p.WaitForExit(ms)) return -1;
                    return p.ExitCode;
                }
            }
            catch (Exception) { return -1; }
        }

        private static readonly string FolderFailedHead =
            Texts.FolderFailed("", "").Substring(0, Texts.FolderFailed("", "").IndexOf('('));

        // Text from outside (engine, server, arguments, exceptions) made fit to show
        // and log on one line: control characters and line breaks become spaces, and
        // it is cut to a length a window or log line can hold.
        public static string Clean(string s)
        {
            if (s == null) return "";
            StringBuilder b = new StringBuilder(Math.Min(s.Length, CleanMax + 16));
            foreach (char c in s)
            {
                UnicodeCategory cat = char.GetUnicodeCategory(c);
                b.Append(char.IsControl(c) || cat == UnicodeCategory.LineSeparator
                    || cat == UnicodeCategory.ParagraphSeparator ? ' ' : c);
                if (b.Length > CleanMax * 4) break;
            }
            string t = b.ToString().Trim();
            if (t.Length <= CleanMax) return t;
            // A cut between the two halves of a surrogate pair would leave half a character.
            int len = char.IsHighSurrogate(t[CleanMax - 1]) ? CleanMax - 1 : CleanMax;
            return t.Substring(0, len).TrimEnd() + "…";
        }

        // Control characters removed and nothing else: protocol lines keep their
        // length and spacing.
        public static string NoControl(string s)
        {
            if (s == null) return "";
            StringBuilder b = new StringBuilder(s.Length);
            foreach (char c in s) if (!char.IsControl(c)) b.Append(c);
            return b.ToString();
        }

        // The environment of the engine and the lanes: this process's own, without
        // PSModulePath. When AdminIN was started from PowerShell 7 that variable names
        // PowerShell 7's module folders, and Windows PowerShell would load those modules
        // instead of its own; without it, Windows PowerShell builds its default.
        public static IDictionary<string, string> EngineEnvironment()
        {
            Dictionary<string, string> env = new Dictionary<string, string>();
            foreach (DictionaryEntry e in Environment.GetEnvironmentVariables())
            {
                string k = e.Key as string;
                if (k == null || string.Equals(k, "PSModulePath", StringComparison.OrdinalIgnoreCase)) continue;
                env[k] = e.Value as string ?? "";
            }
            return env;
        }
    }
}
