namespace Intel.DAL.Services.CommandsLibrary.Dal
{
    /// <summary>
    /// One figure of a performance and diagnostics report: its name, its value as text, and
    /// whether the value calls for attention.
    /// </summary>
    public class PerfResult
    {
        /// <summary>
        /// A figure not measured yet; its Result reads "Unavailable" until set.
        /// </summary>
        public PerfResult(string name)
        {
            Name = name;
            Result = "Unavailable";
        }

        /// <summary>The name of the figure.</summary>
        public string Name { get; private set; }

        /// <summary>The value, as text.</summary>
        public string Result { get; set; }

        /// <summary>Whether the value calls for attention.</summary>
        public bool Warning { get; set; }

        /// <summary>
        /// "Name: Result", with " (warning)" when Warning is set.
        /// </summary>
        public override string ToString()
        {
            return Name + ": " + Result + (Warning ? " (warning)" : "");
        }
    }
}
