namespace CrashUploader.Base
{
    /// <summary>
    /// One "file:&lt;path&gt; hash:&lt;hash&gt;" line of DebugInfoReader's output.
    /// </summary>
    public struct ModuleRawInfo
    {
        public string FilePath;
        public string FileHash;
    }
}
