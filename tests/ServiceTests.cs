using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace AdminIN.Tests
{
    // AdminIN installed in this test process's own root (so that PipeClient finds its service)
    // and its service running under mono-service.
    public sealed class InstalledPc : IDisposable
    {
        /// <summary>
        /// This installs into the test process's own root, so Places and PipeClient in this process
        /// point at it.
        /// </summary>
        public readonly string Root = Places.TestRoot;
        public readonly string Pc;
        readonly Process _service;

        public InstalledPc()
        {
            // Fewer caps than there are, so that a widen has something to add.
            using (Run v = InstallTests.Offer(Root, "accept", null, false, new[] { "screen", "control" }))
            {
                v.Line("step installed ");
                v.Say("stop");
                // The visit is stopped before the service starts, so only the service holds the
                // pipe.
                v.Exit();
            }
            Pc = PcSettings.Load(Places.SettingsFile).Pc;
            _service = Service(Root);
            // Each probe connection is closed at once; the fixture waits only until the pipe
            // accepts one.
            Op.Wait(delegate
            {
                string error;
                PipeClient c = PipeClient.Connect(500, out error);
                if (c != null) c.Dispose();
                return c != null;
            });
        }

        // The service as the service manager starts it here.
        public static Process Service(string root)
        {
            // The lock file is kept in the root. mono-service removes it on the SIGTERM that
            // Dispose sends.
            ProcessStartInfo i = new ProcessStartInfo("mono", "/usr/lib/mono/4.5/mono-service.exe -l:" + root + "/service.lock \"" +
                Path.Combine(root, "Program Files", "AdminIN", "AdminIN.exe") + "\" --service") { UseShellExecute = false };
            i.EnvironmentVariables["ADMININ_TEST_ROOT"] = root;
            i.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(i);
        }

        public IDictionary<string, object> PcRecord() { return Op.Find("pcs", "pc", Pc); }

        // An event the service posted, of that session and lane when they are given.
        public bool ServerHeard(string what, string sid = null, string lane = null)
        {
            // The cast throws when the record has no events, which fails the test.
            return ((object[])PcRecord()["events"]).Cast<IDictionary<string, object>>().Any(delegate(IDictionary<string, object> e)
            { return Json.Str(e, "what") == what && (sid == null || Json.Str(e, "sid") == sid) && (lane == null || Json.Str(e, "lane") == lane); });
        }

        // How many events of that kind the service posted.
        public int Heard(string what)
        {
            return ((object[])PcRecord()["events"]).Count(delegate(object e) { return Json.Str((IDictionary<string, object>)e, "what") == what; });
        }

        public void Dispose()
        {
            // kill sends SIGTERM by default, on which mono-service runs OnStop and ends.
            if (!_service.HasExited) { Roots.Sh("kill", _service.Id.ToString()); _service.WaitForExit(30000); }
        }
    }

    // A tray's link to the service: requests, and the events in the order they came.
    sealed class Tray : IDisposable
    {
        public readonly PipeClient Pipe;
        readonly BlockingCollection<IDictionary<string, object>> _events = new BlockingCollection<IDictionary<string, object>>();

        public Tray(bool hello = true)
        {
            string error;
            Pipe = PipeClient.Connect(5000, out error);
            Assert.True(Pipe != null, error);
            Pipe.Event += delegate(IDictionary<string, object> e) { _events.Add(e); };
            Pipe.StartReading();
            // Session 0 is the one every Tray says hello for, so a second hello is refused.
            if (hello) Assert.True(Ask("hello", "session", 0L));
        }

        public bool Ask(string op, params object[] kv)
        {
            Dictionary<string, object> d = new Dictionary<string, object> { { "op", op } };
            // Arguments come as name, value pairs, and an odd last one is ignored.
            for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            IDictionary<string, object> r = Pipe.Request(d, 15000);
            // No reply within 15 s counts as a refusal, the same as ok false.
            return r != null && Json.Bool(r, "ok") == true;
        }

        // The next event of that name, skipping the others.
        public IDictionary<string, object> Event(string name, int ms = 30000)
        {
            DateTime until = DateTime.UtcNow.AddMilliseconds(ms);
            IDictionary<string, object> e;
            // The remaining time is clamped to 0, because a negative timeout would wait forever
            // (-1) or throw. Events of other names are dropped.
            while (_events.TryTake(out e, Math.Max(0, (int)(until - DateTime.UtcNow).TotalMilliseconds)))
                if (Json.Str(e, "ev") == name) return e;
            Assert.Fail("no event " + name);
            return null;
        }

        public void Dispose() { Pipe.Dispose(); }
    }

    /// <summary>
    /// One install is shared by every test in this collection, so a setting a test changes stays
    /// changed for the tests after it.
    /// </summary>
    [CollectionDefinition("installed")]
    public class InstalledCollection : ICollectionFixture<InstalledPc> { }

    [Collection("installed")]
    public class ServiceTests
    {
        readonly InstalledPc _pc;
        public ServiceTests(InstalledPc pc) { _pc = pc; }

        [Fact]
        public void A_help_session_runs_the_system_lane_until_the_tray_stops_it()
        {
            using (Tray t = new Tray())
            {
                string sid = Json.Str(Op.Post("session", new { pc = _pc.Pc, purpose = "help" }), "sid");
                IDictionary<string, object> s = t.Event("session");
                Assert.Equal(sid, Json.Str(s, "sid"));
                Assert.Equal("help", Json.Str(s, "purpose"));
                // The key is 16 to 128 URL-safe characters.
                Assert.Matches("^[A-Za-z0-9_-]{16,128}$", Json.Str(s, "key"));
                IDictionary<string, object> state = t.Event("state");
                Assert.True(Json.Bool(state, "connected"));
                Assert.Equal(sid, Json.Str(state, "live"));
                Op.Wait(delegate { return _pc.ServerHeard("running", sid); });
                Assert.True(t.Ask("stop"));
                IDictionary<string, object> ended = t.Event("ended");
                Assert.Equal("stop", Json.Str(ended, "why"));
            }
        }

        [Fact]
        public void In_ask_mode_a_session_waits_for_the_person_who_may_refuse()
        {
            using (Tray t = new Tray())
            {
                Assert.True(t.Ask("set", "connect", "ask"));
                Assert.Equal("ask", PcSettings.Load(Places.SettingsFile).Connect);
                string sid = Json.Str(Op.Post("session", new { pc = _pc.Pc, purpose = "help", reason = "printer" }), "sid");
                IDictionary<string, object> ask = t.Event("ask");
                Assert.Equal("printer", Json.Str(ask, "reason"));
                DateTime until;
                // The person has two minutes to answer.
                Assert.True(Json.TryIso(Json.Str(ask, "until"), out until));
                // Two minutes is 120 s. The range leaves room for the time already spent and for
                // rounding up to 121.
                Assert.InRange((until - DateTime.UtcNow).TotalSeconds, 100, 121);
                Assert.True(t.Ask("answer", "sid", sid, "allow", false));
                Assert.Equal("refused", Json.Str(t.Event("ended"), "why"));
                Op.Wait(delegate { return _pc.ServerHeard("refused"); });
                // Back to background connects takes the elevated helper, which the service takes.
                using (Run e = new Run(_pc.Root, "--elevated set connect=background")) Assert.Equal(0, e.Exit());
                Assert.Equal("background", Json.Str(t.Event("state"), "connect"));
            }
        }

        [Fact]
        public void A_tray_may_not_widen_and_a_second_tray_of_a_session_is_refused()
        {
            using (Tray t = new Tray())
            using (Tray second = new Tray(false))
            {
                // A second hello for the same session is refused while the first tray is
                // connected.
                Assert.False(second.Ask("hello", "session", 0L));
                // The tray may turn connect to ask or checks off, but not back to background or
                // on.
                Assert.False(t.Ask("set", "connect", "background"));
                Assert.False(t.Ask("set", "checks", true));
                Assert.True(t.Ask("set", "notify", false));
                Assert.False(PcSettings.Load(Places.SettingsFile).Notify);
                // notify is restored for the tests that share this install.
                Assert.True(t.Ask("set", "notify", true));
            }
        }

        [Fact]
        public void Checks_run_only_while_they_are_on()
        {
            using (Tray t = new Tray())
            {
                Assert.True(t.Ask("set", "checks", false));
                Op.Post("session", new { pc = _pc.Pc, purpose = "check" });
                Op.Wait(delegate { return _pc.ServerHeard("refused"); });
                Assert.False(File.Exists(Places.ChecksFile));
                // Turning checks back on is a widen, so it needs the elevated helper.
                using (Run e = new Run(_pc.Root, "--elevated set checks=true")) Assert.Equal(0, e.Exit());
                Op.Post("session", new { pc = _pc.Pc, purpose = "check" });
                Op.Wait(delegate { return File.Exists(Places.ChecksFile); }, 60000);
                DateTime at;
                Assert.True(Json.TryIso(Json.Str(Json.Parse(File.ReadAllText(Places.ChecksFile)), "last_check"), out at));
                Op.Wait(delegate { return _pc.ServerHeard("checked"); });
            }
        }

        [Fact]
        public void A_restart_asked_by_the_server_is_cancelled_from_the_tray()
        {
            using (Tray t = new Tray())
            {
                Op.Post("restart-pc", new { pc = _pc.Pc, delay_s = 120 });
                Assert.Equal(120L, Json.Long(t.Event("restart"), "delay_s"));
                Assert.True(t.Ask("cancel-restart"));
                t.Event("restart-cancelled");
                string log = File.ReadAllText(Path.Combine(_pc.Root, "install.log"));
                Assert.Contains("shutdown /r /t 120", log);
                Assert.Contains("shutdown /a", log);
            }
        }

        [Fact]
        public void An_ordinary_user_asking_for_help_tells_the_server_through_the_service()
        {
            // The service runs as root; the person who asks is an ordinary user.
            int asked = _pc.Heard("asked");
            using (Run a = new Run(_pc.Root, "--ask", "nobody"))
            {
                Assert.Equal("say " + Visit.Clean(Texts.AskedTold), a.Line("say "));
                Assert.Equal(0, a.Exit());
            }
            Op.Wait(delegate { return _pc.Heard("asked") > asked; });
        }

        [Fact]
        public void A_widen_accepted_in_the_tray_grows_the_caps_and_a_bad_sid_changes_nothing()
        {
            PcSettings before = PcSettings.Load(Places.SettingsFile);
            // A sid with a space, or any unknown cap, exits 2 and leaves the caps unchanged.
            using (Run e = new Run(_pc.Root, "--elevated consent --sid \"bad sid\" --caps screen")) Assert.Equal(2, e.Exit());
            using (Run e = new Run(_pc.Root, "--elevated consent --sid s123 --caps screen,evil")) Assert.Equal(2, e.Exit());
            Assert.Equal(before.Caps, PcSettings.Load(Places.SettingsFile).Caps);
            // Adding system to the caps the fixture installed is the widen accepted here.
            using (Run e = new Run(_pc.Root, "--elevated consent --sid s123 --caps screen,system")) Assert.Equal(0, e.Exit());
            Assert.Contains("system", PcSettings.Load(Places.SettingsFile).Caps);
        }
        [Fact]
        public void A_plain_start_of_the_downloaded_copy_continues_in_the_installed_one()
        {
            int asked = _pc.Heard("asked");
            // The empty argument list is a plain start. It exits 0 once the installed copy has
            // passed on the request.
            using (Run v = new Run(_pc.Root, "")) Assert.Equal(0, v.Exit());
            Op.Wait(delegate { return _pc.Heard("asked") > asked; });
        }
    }
}
