namespace EventLens
{
    // Knowledge base data: entries and their troubleshooting guides.
    internal class KbEntry { public string Title, Tip, Tag, FixKey; }

    internal class FixGuide
    {
        public string Title, Why;
        /// <summary>
        /// The constructor keeps the passed arrays, not copies; later changes to them show here.
        /// </summary>
        public string[] Steps, Commands;
        public FixGuide(string title, string why, string[] steps, string[] commands)
        { Title = title; Why = why; Steps = steps; Commands = commands; }
    }
}
