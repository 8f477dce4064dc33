namespace CrashUploader.Base
{
    /// <summary>
    /// The settings the program is started with, as Utils.ParseOptions reads them.
    /// </summary>
    public class ApplicationArguments
    {
        public string ReportFolder { get; set; }
        /// <summary>
        /// Empty when no dump server is given, which the dump sender takes as "not configured".
        /// </summary>
        public string DumpServer { get; set; } = "";
        public bool AutoReport { get; set; }
        public bool CommitSymbols { get; set; }
    }
}
