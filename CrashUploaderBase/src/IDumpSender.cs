namespace CrashUploader.Base
{
    /// <summary>
    /// Sends the compressed report to the dump server of the uploader it is initialized with.
    /// </summary>
    public interface IDumpSender
    {
        void Initialize(ICrashUploader crashUploader);
        bool SendDump(string dumpFilePath);
    }
}
