namespace CrashUploader.Base
{
    /// <summary>
    /// One row for the symbols database: a module or symbol file's name, hash and bytes.
    /// </summary>
    public struct SymbolInfo
    {
        public string Name;
        public string Hash;
        public byte[] Data;
        public bool IsSystem;
        public bool IsModule;
    }
}
