using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace AdminIN.Tests
{
    // The visit, headless, through Program's own start, against the stand-in server.
    public class VisitTests
    {
        /// <summary>
        /// Drops the "pin " prefix, so "pin 123456" gives "123456".
        /// </summary>
        static string Pin(Run v) { return v.Line("pin ").Substring(4); }

        [Fact]
        public void A_visit_runs_from_its_pin_to_the_stop()
        {
            string root = Roots.New();
            using (Run v = new Run(root, "--headless --no-admin"))
            {
                string sid = Json.Str(Op.Post("accept", new { pin = Pin(v) }), "sid");
                v.Line("state active");
                Op.Post("job", new { sid = sid, kind = "screenshot" });
                // Wait for the job to finish before stopping, so the stop does not cut the
                // screenshot short.
                v.Line("line done ");
                v.Say("stop");
                Assert.StartsWith("bye stop ", v.Line("bye "));
                Assert.Equal(0, v.Exit());
                // The elevated work folder is gone with the visit.
                Assert.False(Directory.Exists(Path.Combine(root, "ProgramData", "AdminIN", "visit")));
            }
        }

        [Fact]
        public void The_operator_refusing_ends_the_visit()
        {
            using (Run v = new Run(Roots.New(), "--headless --no-admin"))
            {
                Op.Post("refuse", new { pin = Pin(v) });
                Assert.Equal("bye refused " + Texts.Bye("refused"), v.Line("bye "));
                Assert.Equal(0, v.Exit());
            }
        }

        [Fact]
        public void A_refused_offer_is_answered_for_today_only()
        {
            using (Run v = new Run(Roots.New(), "--headless --no-admin"))
            {
                string sid = Json.Str(Op.Post("accept", new { pin = Pin(v) }), "sid");
                Op.Post("consent", new { sid = sid });
                v.Line("consent ");
                v.Say("consent refuse");
                // Refusing the consent records a one-time answer and says that it holds for today.
                Assert.Equal("step once " + Texts.OnlyToday, v.Line("step "));
                // The answer reaches the server after the reply, so poll until it appears before
                // reading entry 0.
                Op.Wait(delegate { return ((object[])Op.Find("visits", "sid", sid)["answers"]).Length > 0; });
                IDictionary<string, object> answer = (IDictionary<string, object>)((object[])Op.Find("visits", "sid", sid)["answers"])[0];
                Assert.Equal("once", Json.Str(Json.Obj(answer, "answer"), "answer"));
                Assert.Equal("declined", Json.Str(Json.Obj(answer, "answer"), "why"));
                v.Say("stop");
                Assert.Equal(0, v.Exit());
            }
        }

        [Fact]
        public void A_restart_is_cancelled_from_stdin()
        {
            string root = Roots.New();
            using (Run v = new Run(root, "--headless --no-admin"))
            {
                string sid = Json.Str(Op.Post("accept", new { pin = Pin(v) }), "sid");
                v.Line("state active");
                Op.Post("restart", new { sid = sid, delay_s = 90 });
                // The delay comes back in seconds, as sent.
                Assert.Equal("restart 90", v.Line("restart "));
                v.Say("cancel-restart");
                Assert.Equal("restart-step cancelled", v.Line("restart-step cancelled"));
                string log = File.ReadAllText(Path.Combine(root, "install.log"));
                // Both the scheduled restart and its abort appear in install.log.
                Assert.Contains("shutdown /r /t 90", log);
                Assert.Contains("shutdown /a", log);
                v.Say("stop");
                Assert.Equal(0, v.Exit());
            }
        }

        [Fact]
        public void A_second_start_brings_the_first_forward()
        {
            string root = Roots.New();
            using (Run first = new Run(root, "--headless --no-admin"))
            {
                first.Line("state pending");
                using (Run second = new Run(root, "--headless --no-admin"))
                {
                    Assert.StartsWith("already ", second.Line("already "));
                    // The second start prints "already" and exits with 4, and the first then
                    // reports "shown".
                    Assert.Equal(4, second.Exit());
                }
                first.Line("shown");
                first.Say("stop");
                Assert.Equal(0, first.Exit());
            }
        }

        [Fact]
        public void End_of_stdin_stops_the_visit()
        {
            using (Run v = new Run(Roots.New(), "--headless --no-admin"))
            {
                v.Line("state pending");
                // Closing stdin ends the visit the same way as "stop": it says "bye stop" and
                // exits with 0.
                v.P.StandardInput.Close();
                Assert.StartsWith("bye stop ", v.Line("bye "));
                Assert.Equal(0, v.Exit());
            }
        }
        [Fact]
        public void A_restart_not_cancelled_keeps_the_session_for_the_return_visit()
        {
            string root = Roots.New();
            string sid;
            using (Run v = new Run(root, "--headless --no-admin"))
            {
                sid = Json.Str(Op.Post("accept", new { pin = Pin(v) }), "sid");
                v.Line("state active");
                // The visit stops while this 600-second restart is still pending and was never
                // cancelled.
                Op.Post("restart", new { sid = sid, delay_s = 600 });
                v.Line("restart ");
                v.Say("stop");
                Assert.Equal(0, v.Exit());
            }
            // The folder stays with the saved session, which gives the base of the return.
            Assert.Equal("https://aide.example", WorkFolder.SavedBase(Path.Combine(root, "ProgramData", "AdminIN", "visit")));
            // "--back 1" resumes the saved session, and the server's visit stays active under the
            // same sid.
            using (Run back = new Run(root, "--headless --no-admin --back 1"))
            {
                back.Line("state active");
                Assert.Equal("active", Json.Str(Op.Find("visits", "sid", sid), "state"));
                back.Say("stop");
                Assert.Equal(0, back.Exit());
            }
        }

        [Fact]
        public void An_engine_that_does_not_match_stops_the_visit_before_it_starts()
        {
            // A copy of the program whose embedded agent.ps1 differs by one letter.
            byte[] exe = File.ReadAllBytes(Run.Exe);
            // This text is in the embedded agent.ps1. Turning its first byte 's' into 'S' changes
            // the script, so its hash no longer matches.
            byte[] mark = System.Text.Encoding.ASCII.GetBytes("stand-in engine ${ExeVer}: visit");
            int at = IndexOf(exe, mark);
            // IndexOf returns -1 when the text is not found, so this fails if the text is absent
            // from the program.
            Assert.True(at > 0);
            exe[at] = (byte)'S';
            string root = Roots.New();
            string copy = Path.Combine(root, "AdminIN.exe");
            File.WriteAllBytes(copy, exe);
            // The modified copy is run in place of the built program.
            using (Run v = new Run(root, "--headless --no-admin", null, copy))
            {
                // The visit ends with hash-mismatch and exit code 1 before any pin is shown.
                Assert.Equal("bye hash-mismatch " + Texts.HashMismatch, v.Line("bye "));
                Assert.Equal(1, v.Exit());
            }
        }

        static int IndexOf(byte[] hay, byte[] needle)
        {
            // This is a plain byte-by-byte search. The bound keeps i + j inside hay, and an empty
            // needle matches at 0.
            for (int i = 0; i + needle.Length <= hay.Length; i++)
            {
                int j = 0;
                while (j < needle.Length && hay[i + j] == needle[j]) j++;
                if (j == needle.Length) return i;
            }
            return -1;
        }
    }
}
