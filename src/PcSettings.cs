using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace AdminIN
{
    // What the person accepted for this PC: settings.json in the state folder.
    internal sealed class PcSettings
    {
        public static readonly Regex PcId = new Regex("^[A-Za-z0-9_-]{6,64}$");

        public string Pc = "", Base = "", Connect = "background", AcceptedAt = "", AcceptedBy = "";
        public List<string> Caps = new List<string>();
        public bool Checks = true, Notify = true;

        // Every field is checked as it is read, so a changed file never widens what was accepted.
        public static PcSettings Load(string path)
        {
            IDictionary<string, object> o = Json.Parse(File.ReadAllText(path, new UTF8Encoding(false)));
            if (o == null) throw new InvalidDataException("settings.json is not a JSON object");
            PcSettings s = new PcSettings();
            s.Pc = Json.Str(o, "pc") ?? "";
            if (!PcId.IsMatch(s.Pc)) throw new InvalidDataException("settings.json: pc");
            s.Base = Program.AllowedBase(Json.Str(o, "base"));
            if (s.Base == null) throw new InvalidDataException("settings.json: base");
            string bad;
            s.Caps = AdminIN.Caps.Ordered(Json.Strings(o, "caps") ?? new List<string>(), out bad);
            if (s.Caps == null) throw new InvalidDataException("settings.json: caps");
            s.Connect = Json.Str(o, "connect") ?? "";
            if (s.Connect != "background" && s.Connect != "ask") throw new InvalidDataException("settings.json: connect");
            s.Checks = Json.Bool(o, "checks") ?? false;
            s.Notify = Json.Bool(o, "notify") ?? true;
            s.AcceptedAt = Json.Str(o, "accepted_at") ?? "";
            s.AcceptedBy = Json.Str(o, "accepted_by") ?? "";
            return s;
        }

        public void Save(string path)
        {
            StateFiles.Write(path, Json.Write(new Dictionary<string, object>()
            {
                { "pc", Pc }, { "base", Base }, { "caps", Caps.ToArray() }, { "connect", Connect },
                { "checks", Checks }, { "notify", Notify },
                { "accepted_at", AcceptedAt }, { "accepted_by", AcceptedBy }
            }));
        }
    }

    // The PC's secret towards the server: 32 random bytes in URL-safe base64.
    internal static class PcKey
    {
        public static readonly Regex Valid = new Regex("^[A-Za-z0-9_-]{43}$");

        public static string New()
        {
            byte[] bytes = new byte[32];
            using (RandomNumberGenerator rnd = RandomNumberGenerator.Create()) rnd.GetBytes(bytes);
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static void Save(string path, string key)
        {
            if (!Valid.IsMatch(key ?? "")) throw new ArgumentException("not a PC key");
            StateFiles.Write(path, key);
        }

        public static string Load(string path)
        {
            string key = File.ReadAllText(path, Encoding.ASCII).Trim();
            if (!Valid.IsMatch(key)) throw new InvalidDataException("pc.key is not a PC key");
            return key;
        }
    }

    // The PC record that 1.0 kept, sent along with an accepted answer so that the server can
    // join the two.
    internal static class OldPc
    {
        public static Dictionary<string, object> Read()
        {
            try
            {
                string path = Path.Combine(Places.OldPcDir, "pc.json");
                // 1.0's pc.json is tiny; anything larger is not one.
                if (!File.Exists(path) || new FileInfo(path).Length > 65536) return null;
                IDictionary<string, object> o = Json.Parse(File.ReadAllText(path, new UTF8Encoding(false)).TrimStart('\uFEFF'));
                if (o == null) return null;
                // Its text fields go as they are, cleaned, since only the server reads them.
                Dictionary<string, object> d = new Dictionary<string, object>();
                foreach (KeyValuePair<string, object> kv in o)
                    if (kv.Value is string) d[Visit.Clean(kv.Key)] = Visit.Clean((string)kv.Value);
                return d.Count > 0 ? d : null;
            }
            catch (Exception) { return null; }
        }
    }

    // What an accepted consent installs.
    internal sealed class InstallRequest
    {
        public string Pc, Key, Base, Connect, AcceptedBy;
        public IList<string> Caps;
        public bool Checks;
    }

    // The service's state folder, made as WorkFolder makes its elevated levels: a real folder,
    // owned by and open only to SYSTEM and the Administrators group.
    internal static class StateFolder
    {
        public static void Secure()
        {
            WorkFolder w = new WorkFolder(Places.StateDir, true, false);
            w.SecureOnly();
        }
    }

    internal static class StateFiles
    {
        // Written beside the file and then moved over it, so a reader never sees half a file.
        public static void Write(string path, string text)
        {
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, text, new UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }
    }
}
