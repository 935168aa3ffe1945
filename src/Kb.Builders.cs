/*
 * Fills the two lookup tables: A stores a fresh entry under every key, G stores a guide, and Fx
 * points existing entries at a guide key.
 */
namespace EventLens
{
    internal static partial class Kb
    {
        private static void A(string title, string tip, string tag, params string[] keys){
            KbEntry e;
            foreach (var k in keys){ e=new KbEntry(); e.Title=title; e.Tip=tip; e.Tag=tag; entries[k]=e; }
        }
        private static void Fx(string fixKey, params string[] keys)
        {
            KbEntry e;
            // Keys that A has not added yet are skipped without error.
            foreach (var k in keys) if (entries.TryGetValue(k, out e)) e.FixKey = fixKey;
        }
        private static void G(string key, string title, string why, string[] steps, string[] cmds)
        {
            fixes[key] = new FixGuide(title, why, steps, cmds);
        }
    }
}
