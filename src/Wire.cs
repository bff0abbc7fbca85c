using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace AdminIN
{
    // JSON over HTTPS to the server, signed in with the PC's key.
    internal sealed class Wire
    {
        private readonly string _base, _key;

        public Wire(string baseUrl, string key)
        {
            // Only a built-in base is ever reached, whatever settings.json says.
            _base = Program.AllowedBase(baseUrl);
            if (_base == null) throw new ArgumentException("base not allowed");
            _key = key;
        }

        // The reply's JSON object; an answer that is not 2xx, or not an object, throws.
        public IDictionary<string, object> Post(string path, object body, int timeoutMs, CancellationToken token)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(_base + path);
            req.Method = "POST";
            req.ContentType = "application/json";
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            req.Headers["Authorization"] = "PC " + _key;
            byte[] bytes = new UTF8Encoding(false).GetBytes(Json.Write(body ?? new Dictionary<string, object>()));
            using (token.Register(delegate { req.Abort(); }))
            {
                token.ThrowIfCancellationRequested();
                using (Stream s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader r = new StreamReader(resp.GetResponseStream(), new UTF8Encoding(false)))
                {
                    IDictionary<string, object> o = Json.Parse(r.ReadToEnd());
                    if (o == null) throw new IOException("the server's answer is not JSON");
                    return o;
                }
            }
        }
    }
}
