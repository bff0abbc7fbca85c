using System;
using System.Collections.Generic;
using System.IO;

namespace AdminIN
{
    // A person who starts AdminIN on a PC where it is installed asks for help: no visit and no
    // number, the service tells the server.
    internal static class AskHelp
    {
        public static bool Installed()
        {
            return Places.Error == null && File.Exists(Places.InstalledExe) && ServiceControl.Exists();
        }

        public static int Run()
        {
            if (Places.Error != null) { Uninstall.Say(false, Places.Error); return 2; }
            bool told = false;
            string error;
            PipeClient pipe = PipeClient.Connect(3000, out error);
            if (pipe != null)
            {
                using (pipe)
                {
                    pipe.StartReading();
                    IDictionary<string, object> reply = pipe.Request(new Dictionary<string, object> { { "op", "ask" } }, 15000);
                    told = reply != null && Json.Bool(reply, "ok") == true;
                    if (!told) HeadlessView.Print("error " + (reply == null ? "no answer" : Visit.Clean(Json.Str(reply, "error") ?? "?")));
                }
            }
            else HeadlessView.Print("error " + Visit.Clean(error ?? "no AdminIN service"));
            // Without the service the person is told to call, which always works.
            Uninstall.Say(false, told ? Texts.AskedTold : Texts.AskedCall);
            return told ? 0 : 1;
        }
    }
}
