namespace AdminIN {
    // Parsed command line.
    internal sealed class Options {
        public bool NoAdmin;
        public string Base;
        public long Back;
        public string Knock;
        /// <summary>
        /// Distinguishes an explicit empty -Knock from an absent one, which Knock alone cannot.
        /// </summary>
        public bool KnockGiven;            // -Knock given explicitly, even if empty
        public string HostLabel = "";
        public bool Elevated;              // hidden: already elevated, skip self-elevation
        public string ExePath;             // hidden: carries the true install path through self-elevation
        public string WorkPath;            // hidden: the launching profile's Local AppData work copy
        public bool Headless;              // --headless
        public string Instance = "";        // hidden broker instance label
        /// <summary>
        /// Defaults to 15000 milliseconds, that is 15 seconds.
        /// </summary>
        public int StopWaitMs = 15000;
        public bool StrictBase;
        public bool SelfCopy;
        public string ShutdownExe;
        public string TrayEvent;
        public Options() { }
    }
}
