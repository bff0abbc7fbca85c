using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace AdminIN.Tests
{
    // The tray with its real view under Xvfb, linked to the installed PC's service.
    [Collection("installed")]
    public class TrayTests
    {
        /// <summary>
        /// The collection shares one installed PC across these tests, so any test that changes its
        /// settings must put them back.
        /// </summary>
        readonly InstalledPc _pc;
        public TrayTests(InstalledPc pc) { _pc = pc; }

        [Fact]
        public void The_tray_runs_the_desktop_lane_of_a_session_and_a_second_tray_finds_it()
        {
            using (Run tray = new Run(_pc.Root, "--tray"))
            {
                // Wait for the service link before starting the second tray, so the second one has
                // a running tray to find.
                tray.Line("line connected to the service");
                using (Run second = new Run(_pc.Root, "--tray --menu"))
                {
                    // The second tray reports that a tray is already running and exits with 0.
                    Assert.Equal("say " + Visit.Clean(Texts.TrayAlready), second.Line("say "));
                    Assert.Equal(0, second.Exit());
                }
                // The session is posted only after the tray is connected, so its desktop lane has
                // a tray to start in.
                string sid = Json.Str(Op.Post("session", new { pc = _pc.Pc, purpose = "help" }), "sid");
                tray.Line("line desktop lane started");
                Op.Wait(delegate { return _pc.ServerHeard("running", sid, "desktop"); });
                Op.Post("stop", new { pc = _pc.Pc, sid = sid });
                tray.Line("line desktop lane ended");
                tray.Dispose();
            }
        }

        [Fact]
        public void A_start_from_the_Start_menu_shows_the_whole_menu_once_the_service_answers()
        {
            using (Run tray = new Run(_pc.Root, "--tray --menu"))
            {
                tray.Line("line connected to the service");
                Op.Wait(MenuWhole);
                tray.Dispose();
            }
        }

        // The whole menu is a window of more than the status line that stands inside the screen;
        // the screen itself starts at the top and is left out.
        static bool MenuWhole()
        {
            // The output is "width height", so field 1 is the height; "1024 768" gives 768.
            int height = int.Parse(Roots.Sh("xdotool", "getdisplaygeometry").Split(' ')[1]);
            foreach (Match w in Regex.Matches(Roots.Sh("xdotool", "search --onlyvisible --name \"\" getwindowgeometry %@"),
                @"Position: -?\d+,(-?\d+)[^\n]*\n\s*Geometry: \d+x(\d+)"))
            {
                int top = int.Parse(w.Groups[1].Value), h = int.Parse(w.Groups[2].Value);
                // h > 100 excludes the status line, top > 0 excludes the screen, which sits at 0,
                // and the bottom must fit the screen. For example, top 200 and height 300 on a 768
                // screen counts, because 500 <= 768.
                if (h > 100 && top > 0 && top + h <= height) return true;
            }
            return false;
        }

        [Fact]
        public void An_answer_left_for_the_ask_answers_it_as_its_button()
        {
            string answer = Path.Combine(_pc.Root, "ask-answer");
            // The answer is in place before Ask runs. The finally block deletes it and sets
            // connect back to background for the other tests in the collection.
            File.WriteAllText(answer, "allow\n");
            try
            {
                using (Tray t = new Tray(false))
                {
                    // The stored "allow" makes Ask return true, as a press of its button would.
                    Assert.True(t.Ask("set", "connect", "ask"));
                    t.Dispose();
                }
                using (Run tray = new Run(_pc.Root, "--tray"))
                {
                    tray.Line("line connected to the service");
                    string sid = Json.Str(Op.Post("session", new { pc = _pc.Pc, purpose = "help", reason = "mail" }), "sid");
                    // Allowed, the session goes on to the tray's own desktop lane.
                    tray.Line("line desktop lane started");
                    Op.Wait(delegate { return _pc.ServerHeard("allowed", sid); });
                    Op.Post("stop", new { pc = _pc.Pc, sid = sid });
                    tray.Line("line desktop lane ended");
                    tray.Dispose();
                }
            }
            finally
            {
                File.Delete(answer);
                using (Run e = new Run(_pc.Root, "--elevated set connect=background")) e.Exit();
            }
        }
    }
}
