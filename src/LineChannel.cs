using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace AdminIN
{
    // One JSON object a line, UTF-8, over a duplex stream (a pipe). One thread reads; writes
    // from any thread go out whole under a lock.
    internal sealed class LineChannel
    {
        private readonly Stream _s;
        private readonly object _write = new object();

        public LineChannel(Stream s) { _s = s; }

        // Null at the end of the stream; a last line without its newline still counts.
        public string ReadLine()
        {
            List<byte> line = new List<byte>();
            while (true)
            {
                int b = _s.ReadByte();
                if (b < 0) return line.Count > 0 ? Decode(line) : null;
                if (b == '\n') return Decode(line);
                line.Add((byte)b);
            }
        }

        private static string Decode(List<byte> line)
        {
            return new UTF8Encoding(false).GetString(line.ToArray()).TrimEnd('\r');
        }

        public bool Write(object o)
        {
            byte[] bytes = new UTF8Encoding(false).GetBytes(Json.Write(o) + "\n");
            try
            {
                lock (_write)
                {
                    _s.Write(bytes, 0, bytes.Length);
                    _s.Flush();
                }
                return true;
            }
            catch (Exception) { return false; }
        }
    }
}
