namespace CrashUploader.Base
{
    /// <summary>
    /// 128-bit MurmurHash3 (x64 version, seed 0), as the machine identifier uses it.
    /// </summary>
    public class MurmurHash3
    {
        public byte[] ComputeHash(byte[] buffer)
        {
            return HashDepot.MurmurHash3.Hash128(buffer, 0);
        }
    }
}
