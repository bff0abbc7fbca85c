/*
 * Plain data holders for a running session, a pending ask with its deadline and timer, and a tray
 * loss with a time and a try count; they carry no logic of their own.
 */
using System;
using System.Threading;

namespace AdminIN
{
    // A session's live state.
    internal sealed class LiveSession
    {
        public string Sid, Key, Purpose, Reason;
        public DateTime Since;
        /// <summary>
        /// Session numbers start at uint.MaxValue rather than 0, so an unset value is not mistaken
        /// for a real session number.
        /// </summary>
        public uint DesktopSession = uint.MaxValue;
        public LaneEngine System;
        public bool Resumed, Ended, DesktopRunning;
        public bool ViaAsk;
        public uint AskedSession = uint.MaxValue;
        public bool RestartPending;
        public string AllowedBy = "";
        public uint AllowedSession = uint.MaxValue;
    }

    internal sealed class PendingAsk
    {
        public string Sid;
        public uint Session = uint.MaxValue;
        public string Key, Reason;
        public DateTime Until;
        public bool Join;
        public Timer Timer;
    }

    internal sealed class TrayLoss
    {
        public DateTime At;
        public int Tries;
    }
}
