using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace AdminIN.Tests
{
    // Consent and install from a headless visit, into a test root, as root (the visit installs
    // by itself) and as an ordinary user (through `--elevated install --link`).
    public class InstallTests
    {
        // A visit that the operator accepts and offers to, answered with spec; the visit is left
        // running at the step that ends the answer.
        internal static Run Offer(string root, string spec, string user = null, bool refuseAnswer = false, string[] caps = null, bool dropProgram = false)
        {
            // An ordinary user runs a copy inside the root, since the build folder may be closed to it.
            string program = null;
            // For root, program stays null and the build's own copy runs.
            if (user != null) File.Copy(Run.Exe, program = Path.Combine(root, "AdminIN.exe"));
            Run v = new Run(root, "--headless", user, program);
            string sid = Json.Str(Op.Post("accept", new { pin = v.Line("pin ").Substring(4) }), "sid");
            // Once the visit runs, its program file is only needed to start the elevated copy.
            if (dropProgram) File.Delete(program);
            Dictionary<string, object> offer = new Dictionary<string, object> { { "sid", sid }, { "refuse_answer", refuseAnswer } };
            if (caps != null) offer["caps"] = caps;
            Op.Post("consent", offer);
            // The answer is written only after the visit has printed its consent line.
            v.Line("consent ");
            v.Say("consent " + spec);
            return v;
        }

        static string State(string root, string name) { return Path.Combine(root, "ProgramData", "AdminIN-Service", "state", name); }

        [Fact]
        public void Accepting_as_root_installs_everything()
        {
            string root = Roots.New();
            using (Run v = Offer(root, "accept"))
            {
                Assert.StartsWith("step installed ", v.Line("step installed "));
                string exe = Path.Combine(root, "Program Files", "AdminIN", "AdminIN.exe");
                Assert.True(File.Exists(exe));
                string key = File.ReadAllText(State(root, "pc.key"));
                Assert.Matches(PcKey.Valid, key);
                PcSettings s = PcSettings.Load(State(root, "settings.json"));
                Assert.Equal("background", s.Connect);
                Assert.True(File.Exists(State(root, "start-tray")));
                Assert.True(File.Exists(Path.Combine(root, "Services", "AdminIN.txt")));
                string log = File.ReadAllText(Path.Combine(root, "install.log"));
                Assert.Contains("create-service AdminIN", log);
                Assert.Contains("start-service AdminIN", log);
                // The test layout keeps its HKLM under HKCU, in Software\AdminIN-Test\<leaf of the
                // root>.
                string hklm = @"Software\AdminIN-Test\" + Roots.Leaf(root) + @"\SOFTWARE\Microsoft\Windows\CurrentVersion\";
                using (RegistryKey run = Registry.CurrentUser.OpenSubKey(hklm + "Run"))
                    Assert.Equal("\"" + exe + "\" --tray", run.GetValue("AdminIN"));
                using (RegistryKey un = Registry.CurrentUser.OpenSubKey(hklm + @"Uninstall\AdminIN"))
                    Assert.Equal("\"" + exe + "\" --uninstall", un.GetValue("UninstallString"));
                string target, args, dir;
                Assert.True(Shortcut.Read(Path.Combine(root, "ProgramData", "Microsoft", "Windows", "Start Menu", "Programs", "AdminIN.lnk"), out target, out args, out dir));
                Assert.Equal(exe, target);
                Assert.Equal("--tray --menu", args);
                // The server keeps the PC with the key it was given.
                Assert.Equal("background", Json.Str(Op.Find("pcs", "pc", s.Pc), "connect"));
                v.Say("stop");
                Assert.Equal("bye stop " + Texts.ByeInstalled, v.Line("bye "));
            }
        }

        [Fact]
        public void Accepting_as_an_ordinary_user_installs_through_the_elevated_copy()
        {
            // The root is opened so that nobody can write where the install puts its files.
            string root = Roots.New(true);
            using (Run v = Offer(root, "accept-ask-nochecks", "nobody"))
            {
                v.Line("step uac ");
                // The elevated copy is started from the visit, so it gets twice the usual wait.
                Assert.StartsWith("step installed ", v.Line("step installed ", 60000));
                PcSettings s = PcSettings.Load(State(root, "settings.json"));
                Assert.Equal("ask", s.Connect);
                Assert.False(s.Checks);
                Assert.Matches(PcKey.Valid, File.ReadAllText(State(root, "pc.key")));
                Assert.True(File.Exists(Path.Combine(root, "Services", "AdminIN.txt")));
                v.Say("stop");
                Assert.Equal(0, v.Exit());
            }
        }

        [Fact]
        public void An_elevated_copy_that_cannot_start_is_a_failed_install_not_a_choice()
        {
            string root = Roots.New(true);
            // The copy inside the root is deleted after the visit starts, so the elevated start
            // has no program to run.
            using (Run v = Offer(root, "accept", "nobody", dropProgram: true))
            {
                Assert.StartsWith("step install-failed ", v.Line("step install-failed "));
                Assert.False(File.Exists(Path.Combine(root, "Services", "AdminIN.txt")));
            }
        }

        [Fact]
        public void An_answer_the_server_refuses_installs_nothing()
        {
            string root = Roots.New();
            // The fourth argument is refuseAnswer: the server rejects the visit's answer before
            // anything is installed.
            using (Run v = Offer(root, "accept", null, true))
            {
                Assert.StartsWith("step result-failed ", v.Line("step result-failed "));
                Assert.False(File.Exists(Path.Combine(root, "Program Files", "AdminIN", "AdminIN.exe")));
                Assert.False(Directory.Exists(Path.Combine(root, "ProgramData", "AdminIN-Service")));
            }
        }

        [Fact]
        public void A_step_that_fails_undoes_the_steps_before_it()
        {
            string root = Roots.New();
            // A file where the Start menu's folder must go makes that step fail.
            Directory.CreateDirectory(Path.Combine(root, "ProgramData"));
            // A file named Microsoft blocks creating ProgramData\Microsoft\Windows\Start Menu.
            File.WriteAllText(Path.Combine(root, "ProgramData", "Microsoft"), "");
            using (Run v = Offer(root, "accept"))
            {
                Assert.StartsWith("step install-failed ", v.Line("step install-failed "));
                Assert.False(File.Exists(Path.Combine(root, "Program Files", "AdminIN", "AdminIN.exe")));
                Assert.False(Directory.Exists(Path.Combine(root, "ProgramData", "AdminIN-Service")));
                Assert.False(File.Exists(Path.Combine(root, "Services", "AdminIN.txt")));
                // The service was created before the failing step, so the rollback logs its
                // deletion.
                Assert.Contains("delete-service AdminIN", File.ReadAllText(Path.Combine(root, "install.log")));
                using (RegistryKey run = Registry.CurrentUser.OpenSubKey(@"Software\AdminIN-Test\" + Roots.Leaf(root) + @"\SOFTWARE\Microsoft\Windows\CurrentVersion\Run"))
                    Assert.True(run == null || run.GetValue("AdminIN") == null);
            }
        }

        [Fact]
        public void An_offer_on_a_pc_already_installed_is_answered_so()
        {
            string root = Roots.New();
            Directory.CreateDirectory(Path.Combine(root, "Services"));
            // Only the file's presence marks the service as installed; its content is never read.
            File.WriteAllText(Path.Combine(root, "Services", "AdminIN.txt"), "");
            using (Run v = new Run(root, "--headless"))
            {
                string sid = Json.Str(Op.Post("accept", new { pin = v.Line("pin ").Substring(4) }), "sid");
                // No spec is sent, because the visit must refuse before it asks the person.
                Op.Post("consent", new { sid = sid });
                Assert.Equal("step log failed: already installed", v.Line("step log "));
            }
        }
        [Fact]
        public void A_widen_offer_on_a_visit_is_refused()
        {
            using (Run v = new Run(Roots.New(), "--headless"))
            {
                string sid = Json.Str(Op.Post("accept", new { pin = v.Line("pin ").Substring(4) }), "sid");
                Op.Post("consent", new { sid = sid, widen = true });
                Assert.Equal("step log failed: widen on a visit", v.Line("step log "));
            }
        }
    }
}
