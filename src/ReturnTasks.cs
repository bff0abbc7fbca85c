using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace AdminIN
{
    /// <summary>Finds and removes the scheduled tasks whose name starts with "AdminIN - retour".</summary>
    internal static class ReturnTasks
    {
        /// <summary>Under the test switch the tasks are files in the tasks folder; otherwise schtasks.exe lists them and deletes each one that matches.</summary>
        public static void RemoveAll(Action<string> log)
        {
            if (Places.Test)
            {
                // With no tasks folder there is nothing to remove.
                if (!Directory.Exists(Places.TasksDir)) { return; }
                foreach (string f in Directory.GetFiles(Places.TasksDir))
                {
                    string name = Path.GetFileName(f);
                    // The match is ordinal and case-sensitive, on the file name only.
                    if (name.StartsWith("AdminIN - retour", StringComparison.Ordinal))
                    {
                        try { File.Delete(f); log("removed task " + name); }
                        catch (Exception) { log("left task " + name); }
                    }
                }
                return;
            }
            string schtasks = Path.Combine(EngineHost.SystemFolder(), "schtasks.exe");
            // A failed or unrunnable query yields an empty string, so the loop finds no tasks.
            string csv = Run(schtasks, "/Query /FO CSV /NH", 30000);
            foreach (string raw in csv.Split(new char[] { '\n' }))
            {
                string line = raw.Trim();
                // Only lines opening with a quoted field hold a task; the first field is its full
                // path including folders.
                if (!line.StartsWith("\"", StringComparison.Ordinal)) { continue; }
                int end = line.IndexOf('"', 1);
                // end <= 1 skips an empty name as well as an unclosed quote.
                if (end <= 1) { continue; }
                string full = line.Substring(1, end - 1);
                // The prefix is tested on the last path segment, so matching tasks are found in
                // any task folder.
                string name = full.Substring(full.LastIndexOf('\\') + 1);
                // A name holding a quote is skipped because it would break the quoted /TN
                // argument.
                if (name.StartsWith("AdminIN - retour", StringComparison.Ordinal) && full.IndexOf('"') < 0)
                {
                    // schtasks writes its success to its output and an error to its error
                    // stream, so only output means the task is gone.
                    bool gone = Run(schtasks, "/Delete /TN \"" + full + "\" /F", 15000).Length > 0;
                    log((gone ? "removed task " : "left task ") + full);
                }
            }
        }

        /// <summary>Runs a program and returns what it wrote to its output; empty if it could not be run.</summary>
        private static string Run(string exe, string args, int ms)
        {
            try
            {
                ProcessStartInfo i = new ProcessStartInfo(exe, args);
                i.UseShellExecute = false;
                i.CreateNoWindow = true;
                i.RedirectStandardOutput = true;
                i.RedirectStandardError = true;
                // Output is decoded with the system ANSI code page.
                i.StandardOutputEncoding = Encoding.Default;
                using (Process p = Process.Start(i))
                {
                    // Output is read to the end before waiting, so a full pipe cannot keep the
                    // program from exiting.
                    string output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(ms);
                    return output;
                }
            }
            catch (Exception) { return ""; }
        }
    }
}
