using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace AdminIN {
    internal static class Places {
        public const string ServiceName = "AdminIN";
        public const string DisplayName = "AdminIN - aide de Bastien";
        public const string RunValue = "AdminIN";
        public const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\AdminIN";
        public const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        public const string RunOnceKey = @"Software\Microsoft\Windows\CurrentVersion\RunOnce";
        // Prefix of the return shortcut's saved label; its exporter appends the folder name.
        public const string ReturnPrefix = "AdminIN - retour";

        // Test-only layout: when TestRoot is set every path below is rooted
        // there and every service identity gets a per-root suffix.
        // ADMININ_TEST_ROOT names the root, which stands for the machine's C:\.
        public static readonly string TestRoot = string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ADMININ_TEST_ROOT")) ? null : Environment.GetEnvironmentVariable("ADMININ_TEST_ROOT");
        public static readonly string TestLeaf = TestRoot == null ? null : Leaf(TestRoot);
        public static readonly string Error = TestRoot == null ? null : RootError(TestRoot);

        // Eight hex digits of the root's SHA-256: short enough for pipe and key names.
        static string Leaf(string root) {
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return WorkFolder.ToHex(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(root))).Substring(0, 8);
        }
        // Why a root that is set cannot be used; the paths stay under it all the same, so a bad
        // root never reaches the real machine.
        static string RootError(string root) {
            if (!Path.IsPathRooted(root)) return "ADMININ_TEST_ROOT is not an absolute path: " + root;
            if (!Directory.Exists(root)) return "ADMININ_TEST_ROOT names no folder: " + root;
            return null;
        }

        public static bool Test { get { return TestRoot != null; } }
        /// <summary>
        /// Valid only when Test is true; Path.Combine throws on a null TestRoot.
        /// </summary>
        static string Under(params string[] parts) { return Path.Combine(TestRoot, Path.Combine(parts)); }

        // ---------------------------------------------------------- filesystem

        public static string ProgramFiles { get { return Test ? Under("Program Files") : Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles); } }
        public static string InstallDir { get { return Path.Combine(ProgramFiles, "AdminIN"); } }
        public static string InstalledExe { get { return Path.Combine(InstallDir, "AdminIN.exe"); } }
        public static string ProgramData { get { return Test ? Under("ProgramData") : Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData); } }
        public static string ServiceRoot { get { return Path.Combine(ProgramData, "AdminIN-Service"); } }
        public static string StateDir { get { return Path.Combine(ServiceRoot, "state"); } }
        public static string WorkDir { get { return Path.Combine(StateDir, "work"); } }
        public static string SettingsFile { get { return Path.Combine(StateDir, "settings.json"); } }
        public static string KeyFile { get { return Path.Combine(StateDir, "pc.key"); } }
        public static string ResumeFile { get { return Path.Combine(StateDir, "resume.json"); } }
        public static string ChecksFile { get { return Path.Combine(StateDir, "checks.json"); } }
        public static string LogFile { get { return Path.Combine(StateDir, "service.log"); } }
        public static string StartTrayMarker { get { return Path.Combine(StateDir, "start-tray"); } }

        // Layouts this service replaces.
        public static string OldWorkDir { get { return Path.Combine(ProgramData, "AdminIN"); } }
        public static string OldPcDir { get { return Path.Combine(ProgramData, "AdminIN-PC"); } }

        public static string StartMenuLink { get { return Test ? Under("ProgramData", "Microsoft", "Windows", "Start Menu", "Programs", "AdminIN.lnk") : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "AdminIN.lnk"); } }
        public static string PublicDesktop { get { return Test ? Under("Users", "Public", "Desktop") : Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory); } }

        // The bridge's own user-owned working tree (never machine-wide).
        public static string MyLocalAppData {
            get {
                // The test layout takes the current user name under the sandboxed Users folder, so
                // each test user gets its own tree.
                return Test ? Under("Users", Environment.UserName, "AppData", "Local")
                            : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            }
        }
        public static string TrayWorkDir { get { return Path.Combine(MyLocalAppData, "AdminIN", "tray"); } }

        // The Temp folder of the Windows directory (%SystemRoot%\Temp).
        public static string WindowsTemp {
            get {
                return Test ? Under("Windows", "Temp")
                            : Path.Combine(Path.GetDirectoryName(Environment.SystemDirectory), "Temp");
            }
        }

        // ------------------------------------------------------- all users

        // Every local user profile the machine knows, whether or not it is
        // loaded. ProfileList is the authority Windows itself uses -- the
        // Users folder alone misses renamed, domain and roaming profiles.
        public static List<string> Profiles() {
            var list = new List<string>();
            if (Test) {
                string users = Under("Users");
                if (Directory.Exists(users))
                    foreach (string d in Directory.GetDirectories(users))
                        if (!string.Equals(Path.GetFileName(d), "Public", StringComparison.OrdinalIgnoreCase)) list.Add(d);
                return list;
            }
            try {
                // The 64-bit view is asked for explicitly so a 32-bit process reads the real
                // ProfileList rather than a redirected copy.
                using (RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey plist = hive.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList")) {
                    if (plist == null) return list;
                    foreach (string sid in plist.GetSubKeyNames()) {
                        if (!IsPersonSid(sid)) continue;
                        using (RegistryKey k = plist.OpenSubKey(sid)) {
                            string p = k == null ? null : k.GetValue("ProfileImagePath") as string;
                            if (string.IsNullOrEmpty(p)) continue;
                            // ProfileImagePath is often stored as "%SystemDrive%\Users\name";
                            // expanding it and trimming the trailing backslash lets duplicates
                            // compare equal.
                            p = Environment.ExpandEnvironmentVariables(p).TrimEnd('\\');
                            if (Path.IsPathRooted(p) && !list.Contains(p)) list.Add(p);
                        }
                    }
                }
            } catch (Exception) { }
            return list;
        }
        // Local and domain users only: SYSTEM (S-1-5-18) and the service
        // SIDs carry no person whose files want healing.
        public static bool IsPersonSid(string sid) {
            if (string.IsNullOrEmpty(sid)) return false;
            // LocalService and NetworkService (S-1-5-19, S-1-5-20) are refused along with SYSTEM,
            // even though none begins with the accepted prefixes.
            if (sid == "S-1-5-18" || sid == "S-1-5-19" || sid == "S-1-5-20") return false;
            // S-1-5-21- covers local and domain accounts; S-1-12-1- covers Azure AD accounts.
            return sid.StartsWith("S-1-5-21-", StringComparison.Ordinal)
                || sid.StartsWith("S-1-12-1-", StringComparison.Ordinal);
        }

        // ----------------------------------------------------------- registry

        // Opens (or, for writing, creates) keys in the HKLM tree. Test builds
        // run under the test user's hive instead.
        public static RegistryKey HklmOpen(string sub, bool writable) {
            // Unlike Hklm, this never creates the key even when writable is true; a missing key
            // returns null.
            if (Test) return Registry.CurrentUser.OpenSubKey(@"Software\AdminIN-Test\" + TestLeaf + @"\" + sub, writable);
            using (RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)) return hive.OpenSubKey(sub, writable);
        }
        public static RegistryKey Hklm(string sub, bool write) {
            if (Test) {
                string p = @"Software\AdminIN-Test\" + TestLeaf + @"\" + sub;
                // Writing creates the path if missing; reading returns null when it is absent.
                return write ? Registry.CurrentUser.CreateSubKey(p, true) : Registry.CurrentUser.OpenSubKey(p, false);
            }
            using (RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                return write ? hive.CreateSubKey(sub, true) : hive.OpenSubKey(sub, false);
        }
        public static void DeleteHklmTree(string sub) {
            try {
                // The false argument makes a missing key a no-op instead of an exception.
                if (Test) Registry.CurrentUser.DeleteSubKeyTree(@"Software\AdminIN-Test\" + TestLeaf + @"\" + sub, false);
                else using (RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)) hive.DeleteSubKeyTree(sub, false);
            } catch (Exception) { }
        }

        // The RunOnce key of every loaded user hive (minus the _Classes
        // companions). Test builds scan the test user's shadow copy.
        public static List<KeyValuePair<string, RegistryKey>> LoadedRunOnceKeys() {
            var list = new List<KeyValuePair<string, RegistryKey>>();
            RegistryKey users = null;
            try {
                users = Test ? Registry.CurrentUser.OpenSubKey(@"Software\AdminIN-Test\" + TestLeaf + @"\HKU", false)
                             : RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64);
                if (users == null) return list;
                foreach (string sid in users.GetSubKeyNames()) {
                    // Each loaded user hive also appears with a SID_Classes twin that holds no
                    // RunOnce key of its own.
                    if (sid.EndsWith("_Classes", StringComparison.OrdinalIgnoreCase)) continue;
                    try {
                        // Keys are opened writable and handed to the caller, who owns and must
                        // dispose every one.
                        RegistryKey k = users.OpenSubKey(sid + @"\Software\Microsoft\Windows\CurrentVersion\RunOnce", true);
                        if (k != null) list.Add(new KeyValuePair<string, RegistryKey>(sid, k));
                    } catch (Exception) { }
                }
            } catch (Exception) { } finally { if (users != null) users.Dispose(); }
            return list;
        }

        // ------------------------------------------------------ service IPC

        public static string PipeName { get { return Test ? "AdminIN-test-" + TestLeaf : "AdminIN"; } }
        /// <summary>
        /// Appended to service identities so that test runs under different roots never collide
        /// with each other or with the real service.
        /// </summary>
        public static string InstanceSuffix { get { return Test ? "-test-" + TestLeaf : ""; } }

        // -------------------------------------------------- machine markers

        // Test-layout stand-ins for live machine markers, kept under the
        // test root.
        public static string TasksDir { get { return Under("Tasks"); } }
        // The fake service-controller calls talk to in a scripted run.
        public static string ServiceMarker { get { return Under("Services", "AdminIN.txt"); } }

        static readonly object LogLock = new object();
        // Append one line to the test root's own install.log.
        public static void TestLog(string line) {
            if (!Test) return;
            lock (LogLock) {
                try {
                    Directory.CreateDirectory(TestRoot);
                    // The UTF-8 encoding is built without a byte-order mark, so appends never
                    // scatter BOMs through the log.
                    File.AppendAllText(Path.Combine(TestRoot, "install.log"),
                        DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ") + " " + line + "\n", new System.Text.UTF8Encoding(false));
                } catch (Exception) { }
            }
        }
        // Test builds redirect the exe path to
        // the scripted root's install directory.
        public static bool IsInstalledExe(string path) {
            if (string.IsNullOrEmpty(path)) return false;
            // Both sides are normalized and compared case-insensitively, since Windows paths
            // ignore case and may differ in relative segments.
            try { return string.Equals(Path.GetFullPath(path), Path.GetFullPath(InstalledExe), StringComparison.OrdinalIgnoreCase); }
            catch (Exception) { return false; }
        }
    }
}
