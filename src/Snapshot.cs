using System;
using System.Collections.Generic;

namespace EventLens
{
    // A saved set of events with where and when it was taken.
    public class Snapshot
    {
        /// <summary>
        /// Public fields and a default constructor let XmlSerializer write and read this type.
        /// </summary>
        public string Description;
        public string Machine;
        public DateTime Created;
        public List<EvRow> Events = new List<EvRow>();
    }
}
