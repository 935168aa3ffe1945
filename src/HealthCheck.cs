using System;
using System.Collections.Generic;

namespace EventLens
{
    /// <summary>One Fix-it question.</summary>
    internal class HealthCheck
    {
        public string Name;               // short label shown on the card
        public string Question;           // the question behind it
        public string OkText;             // shown when it is quiet
        public string ProblemText;
        public string FixKey;             // code for the Fix it guide
        public Func<EvRow, bool> Match;   // which events count
        /// <summary>
        /// The constructor always overwrites these defaults.
        /// </summary>
        public int WarnAt = 1;            // this many events -> warning
        /// <summary>
        /// int.MaxValue means a check never reaches the problem level.
        /// </summary>
        public int CritAt = int.MaxValue; // this many events -> it is a problem

        public HealthCheck(string name, string question, string okText, string problemText, string fixKey, Func<EvRow, bool> match, int warnAt, int critAt)
        {
            Name = name;
            Question = question;
            OkText = okText;
            ProblemText = problemText;
            FixKey = fixKey;
            Match = match;
            WarnAt = warnAt;
            CritAt = critAt;
        }
    }

    /// <summary>The answer for one check, calm plain language.</summary>
    internal class HealthResult
    {
        public HealthCheck Check;
        public int Count;
        public string Status;
        public DateTime Last;
        public List<EvRow> Events = new List<EvRow>();
        /// <summary>
        /// With Count 0 this returns OkText and Last is not used. With Count 3 it reads "3 events,
        /// most recent " followed by Health.Ago(Last) and ".".
        /// </summary>
        public string Headline
        {
            get
            {
                if (Count == 0) return Check.OkText;
                return Count + (Count == 1 ? " event" : " events") + ", most recent " + Health.Ago(Last) + ".";
            }
        }
    }
}
