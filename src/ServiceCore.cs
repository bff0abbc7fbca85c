using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
namespace AdminIN
{
/// <summary>
/// The installed service: it holds the standby link to the server,
/// serves the trays over the pipe, and runs what the server asks for
/// (sessions, asks, checks, restart, uninstall, update). Every change of
/// state runs on one work thread, so the session, the ask and the trays'
/// sessions are never changed from two threads at once.
/// </summary>
sealed class ServiceCore
{
    static readonly Regex SidRx = new Regex("^[A-Za-z0-9_-]{1,64}$");
    static readonly Regex KeyRx = new Regex("^[A-Za-z0-9_-]{16,128}$");
    // How long a person has to answer an ask before it counts as refused.
    const int AskMs = 120000;
    // How often a lost tray is started again in its session, within TrayLossMinutes.
    const int TrayTries = 3;
    const int TrayLossMinutes = 10;

    /// <summary>One connection on the pipe; a tray once it said hello.</summary>
    sealed class Tray
    {
        public NamedPipeServerStream Pipe;
        public LineChannel Ch;
        public uint Session = uint.MaxValue;
        public bool Busy;
    }

    readonly bool _console;
    readonly Action _onEnd;
    readonly object _logLock = new object();
    readonly BlockingCollection<Action> _work = new BlockingCollection<Action>();
    readonly BlockingCollection<Dictionary<string, object>> _events = new BlockingCollection<Dictionary<string, object>>();
    readonly CancellationTokenSource _stop = new CancellationTokenSource();
    readonly List<Tray> _trays = new List<Tray>();          // under lock (_trays)
    readonly Dictionary<uint, TrayLoss> _losses = new Dictionary<uint, TrayLoss>();
    NamedPipeServerStream _listening;                        // under lock (_trays)
    PcSettings _settings;
    Wire _wire;
    string _lastCheck = "";
    volatile LiveSession _live;
    PendingAsk _ask;
    LaneEngine _lastLane;            // the last system lane, whose folder the next one reuses
    volatile bool _ending;           // uninstall or update under way: nothing new starts

    public ServiceCore(bool console, Action onEnd) { _console = console; _onEnd = onEnd; }

    public void Start()
    {
        Log("AdminIN 2.1.0 service starting");
        try
        {
            _settings = PcSettings.Load(Places.SettingsFile);
            _wire = new Wire(_settings.Base, PcKey.Load(Places.KeyFile));
        }
        catch (Exception e)
        {
            // Without its settings and key this PC was never installed, or was removed: there is
            // no server to wait for and no tray to serve.
            Log("nothing to serve (" + e.Message + "): the service ends");
            _onEnd();
            return;
        }
        // The program an update replaced could not be removed while it ran.
        try { File.Delete(Places.InstalledExe + ".old"); } catch (Exception) { }
        try { _lastCheck = Json.Str(Json.Parse(File.ReadAllText(Places.ChecksFile)), "last_check") ?? ""; }
        catch (Exception) { }
        new Thread(delegate ()
        {
            foreach (Action a in _work.GetConsumingEnumerable())
            {
                try { a(); }
                catch (Exception e) { Log("service work failed: " + e.Message); }
            }
        }) { IsBackground = true, Name = "service-work" }.Start();
        new Thread(PostLoop) { IsBackground = true, Name = "service-events" }.Start();
        Listen();
        StartTray();
        Do(Resume);
        new Thread(StandbyLoop) { IsBackground = true, Name = "service-standby" }.Start();
        Log("serving PC " + _settings.Pc + " (" + _settings.Connect + ", checks " + (_settings.Checks ? "on" : "off") + ")");
    }

    public void Stop(int ms, bool shutdown)
    {
        if (_stop.IsCancellationRequested) return;
        _stop.Cancel();
        NamedPipeServerStream listening; List<Tray> all;
        lock (_trays) { listening = _listening; _listening = null; all = new List<Tray>(_trays); }
        if (listening != null) try { listening.Dispose(); } catch (Exception) { }
        foreach (Tray t in all) try { t.Pipe.Dispose(); } catch (Exception) { }
        PendingAsk a = _ask;
        if (a != null) a.Timer.Dispose();
        LiveSession l = _live;
        LaneEngine lane = l == null ? null : l.System;
        if (lane != null && !lane.HasEnded)
        {
            // At a shutdown, or before a restart, the lane goes as the machine does ("gone"), so
            // the server keeps the session for its return; otherwise it is stopped for good. The
            // kill comes at half the time, so the lane has ended within the time given.
            if (shutdown || l.RestartPending) lane.Gone(ms / 2); else lane.StopQuiet(ms / 2);
            if (!lane.WaitEnded(ms)) Log("the system lane did not end in time");
        }
        _work.CompleteAdding();
        Log("service stopped");
    }

