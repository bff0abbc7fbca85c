/*
 * Installs the program as an automatically started service, with a tray entry at logon, a Start
 * menu link and an Uninstall entry, and undoes the work if a step fails. Install stops early when
 * Places reports an error or the service already exists. It then runs each step in order and adds
 * a tag to a list once the step succeeds. On any exception that list goes to Undo, which reverses
 * only the tagged steps, and the cleaned message is returned. Null means success, and only then
 * are the 1.0 kept-PC pieces removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace AdminIN
{
    internal static class Installer
    {
        public const string Publisher = "Quadeno Dorrono";

        /// <summary>
        /// Returns null on success and a message otherwise. A null log becomes a no-op, so the
        /// steps can call it freely.
        /// </summary>
        public static string Install(InstallRequest r, Action<string> log, bool serviceStartsTray)
        {
            if (log == null) log = delegate(string _) { };
            string refused = Places.Error;
            if (refused != null) { return refused; }
            if (ServiceControl.Exists()) { return "already installed"; }
            List<string> done = new List<string>();
            try
            {
                CopyProgram();
                done.Add("files");
                log("program copied to " + Places.InstalledExe);
                // "state" is tagged as soon as the folder is secured, before pc.key and
                // settings.json are written. A failure while saving either file therefore still
                // triggers the state cleanup in Undo.
                StateFolder.Secure();
                done.Add("state");
                PcKey.Save(Places.KeyFile, r.Key);
                PcSettings settings = new PcSettings();
                settings.Pc = r.Pc;
                settings.Base = r.Base;
                settings.Caps = new List<string>(r.Caps);
                settings.Connect = r.Connect;
                settings.Checks = r.Checks;
                settings.Notify = true;
                settings.AcceptedAt = Json.Iso(DateTime.UtcNow);
                // A missing AcceptedBy is stored as an empty string rather than null.
                settings.AcceptedBy = r.AcceptedBy != null ? r.AcceptedBy : "";
                settings.Save(Places.SettingsFile);
                if (serviceStartsTray) { StateFiles.Write(Places.StartTrayMarker, ""); }
                log("state folder, pc.key and settings.json written" + (serviceStartsTray ? " (the service starts the tray)" : ""));
                string exe = Places.InstalledExe;
                // The service is created only after the program and state are in place, since its
                // image path points at the installed copy.
                ServiceControl.Create(exe);
                done.Add("service");
                log("service AdminIN created");
                // The path is quoted so that spaces in the install folder survive when the Run
                // value is launched.
                using (RegistryKey run = Places.Hklm(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    run.SetValue("AdminIN", "\"" + exe + "\" --tray", RegistryValueKind.String);
                }
                done.Add("run");
                Directory.CreateDirectory(Path.GetDirectoryName(Places.StartMenuLink));
                Shortcut.Create(Places.StartMenuLink, exe, "--tray --menu", Places.InstallDir, "AdminIN - aide de Quadeno", exe);
                done.Add("startmenu");
                using (RegistryKey un = Places.Hklm(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\AdminIN", true))
                {
                    un.SetValue("DisplayName", "AdminIN - aide de Quadeno", RegistryValueKind.String);
                    un.SetValue("Publisher", Publisher, RegistryValueKind.String);
                    un.SetValue("DisplayVersion", "2.1.0", RegistryValueKind.String);
                    un.SetValue("DisplayIcon", exe, RegistryValueKind.String);
                    un.SetValue("UninstallString", "\"" + exe + "\" --uninstall", RegistryValueKind.String);
                    un.SetValue("InstallLocation", Places.InstallDir, RegistryValueKind.String);
                    un.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    un.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    // The size is in kilobytes, so a 2,500,000-byte program gives 2441. A failure
                    // to read the file skips only this value.
                    try { un.SetValue("EstimatedSize", (int)(new FileInfo(exe).Length / 1024), RegistryValueKind.DWord); }
                    catch (Exception) { }
                }
                done.Add("uninstall");
                log("Run value, Start menu entry and Uninstall key written");
                // Starting is not tagged. If it throws, every earlier tag is present, so Undo
                // removes everything.
                ServiceControl.Start();
                log("service started");
            }
            catch (Exception e)
            {
                log("install failed: " + e.Message + " (undoing " + string.Join(", ", done.ToArray()) + ")");
                Undo(done);
                return Visit.Clean(e.Message);
            }
            // This runs outside the try, so nothing it does can trigger Undo.
            RemoveOldKeptPc(log);
            return null;
        }

        /// The program copies itself into the install folder.
        private static void CopyProgram()
        {
            // When the running program is already the installed copy, only the folder is ensured.
            // Otherwise the program is staged to a ".new" file and checked against the running
            // image through the open handle. The copy is flushed to disk before it replaces any
            // existing copy, so a failed copy leaves the previous installed program untouched.
            string source = Assembly.GetEntryAssembly().Location;
            Directory.CreateDirectory(Places.InstallDir);
            if (Places.IsInstalledExe(source)) { return; }
            string staged = Places.InstalledExe + ".new";
            using (FileStream f = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (!WorkFolder.IsRunningImage(f.SafeFileHandle)) { throw new IOException("the program file is not the program that is running"); }
                using (FileStream t = new FileStream(staged, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    f.CopyTo(t);
                    t.Flush(true);
                }
            }
            if (File.Exists(Places.InstalledExe)) { File.Delete(Places.InstalledExe); }
            File.Move(staged, Places.InstalledExe);
        }

        private static void Undo(List<string> done)
        {
            // The service is stopped, waiting up to ten seconds, and deleted before the install
            // folder that holds its executable is removed. Each later removal runs only if its tag
            // is present.
            if (done.Contains("service"))
            {
                ServiceControl.StopAndWait(10000);
                ServiceControl.Delete();
            }
            if (done.Contains("uninstall")) { Places.DeleteHklmTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\AdminIN"); }
            if (done.Contains("startmenu")) { try { File.Delete(Places.StartMenuLink); } catch (Exception) { } }
            if (done.Contains("run")) { Uninstall.RemoveRunValue(); }
            if (done.Contains("state")) { WorkFolder.DeleteTree(Places.ServiceRoot, false); }
            if (done.Contains("files")) { WorkFolder.DeleteTree(Places.InstallDir, false); }
        }

        private static void RemoveOldKeptPc(Action<string> log)
        {
            string desktop = null;
            // Under the test switch, or if the lookup throws, desktop stays null and is passed on
            // as null.
            if (!Places.Test) { try { desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); } catch (Exception) { } }
            Uninstall.RemoveOldKeptPc(log, desktop);
            log("1.0 kept-PC pieces removed (if any)");
        }
    }
}
