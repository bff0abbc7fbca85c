/*
 * Starts the program in one of several roles chosen by the first argument; with no role, it runs a
 * support visit. A plain start on an installed machine passes control to the installed copy.
 * Otherwise the arguments are parsed and the base URL checked, and a per-session named mutex stops
 * a second window: a later start only signals the first process's show event and exits. A
 * non-elevated interactive visit asks for administrator rights and waits for the elevated copy,
 * starting the tray each time that copy signals. Otherwise the visit runs in a WinForms window or
 * headless over stdin.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace AdminIN
{
    static class Program
    {
        /// <summary>
        /// Used whenever the base is empty, and also listed in BuiltInBases.
        /// </summary>
        public const string DefaultBase = "https://aide.example";

        /// <summary>
        /// Owned named mutex for this session's instance; it stays referenced until the window
        /// closes, so later starts see the name as taken.
        /// </summary>
        static Mutex _instance;

        [STAThread]
        static int Main(string[] args)
        {
            // Roles selected by the first argument.
            if (args.Length > 0)
            {
                // Each role returns its own exit code, and no role reaches the visit code below.
                if (args[0] == "--service") return ServiceMode.Run(args);
                if (args[0] == "--tray") return TrayMode.Run(args);
                if (args[0] == "--uninstall")
                {
                    // --uninstall takes no further arguments; anything extra is shown as a
                    // bad-arguments error with exit code 2.
                    if (args.Length == 1) return Uninstall.Run(false);
                    return FatalBeforeStart(new Options(),
                        Texts.BadArgs(Visit.Clean(string.Join(" ", args))), 2);
                }
                if (args[0] == "--uninstall-worker") return Uninstall.Worker(args);
                if (args[0] == "--elevated") return ElevatedMode.Run(args);
                if (args[0] == "--ask") return args.Length == 1 ? AskHelp.Run() : 2;
            }

            // When installed, a plain start continues in the installed copy.
            if (args.Length == 0 && AskHelp.Installed())
            {
                // Inside the installed copy, the ask runs here. Otherwise the installed exe is
                // started with --ask and this process exits 0. If that start throws, a normal
                // visit runs from this copy.
                if (Places.IsInstalledExe(Assembly.GetEntryAssembly().Location))
                    return AskHelp.Run();
                try
                {
                    Process.Start(new ProcessStartInfo(Places.InstalledExe, "--ask") { UseShellExecute = false });
                    return 0;
                }
                catch (Exception) { /* open from here */ }
            }

            Options o = new Options { ExePath = Assembly.GetEntryAssembly().Location };
            // A parse error is not returned yet, so the error window still gets the options filled
            // in so far.
            string error = Parse(args, o);

            o.Elevated = IsElevated();
            // With --back but no --base, the saved base is read from the work folder, whose
            // default path depends on elevation, so Elevated must be set first.
            if (error == null && o.Back > 0 && string.IsNullOrEmpty(o.Base))
                o.Base = WorkFolder.SavedBase(
                    o.WorkPath ?? WorkFolder.DefaultPath(o.Elevated));
            // CheckBase also rewrites o.Base into its normal form, and it only runs when parsing
            // succeeded.
            if (error == null) error = CheckBase(o);
            if (error != null) return FatalBeforeStart(o, error, 2);

            // One window per Windows session: names carry the session's instance.
            bool inKnockParent = o.KnockGiven && ParentIsThisExe(o.ExePath);
            string instance = o.Instance.Length > 0 ? "-" + o.Instance : "";
            string showName = @"Local\AdminIN-visit-show" + instance;
            if (!inKnockParent)
            {
                bool created;
                // A mutex that exists but cannot be opened counts as already taken.
                try { _instance = new Mutex(true, @"Local\AdminIN-visit" + instance, out created); }
                catch (UnauthorizedAccessException) { created = false; }
                if (!created)
                {
                    BringFirstForward(showName);
                    if (o.Headless) HeadlessView.Print(
                        "already AdminIN est déjà ouvert : sa fenêtre revient devant. / " +
                        "AdminIN is already open: its window comes to the front.");
                    // Exit code 4 means another window for this instance was brought forward
                    // instead.
                    return 4;
                }
            }
            if (!o.KnockGiven) o.Knock = NewKnock();

            // Ask for administrator rights before consent; the elevated copy
            // carries on the visit.
            if (!o.Elevated && !o.NoAdmin && o.Back == 0 && !inKnockParent && !o.Headless)
            {
                int? code = RelaunchElevated(o);
                // A null result (declined, failed or no process) keeps the visit in this
                // unelevated process.
                if (code != null) return code.Value;
            }

            if (o.Headless) return RunHeadless(o, showName);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (var form = new VisitWindow(o, showName))
            {
                Application.Run(form);
                // Keeps the mutex referenced until Application.Run returns.
                GC.KeepAlive(_instance);
                return form.ExitCode;
            }
        }

        static string Parse(string[] args, Options o)
        {
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                if (a == "--no-admin") { o.NoAdmin = true; }
                else if (a == "--headless") { o.Headless = true; }
                else if (a == "--base")
                {
                    // Each option with a value first checks that a value follows, then skips past
                    // it with ++i.
                    if (i + 1 >= args.Length) return Texts.BadArgs("--base <url>");
                    o.Base = args[++i];
                }
                else if (a == "--back")
                {
                    if (i + 1 >= args.Length) return Texts.BadArgs("--back <until>");
                    string v = args[++i];
                    long b;
                    // The regex allows at most 12 digits, so TryParse cannot overflow; "000"
                    // passes the regex but parses to 0 and is rejected.
                    if (!Regex.IsMatch(v, "^[0-9]{1,12}$") ||
                        !long.TryParse(v, out b) || b <= 0) return Texts.BadArgs("--back " + v);
                    o.Back = b;
                }
                else if (a == "--knock")
                {
                    if (i + 1 >= args.Length) return Texts.BadArgs("--knock <id>");
                    string k = args[++i];
                    // The same alphabet NewKnock produces; its 24 characters fall within the 16 to
                    // 64 range.
                    if (!Regex.IsMatch(k, "^[A-Za-z0-9_-]{16,64}$")) return Texts.BadArgs("--knock");
                    o.Knock = k; o.KnockGiven = true;
                }
                else if (a == "--tray-event")
                {
                    if (i + 1 >= args.Length) return Texts.BadArgs("--tray-event <name>");
                    string e = args[++i];
                    // Accepts only names shaped like the ones RelaunchElevated builds: the prefix
                    // plus 16 lowercase hex digits.
                    if (!Regex.IsMatch(e, "^AdminIN-tray-[0-9a-f]{16}$")) return Texts.BadArgs("--tray-event");
                    o.TrayEvent = e;
                }
                else return Texts.BadArgs(Visit.Clean(a));
            }
            return null;
        }

        static string CheckBase(Options o)
        {
            // Only a built-in base is accepted; "" means the default one.
            string raw = (o.Base ?? "").Trim().TrimEnd('/');
            string normal = BuiltInBase(raw);
            if (normal == null) return Texts.BadBase(Visit.Clean(o.Base ?? ""));
            Uri u;
            try { u = new Uri(normal); }
            catch (UriFormatException) { return Texts.BadBase(Visit.Clean(normal)); }
            o.Base = u.Scheme + "://" + u.Host.ToLowerInvariant() + (u.IsDefaultPort ? "" : ":" + u.Port);
            o.HostLabel = u.Host.ToLowerInvariant() + (u.IsDefaultPort ? "" : ":" + u.Port);
            return null;
        }

        // Bases accepted whatever their case.
        public static readonly string[] BuiltInBases = { "https://aide.example" };

        // Normal form of a base URL the program will accept, or null.
        public static string AllowedBase(string raw)
        {
            // Unlike CheckBase, empty input yields null here instead of the default base.
            string c = (raw ?? "").Trim().TrimEnd('/');
            if (c.Length == 0) return null;
            string b = BuiltInBase(c);
            if (b == null) return null;
            try { Uri u = new Uri(b); return u.Scheme + "://" + u.Host.ToLowerInvariant() + (u.IsDefaultPort ? "" : ":" + u.Port); }
            catch (UriFormatException) { return null; }
        }

        static string BuiltInBase(string b)
        {
            if (b.Length == 0) return DefaultBase;
            foreach (string known in BuiltInBases)
                if (string.Equals(known, b, StringComparison.OrdinalIgnoreCase)) return known;
            return null;
        }

        static bool IsElevated()
        {
            try
            {
                // Any failure to read the token counts as not elevated.
                return new WindowsPrincipal(WindowsIdentity.GetCurrent())
                    .IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (Exception) { return false; }
        }

        // null = stay in this process; otherwise the exit code of the elevated copy.
        static int? RelaunchElevated(Options o)
        {
            // Named event the elevated copy signals to have the tray icon shown
            // while it starts.
            byte[] tok = new byte[8];
            // Eight random bytes give a unique event name that WorkFolder.ToHex must turn into the
            // 16 hex digits --tray-event accepts.
            using (var rnd = System.Security.Cryptography.RandomNumberGenerator.Create()) rnd.GetBytes(tok);
            string trayName = "AdminIN-tray-" + WorkFolder.ToHex(tok);
            // If the event cannot be created, the child gets no --tray-event and no tray signals
            // are awaited.
            EventWaitHandle ready = MakeTrayEvent("Local\\" + trayName);
            var psi = new ProcessStartInfo(o.ExePath,
                "--knock " + o.Knock + " --base " + EngineHost.Quote(o.Base) +
                (ready != null ? " --tray-event " + trayName : ""))
            {
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = Path.GetDirectoryName(o.ExePath)
            };
            try
            {
                using (ready)
                using (Process child = Process.Start(psi))
                {
                    if (child == null) return null;
                    if (ready != null)
                    {
                        // Until the elevated copy exits, each signal starts the tray.
                        var vanished = new ManualResetEvent(false)
                            { SafeWaitHandle = new Microsoft.Win32.SafeHandles.SafeWaitHandle(child.Handle, false) };
                        using (vanished)
                            while (WaitHandle.WaitAny(new WaitHandle[] { vanished, ready }) == 1)
                                TrayStarter.FromFirstProcess();
                    }
                    child.WaitForExit();
                    // An exit code that cannot be read is reported as 0.
                    try { return child.ExitCode; }
                    catch (Exception) { return 0; }
                }
            }
            catch (System.ComponentModel.Win32Exception) { return null; } // UAC declined
            catch (Exception) { return null; }
        }

        static EventWaitHandle MakeTrayEvent(string name)
        {
            // The current user keeps full control, and Administrators may set and wait on the
            // event, so the elevated copy can signal it.
            var sec = new EventWaitHandleSecurity();
            sec.AddAccessRule(new EventWaitHandleAccessRule(WindowsIdentity.GetCurrent().User,
                EventWaitHandleRights.FullControl, AccessControlType.Allow));
            sec.AddAccessRule(new EventWaitHandleAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize, AccessControlType.Allow));
            try
            {
                bool created;
                var e = new EventWaitHandle(false, EventResetMode.AutoReset, name, out created, sec);
                // Only a freshly created event is used, because an existing name belongs to
                // someone else.
                if (created) return e;
                e.Dispose(); return null;   // name taken: no tray event
            }
            catch (Exception) { return null; }
        }

        // True when the parent process's image is this same file.
        static bool ParentIsThisExe(string exePath)
        {
            // 0 from ParentPid means the parent could not be found.
            int parent = ParentPid();
            if (parent <= 0) return false;
            IntPtr h = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED_INFORMATION, false, parent);
            if (h == IntPtr.Zero) return false;
            try
            {
                var sb = new StringBuilder(1024);
                int len = sb.Capacity;
                // len goes in as the buffer size in characters and comes back as the path length;
                // both paths are made full before a case-insensitive compare.
                if (!Native.QueryFullProcessImageNameW(h, 0, sb, ref len)) return false;
                return string.Equals(Path.GetFullPath(sb.ToString()),
                    Path.GetFullPath(exePath), StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
            finally { Native.CloseHandle(h); }
        }

        internal static int ParentPid()
        {
            int me = Process.GetCurrentProcess().Id;
            IntPtr snap = Native.CreateToolhelp32Snapshot(Native.TH32CS_SNAPPROCESS, 0);
            // The snapshot call reports failure as -1 (INVALID_HANDLE_VALUE), so zero and -1 are
            // both rejected.
            if (snap == IntPtr.Zero || snap == new IntPtr(-1)) return 0;
            try
            {
                // dwSize must be set before Process32FirstW reads the entry.
                var entry = new Native.PROCESSENTRY32 { dwSize = Marshal.SizeOf(typeof(Native.PROCESSENTRY32)) };
                if (!Native.Process32FirstW(snap, ref entry)) return 0;
                // Walks every process in the snapshot until it finds this one, and returns its
                // recorded parent.
                do { if (entry.th32ProcessID == me) return entry.th32ParentProcessID; }
                while (Native.Process32NextW(snap, ref entry));
                return 0;
            }
            finally { Native.CloseHandle(snap); }
        }

        // URL-safe base64 of 18 random bytes.
        static string NewKnock()
        {
            byte[] bytes = new byte[18];
            using (var rnd = System.Security.Cryptography.RandomNumberGenerator.Create())
                rnd.GetBytes(bytes);
            // 18 bytes is a multiple of 3, so the base64 text has 24 characters and no padding;
            // '+' and '/' become '-' and '_' to fit the --knock pattern.
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        // A second start asks the first process to bring its window to the front.
        internal static void BringFirstForward(string showName)
        {
            // Lets the first process take the foreground, which Windows would otherwise refuse it.
            Native.AllowSetForegroundWindow(Native.ASFW_ANY);
            try
            {
                // Opens with only Modify and Synchronize, the rights MakeShowEvent grants to
                // everyone.
                using (EventWaitHandle ev = EventWaitHandle.OpenExisting(showName,
                    EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize))
                    ev.Set();
            }
            catch (Exception) { /* no event to signal */ }
        }

        // First process only. Other processes signal it, so everyone may set it;
        // the current user keeps full control.
        public static EventWaitHandle MakeShowEvent(string showName)
        {
            var sec = new EventWaitHandleSecurity();
            sec.AddAccessRule(new EventWaitHandleAccessRule(
                new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize, AccessControlType.Allow));
            sec.AddAccessRule(new EventWaitHandleAccessRule(WindowsIdentity.GetCurrent().User,
                EventWaitHandleRights.FullControl, AccessControlType.Allow));
            // Unlike MakeTrayEvent, an event that already exists is returned as well, since
            // created is ignored.
            try { bool created; return new EventWaitHandle(false, EventResetMode.AutoReset, showName, out created, sec); }
            catch (Exception) { return null; }
        }

        static int FatalBeforeStart(Options o, string message, int code)
        {
            // Prints the error for headless callers first, then still shows it in a window.
            HeadlessView.Print("error " + message);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (var form = new VisitWindow(o, null))
            {
                form.ShowFatalOnLoad(message, "", code);
                Application.Run(form);
                return code;
            }
        }

        // Same controller without WinForms, driven over stdin.
        static int RunHeadless(Options o, string showName)
        {
            var view = new HeadlessView();
            var visit = new Visit(o, view);
            EventWaitHandle show = MakeShowEvent(showName);
            // Each signal from a later start prints "shown" on stdout.
            if (show != null)
                new Thread(() => { for (;;) { show.WaitOne(); HeadlessView.Print("shown"); } }) { IsBackground = true }.Start();
            new Thread(() =>
            {
                try
                {
                    using (var rd = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false)))
                    {
                        string line;
                        // Commands are stop, cancel-restart and "consent <text>" with the text
                        // trimmed; any other line is ignored.
                        while ((line = rd.ReadLine()) != null)
                        {
                            line = line.Trim();
                            if (line == "stop") visit.Stop();
                            else if (line == "cancel-restart") visit.CancelRestart();
                            else if (line.StartsWith("consent ", StringComparison.Ordinal))
                                visit.ConsentScripted(line.Substring(8).Trim());
                        }
                    }
                }
                catch (Exception) { /* stdin closed */ }
                // End of input or a read failure also stops the visit.
                visit.Stop();
            }) { IsBackground = true, Name = "headless-stdin" }.Start();
            // Blocks until the view reports the end, then returns the view's exit code.
            visit.Start();
            view.WaitEnded();
            return view.Code;
        }
    }
}
