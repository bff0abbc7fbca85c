using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace AdminIN.Tests
{
    // AdminIN.exe started under mono as a person or Windows would start it, in a test root of
    // its own (ADMININ_TEST_ROOT), its stdout read line by line.
    sealed class Run : IDisposable
    {
        public static readonly string Exe = typeof(Json).Assembly.Location;
        public static readonly string Repo = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(Run).Assembly.Location), "..", "..", ".."));

        public readonly Process P;
        readonly BlockingCollection<string> _lines = new BlockingCollection<string>();
        public readonly List<string> All = new List<string>();

        public Run(string root, string args, string user = null, string program = null)
        {
            string exe = program ?? Exe;
            // runuser gives the user its own HOME, which nobody cannot write; the registry of the
            // test layout lives under HOME, so the user gets one inside the root.
            string home = user == null ? null : Path.Combine(root, "home-" + user);
            if (home != null) { Directory.CreateDirectory(home); Roots.Sh("chmod", "777 " + home); }
            ProcessStartInfo i = user == null
                ? new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
                : new ProcessStartInfo("runuser", "-u " + user + " -- env HOME=" + home + " mono \"" + exe + "\" " + args);
            i.UseShellExecute = false;
            i.RedirectStandardInput = i.RedirectStandardOutput = true;
            i.StandardOutputEncoding = new UTF8Encoding(false);
            i.EnvironmentVariables["ADMININ_TEST_ROOT"] = root;
            i.EnvironmentVariables["MONO_IOMAP"] = "all";
            P = Process.Start(i);
            new Thread(delegate()
            {
                string l;
                while ((l = P.StandardOutput.ReadLine()) != null) { lock (All) All.Add(l); _lines.Add(l); }
                _lines.CompleteAdding();
            }) { IsBackground = true }.Start();
        }

        // The next line that starts with prefix; the test fails when none comes in time.
        public string Line(string prefix, int ms = 30000)
        {
            DateTime until = DateTime.UtcNow.AddMilliseconds(ms);
            string l;
            while (DateTime.UtcNow < until)
            {
                try { if (!_lines.TryTake(out l, 200)) { if (_lines.IsCompleted) break; continue; } }
                catch (InvalidOperationException) { break; }
                if (l.StartsWith(prefix, StringComparison.Ordinal)) return l;
            }
            lock (All) Assert.Fail("no line '" + prefix + "' in:\n" + string.Join("\n", All));
            return null;
        }

        public void Say(string line) { P.StandardInput.WriteLine(line); P.StandardInput.Flush(); }

        public int Exit(int ms = 30000)
        {
            Assert.True(P.WaitForExit(ms), "still running");
            return P.ExitCode;
        }

        public void Dispose()
        {
            try { if (!P.HasExited) { P.Kill(); P.WaitForExit(5000); } } catch (Exception) { }
        }
    }

    static class Roots
    {
        // A fresh test root laid out by the stand-ins' setup, short so that socket paths fit.
        public static string New(bool open = false)
        {
            string root = "/tmp/ai-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Directory.CreateDirectory(root);
            Sh("bash", "\"" + Path.Combine(Run.Repo, "stubs", "setup.sh") + "\" prepare-root " + root);
            // An ordinary user's install writes under the root as Windows lets an elevated copy.
            if (open) Sh("chmod", "-R a+rwX " + root);
            return root;
        }

        public static string Sh(string exe, string args)
        {
            ProcessStartInfo i = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process p = Process.Start(i))
            {
                string o = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
                return o;
            }
        }

        // Places.TestLeaf of another root: the registry of the test layout is kept under it.
        public static string Leaf(string root)
        {
            using (SHA256 sha = SHA256.Create())
                return WorkFolder.ToHex(sha.ComputeHash(Encoding.UTF8.GetBytes(root))).Substring(0, 8);
        }
    }

    // The operator's side of the stand-in server.
    static class Op
    {
        public static IDictionary<string, object> Post(string path, object body)
        {
            using (WebClient c = new WebClient())
            {
                c.Headers[HttpRequestHeader.ContentType] = "application/json";
                c.Encoding = Encoding.UTF8;
                try { return Json.Parse(c.UploadString("https://aide.example/op/" + path, Json.Write(body))); }
                catch (WebException e)
                {
                    using (StreamReader r = new StreamReader(e.Response.GetResponseStream())) return Json.Parse(r.ReadToEnd());
                }
            }
        }

        public static IDictionary<string, object> State()
        {
            using (WebClient c = new WebClient()) return Json.Parse(c.DownloadString("https://aide.example/op/state"));
        }

        public static object[] List(string what) { return (object[])State()[what]; }

        // The visit or PC whose field has that value.
        public static IDictionary<string, object> Find(string what, string field, string value)
        {
            return List(what).Cast<IDictionary<string, object>>().First(delegate(IDictionary<string, object> v) { return Json.Str(v, field) == value; });
        }

        public static void Wait(Func<bool> ok, int ms = 30000)
        {
            DateTime until = DateTime.UtcNow.AddMilliseconds(ms);
            while (!ok()) { Assert.True(DateTime.UtcNow < until, "the condition never held"); Thread.Sleep(200); }
        }
    }
}
