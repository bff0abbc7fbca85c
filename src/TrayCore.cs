/*
 * Runs the tray side of a desktop helper. It holds a link to a background service, mirrors the
 * state the service pushes, and keeps at most one desktop lane engine at a time for the session
 * the service authorises. Service events arrive in OnEvent. Slow steps such as starting, replacing
 * or dropping a lane are queued to one worker thread, so they never overlap. Each click from the
 * view starts a short background thread that sends a request. All mutable fields are guarded by
 * one lock. Run must be called once to start the worker, the link loop and both timers; Shutdown
 * stops the lane, disposes the timers and releases WaitExit.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
namespace AdminIN
{
/// <summary>
/// The tray program: what the person sees, and nothing else.
/// Every decision here ends with a request to the service; the
/// service decides. The tray keeps a desktop lane only while
/// Loic connects, and only of that session's sid.
/// </summary>
sealed class TrayCore
{
    /// <summary>
    /// A sid must be 1 to 64 letters, digits, underscores or hyphens; ask and session events with
    /// any other sid are dropped before they reach the view or a lane.
    /// </summary>
    static readonly Regex SidRx = new Regex("^[A-Za-z0-9_-]{1,64}$");
    /// <summary>
    /// A session key must be 16 to 128 of the same characters, or OnSession refuses the session.
    /// </summary>
    static readonly Regex KeyRx = new Regex("^[A-Za-z0-9_-]{16,128}$");
    readonly ITrayView _view;
    readonly object _lock = new object();
    readonly ManualResetEvent _exit = new ManualResetEvent(false);
    /// <summary>
    /// The Windows session of this process, sent in the hello request on every new link.
    /// </summary>
    readonly uint _session = (uint)Process.GetCurrentProcess().SessionId;
    /// <summary>
    /// One thread drains this queue, so queued lane starts, stops and stale checks run strictly in
    /// arrival order.
    /// </summary>
    readonly BlockingCollection<Action> _work = new BlockingCollection<Action>();
    PipeClient _pipe;
    /// <summary>
    /// The connect mode last reported by the service; only the value "ask" marks the ask entry in
    /// the menu.
    /// </summary>
    string _connect = "background";
    bool _checks;
    string _since = "", _lastCheck = "";
    bool _connected;
    bool _notify = true;
    List<string> _caps = new List<string>();
    LaneEngine _engine;
    string _engineSince = "";
    string _notifiedSid;             // the help session whose notice has been shown
    /// <summary>
    /// Time of the last screens, windows or screenshot job; Render shows the "eye" icon for 10
    /// seconds after it.
    /// </summary>
    DateTime _lastLook = DateTime.MinValue;
    /// <summary>
    /// Keeps the bar visible for 10 seconds after the last hands-on job finishes.
    /// </summary>
    DateTime _barUntil = DateTime.MinValue;
    /// <summary>
    /// Ids of focus and input jobs that have started and not yet reported done; the bar stays while
    /// any remain.
    /// </summary>
    readonly HashSet<string> _handsOn = new HashSet<string>();
    string _askSid;                   // the ask session whose window is open, if any
    bool _busy;
    /// <summary>
    /// False until the first BusyTick, so the very first reading always counts as a change.
    /// </summary>
    bool _busyKnown;
    bool _pipeBusySent;              // the service already has the current busy value
    volatile bool _checkLive;        // checked against "live" at the next state
    /// <summary>
    /// Signatures of what the view was last given; Render compares against them to skip unchanged
    /// surfaces.
    /// </summary>
    string _iconShown = "", _menuShown = "";
    bool _barShown;
    ConsentOffer _offer;             // a widen proposal waiting for the person's answer
    LaneEngine _offerEngine;
    System.Threading.Timer _tick, _busyTimer;
    /// <summary>
    /// The last link error logged, so a repeating failure with the same text is logged only once.
    /// </summary>
    string _pipeErr;

    public TrayCore(ITrayView view) { _view = view; }

    public void Run()
    {
        // The worker catches each action's exception, so one failing job is logged and the queue
        // keeps running.
        new Thread(delegate ()
        {
            foreach (Action a in _work.GetConsumingEnumerable())
            {
                try { a(); }
                catch (Exception e) { _view.Line("tray work failed: " + e.Message); }
            }
        }) { IsBackground = true, Name = "tray-work" }.Start();
        new Thread(PipeLoop) { IsBackground = true, Name = "tray-pipe" }.Start();
        // Rendering every second lets time-based states expire without any event: the eye after 10
        // s and the bar timeout.
        _tick = new System.Threading.Timer(delegate { Render(); }, null, 1000, 1000);
        // The busy reading starts after 0.5 s, then repeats every 5 s.
        _busyTimer = new System.Threading.Timer(delegate { BusyTick(); }, null, 500, 5000);
        Render();
    }
    public void WaitExit() { _exit.WaitOne(); }

    /// <summary>
    /// Checks the exit event without waiting; it becomes true once Shutdown sets it.
    /// </summary>
    bool Exiting { get { return _exit.WaitOne(0); } }

    /// <summary>
    /// Builds a request from "op" plus key/value pairs. For example, Op("lane", "sid", "a1",
    /// "state", "ended") gives op=lane, sid=a1, state=ended. An odd trailing element is ignored.
    /// </summary>
    static Dictionary<string, object> Op(string name, params object[] kv)
    {
        Dictionary<string, object> d = new Dictionary<string, object>();
        d["op"] = name;
        for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
        return d;
    }

    /// <summary>Connects to the service and holds the link; reconnects when it goes.</summary>
    void PipeLoop()
    {
        while (!Exiting)
        {
            string err;
            PipeClient c = PipeClient.Connect(2000, out err);
            if (c == null)
            {
                // A changed error text is logged once; the same text repeating stays quiet.
                if (err != _pipeErr) { _pipeErr = err; _view.Line("no link to the service: " + err); }
                // The wait serves as both the retry delay and the exit check: it returns true as
                // soon as Shutdown sets the exit event.
                if (_exit.WaitOne(3000)) return;
                continue;
            }
            _pipeErr = null;
            _view.Line("linked to the service");
            ManualResetEvent closed = new ManualResetEvent(false);
            // Handlers are attached and _checkLive is set before reading starts, so the first
            // state event of this link runs the stale-lane check.
            c.Event += OnEvent;
            c.Closed += delegate { closed.Set(); };
            _checkLive = true;
            c.StartReading();
            // Until hello is accepted, _pipe stays null, so SendOp and requests made meanwhile go
            // nowhere.
            IDictionary<string, object> r = c.Request(Op("hello", "session", (long)_session), 10000);
            if (r == null || !Json.Bool(r, "ok").GetValueOrDefault())
            {
                _view.Line("the service refused this tray: " + (Json.Str(r, "error") ?? "no answer"));
                c.Dispose();
                if (_exit.WaitOne(5000)) return;
                continue;
            }
            // Resetting _pipeBusySent makes the next BusyTick resend the busy value on the new
            // link even if it did not change.
            lock (_lock) { _pipe = c; _pipeBusySent = false; }
            _view.Line("connected to the service");
            BusyTick();
            Render();
            // Blocks until this link closes or the tray exits.
            WaitHandle.WaitAny(new WaitHandle[] { closed, _exit });
            // _pipe is cleared only if it still holds this link. _connected is cleared so Render
            // falls back to the lane alone.
            lock (_lock) { if (ReferenceEquals(_pipe, c)) _pipe = null; _connected = false; }
            c.Dispose();
            _view.Line("the service went away");
            Render();
        }
    }

    /// <summary>An event of the service: the whole picture, or one session.</summary>
    void OnEvent(IDictionary<string, object> ev)
    {
        string n = Json.Str(ev, "ev") ?? "";
        switch (n)
        {
            case "state":
                string dropped;
                lock (_lock)
                {
                    // Missing connect, checks or notify fields keep the previous values, while
                    // connected, since and last_check reset when absent.
                    _connect = Json.Str(ev, "connect") ?? _connect;
                    _checks = Json.Bool(ev, "checks") ?? _checks;
                    _notify = Json.Bool(ev, "notify") ?? _notify;
                    _connected = Json.Bool(ev, "connected").GetValueOrDefault();
                    _since = Json.Str(ev, "since") ?? "";
                    _lastCheck = Json.Str(ev, "last_check") ?? "";
                    List<string> raw = Json.Strings(ev, "caps") ?? new List<string>();
                    // If Caps.Ordered returns null, the caps become an empty list.
                    _caps = Caps.Ordered(raw, out dropped) ?? new List<string>();
                }
                string live = Json.Str(ev, "live");
                // The stale check runs once per link; the first state event carrying a live field
                // clears the flag.
                if (_checkLive && live != null)
                {
                    _checkLive = false;
                    // DropStale is queued behind any pending OnSession, so it judges the lane that
                    // work left in place.
                    _work.Add(delegate { DropStale(live); });
                }
                Render();
                break;
            case "session":
                _work.Add(delegate { OnSession(ev); });
                break;
            case "ask":
                string askSid = Json.Str(ev, "sid") ?? "";
                DateTime until;
                // An ask is shown only with a valid sid and an until time that parses as ISO.
                if (SidRx.IsMatch(askSid) && Json.TryIso(Json.Str(ev, "until"), out until))
                {
                    lock (_lock) { _askSid = askSid; }
                    _view.Ask(askSid, Visit.Clean(Json.Str(ev, "reason") ?? ""), until);
                    ScriptedAsk(askSid);
                }
                break;
            case "ended":
                string esid = Json.Str(ev, "sid") ?? "", why = Json.Str(ev, "why") ?? "";
                // The ask window is closed at once on this thread; stopping the lane waits its
                // turn on the worker.
                _view.AskClose(esid);
                _work.Add(delegate { OnEnded(esid, why); });
                break;
            case "restart":
                long delay = Json.Long(ev, "delay_s").GetValueOrDefault();
                // The delay is clamped to 0..3600 before the cast: -5 becomes 0 and 7200 becomes
                // 3600.
                _view.Restart((int)Math.Max(0, Math.Min(3600, delay)));
                break;
            case "restart-cancelled":
                _view.RestartStep("cancelled");
                break;
            case "restart-cancel-failed":
                _view.RestartStep("not-cancelled");
                break;
            case "update":
                // Shutdown can wait several seconds for the lane and the note, so it runs on its
                // own thread, not on the event path.
                new Thread(delegate () { Shutdown("update"); }) { IsBackground = true }.Start();
                break;
            case "uninstalling":
                string note = Json.Str(ev, "why") == "removed"
                    ? "Quadeno a retiré AdminIN de ce PC. / Quadeno removed AdminIN from this PC."
                    : "AdminIN est désinstallé de ce PC. / AdminIN has been uninstalled from this PC.";
                new Thread(delegate () { Shutdown("uninstalling", note); }) { IsBackground = true }.Start();
                break;
            case "refused":
                _view.Line("the service refused this tray: " + Json.Str(ev, "error"));
                break;
        }
    }

    /// <summary>
    /// The service authorised a session: a desktop lane is started for it,
    /// after the lane of any other session has closed.
    /// </summary>
    void OnSession(IDictionary<string, object> ev)
    {
        string sid = Json.Str(ev, "sid") ?? "";
        string key = Json.Str(ev, "key") ?? "";
        string purpose = Json.Str(ev, "purpose") ?? "";
        string b = Program.AllowedBase(Json.Str(ev, "base") ?? "");
        string badCaps;
        List<string> sent = Caps.Ordered(Json.Strings(ev, "caps") ?? new List<string>(), out badCaps);
        // A session is refused unless the sid and key match their patterns, the purpose is "help"
        // or "consent", the caps can be ordered, and the base is allowed.
        if (!SidRx.IsMatch(sid) || !KeyRx.IsMatch(key) ||
            (purpose != "help" && purpose != "consent") || sent == null || b == null)
        { _view.Line("session refused (bad fields)"); return; }
        LaneEngine cur;
        lock (_lock)
        {
            cur = _engine;
            // A repeated session event for the sid already running changes nothing.
            if (cur != null && !cur.HasEnded && cur.Sid == sid) return; // same session, nothing to do
        }
        if (cur != null)
        {
            // The old lane is stopped quietly, then given up to 20000 to release its folder. The
            // new lane starts even if it has not, with only a log line.
            if (!cur.HasEnded) cur.StopQuiet(15000);
            if (!cur.WaitReleased(20000))
                _view.Line("the previous desktop lane is still closing its folder");
        }
        WorkFolder w = Places.Test ? new WorkFolder(Places.TrayWorkDir, false, true, null, false)
                                   : new WorkFolder(Places.TrayWorkDir, false, false, null, false);
        bool notifyNow;
        bool pending;
        LaneEngine lane;
        try
        {
            // The engine's message, ended and plain handlers are attached through the callback
            // passed to Start. A "consent" purpose is passed on; any other purpose passes an empty
            // string.
            lane = LaneEngine.Start(w, b, sid, key, "desktop", sent,
                purpose == "consent" ? "consent" : "",
                0, delegate (LaneEngine x)
                {
                    x.Message += OnEngineMessage;
                    x.Ended += OnEngineEnded;
                    x.Plain += delegate (LaneEngine y, string l) { _view.Line("engine: " + l); };
                });
        }
        catch (Exception e)
        {
            _view.Line("the desktop lane could not start: " + e.Message);
            // A lane that failed to start is still reported to the service as ended for its sid.
            SendOp(Op("lane", "sid", sid, "state", "ended"));
            return;
        }
        lock (_lock)
        {
            _engine = lane;
            _engineSince = Json.Str(ev, "since") ?? "";
            // The connection notice shows once per help sid, and only while notify is on. A repeat
            // of the same sid, or a consent session, shows none.
            notifyNow = purpose == "help" && _notify && _notifiedSid != sid;
            if (purpose == "help") _notifiedSid = sid;
            // The busy value is read under the same lock, so the new lane is told it is busy at
            // start; later changes come from BusyTick.
            pending = _busy;
        }
        _view.Line("desktop lane started (engine " + lane.Pid + ", " + purpose + ")");
        SendOp(Op("lane", "sid", sid, "state", "running"));
        if (pending) lane.Send("@@busy 1");
        if (notifyNow) _view.Notify("Quadeno est connecté à ce PC. L'icône près de l'horloge (sous la flèche ^ si elle est cachée) le montre ; cliquez-la pour arrêter. / Quadeno is connected to this PC. The icon near the clock (under the ^ arrow if it is hidden) shows it; click it to stop.");
        Render();
    }

    /// <summary>A line arrived from the desktop engine.</summary>
    void OnEngineMessage(LaneEngine e, string verb, string arg)
    {
        switch (verb)
        {
            case "@@job":
            {
                // The job's argument is parsed as JSON; a missing kind or id reads as an empty
                // string.
                IDictionary<string, object> start = Json.Parse(arg);
                string kind = Json.Str(start, "kind") ?? "";
                string id = Json.Str(start, "id") ?? "";
                lock (_lock)
                {
                    if (kind == "screens" || kind == "windows" || kind == "screenshot") _lastLook = DateTime.UtcNow;
                    if (kind == "focus" || kind == "input") _handsOn.Add(id);
                }
                _view.Line("job " + kind);
                Render();
                break;
            }
            case "@@done":
            {
                string id = Json.Str(Json.Parse(arg), "id") ?? "";
                lock (_lock)
                {
                    // The bar timer starts only when the last hands-on job is removed. With two
                    // input jobs, the first done leaves one and sets no timer; the second sets the
                    // bar for 10 s. Unknown ids change nothing.
                    if (_handsOn.Remove(id) && _handsOn.Count == 0)
                        _barUntil = DateTime.UtcNow.AddSeconds(10);
                }
                Render();
                break;
            }
            case "@@consent":
                OnOffer(e, arg);
                break;
            case "@@bye":
                _view.Line("desktop lane bye " + arg);
                break;
        }
    }

    /// <summary>
    /// The desktop engine proposed wider access. An offer that cannot be
    /// read, or that widens nothing, is answered at once; otherwise the
    /// person is asked, one question at a time.
    /// </summary>
    void OnOffer(LaneEngine e, string arg)
    {
        string error; string pc;
        ConsentOffer o = ConsentOffer.Parse(arg, out error, out pc);
        // An unreadable offer is answered as failed only when its pc could be read; otherwise it
        // gets no answer at all.
        if (o == null) { if (pc != null) e.Send("@@consent " + ConsentAnswers.Failed(pc, error)); return; }
        if (!o.Widen) { e.Send("@@consent " + ConsentAnswers.Failed(o.Pc, "already installed")); return; }
        List<string> add;
        lock (_lock)
        {
            if (_offer != null) return;           // one question at a time; the second receives no answer
            _offer = o; _offerEngine = e;
            // Only the caps the service does not already report are shown to the person as
            // additions.
            add = o.Caps.Where(delegate (string c) { return !_caps.Contains(c); }).ToList();
        }
        _view.Consent(o, add);
    }

    /// <summary>
    /// The person answered the widening question. The screen is told
    /// what happens, and the engine is told the outcome.
    /// </summary>
    public void ConsentAnswered(ConsentChoice c)
    {
        ConsentOffer o; LaneEngine e;
        // The offer is taken and cleared under the lock, so a second answer to the same question
        // finds nothing and returns.
        lock (_lock) { o = _offer; e = _offerEngine; _offer = null; _offerEngine = null; }
        if (o == null || e == null) return;
        // Elevation can wait up to 180000 for the elevated process, so the answer is carried out
        // on its own thread.
        new Thread(delegate ()
        {
            if (!c.Accept)
            {
                e.Send("@@consent " + ConsentAnswers.Once(o.Pc, c.Why));
                _view.ConsentStep("once", "Rien n'a changé. / Nothing changed.", true);
                return;
            }
            _view.ConsentStep("uac", "Windows va demander l'accord d'un administrateur : cliquez Oui (ou entrez son mot de passe). / Windows will ask for an administrator's approval: click Yes (or enter their password).", false);
            // A refused elevation prompt is told apart from the exit code; only code 0 counts as
            // the new access taken.
            bool refused; int code = Elevate.Run(Places.InstalledExe,
                "--elevated consent --sid " + e.Sid + " --caps " + EngineHost.Quote(Caps.Arg(o.Caps)), out refused, 180000);
            if (refused)
            {
                e.Send("@@consent " + ConsentAnswers.Once(o.Pc, "uac"));
                _view.ConsentStep("uac-refused", "Sans cet accord, rien n'a changé. / Without that approval, nothing changed.", true);
                return;
            }
            if (code == 0)
            {
                e.Send("@@consent " + ConsentAnswers.AcceptedWiden(o));
                _view.ConsentStep("accepted", "Quadeno a maintenant plus d'accès à ce PC. / Quadeno now has more access to this PC.", true);
            }
            else
            {
                string cs = "code " + code;
                e.Send("@@consent " + ConsentAnswers.Failed(o.Pc, "the service did not take the new access (" + cs + ")"));
                _view.Line("widening: the elevated AdminIN answered " + cs);
                _view.ConsentStep("failed", "L'accès n'a pas changé : une étape n'a pas abouti. / The access did not change: a step did not work.", true);
            }
        }) { IsBackground = true, Name = "tray-consent" }.Start();
    }

    /// <summary>The desktop lane ended. Only the sid it is running may state it.</summary>
    void OnEngineEnded(LaneEngine e, string why)
    {
        lock (_lock)
        {
            // State is cleared only if this is still the current engine. An old lane ending after
            // its replacement leaves the new lane's jobs and bar alone, though its own sid is
            // still reported ended.
            if (ReferenceEquals(_engine, e)) { _engine = null; _handsOn.Clear(); _barUntil = DateTime.MinValue; }
            if (ReferenceEquals(_offerEngine, e)) { _offer = null; _offerEngine = null; }
        }
        _view.Line("desktop lane ended (" + why + ")");
        SendOp(Op("lane", "sid", e.Sid, "state", "ended"));
        Render();
    }

    /// <summary>The service relisted its sessions: a lane of another sid must go.</summary>
    void DropStale(string live)
    {
        LaneEngine cur;
        lock (_lock) cur = _engine;
        // Nothing happens when there is no lane, when it has already ended, or when it belongs to
        // the sid the service calls live.
        if (cur == null || cur.HasEnded || cur.Sid == live) return;
        _view.Line("desktop lane of a session the service no longer runs: ended");
        cur.StopQuiet(15000);
    }

    /// <summary>The service ended a session: its lane stops, by this tray's own rule.</summary>
    void OnEnded(string sid, string why)
    {
        LaneEngine cur;
        lock (_lock) { cur = _engine; if (_askSid == sid) _askSid = null; }
        _view.AskClose(sid);
        if (cur == null || cur.HasEnded || cur.Sid != sid) return;
        // Only the "stop" reason stops the lane as the person's own stop; every other reason stops
        // it quietly.
        if (why == "stop") cur.StopPerson(15000);
        else cur.StopQuiet(15000);
    }

    /// <summary>
    /// Fire and forget: without a link the op is dropped.
    /// </summary>
    void SendOp(Dictionary<string, object> op) { PipeClient c; lock (_lock) c = _pipe; if (c != null) c.Send(op); }

    /// <summary>
    /// Each request gets its own thread. A null reply, whether from no link or no answer within
    /// 8000, tells the person; a refusal is only logged.
    /// </summary>
    void Request(Dictionary<string, object> op)
    {
        new Thread(delegate ()
        {
            PipeClient c; lock (_lock) c = _pipe;
            IDictionary<string, object> r = c == null ? null : c.Request(op, 8000);
            if (r == null) { _view.Notify("Le service AdminIN ne répond pas. / The AdminIN service does not answer."); return; }
            if (!Json.Bool(r, "ok").GetValueOrDefault()) _view.Line("refused: " + (Json.Str(r, "error") ?? "?"));
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// The lane is stopped locally after the request whatever the service answers, so the person's
    /// stop holds even with no link.
    /// </summary>
    public void StopClicked()
    {
        new Thread(delegate ()
        {
            PipeClient c; LaneEngine e;
            lock (_lock) { c = _pipe; e = _engine; }
            IDictionary<string, object> r = c == null ? null : c.Request(Op("stop"), 5000);
            if (r == null || !Json.Bool(r, "ok").GetValueOrDefault())
                _view.Line("Arrêter: the service did not answer; the desktop lane stops itself");
            if (e != null && !e.HasEnded) e.StopPerson(15000);
        }) { IsBackground = true }.Start();
    }

    public void AskModeClicked()
    {
        bool ask; lock (_lock) ask = _connect == "ask";
        if (!ask) { Request(Op("set", "connect", "ask")); return; }   // quieter, never elevated
        ElevatedSet("connect=background");
    }
    public void ChecksClicked()
    {
        bool cur; lock (_lock) cur = _checks;
        if (cur) { Request(Op("set", "checks", false)); return; }     // asking less is never elevated
        ElevatedSet("checks=true");
    }
    public void NotifyClicked()
    {
        bool cur; lock (_lock) cur = _notify;
        Request(Op("set", "notify", !cur));      // the tray's own display, never elevated
    }
    /// <summary>
    /// The outcome is only logged; the menu changes only when a later state event from the service
    /// reports the new value.
    /// </summary>
    void ElevatedSet(string arg)
    {
        new Thread(delegate ()
        {
            bool refused; int code = Elevate.Run(Places.InstalledExe, "--elevated set " + arg, out refused, 180000);
            _view.Line("elevated set " + arg + ": " + (refused ? "refused by Windows" : "code " + code));
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// If the service does not confirm, the installed program is started with --uninstall as a
    /// fallback.
    /// </summary>
    public void UninstallClicked()
    {
        if (!_view.Confirm("Désinstaller AdminIN ? Quadeno ne pourra plus se connecter à ce PC. / Uninstall AdminIN? Quadeno will no longer be able to connect to this PC.")) return;
        new Thread(delegate ()
        {
            PipeClient c; lock (_lock) c = _pipe;
            IDictionary<string, object> r = c == null ? null : c.Request(Op("uninstall"), 15000);
            if (r != null && Json.Bool(r, "ok").GetValueOrDefault()) { _view.Notify("AdminIN se désinstalle. / AdminIN is uninstalling."); return; }
            // The service did not answer: the installed program is started with --uninstall.
            try
            {
                ProcessStartInfo si = new ProcessStartInfo(Places.InstalledExe, "--uninstall");
                si.UseShellExecute = false;
                using (Process.Start(si)) { }
            }
            catch (Exception e) { _view.Line("uninstall: " + e.Message); }
        }) { IsBackground = true }.Start();
    }

    public void AnswerAsk(string sid, bool allow)
    {
        // The ask is forgotten only if it is still the open one, so answering an older sid leaves
        // a newer ask in place.
        lock (_lock) { if (_askSid == sid) _askSid = null; }
        _view.AskClose(sid);
        Request(Op("answer", "sid", sid, "allow", allow));
    }
    public void AnswerCurrentAsk(bool allow)   // the toast's buttons
    { string s; lock (_lock) s = _askSid; if (s != null) AnswerAsk(s, allow); }

    void ScriptedAsk(string sid)
    {
        // Only the test layout is scripted; a real ask waits for the person.
        if (!Places.Test) return;
        string said;
        try { said = System.IO.File.ReadAllText(System.IO.Path.Combine(Places.TestRoot, "ask-answer")); }
        catch (Exception) { return; }   // no answer left: the window waits for its buttons
        // Splitting with a null separator splits on any whitespace, so leading spaces or a
        // trailing newline do not matter.
        string[] words = said.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        // The first word answers as the button of that name would; any other word is no answer.
        if (words.Length > 0 && (words[0] == "allow" || words[0] == "refuse")) AnswerAsk(sid, words[0] == "allow");
    }

    public void CancelRestart() { _view.RestartStep("cancelling"); Request(Op("cancel-restart")); }
    public void ShowRunning() { _view.OpenMenu(); }

    /// <summary>
    /// With a note, Shutdown takes at least 6000 in total so it can be read: if stopping took 2500,
    /// it sleeps 3500 more. Without a note it exits as soon as the lane has ended or the waits time
    /// out.
    /// </summary>
    public void Shutdown(string why, string note = null)
    {
        DateTime start = DateTime.UtcNow;
        if (note != null) _view.Note(note);
        LaneEngine e; lock (_lock) e = _engine;
        if (e != null && !e.HasEnded)
        {
            e.StopQuiet(5000);
            e.WaitEnded(6000);
        }
        if (note != null)
        {
            int left = 6000 - (int)(DateTime.UtcNow - start).TotalMilliseconds;
            if (left > 0) Thread.Sleep(left);
        }
        _view.Line("tray exits (" + why + ")");
        try { if (_tick != null) _tick.Dispose(); if (_busyTimer != null) _busyTimer.Dispose(); } catch (Exception) { }
        // Timers are disposed before the exit event is set. Render checks Exiting first, so a late
        // timer callback draws nothing.
        _exit.Set();
        _view.Exit();
    }

    /// <summary>
    /// The busy value goes to the service on a change, or when the current link has not yet
    /// received it, and to the lane only on a change. After a reconnect with busy unchanged, the
    /// service gets it and the lane does not.
    /// </summary>
    void BusyTick()
    {
        bool now = Busy.Now();
        PipeClient c; LaneEngine e; bool changed, send;
        lock (_lock)
        {
            changed = !_busyKnown || now != _busy;
            send = changed || !_pipeBusySent;
            _busy = now; _busyKnown = true;
            c = _pipe; e = _engine;
            // Marked as sent under the lock, so a concurrent tick on the same link does not send
            // it again.
            if (c != null && send) _pipeBusySent = true;
        }
        if (send && c != null) c.Send(Op("busy", "busy", now));
        if (changed && e != null && !e.HasEnded) e.Send("@@busy " + (now ? "1" : "0"));
    }

    /// <summary>
    /// Returns "" for a missing or unreadable time. With day set, a local time not on today's date
    /// gives "yyyy-MM-dd HH:mm"; otherwise it gives "HH:mm".
    /// </summary>
    static string HhMm(string iso, bool day)
    {
        DateTime t;
        if (string.IsNullOrEmpty(iso) || !Json.TryIso(iso, out t)) return "";
        DateTime l = t.ToLocalTime();
        return (day && l.Date != DateTime.Now.Date) ? l.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) : l.ToString("HH:mm", CultureInfo.InvariantCulture);
    }

    void Render()
    {
        if (Exiting) return;
        TrayMenu m = new TrayMenu();
        string state, tip;
        bool bar, iconCh, barCh, menuCh;
        lock (_lock)
        {
            DateTime now = DateTime.UtcNow;
            // "connected" in the sense of the tray: the service says so,
            // or this tray holds a running lane that is not for consent.
            bool connected = _connected || (_engine != null && !_engine.HasEnded && _engine.Purpose != "consent");
            // Grey when not connected, the eye within 10 s of a look, green otherwise.
            state = !connected ? "grey" : (now - _lastLook).TotalSeconds < 10 ? "eye" : "green";
            // The service's since is used when the service reports connected; otherwise the
            // lane's. If neither parses, the tip shows the current local time.
            string t = HhMm(_connected ? _since : _engineSince, false);
            tip = connected ? Texts.TrayConnected(t.Length > 0 ? t : DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture)) : "AdminIN - aide de Quadeno";
            bar = _handsOn.Count > 0 || now < _barUntil;
            m.Service = _pipe != null;
            m.Connected = connected;
            m.Ask = _connect == "ask";
            m.Checks = _checks;
            m.Notify = _notify;
            m.Status = m.Service ? tip : "Le service AdminIN ne répond pas. / The AdminIN service does not answer.";
            m.LastCheck = HhMm(_lastCheck, true);
            // The surfaces change only when what they show changes.
            string isig = state + "|" + tip, msig = m.Key();
            iconCh = isig != _iconShown; barCh = bar != _barShown; menuCh = msig != _menuShown;
            _iconShown = isig; _barShown = bar; _menuShown = msig;
            // The view only posts to the loop's thread, so it is told under the lock: a Render
            // on another thread cannot post an older state after the newer one it recorded.
            if (iconCh) _view.Icon(state, tip);
            if (menuCh) _view.Menu(m);
            if (barCh) _view.Bar(bar);
        }
    }
}
}
