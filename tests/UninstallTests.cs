using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace AdminIN.Tests
{
    // Uninstall from the command line, with and without the service, each in a root of its own.
    public class UninstallTests
    {
        /// <summary>
        /// Installs into a new root by accepting the offer, then stops the visit once the install
        /// step shows. Returns the root, and the PC id read from the service settings.
        /// </summary>
        static string Installed(out string pc)
        {
            string root = Roots.New();
            using (Run v = InstallTests.Offer(root, "accept"))
            {
                v.Line("step installed ");
                v.Say("stop");
                v.Exit();
            }
            // This is read only after the installer has exited.
            pc = PcSettings.Load(Path.Combine(root, "ProgramData", "AdminIN-Service", "state", "settings.json")).Pc;
            return root;
        }

        static void AssertRemoved(string root)
        {
            // The worker finishes after the command returns, so "worker: done" in the log is what
            // the test waits for. The wait is up to 90 seconds.
            Op.Wait(delegate { return File.ReadAllText(Path.Combine(root, "install.log")).Contains("worker: done"); }, 90000);
            Assert.False(File.Exists(Path.Combine(root, "Program Files", "AdminIN", "AdminIN.exe")));
            Assert.False(Directory.Exists(Path.Combine(root, "ProgramData", "AdminIN-Service")));
            Assert.False(File.Exists(Path.Combine(root, "Services", "AdminIN.txt")));
            Assert.False(File.Exists(Path.Combine(root, "ProgramData", "Microsoft", "Windows", "Start Menu", "Programs", "AdminIN.lnk")));
            // The Run key is in a test hive named by the root's leaf. A missing key and a missing
            // value both count as removed.
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(@"Software\AdminIN-Test\" + Roots.Leaf(root) + @"\SOFTWARE\Microsoft\Windows\CurrentVersion\Run"))
                Assert.True(run == null || run.GetValue("AdminIN") == null);
            // The worker ran from its copy in Windows Temp and wrote its log beside it.
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(root, "Windows", "Temp"), "AdminIN-uninstall-*.log"));
        }

        [Fact]
        public void The_service_takes_an_uninstall_and_the_worker_removes_everything()
        {
            string pc, sid;
            string root = Installed(out pc);
            using (System.Diagnostics.Process service = InstalledPc.Service(root))
            {
                string log = Path.Combine(root, "ProgramData", "AdminIN-Service", "state", "service.log");
                // Wait until the service is serving before posting the session, so the service can
                // take it.
                Op.Wait(delegate { return File.Exists(log) && File.ReadAllText(log).Contains("serving PC"); });
                sid = Json.Str(Op.Post("session", new { pc = pc, purpose = "help" }), "sid");
                // The session must be live before the uninstall, so that its end can be checked
                // afterwards.
                Op.Wait(delegate { return Json.Str(Op.Find("sessions", "sid", sid), "state") == "live"; });
                using (Run u = new Run(root, "--uninstall"))
                {
                    Assert.Equal("say " + Texts.Uninstalling, u.Line("say "));
                    Assert.Equal(0, u.Exit());
                }
                // The service ends by itself, and the worker waits for it.
                Assert.True(service.WaitForExit(30000));
            }
            // The help session under way ends on the server before the service does.
            Assert.Equal("ended", Json.Str(Op.Find("sessions", "sid", sid), "state"));
            AssertRemoved(root);
        }

        [Fact]
        public void Without_the_service_the_uninstall_is_done_elevated_and_the_server_told()
        {
            string pc;
            string root = Installed(out pc);
            using (Run u = new Run(root, "--uninstall"))
            {
                Assert.Equal("say " + Texts.Uninstalling, u.Line("say "));
                Assert.Equal(0, u.Exit());
            }
            AssertRemoved(root);
            // Without the service, the server learns of the uninstall through an "uninstalled"
            // event on the PC's record.
            Assert.Contains(((object[])Op.Find("pcs", "pc", pc)["events"]).Cast<System.Collections.Generic.IDictionary<string, object>>(),
                delegate(System.Collections.Generic.IDictionary<string, object> e) { return Json.Str(e, "what") == "uninstalled"; });
        }

        [Fact]
        public void Only_the_1_0_links_to_the_kept_pc_are_removed()
        {
            // 1.0's pc.json names its link; another AdminIN.lnk on a desktop is someone else's.
            string desktop = Path.Combine(Places.TestRoot, "Users", "Public", "Desktop");
            string other = Path.Combine(Places.TestRoot, "Users", "ann", "Desktop");
            Directory.CreateDirectory(desktop);
            Directory.CreateDirectory(other);
            Directory.CreateDirectory(Places.OldPcDir);
            string old = Path.Combine(desktop, "AdminIN.lnk");
            // This is the link that pc.json names. The link in the other profile points elsewhere
            // and must survive.
            Shortcut.Create(old, @"C:\ProgramData\AdminIN-PC\AdminIN.exe", "", "", "", "");
            Shortcut.Create(Path.Combine(other, "AdminIN.lnk"), @"C:\Tools\AdminIN.exe", "", "", "", "");
            File.WriteAllText(Path.Combine(Places.OldPcDir, "pc.json"), Json.Write(new { shortcut = old }));
            // The log callback does nothing; the results are checked on disk.
            Uninstall.RemoveOldKeptPc(delegate(string l) { }, null);
            Assert.False(File.Exists(old));
            Assert.False(Directory.Exists(Places.OldPcDir));
            Assert.True(File.Exists(Path.Combine(other, "AdminIN.lnk")));
        }
        [Fact]
        public void Without_the_service_a_request_for_help_says_to_call()
        {
            string pc;
            string root = Installed(out pc);
            using (Run a = new Run(root, "--ask"))
            {
                Assert.Equal("say " + Visit.Clean(Texts.AskedCall), a.Line("say "));
                // With no service to take the request, the run exits with 1.
                Assert.Equal(1, a.Exit());
            }
        }

        [Fact]
        public void A_service_without_settings_ends_by_itself()
        {
            // This root has the program and an empty state folder but no settings.json, so the
            // service has nothing to serve.
            string root = Roots.New();
            Directory.CreateDirectory(Path.Combine(root, "Program Files", "AdminIN"));
            Directory.CreateDirectory(Path.Combine(root, "ProgramData", "AdminIN-Service", "state"));
            File.Copy(Run.Exe, Path.Combine(root, "Program Files", "AdminIN", "AdminIN.exe"));
            using (System.Diagnostics.Process service = InstalledPc.Service(root))
                Assert.True(service.WaitForExit(30000));
            Assert.Contains("nothing to serve", File.ReadAllText(Path.Combine(root, "ProgramData", "AdminIN-Service", "state", "service.log")));
        }
    }
}
