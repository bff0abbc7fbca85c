/*
 * Runs the --service command. It checks the remaining arguments and the process state, prints an
 * error and returns 2 on any problem, and otherwise hands a new AdminINService to ServiceBase.Run,
 * then returns 0.
 */
using System;
using System.ServiceProcess;
using System.Web.Script.Serialization;

namespace AdminIN
{
    static class ServiceMode
    {
        // `--service` : commande lancée par Windows pour le service. Refusée
        // dans une session interactive.
        public static int Run(string[] args)
        {
            bool console = false;
            // Scanning starts at index 1, which skips args[0].
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i] == "--console") console = true;
                else { HeadlessView.Print("error " + Texts.BadArgs(Visit.Clean(args[i]))); return 2; }
            }
            if (Places.Error != null) { HeadlessView.Print("error " + Places.Error); return 2; }
            // --console is parsed above, but in this mode it is always rejected.
            if (console) { HeadlessView.Print("error " + Texts.BadArgs("--console")); return 2; }
            if (Environment.UserInteractive) { HeadlessView.Print("error --service is started by Windows only"); return 2; }
            ServiceBase.Run(new AdminINService());
            return 0;
        }
    }
}
