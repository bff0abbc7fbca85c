using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace AdminIN
{
    internal static class Uninstall
    {
        const int MaxLink = 1048576;            // bien plus grand qu'un *.lnk
        const int MaxPcJson = 65536;            // pc.json est minuscule

        // === Les clés de chaque poste ====================================
        // Run\AdminIN : l'exe démarré à chaque ouverture de session. Une clé
        // ABSENTE est un succès.
        public static void RemoveRunValue()
        {
            try
            {
                using (RegistryKey run = Places.HklmOpen(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    // Un `Run` entièrement absent est un succès.
                    if (run != null) run.DeleteValue("AdminIN", false);
                }
            }
            catch (Exception) { }
        }

        // === L'ancien raccourci ===========================================
        public static bool RemoveOldDesktopLink(string lnk, string under)
        {
            if (string.IsNullOrEmpty(lnk) || string.IsNullOrEmpty(under)) return false;
            // Only a file named AdminIN.lnk is ever considered, whatever path pc.json gives.
            if (!string.Equals(Path.GetFileName(lnk), "AdminIN.lnk",
                StringComparison.OrdinalIgnoreCase)) return false;
            bool removed;
            // The file is opened without following links and checked by IsOldKeptPcLink before it
            // is deleted; the returned flag is what reports removal.
            WorkFolder.HandleFileNoFollow(lnk, under, MaxLink,
                Shortcut.IsOldKeptPcLink, true, out removed);
            return removed;
        }

        // Le `pc.json` désigne le raccourci : sa valeur est LUE mais jamais
        // exécutée ici.
        static string ShortcutOf(string pcJson, string under)
        {
            bool deleted;
            byte[] bytes = WorkFolder.HandleFileNoFollow(pcJson, under, MaxPcJson,
                null, false, out deleted);
            if (bytes == null) return null;
            try
            {
                var json = Json.Parse(
                    new UTF8Encoding(false).GetString(bytes).TrimStart('\uFEFF'));
                string value = Json.Str(json, "shortcut");
                // Only a rooted path without NUL is kept; a relative one would resolve against the
                // current directory.
                return string.IsNullOrEmpty(value) || value.IndexOf('\0') >= 0
                    || !Path.IsPathRooted(value) ? null : value;
            }
            catch (Exception) { return null; }
        }

        // Tous les `AdminIN.lnk` de l'ANCIEN canal : ceux que désignent les
        // pc.json, ceux des bureaux de chaque profil, le public et le mien.
        public static void RemoveOldKeptPc(Action<string> log, string myDesktop)
        {
            List<string> profiles = Places.Profiles();
            List<KeyValuePair<string, string>> links =
                new List<KeyValuePair<string, string>>();
            string fromPc = ShortcutOf(Path.Combine(Places.OldPcDir, "pc.json"),
                Places.OldPcDir);
            if (fromPc != null)
                links.Add(new KeyValuePair<string, string>(fromPc, Places.PublicDesktop));
            foreach (string home in profiles)
            {
                string fromProfile = ShortcutOf(Path.Combine(home, "AppData", "Local",
                    "AdminIN-PC", "pc.json"), home);
                if (fromProfile != null) links.Add(
                    new KeyValuePair<string, string>(fromProfile, home));
            }
            // pc.json files are read before their folders are deleted, since the shortcut paths
            // they name would be lost otherwise.
            Tree(Places.OldPcDir, log);
            foreach (string home in profiles)
            {
                Tree(Path.Combine(home, "AppData", "Local", "AdminIN-PC"), log, true);
                links.Add(new KeyValuePair<string, string>(
                    Path.Combine(home, "Desktop", "AdminIN.lnk"), home));
            }
            links.Add(new KeyValuePair<string, string>(
                Path.Combine(Places.PublicDesktop, "AdminIN.lnk"),
                Places.PublicDesktop));
            if (!string.IsNullOrEmpty(myDesktop)) links.Add(
                new KeyValuePair<string, string>(
                    Path.Combine(myDesktop, "AdminIN.lnk"), myDesktop));
            // The same link may be listed several times (from pc.json and from the desktop); full
            // paths are compared case-insensitively so each is handled once.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, string> link in links)
            {
                string key;
                // A path that cannot be normalised is skipped rather than stopping the loop.
                try { key = Path.GetFullPath(link.Key); }
                catch (Exception) { continue; }
                if (seen.Add(key) && RemoveOldDesktopLink(key, link.Value))
                    log("removed " + key);
            }
        }

        // Le ménage de l'exe MÊME, jamais son propre binaire.
        public static void RemoveEverything(Action<string> log)
        {
            // The Run value is re-read afterwards so the log records what is really left, not what
            // the delete call assumed.
            RemoveRunValue();
            using (RegistryKey run = Places.HklmOpen(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", false))
            {
                bool left = run != null && run.GetValue("AdminIN") != null;
                log((left ? "left" : "removed") + " Run value AdminIN");
            }
            Tree(Places.InstallDir, log);
            Tree(Places.ServiceRoot, log);
            try { File.Delete(Places.StartMenuLink); } catch (Exception) { }
            bool linkLeft = File.Exists(Places.StartMenuLink);
            log((linkLeft ? "left " : "removed ") + Places.StartMenuLink);
            Places.DeleteHklmTree(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\AdminIN");
            using (RegistryKey k = Places.HklmOpen(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\AdminIN", false))
                log((k == null ? "removed" : "left") + " Uninstall key");
            Tree(Places.OldWorkDir, log);
            RemoveOldKeptPc(log, null);
            foreach (string home in Places.Profiles())
                Tree(Path.Combine(home, "AppData", "Local", "AdminIN"), log, true);
            // Only hives that are currently loaded are searched; RunOnce values of profiles not
            // loaded are not reached here.
            foreach (KeyValuePair<string, RegistryKey> hive in Places.LoadedRunOnceKeys())
                using (RegistryKey key = hive.Value)
                    foreach (string name in key.GetValueNames())
                        if (name.StartsWith("AdminIN - retour", StringComparison.Ordinal))
                        {
                            try { key.DeleteValue(name, false); log("removed RunOnce " + hive.Key + " " + name); }
                            catch (Exception) { log("left RunOnce " + hive.Key + " " + name); }
                        }
            ReturnTasks.RemoveAll(log);
        }

        // Ce qui ne s'efface pas est NOTÉ dans le log.
        static void Tree(string path, Action<string> log, bool expectFinal = false)
        {
            if (!Directory.Exists(path) && !File.Exists(path)) return;
            bool left = !WorkFolder.DeleteTree(path, expectFinal);
            log((left ? "left " : "removed ") + path);
        }

        // === La désinstallation directe de l'exe nu ======================

        public static string LaunchWorker(int waitPid, out Process worker, out string copy)
        {
            worker = null; copy = null;
            try
            {
                // The worker runs from a copy in Windows Temp so that the installed binary is not
                // locked and can be removed.
                string exe = Assembly.GetEntryAssembly().Location;
                Directory.CreateDirectory(Places.WindowsTemp);
                byte[] random = new byte[6];
                using (RandomNumberGenerator generator = RandomNumberGenerator.Create())
                    generator.GetBytes(random);
                string name = Path.Combine(Places.WindowsTemp,
                    "AdminIN-uninstall-" + WorkFolder.ToHex(random) + ".exe");
                // overwrite is false: with six random bytes, a collision throws here rather than
                // replacing another worker's copy.
                File.Copy(exe, name, false);
                copy = name;
                ProcessStartInfo info = new ProcessStartInfo(name,
                    "--uninstall-worker --wait-pid " + waitPid)
                { UseShellExecute = false, CreateNoWindow = true,
                  WorkingDirectory = Places.WindowsTemp };
                worker = Process.Start(info);
                if (worker == null) throw new IOException("the worker did not start");
                Places.TestLog("uninstall-worker " + name);
                return null;
            }
            catch (Exception ex)
            {
                // On any failure, the copy is deleted and both out values reset, so callers see
                // either a running worker with its copy or nothing.
                if (copy != null) { try { File.Delete(copy); } catch (Exception) { } }
                worker = null; copy = null;
                return Visit.Clean(ex.Message);
            }
        }

        public static void CancelWorker(Process worker, string copy)
        {
            try { if (worker != null && !worker.HasExited) { worker.Kill(); worker.WaitForExit(5000); } }
            catch (Exception) { }
            try { if (worker != null) worker.Dispose(); } catch (Exception) { }
            // The killed worker may still hold its image for a moment; up to ten tries 300 ms
            // apart, about three seconds in all.
            for (int tries = 0; tries < 10 && copy != null; tries++)
            {
                try { if (File.Exists(copy)) File.Delete(copy); }
                catch (Exception) { Thread.Sleep(300); continue; }
                break;
            }
            Places.TestLog("uninstall-worker cancelled");
        }

        public static int Worker(string[] args)
        {
            int waitPid = 0;
            // Expected args: [0] is the mode switch, then "--wait-pid" and a non-negative pid; 0
            // means do not wait.
            if (args.Length != 3 || args[1] != "--wait-pid" ||
                !int.TryParse(args[2], out waitPid) || waitPid < 0) return 2;
            if (Places.Error != null) return 2;

            // Le journal est NOUVEAU : un `.log` préexistant n'est pas repris.
            StreamWriter file = null;
            try
            {
                string newLog = Path.ChangeExtension(Assembly.GetEntryAssembly().Location, ".log");
                // CreateNew fails on an existing file, so a stale log is never appended to;
                // logging then continues only through TestLog.
                file = new StreamWriter(new FileStream(newLog, FileMode.CreateNew,
                    FileAccess.Write, FileShare.Read), new UTF8Encoding(false)) { AutoFlush = true };
            }
            catch (Exception) { file = null; }
            Action<string> log = delegate (string line)
            {
                Places.TestLog("worker: " + line);
                try { if (file != null) file.WriteLine(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + " " + line); }
                catch (Exception) { }
            };
            try
            {
                log("AdminIN 2.1.0 uninstall worker");
                if (waitPid > 0)
                {
                    // Waits up to 60 s for the launching process to exit so it no longer holds
                    // files; an already gone pid yields no handle and no wait.
                    IntPtr handle = Native.OpenProcess(SYNCHRONIZE, false, waitPid);
                    if (handle != IntPtr.Zero)
                    {
                        Native.WaitForSingleObject(handle, 60000);
                        Native.CloseHandle(handle);
                    }
                }
                // The service must be stopped before deletion, otherwise it stays marked for
                // delete and its folder stays locked.
                ServiceControl.StopAndWait(30000);
                ServiceControl.Delete();
                log((ServiceControl.Exists() ? "left" : "removed") + " the service AdminIN");
                // Trays are stopped before RemoveEverything so their exe and folders are not in
                // use when the trees are deleted.
                StopTrays(log);
                RemoveEverything(log);
                log("done");
            }
            finally
            {
                try { if (file != null) file.Dispose(); }
                catch (Exception) { }
            }
            // Runs after the log is disposed, so the cmd child can remove this copy together with
            // nothing else open.
            DeleteSelfLater();
            return 0;
        }

        const uint SYNCHRONIZE = 0x00100000;

        // Les plateaux installés ont 8 s pour partir d'eux-mêmes, puis sont
        // terminés.
        static void StopTrays(Action<string> log)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(8);
            while (true)
            {
                List<Process> found = new List<Process>();
                foreach (Process p in Process.GetProcessesByName("AdminIN"))
                {
                    // Only processes whose image is the installed exe count; this worker copy
                    // shares the name AdminIN and is skipped by id.
                    if (p.Id != Process.GetCurrentProcess().Id &&
                        Places.IsInstalledExe(Peer.ImageOf((uint)p.Id)))
                        found.Add(p);
                    else
                        p.Dispose();
                }
                if (found.Count == 0) return;
                if (DateTime.UtcNow >= deadline)
                {
                    foreach (Process p in found)
                    {
                        try { p.Kill(); p.WaitForExit(5000); log("ended AdminIN.exe " + p.Id); }
                        catch (Exception) { }
                        p.Dispose();
                    }
                    return;
                }
                // Processes are re-enumerated each round, so the handles of this round are
                // released before sleeping 500 ms.
                foreach (Process p in found) p.Dispose();
                Thread.Sleep(500);
            }
        }

        static void DeleteSelfLater()
        {
            try
            {
                string self = Assembly.GetEntryAssembly().Location;
                // A quote in the path would close the quoted argument early inside the cmd line,
                // so self-deletion is skipped.
                if (self.IndexOf('"') >= 0) return;
                string system = EngineHost.SystemFolder();
                string cmd = Path.Combine(system, "cmd.exe");
                string ping = Path.Combine(system, "PING.EXE");
                // ping -n 4 gives about three seconds for this process to exit and release its
                // image before del runs; deleting a running exe fails.
                ProcessStartInfo info = new ProcessStartInfo(cmd,
                    "/d /c \"\"" + ping + "\" -n 4 127.0.0.1 >nul & del /f /q \"" + self + "\"\"");
                info.UseShellExecute = false; info.CreateNoWindow = true;
                info.WorkingDirectory = Path.GetDirectoryName(self);
                using (Process.Start(info)) { }
            }
            catch (Exception) { }
        }

        // Best effort: on a machine with no network the event is simply
        // missing, never blocking the uninstall.
        public static void PostUninstalled(PcSettings s, string key)
        {
            try
            {
                if (s == null || key == null) return;
                Wire wire = new Wire(s.Base, key);
                wire.Post("/c/standby/event?pc=" + Uri.EscapeDataString(s.Pc),
                    new Dictionary<string, object> { { "sid", "" }, { "what", "uninstalled" } },
                    5000, CancellationToken.None);
            }
            catch (Exception) { }
        }

        // === L'élévation ==================================================

        public static int Elevated()
        {
            if (Places.Error != null) return 2;
            PcSettings settings = null;
            string key = null;
            try { settings = PcSettings.Load(Places.SettingsFile); key = PcKey.Load(Places.KeyFile); }
            catch (Exception) { }
            Process worker; string copy;
            string error = LaunchWorker(Process.GetCurrentProcess().Id, out worker, out copy);
            if (error != null) { HeadlessView.Print("error the uninstall could not start: " + error); return 1; }
            try { worker.Dispose(); }
            catch (Exception) { }
            // The event is posted while the worker waits for this process to exit, so settings and
            // key are loaded before anything is deleted.
            PostUninstalled(settings, key);
            // Attendre l'arrêt du service.
            ServiceControl.StopAndWait(20000);
            return 0;
        }

        public static int Run(bool headless)
        {
            if (Places.Error != null) { Say(headless, Places.Error); return 2; }
            // le service parle en premier
            string error;
            // The service is asked first; only if the pipe closed without a reply is the uninstall
            // done without it.
            PipeClient pipe = PipeClient.Connect(3000, out error);
            if (pipe != null)
            {
                using (pipe)
                {
                    pipe.StartReading();
                    IDictionary<string, object> reply = pipe.Request(
                        new Dictionary<string, object> { { "op", "uninstall" } }, 15000);
                    if (reply != null && Json.Bool(reply, "ok") == true)
                    { Say(headless, "AdminIN se désinstalle. / AdminIN is uninstalling."); return 0; }
                    // A reply, or a pipe still open after 15 s, means the service took the
                    // request; doing it locally as well would race it.
                    if (reply != null || !pipe.IsClosed)
                    {
                        HeadlessView.Print("error " + (reply == null ? "no answer" : Visit.Clean(Json.Str(reply, "error") ?? "?")));
                        Say(headless, "La désinstallation n'a pas abouti. / The uninstall did not finish.");
                        return 1;
                    }
                    HeadlessView.Print("line the service turned this uninstall away: doing it without the service");
                }
            }
            int code;
            if (IsElevated()) code = Elevated();
            else
            {
                bool canceled;
                code = Elevate.Run(Assembly.GetEntryAssembly().Location,
                    "--elevated uninstall", out canceled, 300000);
                // A refused UAC prompt leaves everything in place, so the message says nothing was
                // removed.
                if (canceled)
                {
                    Say(headless, "Sans l'accord d'un administrateur, AdminIN ne peut pas être désinstallé d'ici : rien n'a été retiré. / Without an administrator's approval, AdminIN cannot be uninstalled from here: nothing was removed.");
                    return 1;
                }
            }
            if (code != 0) HeadlessView.Print("error the elevated uninstall answered " + code);
            Say(headless, code == 0 ? "AdminIN se désinstalle. / AdminIN is uninstalling." : "La désinstallation n'a pas abouti. / The uninstall did not finish.");
            return code != 0 ? 1 : 0;
        }

        static bool IsElevated()
        {
            try
            {
                return new WindowsPrincipal(WindowsIdentity.GetCurrent())
                    .IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (Exception) { return false; }
        }

        internal static void Say(bool headless, string text)
        {
            if (headless) { HeadlessView.Print("say " + Visit.Clean(text)); return; }
            // Without an interactive desktop a message box could block forever, so text goes to
            // the console.
            if (!Environment.UserInteractive)
            { HeadlessView.Print("say " + Visit.Clean(text)); return; }
            try { MessageBox.Show(text, "AdminIN - aide de Bastien", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            catch (Exception) { }
        }
    }

    // === Le lancement du plateau : après l'installation, et chaque ouverture
    // de session (Run\AdminIN)
    internal static class TrayStarter
    {
        /// <summary>
        /// Required because the block from CreateEnvironmentBlock is Unicode; without the flag the
        /// child would read it as ANSI.
        /// </summary>
        const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;

        public static bool FromFirstProcess()
        {
            if (!File.Exists(Places.InstalledExe)) return false;
            if (Places.Test)
            { Places.TestLog("start-tray \"" + Places.InstalledExe + "\" --tray"); return true; }
            try
            {
                ProcessStartInfo info = new ProcessStartInfo(Places.InstalledExe, "--tray");
                info.UseShellExecute = false; info.WorkingDirectory = Places.InstallDir;
                using (Process.Start(info)) { }
                return true;
            }
            catch (Exception) { return false; }
        }

        // === Le service : le plateau dans la session de l'utilisateur, sur
        // `winsta0\default`, avec le jeton de cette session.
        public static bool InSession(uint session, Action<string> log)
        {
            if (Places.Test)
            { Places.TestLog("start-tray session " + session); return true; }
            if (!File.Exists(Places.InstalledExe)) return false;
            IntPtr token = IntPtr.Zero, primary = IntPtr.Zero, block = IntPtr.Zero;
            try
            {
                if (!Native.WTSQueryUserToken(session, out token))
                { log("start-tray: no token for session " + session); return false; }
                // 0x02000000 asks for maximum allowed access; the two 1s request impersonation
                // level and a primary token, which CreateProcessAsUserW needs instead of the
                // impersonation token WTSQueryUserToken may hand back.
                if (!Native.DuplicateTokenEx(token, 0x02000000, IntPtr.Zero, 1, 1, out primary)) return false;
                // A failed environment block leaves block at zero; the process then starts with
                // the service's environment rather than failing.
                Native.CreateEnvironmentBlock(out block, primary, false);
                Native.STARTUPINFO si = new Native.STARTUPINFO();
                si.cb = Marshal.SizeOf(typeof(Native.STARTUPINFO));
                // The interactive desktop of the session; without it the tray would start on a
                // desktop the user never sees.
                si.lpDesktop = "winsta0\\default";
                Native.PROCESS_INFORMATION pi;
                StringBuilder cmd = new StringBuilder("\"" + Places.InstalledExe + "\" --tray");
                if (!Native.CreateProcessAsUserW(primary, Places.InstalledExe, cmd,
                    IntPtr.Zero, IntPtr.Zero, false, CREATE_UNICODE_ENVIRONMENT,
                    block, Places.InstallDir, ref si, out pi))
                { log("start-tray: CreateProcessAsUser failed " + Marshal.GetLastWin32Error()); return false; }
                // The child keeps running once both handles are closed; keeping them would leak
                // two handles per session start.
                Native.CloseHandle(pi.hThread); Native.CloseHandle(pi.hProcess);
                log("tray started in session " + session);
                return true;
            }
            finally
            {
                // Release in reverse order of acquisition, and only what was actually obtained, so
                // an early return still leaves no handle open.
                if (block != IntPtr.Zero) Native.DestroyEnvironmentBlock(block);
                if (primary != IntPtr.Zero) Native.CloseHandle(primary);
                if (token != IntPtr.Zero) Native.CloseHandle(token);
            }
        }
    }

    // === Un moteur de file pour un canal de sous-session =============
    internal sealed class LaneEngine
    {
        public readonly string Sid;
        public readonly string Lane;
        public readonly string Purpose;

        private readonly WorkFolder _folder;
        private readonly EngineHost _host;
        private readonly object _lock = new object();
        private readonly ManualResetEvent _released = new ManualResetEvent(false);
        private string _bye;
        private bool _ended, _killed;
        private System.Threading.Timer _killTimer;

        public event Action<LaneEngine, string, string> Message;
        public event Action<LaneEngine, string> Plain;
        public event Action<LaneEngine, string> Ended;

        public int Pid { get { return _host.Pid; } }

        private LaneEngine(WorkFolder folder, string sid, string lane, string purpose)
        { _folder = folder; Sid = sid; Lane = lane; Purpose = purpose ?? ""; _host = new EngineHost(); }

        public static LaneEngine Start(WorkFolder folder, string baseUrl, string sid, string key,
            string lane, IList<string> caps, string purpose, long back, Action<LaneEngine> attach)
        {
            LaneEngine engine = new LaneEngine(folder, sid, lane, purpose);
            if (attach != null) attach(engine);
            try
            {
                folder.Prepare();
                engine._host.StdoutLine += engine.OnLine;
                engine._host.Exited += engine.OnExited;
                string ps = EngineHost.PowerShellPath();
                engine._host.Start(ps, engine.CommandLine(ps, baseUrl, caps, back),
                    folder.Path, Visit.EngineEnvironment());
            }
            catch (Exception)
            {
                try { engine._host.Dispose(); } catch (Exception) { }
                try { folder.RemoveAtEnd(); } catch (Exception) { }
                // Setting released on failure lets WaitReleased callers return even though no
                // process ever started.
                engine._released.Set();
                throw;
            }
            // The key goes over stdin rather than the command line, so it does not appear in the
            // process arguments.
            engine._host.Send("@@key " + key);
            return engine;
        }

        string CommandLine(string ps, string baseUrl, IList<string> caps, long back)
        {
            string script = Path.Combine(_folder.Path, "agent.ps1");
            StringBuilder args = new StringBuilder();
            args.Append(Q(ps))
                .Append(" -NoProfile -NonInteractive -ExecutionPolicy Bypass -File ")
                .Append(Q(script));
            args.Append(" -Hosted -Base ").Append(Q(baseUrl));
            args.Append(" -Home ").Append(Q(_folder.Path));
            args.Append(" -ExeVer ").Append("2.1.0");
            args.Append(" -Sid ").Append(Sid).Append(" -Lane ").Append(Lane);
            args.Append(" -Caps ").Append(Q(Caps.Arg(caps)));
            if (Purpose.Length > 0) args.Append(" -Purpose ").Append(Purpose);
            if (back > 0) args.Append(" -Back ").Append(back);
            return args.ToString();
        }

        internal static string Q(string s)
        {
            // A quote cannot be escaped safely in this command line, so it is refused rather than
            // passed.
            if (s.IndexOf('"') >= 0) throw new ArgumentException("a quote in " + s);
            // Trailing backslashes are dropped because a backslash before the closing quote would
            // escape it, e.g. "C:\x\" would swallow the next argument.
            return "\"" + s.TrimEnd('\\') + "\"";
        }

        void OnLine(string raw)
        {
            if (raw == null) return;
            if (!raw.StartsWith("@@", StringComparison.Ordinal))
            {
                string text = Visit.Clean(raw);
                if (text.Trim().Length > 0)
                {
                    Action<LaneEngine, string> h = Plain;
                    if (h != null) h(this, text);
                }
                return;
            }
            // Protocol lines are cut to 65536 chars and stripped of control characters before
            // parsing.
            string line = Visit.NoControl(raw.Length > 65536 ? raw.Substring(0, 65536) : raw);
            int cut = line.IndexOf(' ');
            string verb = cut < 0 ? line : line.Substring(0, cut);
            string arg = cut < 0 ? "" : line.Substring(cut + 1).Trim();
            // Only the first @@bye reason is kept; an empty one becomes "gone".
            if (verb == "@@bye") { lock (_lock) { if (_bye == null) _bye = arg.Length > 0 ? arg : "gone"; } }
            var message = Message;
            if (message != null) message(this, verb, arg);
        }

        void OnExited()
        {
            // Up to 1.5 s lets the final stdout lines, including @@bye, arrive before the reason
            // is chosen.
            _host.WaitOutput(1500);
            string reason;
            // _ended makes this body run once; reason order is @@bye text, then "killed" if the
            // timer fired, else "crash".
            lock (_lock) { if (_ended) return; _ended = true; if (_killTimer != null) _killTimer.Dispose(); reason = _bye ?? (_killed ? "killed" : "crash"); }
            _host.KillAll();
            _host.CloseStdin();
            try { _folder.RemoveAtEnd(); } catch (Exception) { }
            _released.Set();
            var ended = Ended;
            if (ended != null) ended(this, reason);
        }

        public bool HasEnded { get { lock (_lock) { return _ended; } } }
        public bool WaitReleased(int ms) { return _released.WaitOne(ms); }
        public bool Send(string line) { return _host.Send(line); }

        public void StopPerson(int waitMs = 15000) { StopWith("@@stop", waitMs); }
        public void StopQuiet(int waitMs = 15000) { StopWith("@@stop quiet", waitMs); }
        public void Gone(int waitMs = 8000) { _host.CloseStdin(); ArmKill(waitMs); }

        void StopWith(string line, int waitMs) { _host.Send(line); ArmKill(waitMs); }

        void ArmKill(int waitMs)
        {
            lock (_lock)
            {
                // Only one kill timer per engine; a later stop cannot shorten or extend the first
                // deadline.
                if (_ended || _killTimer != null) return;
                _killTimer = new System.Threading.Timer(delegate
                {
                    // If the engine ended before the timer fires, nothing is killed and _killed
                    // stays false.
                    lock (_lock) { if (_ended) return; _killed = true; }
                    _host.KillAll();
                }, null, waitMs, Timeout.Infinite);
            }
        }

        public bool WaitEnded(int ms)
        {
            DateTime until = DateTime.UtcNow.AddMilliseconds(ms);
            while (DateTime.UtcNow < until) { if (HasEnded) return true; Thread.Sleep(50); }
            return HasEnded;
        }
    }
}
