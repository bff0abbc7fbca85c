using System;
using System.Collections.Generic;

namespace AdminIN
{
    // The capabilities an offer may carry, in the order they are shown and sent.
    internal static class Caps
    {
        // Looking at the screen, hands on mouse and keyboard, the person's desktop lane and the
        // system lane: the distinctions the tray and the service already make.
        public static readonly string[] Known = { "screen", "control", "desktop", "system" };

        // The known names in their order, each once; null, with the first unknown name in bad,
        // when one is not known.
        public static List<string> Ordered(IEnumerable<string> caps, out string bad)
        {
            bad = null;
            HashSet<string> given = new HashSet<string>(StringComparer.Ordinal);
            foreach (string c in caps)
            {
                if (Array.IndexOf(Known, c) < 0) { bad = c ?? ""; return null; }
                given.Add(c);
            }
            List<string> list = new List<string>();
            foreach (string k in Known) if (given.Contains(k)) list.Add(k);
            return list;
        }

        // The form the command lines carry: "screen,control".
        public static string Arg(IEnumerable<string> caps) { return string.Join(",", caps); }

        // The line the consent box shows for one capability.
        public static string Text(string cap)
        {
            switch (cap)
            {
                case "screen": return "voir l'écran / see the screen";
                case "control": return "utiliser la souris et le clavier / use the mouse and keyboard";
                case "desktop": return "lancer des programmes dans votre session / run programs in your session";
                case "system": return "réparer Windows en administrateur / repair Windows as an administrator";
                default: return cap;
            }
        }
    }
}
