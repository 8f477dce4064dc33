// Stand-in for DebugInfoReader.exe, the reader of a module's debug information, which can't be had
// here. DebugInfoReader "<module>" prints "file:<module> hash:<hash>", the hash being the module's
// symbol-store key (TimeDateStamp and SizeOfImage of its PE headers), and, where the module's debug
// directory names a PDB, "file:<pdb> hash:<hash>" with the PDB's key (its GUID and age).
using System;
using System.IO;
using System.Reflection.PortableExecutable;

namespace DebugInfoReader
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: DebugInfoReader <module>");
                return 1;
            }

            try
            {
                using (var reader = new PEReader(File.OpenRead(args[0])))
                {
                    PEHeaders headers = reader.PEHeaders;
                    Console.WriteLine("file:" + args[0] + " hash:" + headers.CoffHeader.TimeDateStamp.ToString("X8") + headers.PEHeader.SizeOfImage.ToString("X"));
                    foreach (DebugDirectoryEntry entry in reader.ReadDebugDirectory())
                    {
                        if (entry.Type == DebugDirectoryEntryType.CodeView)
                        {
                            CodeViewDebugDirectoryData codeView = reader.ReadCodeViewDebugDirectoryData(entry);
                            Console.WriteLine("file:" + codeView.Path + " hash:" + codeView.Guid.ToString("N").ToUpperInvariant() + codeView.Age.ToString("X"));
                        }
                    }
                }
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Cannot read " + args[0] + ": " + e.Message);
                return 1;
            }
        }
    }
}
