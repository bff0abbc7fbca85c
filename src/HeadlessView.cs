using System;
using System.IO;
using System.Text;
using System.Threading;

namespace AdminIN
{
    // The visit without a window: one line on stdout per event, for whatever
    // drives the run over stdin.
    internal sealed class HeadlessView : IVisitView
    {
        private static readonly object PrintLock = new object();
        private static StreamWriter _out;

        private readonly ManualResetEvent _ended = new ManualResetEvent(false);

        public int Code { get; private set; }

        // One line on stdout, UTF-8, flushed at once; line breaks inside become
        // spaces so that a reader always gets whole events.
        public static void Print(string line)
        {
            string one = (line ?? "").Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ');
            lock (PrintLock)
            {
                try
                {
                    if (_out == null)
                        _out = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { NewLine = "\n" };
                    _out.WriteLine(one);
                    _out.Flush();
                }
                catch (Exception) { /* nobody reads stdout any more */ }
            }
        }

        public void WaitEnded() { _ended.WaitOne(); }

        public void State(string code) { Print("state " + code); }
        public void Pin(string pin) { Print("pin " + pin); }
        public void Line(string text) { Print("line " + text); }

        public void Consent(ConsentOffer offer, bool elevated)
        {
            Print("consent " + Json.Write(offer.ToDict()));
        }

        public void ConsentStep(string step, string text) { Print("step " + step + " " + text); }
        public void Restart(int seconds) { Print("restart " + seconds.ToString()); }
        public void RestartStep(string step) { Print("restart-step " + step); }

        public void Ended(string why, string text, int code)
        {
            Code = code;
            Print("bye " + why + " " + text);
            _ended.Set();
        }
    }
}
