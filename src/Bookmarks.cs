/*
 * Turns an event row into a bookmark with an optional note, kept in the shared Settings store; Set
 * and Remove write the settings file straight away, and AllKeys returns every bookmarked key for
 * quick membership tests.
 */
using System;
using System.Collections.Generic;

namespace EventLens
{
    // Bookmarks persisted to Settings. Stored as
    // "bm." + key-hash -> "<key>\u0001<note>" so the full key survives
    // (the hash is only for a stable setting-name).
    internal static class Bookmarks
    {
        public static string Key(EvRow e)
        {
            // Ticks keep full time precision, so events differing only below a second get distinct
            // keys; AllKeys returns exactly this string.
            return e.Time.Ticks + "|" + e.Id + "|" + e.Source + "|" + e.Log + "|" + e.Computer;
        }
        static string Slot(EvRow e)
        {
            unchecked
            {
                // These are the 32-bit FNV-1a offset basis and prime; unchecked lets the multiply
                // wrap instead of throwing.
                uint h = 2166136261; const uint p = 16777619;
                string k = Key(e);
                foreach (char c in k) { h ^= c; h *= p; }
                return "bm." + h.ToString("x8");
            }
        }
        public static bool Has(EvRow e) { return Settings.Get(Slot(e), null) != null; }
        public static string Note(EvRow e)
        {
            string v = Settings.Get(Slot(e), null);
            if (v == null) return "";
            int i = v.IndexOf('\u0001');
            // A value with no separator gives an empty note rather than the whole value.
            return i < 0 ? "" : v.Substring(i + 1);
        }
        public static void Set(EvRow e, string note)
        {
            Settings.Set(Slot(e), Key(e) + "\u0001" + (note ?? ""));
            Settings.Save();
        }
        public static void Remove(EvRow e)
        {
            Settings.Remove(Slot(e));
            Settings.Save();
        }
        public static HashSet<string> AllKeys()
        {
            var set = new HashSet<string>();
            foreach (var p in Settings.WithPrefix("bm."))
            {
                int i = p.Value.IndexOf('\u0001');
                // Takes the text before the separator, or the whole value if there is none.
                set.Add(i < 0 ? p.Value : p.Value.Substring(0, i));
            }
            return set;
        }
    }
}
