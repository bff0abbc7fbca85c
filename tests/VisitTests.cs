using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace AdminIN.Tests
{
    // The visit, headless, through Program's own start, against the stand-in server.
    public class VisitTests
    {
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
                Assert.Equal("step once " + Texts.OnlyToday, v.Line("step "));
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
                Assert.Equal("restart 90", v.Line("restart "));
                v.Say("cancel-restart");
                Assert.Equal("restart-step cancelled", v.Line("restart-step cancelled"));
                string log = File.ReadAllText(Path.Combine(root, "install.log"));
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
                v.P.StandardInput.Close();
                Assert.StartsWith("bye stop ", v.Line("bye "));
                Assert.Equal(0, v.Exit());
            }
        }
    }
}
