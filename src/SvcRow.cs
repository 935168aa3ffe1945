/*
 * Plain data holders with public fields and no behavior: one row record, a result container that
 * gathers rows, notes, checks and string sets, and a configuration with optional time bounds, a
 * computer list and a default limit of 5000.
 */
using System;
using System.Collections.Generic;

namespace EventLens
{
    internal class SvcRow
    {
        public DateTime Time;
        public int Id;
        public string Service = "";
        public string Computer = "";
        public string Origin = "";
        /// <summary>
        /// Unlike the other text fields, which start empty, Result starts as "Info".
        /// </summary>
        public string Result = "Info";
        public string Tag = "";
        public string Action = "";
        public string Who = "";
        public string Address = "";
        public string Detail = "";
        public string Meaning = "";
        public string Raw = "";
    }

    internal class SvcResult
    {
        public List<SvcRow> Rows = new List<SvcRow>();
        public List<string> Notes = new List<string>();
        /// <summary>
        /// Found and Roles are hash sets, so adding a string already present leaves a single entry.
        /// </summary>
        public HashSet<string> Found = new HashSet<string>();
        public List<SvcCheck> Checks = new List<SvcCheck>();
        public HashSet<string> Roles = new HashSet<string>();
        public string Description = "";
    }

    internal class SvcConfig
    {
        public CredInfo Cred;
        /// <summary>
        /// Start and End are nullable, so either bound can be left unset.
        /// </summary>
        public DateTime? Start;
        public DateTime? End;
        public List<string> Computers = new List<string>();
        public int Max = 5000;
        public string Description = "";
    }
}