    void Do(Action a)
    {
        // Once Stop has closed the queue, late work from the pipe or a lane is dropped.
        try { _work.Add(a); } catch (InvalidOperationException) { }
    }

    void Log(string line)
    {
        string text = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) + " " + line;
        lock (_logLock)
        {
            if (_console) Console.WriteLine(text);
            try { File.AppendAllText(Places.LogFile, text + "\n", new UTF8Encoding(false)); }
            catch (Exception) { }
        }
    }

    static Dictionary<string, object> Ev(string name, params object[] kv)
    {
        Dictionary<string, object> d = new Dictionary<string, object>();
        d["ev"] = name;
        for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
        return d;
    }

    // ------------------------------------------------------------------ the pipe

    /// <summary>
    /// Offers one more instance of the pipe; each connection offers the next
    /// one as soon as it is taken, so a tray never finds the name missing.
    /// </summary>
    void Listen()
    {
        NamedPipeServerStream s = null;
        try
        {
            // The system and Administrators own the pipe. Any signed-in person may read and write
            // it (ReadWrite leaves out CreateNewInstance), so nobody else can serve its name.
            PipeSecurity sec = new PipeSecurity();
            sec.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            sec.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            sec.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                PipeAccessRights.ReadWrite | PipeAccessRights.Synchronize, AccessControlType.Allow));
            s = new NamedPipeServerStream(Places.PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, sec);
            lock (_trays)
            {
                if (_stop.IsCancellationRequested) { s.Dispose(); return; }
                _listening = s;
            }
            s.BeginWaitForConnection(Accepted, s);
        }
        catch (Exception e)
        {
            if (s != null) s.Dispose();
            if (_stop.IsCancellationRequested) return;
            Log("the pipe could not be opened: " + e.Message);
            // Tried again later: the trays have nothing else to reach.
            ThreadPool.QueueUserWorkItem(delegate { if (!_stop.Token.WaitHandle.WaitOne(5000)) Listen(); });
        }
    }

    void Accepted(IAsyncResult ar)
    {
        NamedPipeServerStream s = (NamedPipeServerStream)ar.AsyncState;
        try { s.EndWaitForConnection(ar); }
        catch (Exception)
        {
            s.Dispose();
            if (!_stop.IsCancellationRequested) Listen();
            return;
        }
        Listen();
        Tray t = new Tray { Pipe = s, Ch = new LineChannel(s) };
        lock (_trays) _trays.Add(t);
        new Thread(delegate () { Serve(t); }) { IsBackground = true, Name = "service-pipe" }.Start();
    }

    /// <summary>Reads one connection's requests until it closes.</summary>
    void Serve(Tray t)
    {
        try
        {
            string line;
            while ((line = t.Ch.ReadLine()) != null)
            {
                IDictionary<string, object> msg = Json.Parse(line);
                if (msg == null) continue;
                // An ask waits for the server; it changes no state, so it does not hold up the
                // work of the other trays.
                if (Json.Str(msg, "op") == "ask") AskOp(t, msg);
                else Do(delegate { Op(t, msg); });
            }
        }
        catch (Exception) { }
        try { t.Pipe.Dispose(); } catch (Exception) { }
        Do(delegate { TrayGone(t); });
    }

    static void Reply(Tray t, IDictionary<string, object> msg, bool ok, string error)
    {
        object id;
        msg.TryGetValue("id", out id);
        t.Ch.Write(new Dictionary<string, object> { { "re", id }, { "ok", ok }, { "error", error } });
    }

    void Op(Tray t, IDictionary<string, object> msg)
    {
        if (_stop.IsCancellationRequested) return;
        string op = Json.Str(msg, "op") ?? "";
        // These three use the session the tray named in its hello.
        if (t.Session == uint.MaxValue && (op == "busy" || op == "lane" || op == "answer"))
        { Reply(t, msg, false, "hello first"); return; }
        switch (op)
        {
            case "hello": Hello(t, msg); break;
            case "busy":
                t.Busy = Json.Bool(msg, "busy").GetValueOrDefault();
                Reply(t, msg, true, null);
                SendBusy(_live);
                break;
            case "lane": Lane(t, msg); break;
            case "stop":
                LiveSession l = _live;
                if (l == null || l.Purpose == "check") { Reply(t, msg, false, "no session"); break; }
                Reply(t, msg, true, null);
                End(l, "stop");
                break;
            case "set": Set(t, msg); break;
            case "answer": Answer(t, msg); break;
            case "uninstall":
                string err = LaunchWorker();
                Reply(t, msg, err == null, err);
                if (err == null) Uninstalling("uninstalled");
                break;
            case "cancel-restart": CancelRestart(t, msg); break;
            case "reload":
                try { _settings = PcSettings.Load(Places.SettingsFile); }
                catch (Exception e) { Reply(t, msg, false, "settings.json: " + e.Message); break; }
                Reply(t, msg, true, null);
                Log("settings.json read again (" + _settings.Connect + ", checks " + (_settings.Checks ? "on" : "off") + ", caps " + Caps.Arg(_settings.Caps) + ")");
                ToTrays(StateEvent(), null);
                break;
            default:
                Reply(t, msg, false, "unknown op");
                break;
        }
    }

    /// <summary>One tray a Windows session: a second one is refused.</summary>
    void Hello(Tray t, IDictionary<string, object> msg)
    {
        long? n = Json.Long(msg, "session");
        // uint.MaxValue marks a connection that has not said hello, so it is no session number.
        if (n == null || n.Value < 0 || n.Value >= uint.MaxValue) { Reply(t, msg, false, "hello needs a session"); return; }
        uint session = (uint)n.Value;
        bool taken;
        lock (_trays) taken = _trays.Exists(delegate (Tray x) { return x != t && x.Session == session; });
        if (taken)
        {
            string error = "a tray already runs in session " + session;
            t.Ch.Write(Ev("refused", "error", error));
            Reply(t, msg, false, error);
            return;
        }
        t.Session = session;
        Reply(t, msg, true, null);
        t.Ch.Write(StateEvent());
        Log("tray of session " + session + " linked");
        // A session waiting for a person's desktop, or one whose tray came back, gets it here.
        LiveSession l = _live;
        if (l != null && l.Purpose != "check" && (l.DesktopSession == session || l.DesktopSession == uint.MaxValue))
        {
            l.DesktopSession = session;
            t.Ch.Write(SessionEvent(l));
            SendBusy(l);
        }
        if (_ask != null) t.Ch.Write(AskEvent(_ask));
    }

    void Lane(Tray t, IDictionary<string, object> msg)
    {
        string sid = Json.Str(msg, "sid") ?? "", state = Json.Str(msg, "state") ?? "";
        Reply(t, msg, true, null);
        LiveSession l = _live;
        // A report about a session that has already ended needs nothing more.
        if (l == null || l.Sid != sid || l.DesktopSession != t.Session) return;
        Log("desktop lane of " + sid + " " + state + " (session " + t.Session + ")");
        if (state == "running")
        {
            l.DesktopRunning = true;
            Post(sid, "running", "lane", "desktop");
        }
        else if (state == "ended")
        {
            l.DesktopRunning = false;
            // A consent session lives in the desktop lane alone.
            if (l.Purpose == "consent") End(l, "closed");
        }
    }

    /// <summary>
    /// What a tray may change without an administrator: only what narrows
    /// access (connect to ask, checks off) and its own notices. Null when
    /// the request may be taken, else why not.
    /// </summary>
    static string SetRefusal(IDictionary<string, object> msg)
    {
        int n = 0;
        foreach (KeyValuePair<string, object> kv in msg)
        {
            if (kv.Key == "op" || kv.Key == "id") continue;
            n++;
            bool ok = kv.Key == "connect" ? Json.Str(msg, "connect") == "ask"
                    : kv.Key == "checks" ? Json.Bool(msg, "checks") == false
                    : kv.Key == "notify" && Json.Bool(msg, "notify") != null;
            if (!ok) return kv.Key + ": this change needs an administrator";
        }
        return n == 0 ? "nothing to set" : null;
    }

    void Set(Tray t, IDictionary<string, object> msg)
    {
        string refused = SetRefusal(msg);
        if (refused != null) { Reply(t, msg, false, refused); return; }
        PcSettings s;
        try
        {
            // Read again rather than changed in memory, so an elevated change made meanwhile is
            // not written over.
            s = PcSettings.Load(Places.SettingsFile);
            if (msg.ContainsKey("connect")) s.Connect = "ask";
            if (msg.ContainsKey("checks")) s.Checks = false;
            if (msg.ContainsKey("notify")) s.Notify = Json.Bool(msg, "notify").Value;
            s.Save(Places.SettingsFile);
        }
        catch (Exception e) { Reply(t, msg, false, "settings.json: " + e.Message); return; }
        _settings = s;
        Reply(t, msg, true, null);
        Log("set by the tray of session " + t.Session + ": connect " + s.Connect + ", checks " + (s.Checks ? "on" : "off") + ", notify " + (s.Notify ? "on" : "off"));
        ToTrays(StateEvent(), null);
    }

    /// <summary>The person asks for help (AskHelp): the server hears it, or the asker hears why not.</summary>
    void AskOp(Tray t, IDictionary<string, object> msg)
    {
        try
        {
            _wire.Post(PcPath("/c/standby/event"), new Dictionary<string, object> { { "sid", "" }, { "what", "asked" } }, 10000, _stop.Token);
            Log("the person asked for help; the server took it");
            Reply(t, msg, true, null);
        }
        catch (Exception e)
        {
            Log("the person asked for help; the server did not take it: " + e.Message);
            Reply(t, msg, false, "the server did not take it: " + e.Message);
        }
    }

    /// <summary>
    /// A tray went away. If the session or the ask needs it, it is started
    /// again in its session, a few times, not forever.
    /// </summary>
    void TrayGone(Tray t)
    {
        lock (_trays) _trays.Remove(t);
        if (t.Session == uint.MaxValue) return;
        Log("tray of session " + t.Session + " went away");
        LiveSession l = _live;
        bool mine = l != null && l.Purpose != "check" && l.DesktopSession == t.Session;
        if (mine) l.DesktopRunning = false;
        if ((!mine && _ask == null) || _ending || _stop.IsCancellationRequested) return;
        TrayLoss loss;
        if (!_losses.TryGetValue(t.Session, out loss) || (DateTime.UtcNow - loss.At).TotalMinutes > TrayLossMinutes)
        { loss = new TrayLoss(); _losses[t.Session] = loss; }
        if (loss.Tries >= TrayTries) { Log("the tray of session " + t.Session + " is not started again: it went away " + loss.Tries + " times"); return; }
        loss.Tries++;
        loss.At = DateTime.UtcNow;
        Log("the tray of session " + t.Session + " is started again (" + loss.Tries + " of " + TrayTries + ")");
        TrayStarter.InSession(t.Session, Log);
    }

    /// <summary>The installer asked for a tray (start-tray): it starts at the console, once.</summary>
    void StartTray()
    {
        if (!File.Exists(Places.StartTrayMarker)) return;
        uint session = Native.WTSGetActiveConsoleSessionId();
        // 0xFFFFFFFF: nobody at the console; the Run value starts the tray at the next sign-in.
        if (session == uint.MaxValue) Log("start-tray: nobody at the console");
        else if (!TrayStarter.InSession(session, Log)) Log("start-tray: the tray did not start in session " + session);
        try { File.Delete(Places.StartTrayMarker); } catch (Exception) { }
    }

    List<Tray> Linked()
    {
        lock (_trays) return _trays.FindAll(delegate (Tray x) { return x.Session != uint.MaxValue; });
    }

    void ToTrays(Dictionary<string, object> ev, Tray except)
    {
        foreach (Tray t in Linked()) if (t != except) t.Ch.Write(ev);
    }

    Dictionary<string, object> StateEvent()
    {
        LiveSession l = _live;
        bool help = l != null && l.Purpose == "help";
        return Ev("state", "connect", _settings.Connect, "checks", _settings.Checks, "notify", _settings.Notify,
            "connected", help, "since", help ? Json.Iso(l.Since) : "", "last_check", _lastCheck,
            "caps", _settings.Caps,
            // A check has no desktop lane, so no tray may keep one for it.
            "live", l != null && l.Purpose != "check" ? l.Sid : "");
    }

    Dictionary<string, object> SessionEvent(LiveSession l)
    {
        return Ev("session", "sid", l.Sid, "key", l.Key, "purpose", l.Purpose, "base", _settings.Base,
            "caps", _settings.Caps, "since", Json.Iso(l.Since));
    }

    static Dictionary<string, object> AskEvent(PendingAsk a)
    {
        return Ev("ask", "sid", a.Sid, "reason", a.Reason, "until", Json.Iso(a.Until));
    }

    void SendBusy(LiveSession l)
    {
        if (l == null || l.System == null || l.System.HasEnded) return;
        bool busy;
        lock (_trays) busy = _trays.Exists(delegate (Tray x) { return x.Session == l.DesktopSession && x.Busy; });
        l.System.Send("@@busy " + (busy ? "1" : "0"));
    }

    // ------------------------------------------------------------ the server

    string PcPath(string path) { return path + "?pc=" + Uri.EscapeDataString(_settings.Pc); }

    /// <summary>The standby link: a long poll, again and again; a pause while the server is away.</summary>
    void StandbyLoop()
    {
        bool away = false;
        while (!_stop.IsCancellationRequested)
        {
            IDictionary<string, object> r;
            try { r = _wire.Post(PcPath("/c/standby/poll"), new Dictionary<string, object>(), 30000, _stop.Token); }
            catch (Exception e)
            {
                if (_stop.IsCancellationRequested) return;
                if (!away) Log("the server cannot be reached: " + e.Message);
                away = true;
                _stop.Token.WaitHandle.WaitOne(10000);
                continue;
            }
            if (away) Log("the server answers again");
            away = false;
            object events;
            IEnumerable list = r.TryGetValue("events", out events) ? events as IEnumerable : null;
            if (list == null) continue;
            foreach (object o in list)
            {
                IDictionary<string, object> ev = o as IDictionary<string, object>;
                if (ev != null) Do(delegate { OnServer(ev); });
            }
        }
    }

    /// <summary>Events to the server go one at a time, in the order they happened.</summary>
    void PostLoop()
    {
        try
        {
            foreach (Dictionary<string, object> d in _events.GetConsumingEnumerable(_stop.Token))
                PostNow(d, 10000, _stop.Token);
        }
        catch (OperationCanceledException) { }
    }

    void PostNow(Dictionary<string, object> d, int ms, CancellationToken token)
    {
        try { _wire.Post(PcPath("/c/standby/event"), d, ms, token); }
        catch (Exception e) { Log("event " + d["what"] + " not posted: " + e.Message); }
    }

    void Post(string sid, string what, params object[] kv) { _events.Add(Event(sid, what, kv)); }

    static Dictionary<string, object> Event(string sid, string what, object[] kv)
    {
        Dictionary<string, object> d = new Dictionary<string, object> { { "sid", sid }, { "what", what } };
        for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
        return d;
    }

    /// <summary>
    /// The service's last event, posted here and not queued: the service ends
    /// right after, its poster with it. A live session ends on the server
    /// first, or the server would keep it open.
    /// </summary>
    void PostLast(string what, params object[] kv)
    {
        LiveSession l = _live;
        if (l != null) PostNow(Event(l.Sid, "ended", new object[] { "why", what }), 5000, CancellationToken.None);
        PostNow(Event("", what, kv), 5000, CancellationToken.None);
    }

    void OnServer(IDictionary<string, object> ev)
    {
        if (_stop.IsCancellationRequested || _ending) return;
        string what = Json.Str(ev, "what") ?? "";
        switch (what)
        {
            case "session": OnSessionAsked(ev); break;
            case "stop":
                string sid = Json.Str(ev, "sid") ?? "";
                LiveSession l = _live;
                if (_ask != null && _ask.Sid == sid) CloseAsk(_ask, "closed");
                else if (l != null && l.Sid == sid) End(l, "closed");
                break;
            case "restart": Restart(Json.Long(ev, "delay_s").GetValueOrDefault(60)); break;
            case "uninstall": if (LaunchWorker() == null) Uninstalling("removed"); break;
            case "update": Update(); break;
            default: Log("server event not understood: " + Visit.Clean(what)); break;
        }
    }

    /// <summary>
    /// The server starts a session: help (at once, or asked first), a
    /// consent on the person's desktop, or a check. One at a time.
    /// </summary>
    void OnSessionAsked(IDictionary<string, object> ev)
    {
        string sid = Json.Str(ev, "sid") ?? "", key = Json.Str(ev, "key") ?? "";
        string purpose = Json.Str(ev, "purpose") ?? "";
        string reason = Visit.Clean(Json.Str(ev, "reason") ?? "");
        if (!SidRx.IsMatch(sid) || !KeyRx.IsMatch(key) || (purpose != "help" && purpose != "consent" && purpose != "check"))
        {
            Log("session refused (bad fields)");
            if (SidRx.IsMatch(sid)) Post(sid, "refused", "why", "bad fields");
            return;
        }
        LiveSession l = _live;
        // The same announcement twice is one session.
        if ((l != null && l.Sid == sid) || (_ask != null && _ask.Sid == sid)) return;
        // One work folder for the system lane, so one session at a time.
        if (l != null || _ask != null) { Log("session " + sid + " refused: another one runs"); Post(sid, "refused", "why", "busy"); return; }
        if (purpose == "check" && !_settings.Checks) { Log("check " + sid + " refused: checks are off"); Post(sid, "refused", "why", "checks off"); return; }
        if (purpose == "help" && _settings.Connect == "ask") { Ask(sid, key, reason); return; }
        Log(purpose + " session " + sid + " starts");
        Begin(new LiveSession { Sid = sid, Key = key, Purpose = purpose, Reason = reason, Since = DateTime.UtcNow }, 0);
    }

    /// <summary>
    /// Starts a session: the system lane, except for a consent (which the
    /// person answers on the desktop lane); the session event to the tray of
    /// the person's session, except for a check (system lane alone).
    /// </summary>
    void Begin(LiveSession l, long back)
    {
        _live = l;
        if (l.Purpose != "consent" && !StartSystem(l, back)) return;
        if (l.Purpose != "check")
        {
            if (l.DesktopSession == uint.MaxValue) l.DesktopSession = PersonSession();
            Tray t = Linked().Find(delegate (Tray x) { return x.Session == l.DesktopSession; });
            if (t != null) t.Ch.Write(SessionEvent(l));
        }
        ToTrays(StateEvent(), null);
    }

    // The person's session: the tray that linked last, since that is the newest sign-in.
    uint PersonSession()
    {
        List<Tray> all = Linked();
        return all.Count == 0 ? uint.MaxValue : all[all.Count - 1].Session;
    }

    bool StartSystem(LiveSession l, long back)
    {
        // The previous lane's folder must be released before the same folder is made again.
        if (_lastLane != null && !_lastLane.WaitReleased(20000)) Log("the previous system lane is still closing its folder");
        WorkFolder w = new WorkFolder(Places.WorkDir, true, false);
        LaneEngine lane;
        try
        {
            lane = LaneEngine.Start(w, _settings.Base, l.Sid, l.Key, "system", _settings.Caps,
                l.Purpose == "check" ? "check" : "", back, delegate (LaneEngine x)
                {
                    x.Ended += delegate (LaneEngine e, string why) { Do(delegate { SystemEnded(l, why); }); };
                    x.Plain += delegate (LaneEngine e, string line) { Log("system lane: " + line); };
                    x.Message += delegate (LaneEngine e, string verb, string arg) { if (verb == "@@bye") Log("system lane bye " + arg); };
                });
        }
        catch (Exception e)
        {
            Log("the system lane could not start: " + e.Message);
            End(l, "error");
            return false;
        }
        _lastLane = lane;
        l.System = lane;
        // Stop may have run while the lane started; it could not see this lane.
        if (_stop.IsCancellationRequested) { lane.StopQuiet(5000); return false; }
        Log("system lane started (engine " + lane.Pid + ", " + l.Purpose + ")");
        Post(l.Sid, "running", "lane", "system");
        SendBusy(l);
        return true;
    }

    void SystemEnded(LiveSession l, string why)
    {
        Log("system lane of " + l.Sid + " ended (" + why + ")");
        if (l.Purpose == "check")
        {
            _lastCheck = Json.Iso(DateTime.UtcNow);
            try { StateFiles.Write(Places.ChecksFile, Json.Write(new Dictionary<string, object> { { "last_check", _lastCheck } })); }
            catch (Exception e) { Log("checks.json: " + e.Message); }
            Post(l.Sid, "checked", "why", why);
        }
        End(l, why);
    }

    /// <summary>Ends a session: the trays hear it, the lanes stop, the server hears it.</summary>
    void End(LiveSession l, string why)
    {
        if (l.Ended) return;
        l.Ended = true;
        if (ReferenceEquals(_live, l)) _live = null;
        _losses.Clear();
        // "stop" is the person's own stop; anything else is the program's.
        if (l.System != null && !l.System.HasEnded)
        {
            if (why == "stop") l.System.StopPerson(15000); else l.System.StopQuiet(15000);
        }
        Log(l.Purpose + " session " + l.Sid + " ended (" + why + ")");
        if (l.Purpose == "check") { ToTrays(StateEvent(), null); return; }
        ToTrays(Ev("ended", "sid", l.Sid, "why", why), null);
        Post(l.Sid, "ended", "why", why);
        ToTrays(StateEvent(), null);
    }

    // ------------------------------------------------------------------ asks

    void Ask(string sid, string key, string reason)
    {
        PendingAsk a = new PendingAsk { Sid = sid, Key = key, Reason = reason, Until = DateTime.UtcNow.AddMilliseconds(AskMs) };
        a.Timer = new Timer(delegate { Do(delegate { if (ReferenceEquals(_ask, a)) CloseAsk(a, "expired"); }); }, null, AskMs, Timeout.Infinite);
        _ask = a;
        Log("help session " + sid + " asked of the person, until " + Json.Iso(a.Until));
        ToTrays(AskEvent(a), null);
    }

    /// <summary>An ask that ends without a session: refused, expired, or closed by the server.</summary>
    void CloseAsk(PendingAsk a, string why)
    {
        a.Timer.Dispose();
        _ask = null;
        _losses.Clear();
        Log("ask " + a.Sid + " " + why);
        ToTrays(Ev("ended", "sid", a.Sid, "why", why), null);
        if (why == "closed") Post(a.Sid, "ended", "why", why);
        else Post(a.Sid, why);
    }

    void Answer(Tray t, IDictionary<string, object> msg)
    {
        string sid = Json.Str(msg, "sid") ?? "";
        bool? allow = Json.Bool(msg, "allow");
        PendingAsk a = _ask;
        if (a == null || a.Sid != sid || allow == null) { Reply(t, msg, false, "no such ask"); return; }
        Reply(t, msg, true, null);
        if (!allow.Value) { CloseAsk(a, "refused"); return; }
        a.Timer.Dispose();
        _ask = null;
        Log("ask " + sid + " allowed in session " + t.Session);
        Post(sid, "allowed", "by", "session " + t.Session);
        // The other trays close the question; the session goes to the desktop of the one who
        // allowed it.
        ToTrays(Ev("ended", "sid", sid, "why", "answered"), t);
        Begin(new LiveSession
        {
            Sid = sid, Key = a.Key, Purpose = "help", Reason = a.Reason, Since = DateTime.UtcNow,
            ViaAsk = true, AllowedSession = t.Session, AllowedBy = "session " + t.Session, DesktopSession = t.Session
        }, 0);
    }

    // --------------------------------------------------------------- restart

    int Shutdown(string args)
    {
        try
        {
            ProcessStartInfo si = new ProcessStartInfo(Path.Combine(EngineHost.SystemFolder(), "shutdown.exe"), args);
            si.UseShellExecute = false; si.CreateNoWindow = true;
            using (Process p = Process.Start(si))
            {
                if (!p.WaitForExit(15000)) return -1;
                return p.ExitCode;
            }
        }
        catch (Exception e) { Log("shutdown " + args + ": " + e.Message); return -1; }
    }

    /// <summary>
    /// The server asks for a restart: a live help session is saved so it
    /// comes back with the service, and the trays show the countdown.
    /// </summary>
    void Restart(long delay)
    {
        int d = (int)Math.Max(0, Math.Min(3600, delay));
        LiveSession l = _live;
        if (l != null && l.Purpose == "help")
        {
            // The return is worth making for a quarter of an hour after the restart.
            long until = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + d + 900;
            try
            {
                StateFiles.Write(Places.ResumeFile, Json.Write(new Dictionary<string, object>
                {
                    { "sid", l.Sid }, { "key", l.Key }, { "reason", l.Reason }, { "since", Json.Iso(l.Since) },
                    { "via_ask", l.ViaAsk }, { "allowed_by", l.AllowedBy }, { "until", until }
                }));
                l.RestartPending = true;
            }
            catch (Exception e) { Log("resume.json: " + e.Message); }
        }
        int code = Shutdown("/r /t " + d);
        if (code != 0)
        {
            Log("the restart did not start: shutdown answered " + code);
            if (l != null) l.RestartPending = false;
            try { File.Delete(Places.ResumeFile); } catch (Exception) { }
            return;
        }
        Log("restart in " + d + " s");
        ToTrays(Ev("restart", "delay_s", d), null);
    }

    void CancelRestart(Tray t, IDictionary<string, object> msg)
    {
        int code = Shutdown("/a");
        bool ok = code == 0;
        if (ok)
        {
            try { File.Delete(Places.ResumeFile); } catch (Exception) { }
            LiveSession l = _live;
            if (l != null) l.RestartPending = false;
        }
        Log(ok ? "restart cancelled" : "the restart could not be cancelled: shutdown /a answered " + code);
        Reply(t, msg, ok, ok ? null : "shutdown /a answered " + code);
        ToTrays(Ev(ok ? "restart-cancelled" : "restart-cancel-failed"), null);
        Post("", ok ? "restart-cancelled" : "restart-cancel-failed");
    }

    /// <summary>A help session saved before a restart comes back, once, if it is not too late.</summary>
    void Resume()
    {
        if (!File.Exists(Places.ResumeFile)) return;
        IDictionary<string, object> r = null;
        try { r = Json.Parse(File.ReadAllText(Places.ResumeFile)); } catch (Exception) { }
        try { File.Delete(Places.ResumeFile); } catch (Exception) { }
        string sid = Json.Str(r, "sid") ?? "", key = Json.Str(r, "key") ?? "";
        long until = Json.Long(r, "until").GetValueOrDefault();
        if (!SidRx.IsMatch(sid) || !KeyRx.IsMatch(key)) { Log("resume.json not readable: nothing resumed"); return; }
        if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() >= until) { Log("session " + sid + " not resumed: too late"); return; }
        DateTime since;
        if (!Json.TryIso(Json.Str(r, "since"), out since)) since = DateTime.UtcNow;
        Log("help session " + sid + " resumed after the restart");
        // The desktop goes to whichever tray links first: session numbers do not survive a
        // restart. The lane is told it comes back (-Back 1), as a visit's return is.
        Begin(new LiveSession
        {
            Sid = sid, Key = key, Purpose = "help", Reason = Json.Str(r, "reason") ?? "", Since = since, Resumed = true,
            ViaAsk = Json.Bool(r, "via_ask").GetValueOrDefault(), AllowedBy = Json.Str(r, "allowed_by") ?? ""
        }, 1);
    }

    // ------------------------------------------------------ uninstall, update

    string LaunchWorker()
    {
        if (_ending) return "the service is already ending";
        Process worker; string copy;
        // The worker waits for this process to end before it removes anything.
        string error = Uninstall.LaunchWorker(Process.GetCurrentProcess().Id, out worker, out copy);
        if (error != null) { Log("the uninstall could not start: " + error); return error; }
        try { worker.Dispose(); } catch (Exception) { }
        return null;
    }

    void Uninstalling(string why)
    {
        _ending = true;
        Log("uninstalling (" + why + ")");
        ToTrays(Ev("uninstalling", "why", why), null);
        PostLast("uninstalling", "why", why);
        _onEnd();
    }

    /// <summary>
    /// The new program takes the place of the installed one; the service
    /// ends so that the service manager starts the new one.
    /// </summary>
    void Update()
    {
        string exe = Places.InstalledExe, next = exe + ".new", old = exe + ".old";
        try
        {
            IDictionary<string, object> r = _wire.Post(PcPath("/c/standby/update"), new Dictionary<string, object>(), 120000, _stop.Token);
            byte[] bytes = Convert.FromBase64String(Json.Str(r, "exe") ?? "");
            if (bytes.Length == 0) throw new InvalidDataException("no program in the answer");
            File.WriteAllBytes(next, bytes);
            // A running program can be renamed but not written over.
            if (File.Exists(old)) File.Delete(old);
            File.Move(exe, old);
            try { File.Move(next, exe); }
            catch (Exception) { File.Move(old, exe); throw; }
        }
        catch (Exception e)
        {
            Log("update failed: " + e.Message);
            try { File.Delete(next); } catch (Exception) { }
            return;
        }
        _ending = true;
        Log("updated: the service ends for the new program");
        // The trays end for the update; the new service starts one again at the console.
        if (Linked().Count > 0)
            try { StateFiles.Write(Places.StartTrayMarker, ""); } catch (Exception) { }
        ToTrays(Ev("update"), null);
        PostLast("updated");
        _onEnd();
    }
}
}
