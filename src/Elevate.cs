/*
 * Starts the program through the shell's "runas" verb, which brings up the UAC prompt, and reports
 * whether a failure was the prompt being declined. Run does the same and waits, turning every
 * failure into -1.
 */
using System.Diagnostics;
using System.IO;

namespace AdminIN
{
    internal static class Elevate
    {
        // Starts the program elevated, through the UAC prompt.
        public static Process Start(string exe, string args, out bool refused)
        {
            refused = false;

            ProcessStartInfo psi = new ProcessStartInfo(exe, args)
            {
                WorkingDirectory = Path.GetDirectoryName(exe)
            };
            // The "runas" verb is honoured only through the shell, so UseShellExecute must stay
            // true.
            psi.UseShellExecute = true;
            psi.Verb = "runas";
            try { return Process.Start(psi); }
            catch (System.ComponentModel.Win32Exception e)
            {
                // 1223: the UAC prompt was declined.
                if (e.NativeErrorCode == 1223) refused = true;
                return null;
            }
            catch { return null; }
        }

        // The waited variant.
        public static int Run(string exe, string args, out bool refused, int timeoutMs)
        {
            using (Process p = Start(exe, args, out refused))
            {
                if (p == null) return -1;
                // -1 covers a failed start, a timeout (the process keeps running) and an
                // unreadable exit code; refused tells a declined prompt apart.
                if (!p.WaitForExit(timeoutMs)) return -1;
                try { return p.ExitCode; }
                catch { return -1; }
            }
        }
    }
}
