namespace CrashUploader.Base
{
    /// <summary>
    /// A program for Utils.RunProcessAndGetOutput to run; both times are in milliseconds.
    /// </summary>
    public class RunParameters
    {
        /// <summary>
        /// The folder the program runs in; empty for the current one.
        /// </summary>
        public string workingDirectory;
        public string fileName;
        public string arguments;
        /// <summary>
        /// How long to wait after the program has ended, so that the files it wrote are in place.
        /// </summary>
        public int sleepAfter;
        /// <summary>
        /// How long the program may run before it is ended and counted as failed.
        /// </summary>
        public int timeOut;
    }
}
