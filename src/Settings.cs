/*
 * Keeps settings in an in-memory dictionary that Load fills from a key=value text file and Save
 * rewrites in full. Typed getters parse the stored strings and fall back to the caller's default.
 * Bookmarks and scan options share this store, kept apart by key prefix. Until Load runs, every
 * read returns its default.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace EventLens
{
    // Persistence. Settings live in a key=value text file under
    // %APPDATA%\EventLens. No registry, no database, no install — same
    // portable ethos as the tool. A corrupt or missing file is ignored.
    internal static class Settings
    {
        /// <summary>
        /// Case-insensitive keys, so "Scan.Max" and "scan.max" are one entry.
        /// </summary>
        static readonly Dictionary<string, string> kv =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        static string Dir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EventLens"); } }
        static string FilePath { get { return Path.Combine(Dir, "settings.ini"); } }

        public static void Load()
        {
            // Clearing first means a missing or unreadable file leaves an empty store, not earlier
            // values.
            kv.Clear();
            try
            {
                if (!File.Exists(FilePath)) return;
                foreach (string line in File.ReadAllLines(FilePath, Encoding.UTF8))
                {
                    int i = line.IndexOf('=');
                    // Only the first '=' splits, so values may contain '='. Lines with no '=' or
                    // an empty key are skipped, and a repeated key keeps its last value.
                    if (i > 0) kv[line.Substring(0, i).Trim()] = Unesc(line.Substring(i + 1));
                }
            }
            catch { /* fall back to defaults */ }
        }

        public static void Save()
        {
            try
            {
                Directory.CreateDirectory(Dir);
                var sb = new StringBuilder();
                // The whole dictionary is written out on every save.
                foreach (var p in kv) sb.AppendLine(p.Key + "=" + Esc(p.Value));
                File.WriteAllText(FilePath, sb.ToString(), Encoding.UTF8);
            }
            catch { /* settings are a bonus, never block the app */ }
        }

        /// <summary>
        /// Backslashes are doubled before newlines become \n, so Unesc can tell the two apart;
        /// carriage returns are dropped, so "a\r\nb" comes back as "a\nb".
        /// </summary>
        static string Esc(string s) { return (s ?? "").Replace("\\", "\\\\").Replace("\r", "").Replace("\n", "\\n"); }
        static string Unesc(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                // Backslash-n becomes a newline and a backslash before any other character yields
                // that character; a trailing lone backslash stays as it is.
                if (s[i] == '\\' && i + 1 < s.Length) { i++; sb.Append(s[i] == 'n' ? '\n' : s[i]); }
                else sb.Append(s[i]);
            }
            return sb.ToString();
        }

        // ------------------------------------------------------------- typed
        public static string Get(string key, string def) { string v; return kv.TryGetValue(key, out v) ? v : def; }
        public static void Set(string key, string val) { kv[key] = val ?? ""; }
        public static void Remove(string key) { kv.Remove(key); }

        public static int GetInt(string key, int def) { int v; return int.TryParse(Get(key, ""), out v) ? v : def; }
        public static double GetDouble(string key, double def)
        {
            // Invariant culture makes "1.5" parse the same under a comma-decimal locale.
            double v; return double.TryParse(Get(key, ""), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : def;
        }
        /// <summary>
        /// Only "1" and "true" count as true (case-sensitive); any other non-empty text, "True"
        /// included, is false.
        /// </summary>
        public static bool GetBool(string key, bool def) { string v = Get(key, ""); return v.Length == 0 ? def : (v == "1" || v == "true"); }
        public static void SetBool(string key, bool v) { Set(key, v ? "1" : "0"); }

        // Enumerate all key/value pairs under a prefix.
        public static List<KeyValuePair<string, string>> WithPrefix(string prefix)
        {
            return kv.Where(p => p.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        // ---------------- scan options (the persisted subset of ScanState) ----
        public static void LoadScan(ScanState s)
        {
            s.Computer = Get("scan.computer", "");
            // Out-of-range values are clamped: a stored time of 9 becomes 7 and a max of 50
            // becomes 100.
            s.TimeIndex = Math.Max(0, Math.Min(7, GetInt("scan.time", cTimeLast7Days)));
            s.Crit = GetBool("scan.crit", true); s.Err = GetBool("scan.err", true);
            s.Warn = GetBool("scan.warn", true); s.Info = GetBool("scan.info", true);
            s.Ids = Get("scan.ids", "");
            s.Max = Math.Max(100, Math.Min(100000, GetInt("scan.max", cDefaultMax)));
            s.Extras = GetBool("scan.extras", true);
            string logs = Get("scan.logs", "");
            // An empty stored list leaves s.Logs as it was, and empty segments are dropped.
            if (logs.Length > 0) { s.Logs.Clear(); foreach (string l in logs.Split('|')) if (l.Length > 0) s.Logs.Add(l); }
        }
        public static void SaveScan(ScanState s)
        {
            Set("scan.computer", s.Computer ?? ""); Set("scan.time", s.TimeIndex.ToString());
            SetBool("scan.crit", s.Crit); SetBool("scan.err", s.Err); SetBool("scan.warn", s.Warn); SetBool("scan.info", s.Info);
            Set("scan.ids", s.Ids ?? ""); Set("scan.max", s.Max.ToString()); SetBool("scan.extras", s.Extras);
            // Save writes every pending change in the store, not just these scan keys.
            Set("scan.logs", string.Join("|", s.Logs.ToArray())); Save();
        }

        // defaults
        const int cTimeLast7Days = 4;
        const int cDefaultMax = 5000;
    }
}
