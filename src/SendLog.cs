using System;
using System.Collections.Generic;

namespace PelreRio
{
    static class SendLog
    {
        static readonly object gate = new object();
        static readonly List<string> pending = new List<string>();
        static RemoteSession session;

        public static void Attach(RemoteSession s)
        {
            lock (gate) session = s;
            Flush();
        }

        // Timestamped, 200 cap, 15 buffered.
        public static void Line(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + text;
            // The 24-character timestamp counts toward the 200-character cap.
            if (line.Length > 200) line = line.Substring(0, 200);
            lock (gate)
            {
                pending.Add(line);
                // Until a session attaches, only the newest 15 lines are kept.
                if (pending.Count > 15) pending.RemoveAt(0);
            }
            Flush();
        }

        static void Flush()
        {
            RemoteSession s; string text;
            lock (gate)
            {
                s = session;
                if (s == null || pending.Count == 0) return;
                text = string.Join("\n", pending.ToArray());
                pending.Clear();
            }
            // The send runs outside the lock. The batch is already cleared, so a failed send loses
            // it.
            try
            {
                s.Send(new Dictionary<string, object> { { "type", "log" }, { "text", text } });
            }
            catch { }
        }
    }
}
