using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace AdminIN
{
    // `--elevated ...`: what the callers start through UAC. Each role checks what it is given
    // before it changes anything; a role it does not know exits 2.
    internal static class ElevatedMode
    {
        static readonly Regex SidRx = new Regex("^[A-Za-z0-9_-]{1,64}$");

        public static int Run(string[] args)
        {
            if (Places.Error != null) { HeadlessView.Print("error " + Places.Error); return 2; }
            string role = args.Length > 1 ? args[1] : "";
            if (role == "install" && args.Length == 4 && args[2] == "--link") return VisitConsent.ElevatedInstall(args[3]);
            if (role == "uninstall" && args.Length == 2) return Uninstall.Elevated();
            if (role == "set" && args.Length == 3) return Set(args[2]);
            if (role == "consent" && args.Length == 6 && args[2] == "--sid" && args[4] == "--caps") return Consent(args[3], args[5]);
            HeadlessView.Print("error " + Texts.BadArgs(Visit.Clean(string.Join(" ", args))));
            return 2;
        }

        // Only the two changes that widen what the tray may not widen alone.
        static int Set(string change)
        {
            if (change != "connect=background" && change != "checks=true")
            { HeadlessView.Print("error " + Texts.BadArgs(Visit.Clean(change))); return 2; }
            return Change(delegate(PcSettings s)
            {
                if (change == "connect=background") s.Connect = "background";
                else s.Checks = true;
            });
        }

        // A widen the person accepted in the tray: the PC's capabilities grow to those given.
        static int Consent(string sid, string caps)
        {
            string bad;
            List<string> given = Caps.Ordered(caps.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), out bad);
            if (!SidRx.IsMatch(sid) || given == null || given.Count == 0)
            { HeadlessView.Print("error " + Texts.BadArgs(Visit.Clean("--sid " + sid + " --caps " + caps))); return 2; }
            return Change(delegate(PcSettings s)
            {
                List<string> all = new List<string>(s.Caps);
                all.AddRange(given);
                s.Caps = Caps.Ordered(all, out bad);
            });
        }

        // 0 only when settings.json changed and the service read it again; 1 when the settings
        // could not be changed, 3 when the service did not take them.
        static int Change(Action<PcSettings> change)
        {
            try
            {
                PcSettings s = PcSettings.Load(Places.SettingsFile);
                change(s);
                s.Save(Places.SettingsFile);
            }
            catch (Exception e) { HeadlessView.Print("error " + Visit.Clean(e.Message)); return 1; }
            string error;
            PipeClient pipe = PipeClient.Connect(3000, out error);
            if (pipe == null) { HeadlessView.Print("error " + Visit.Clean(error ?? "no AdminIN service")); return 3; }
            using (pipe)
            {
                pipe.StartReading();
                IDictionary<string, object> reply = pipe.Request(new Dictionary<string, object> { { "op", "reload" } }, 15000);
                if (reply != null && Json.Bool(reply, "ok") == true) return 0;
                HeadlessView.Print("error " + (reply == null ? "no answer" : Visit.Clean(Json.Str(reply, "error") ?? "?")));
                return 3;
            }
        }
    }
}
