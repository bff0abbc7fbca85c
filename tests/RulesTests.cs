using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace AdminIN.Tests
{
    // The rules the jobs rest on, tested where they are written.
    public class RulesTests
    {
        [Fact]
        public void Json_readers_answer_null_for_another_type()
        {
            IDictionary<string, object> o = Json.Parse("{\"s\":\"x\",\"b\":true,\"n\":12,\"f\":1.5,\"a\":[\"p\",\"q\"],\"m\":[\"p\",1]}");
            Assert.Equal("x", Json.Str(o, "s"));
            // A number is not turned into a string; any other type gives null.
            Assert.Null(Json.Str(o, "n"));
            Assert.Null(Json.Bool(o, "s"));
            Assert.Equal(12L, Json.Long(o, "n"));
            // 1.5 is not read as a long.
            Assert.Null(Json.Long(o, "f"));
            Assert.Equal(new List<string> { "p", "q" }, Json.Strings(o, "a"));
            // An array with one non-string gives null, not the strings it has.
            Assert.Null(Json.Strings(o, "m"));
            // Only an object at the top level parses.
            Assert.Null(Json.Parse("[1,2]"));
            Assert.Null(Json.Parse("{bad"));
            DateTime t;
            Assert.True(Json.TryIso(Json.Iso(new DateTime(2026, 12, 13, 10, 0, 5, DateTimeKind.Utc)), out t));
            Assert.Equal(new DateTime(2026, 12, 13, 10, 0, 5, DateTimeKind.Utc), t);
        }

        [Fact]
        public void Caps_are_put_in_their_order_and_an_unknown_one_refuses_all()
        {
            string bad;
            // Duplicates are dropped and the fixed order is screen, control, system, whatever
            // order was given.
            Assert.Equal(new List<string> { "screen", "control", "system" }, Caps.Ordered(new[] { "system", "screen", "control", "screen" }, out bad));
            // One unknown name refuses the whole list, and bad names it.
            Assert.Null(Caps.Ordered(new[] { "screen", "keylogger" }, out bad));
            Assert.Equal("keylogger", bad);
        }

        [Fact]
        public void Settings_refuse_a_base_a_cap_or_a_connect_not_allowed()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
            PcSettings s = new PcSettings { Pc = "pc-123456", Base = "https://aide.example", Caps = new List<string> { "screen" }, Connect = "ask", Checks = false };
            s.Save(path);
            PcSettings back = PcSettings.Load(path);
            Assert.Equal("ask", back.Connect);
            Assert.False(back.Checks);
            foreach (KeyValuePair<string, object> change in new Dictionary<string, object> {
                { "base", "https://evil.example" }, { "caps", new[] { "root" } }, { "connect", "always" }, { "pc", "x" } })
            {
                // Each bad value is tried alone, on a fresh copy of the good file.
                IDictionary<string, object> o = Json.Parse(File.ReadAllText(path));
                o[change.Key] = change.Value;
                File.WriteAllText(path + ".bad", Json.Write(o));
                Assert.Throws<InvalidDataException>(delegate { PcSettings.Load(path + ".bad"); });
            }
        }

        [Fact]
        public void A_new_pc_key_is_valid_and_a_bad_one_is_not_loaded()
        {
            Assert.Matches(PcKey.Valid, PcKey.New());
            Assert.NotEqual(PcKey.New(), PcKey.New());
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            File.WriteAllText(path, "short");
            Assert.Throws<InvalidDataException>(delegate { PcKey.Load(path); });
        }

        [Fact]
        public void An_offer_is_refused_for_its_pc_its_caps_or_its_connect()
        {
            string error, pc;
            // pc is null when the offer's own pc is invalid. With a valid pc it is given back even
            // if the offer is refused.
            Assert.Null(ConsentOffer.Parse("{\"pc\":\"no\",\"caps\":[]}", out error, out pc));
            Assert.Null(pc);
            Assert.Null(ConsentOffer.Parse("{\"pc\":\"pc-123456\",\"caps\":[\"evil\"]}", out error, out pc));
            Assert.Equal("unknown capability evil", error);
            Assert.Equal("pc-123456", pc);
            Assert.Null(ConsentOffer.Parse("{\"pc\":\"pc-123456\",\"caps\":[],\"connect\":\"always\"}", out error, out pc));
            ConsentOffer o = ConsentOffer.Parse("{\"pc\":\"pc-123456\",\"caps\":[\"control\",\"screen\"]}", out error, out pc);
            // Checks default to on and Widen to off when the offer does not give them.
            Assert.Equal(new List<string> { "screen", "control" }, o.Caps);
            Assert.True(o.Checks);
            Assert.False(o.Widen);
        }

        [Fact]
        public void Scripted_choices_are_the_spellings_a_button_makes()
        {
            ConsentOffer o = new ConsentOffer { Pc = "pc-123456", Connect = "background", Checks = true };
            ConsentChoice c = ConsentChoice.Scripted("accept-ask-nochecks", o);
            Assert.True(c.Accept);
            Assert.Equal("ask", c.Connect);
            Assert.False(c.Checks);
            Assert.Equal("closed", ConsentChoice.Scripted("close", o).Why);
            Assert.Null(ConsentChoice.Scripted("yes", o));
        }

        [Fact]
        public void Only_the_built_in_base_is_allowed()
        {
            // Spaces and a trailing slash are dropped and case is folded.
            Assert.Equal("https://aide.example", Program.AllowedBase(" HTTPS://Aide.Example/ "));
            // A host that only begins with the allowed one is refused.
            Assert.Null(Program.AllowedBase("https://aide.example.evil"));
            Assert.Null(Program.AllowedBase(""));
        }

        [Fact]
        public void Arguments_are_quoted_as_Windows_reads_them()
        {
            Assert.Equal("plain", EngineHost.Quote("plain"));
            Assert.Equal("\"a b\"", EngineHost.Quote("a b"));
            Assert.Equal("\"say \\\"hi\\\"\"", EngineHost.Quote("say \"hi\""));
            // A trailing backslash is doubled before the closing quote: C:\a b\ becomes "C:\a
            // b\\", or the quote would be read as escaped.
            Assert.Equal("\"C:\\a b\\\\\"", EngineHost.Quote("C:\\a b\\"));
            // An empty argument becomes a pair of quotes, so it still counts as one argument.
            Assert.Equal("\"\"", EngineHost.Quote(""));
        }

        [Fact]
        public void Text_from_outside_loses_its_control_characters()
        {
            // Clean turns the newline into a space, drops the BEL and cuts long text.
            Assert.Equal("a b", Visit.Clean("a\nb\u0007"));
            // NoControl drops the ESC without putting a space in its place.
            Assert.Equal("ab", Visit.NoControl("a\u001bb"));
            Assert.True(Visit.Clean(new string('x', 5000)).Length < 5000);
        }

        [Fact]
        public void Only_person_accounts_are_profiles_to_heal()
        {
            Assert.True(Places.IsPersonSid("S-1-5-21-1-2-3-1001"));
            // Both S-1-5-21 and S-1-12-1 accounts count. LocalSystem (S-1-5-18) and the
            // Administrators group (S-1-5-32-544) do not.
            Assert.True(Places.IsPersonSid("S-1-12-1-5"));
            Assert.False(Places.IsPersonSid("S-1-5-18"));
            Assert.False(Places.IsPersonSid("S-1-5-32-544"));
        }

        [Fact]
        public void The_uninstall_worker_refuses_malformed_arguments()
        {
            // A missing pid, a negative pid and an unknown option all exit 2.
            Assert.Equal(2, Uninstall.Worker(new[] { "--uninstall-worker" }));
            Assert.Equal(2, Uninstall.Worker(new[] { "--uninstall-worker", "--wait-pid", "-4" }));
            Assert.Equal(2, Uninstall.Worker(new[] { "--uninstall-worker", "--pid", "4" }));
        }
    }
}
