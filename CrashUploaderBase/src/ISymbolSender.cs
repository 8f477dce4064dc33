namespace CrashUploader.Base
{
    /// <summary>
    /// Commits the symbols of the modules named in the report of the uploader it is initialized with.
    /// </summary>
    public interface ISymbolSender
    {
        void Initialize(ICrashUploader crashUploader);
        bool SendSymbols();
    }
}
