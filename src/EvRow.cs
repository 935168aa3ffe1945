using System;
using System.Collections.Generic;
using System.Security;

namespace EventLens
{
    /// <summary>
    /// One event as EventLens shows it. Public with public fields, so XmlSerializer can write it
    /// inside a Snapshot. Level is Critical, Error, Warning, Information, Audit Success or
    /// Audit Failure.
    /// </summary>
    public class EvRow
    {
        public int Idx;
        public DateTime Time;
        public int Id;
        public string Level = "";
        public string Log = "";
        public string Source = "";
        public string Computer = "";
        public string Summary = "";
        public string Message = "";
        public string Xml = "";
    }

    // What to read: logs of computers (null is this PC) or one event file.
    internal class LoadConfig
    {
        public List<string> Logs = new List<string>();
        public List<string> Computers = new List<string>();
        public CredInfo Cred;
        public DateTime? Start, End;
        public string File;
        public List<int> LevelCodes = new List<int>();
        public bool AllLevels = true;
        public int Max = 5000;
        public string Description = "";
        // Event ID filter from Reader.ParseIds: single IDs and ranges to keep, and IDs to leave out.
        public List<int[]> IdRanges = new List<int[]>();
        public List<int> IdExcludes = new List<int>();
    }

    internal class LoadResult
    {
        public List<EvRow> Events = new List<EvRow>();
        public List<string> Errors = new List<string>();
    }

    // Other credentials for remote computers; null means the current Windows login.
    internal class CredInfo
    {
        public string User, Domain;
        public SecureString Password;
    }
}
