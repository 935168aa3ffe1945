// Stand-in for the Windows Event Log service, as reached through System.Diagnostics.Eventing.Reader
// in System.Core, which Mono lacks (logs are files in the folder EVENTLOG_ROOT names). This part
// evaluates the structured XPath of an event query against each event, e.g.
// *[System[Provider[@Name='NPS'] and (EventID=1 or EventID>=4624) and TimeCreated[@SystemTime>='2026-12-13T10:00:00.000Z']]]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;

namespace System.Diagnostics.Eventing.Reader
{
    // query := '*' ( '[' or ']' )?
    // or := and ('or' and)*      and := unary ('and' unary)*
    // unary := 'not' '(' or ')' | '(' or ')' | step
    // step := ('@' Name | Name ('[' or ']')?) (op literal)?      op := = != < <= > >=
    // A step is true when some child element (or the attribute) passes; a literal is a number,
    // a time (compared as UTC) or a string.
    internal class EventQuery
    {
        private static readonly Regex Token = new Regex(@"\G\s*('[^']*'|""[^""]*""|!=|<=|>=|[=<>\[\]()@*]|[A-Za-z_][\w.\-]*|\d+(?:\.\d+)?)");
        private static readonly Regex TimeText = new Regex(@"^\d{4}-\d\d-\d\dT\d\d:\d\d");

        private readonly List<string> toks = new List<string>();
        private int pos;
        private readonly Func<XmlElement, bool> test;

        // Throws EventLogException for a query it can't read. null or empty reads every event.
        public EventQuery(string query)
        {
            query = string.IsNullOrWhiteSpace(query) ? "*" : query.Trim();
            int at = 0;
            for (Match m = Token.Match(query); m.Success; m = m.NextMatch())
            {
                toks.Add(m.Groups[1].Value);
                at = m.Index + m.Length;
            }
            if (query.Substring(at).Trim().Length > 0) Fail();

            Expect("*");
            test = e => true;
            if (Peek("["))
            {
                pos++;
                test = Or();
                Expect("]");
            }
            if (pos < toks.Count) Fail();
        }

        public bool Matches(XmlElement ev)
        {
            return test(ev);
        }

        // ---------------------------------------------------------------- parser

        private Func<XmlElement, bool> Or()
        {
            Func<XmlElement, bool> l = And();
            while (Peek("or"))
            {
                pos++;
                Func<XmlElement, bool> a = l, b = And();
                l = e => a(e) || b(e);
            }
            return l;
        }

        private Func<XmlElement, bool> And()
        {
            Func<XmlElement, bool> l = Unary();
            while (Peek("and"))
            {
                pos++;
                Func<XmlElement, bool> a = l, b = Unary();
                l = e => a(e) && b(e);
            }
            return l;
        }

        private Func<XmlElement, bool> Unary()
        {
            if (Peek("not") && pos + 1 < toks.Count && toks[pos + 1] == "(")
            {
                pos += 2;
                Func<XmlElement, bool> x = Or();
                Expect(")");
                return e => !x(e);
            }
            if (Peek("("))
            {
                pos++;
                Func<XmlElement, bool> x = Or();
                Expect(")");
                return x;
            }
            return Step();
        }

        private Func<XmlElement, bool> Step()
        {
            bool attr = Peek("@");
            if (attr) pos++;
            string name = Next();
            if (!char.IsLetter(name[0]) && name[0] != '_') Fail();

            Func<XmlElement, bool> pred = null;
            if (!attr && Peek("["))
            {
                pos++;
                pred = Or();
                Expect("]");
            }

            Func<string, bool> cmp = null;
            if (pos < toks.Count && Array.IndexOf(new[] { "=", "!=", "<", "<=", ">", ">=" }, toks[pos]) >= 0)
            {
                string op = Next();
                cmp = Compare(op, Next());
            }

            if (attr)
                return e =>
                {
                    foreach (XmlAttribute a in e.Attributes)
                        if (a.LocalName == name) return cmp == null || cmp(a.Value);
                    return false;
                };
            return e =>
            {
                foreach (XmlNode n in e.ChildNodes)
                {
                    var c = n as XmlElement;
                    if (c == null || c.LocalName != name) continue;
                    if (pred != null && !pred(c)) continue;
                    if (cmp == null || cmp(c.InnerText)) return true;
                }
                return false;
            };
        }

        // The test of a node's text against a literal.
        private Func<string, bool> Compare(string op, string lit)
        {
            Func<int, bool> ok;
            switch (op)
            {
                case "=": ok = c => c == 0; break;
                case "!=": ok = c => c != 0; break;
                case "<": ok = c => c < 0; break;
                case "<=": ok = c => c <= 0; break;
                case ">": ok = c => c > 0; break;
                default: ok = c => c >= 0; break;
            }

            if (char.IsDigit(lit[0]))
            {
                double n = double.Parse(lit, CultureInfo.InvariantCulture);
                return s =>
                {
                    double v;
                    return double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v) && ok(v.CompareTo(n));
                };
            }
            if (lit[0] != '\'' && lit[0] != '"') Fail();
            string text = lit.Substring(1, lit.Length - 2);

            DateTime? t = TimeText.IsMatch(text) ? ParseUtc(text) : null;
            if (t != null)
                return s =>
                {
                    DateTime? v = ParseUtc(s);
                    return v != null && ok(v.Value.CompareTo(t.Value));
                };
            return s => ok(string.CompareOrdinal(s, text));
        }

        private bool Peek(string tok)
        {
            return pos < toks.Count && toks[pos] == tok;
        }

        private string Next()
        {
            if (pos >= toks.Count) Fail();
            return toks[pos++];
        }

        private void Expect(string tok)
        {
            if (!Peek(tok)) Fail();
            pos++;
        }

        private static void Fail()
        {
            throw new EventLogException("The specified query is invalid.");
        }

        // ---------------------------------------------------------------- helpers

        // The first child element with this local name, or null (also for a null parent).
        internal static XmlElement Child(XmlElement parent, string name)
        {
            if (parent == null) return null;
            foreach (XmlNode n in parent.ChildNodes)
                if (n is XmlElement && n.LocalName == name) return (XmlElement)n;
            return null;
        }

        // An event time such as 2026-12-13T10:00:00.000000000Z as UTC, or null.
        internal static DateTime? ParseUtc(string s)
        {
            DateTime d;
            if (string.IsNullOrEmpty(s)) return null;
            return DateTime.TryParse(s.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out d)
                ? d : (DateTime?)null;
        }
    }
}
