using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace EventLens
{
    // Snapshots hold REAL events parsed out of an evidence log. Windows logs
    // are routinely crammed with characters XML 1.0 won't carry: control
    // bytes and UTF-16 surrogates with no pair. Serializing one of those
    // throws on Save, or Open hands back lone surrogates that then kill
    // every regex match running against them.
    internal static class SnapshotIO
    {
        // Swap anything XML 1.0 can't carry for '?'. Returns the input itself
        // if it had nothing to strip, so normal events cost no extra allocation.
        private static string Clean(string s)
        {
            if (s == null) return null;
            // Allocated only at the first bad character, which then copies the clean prefix before
            // it.
            StringBuilder sb = null;
            for (int i = 0; i < s.Length; i++)
            {
                // Below 0x20, only tab, LF and CR are legal in XML 1.0.
                char c = s[i];
                // 0xFFFE/0xFFFF are non-characters no conformant parser accepts.
                bool bad = !(c >= 0x20 || c == 0x9 || c == 0xA || c == 0xD)
                           || c == '\uFFFE' || c == '\uFFFF'
                           || (char.IsSurrogate(c) && !ValidSurrogate(s, i));
                if (bad && sb == null) { sb = new StringBuilder(s.Length); sb.Append(s, 0, i); }
                if (sb != null) sb.Append(bad ? '?' : c);
            }
            return sb == null ? s : sb.ToString();
        }

        // A high surrogate is only legal when a low one follows; a low one only
        // legal when a high one precedes. Paired supplementary chars stay.
        private static bool ValidSurrogate(string s, int i)
        {
            if (char.IsHighSurrogate(s[i]))
                return i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]);
            return i > 0 && char.IsHighSurrogate(s[i - 1]);
        }

        /// <summary>
        /// Writes copies, so the caller's events keep their original text. Level and Log are copied
        /// without cleaning. File.Create overwrites any existing file at path.
        /// </summary>
        public static void Save(string path, List<EvRow> events, string description)
        {
            var snap = new Snapshot
            {
                Description = description,
                Machine = Environment.MachineName,
                Created = DateTime.Now
            };
            foreach (EvRow e in events)
            {
                // Copy the fields we keep, cleaning the text ones.
                var row = new EvRow
                {
                    Idx = e.Idx, Time = e.Time, Id = e.Id, Level = e.Level, Log = e.Log,
                    Source = Clean(e.Source), Computer = Clean(e.Computer),
                    Summary = Clean(e.Summary), Message = Clean(e.Message),
                    Xml = Clean(e.Xml)
                };
                snap.Events.Add(row);
            }
            var ser = new XmlSerializer(typeof(Snapshot));
            using (FileStream fs = File.Create(path)) { ser.Serialize(fs, snap); }
        }

        /// <summary>
        /// Idx values stored in the file are discarded. Rows are re-sorted newest first and
        /// renumbered 0 to n-1, the same order SampleData.Generate produces.
        /// </summary>
        public static Snapshot Open(string path)
        {
            var ser = new XmlSerializer(typeof(Snapshot));
            using (FileStream fs = File.OpenRead(path))
            {
                var snap = (Snapshot)ser.Deserialize(fs);
                // Guarantees callers a non-null Events list to iterate.
                if (snap.Events == null) snap.Events = new List<EvRow>();
                snap.Events.Sort((a, b) => b.Time.CompareTo(a.Time)); // newest first
                for (int i = 0; i < snap.Events.Count; i++) snap.Events[i].Idx = i;
                return snap;
            }
        }
    }
}
