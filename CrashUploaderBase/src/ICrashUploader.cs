using System;

namespace CrashUploader.Base
{
    /// <summary>
    /// The uploader as the program and the dump and symbol senders see it: it runs, tells where the
    /// report is and where it goes, and logs and reports errors.
    /// </summary>
    public interface ICrashUploader
    {
        void Run();
        string GetReportFolder();
        string GetDumpServerPath();
        string GetExecutableFolder();
        DateTime GetReportDate();
        void LogInfo(String InfoStr);
        void LogError(String ErrorStr);
        void ShowError(String ErrorStr);
    }
}
