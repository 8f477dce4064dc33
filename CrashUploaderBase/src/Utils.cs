using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Mono.Options;

namespace CrashUploader.Base
{
    public static class Utils
    {
        /// <summary>
        /// The largest report that is sent. Compressing it needs free space of the same size, and
        /// the dialog waits for 2 GiB of it.
        /// </summary>
        public const long MaxReportSize = 2048L * 1024L * 1024L;

        /// <summary>
        /// Reads --reportfolder=PATH, --dumpserver=PATH, --autoreport and --commitsymbols; the
        /// prefixes -, -- and / all work. Other arguments are ignored.
        /// </summary>
        public static ApplicationArguments ParseOptions(string[] args)
        {
            var arguments = new ApplicationArguments();
            var options = new OptionSet
            {
                { "reportfolder=", "the crash folder to send", v => arguments.ReportFolder = v },
                { "dumpserver=", "the folder the zipped report is copied into", v => arguments.DumpServer = v },
                { "autoreport", "send without waiting for the user", v => arguments.AutoReport = v != null },
                { "commitsymbols", "commit the symbols of the modules in module_list.txt", v => arguments.CommitSymbols = v != null },
            };
            options.Parse(args);
            return arguments;
        }

        /// <summary>
        /// Runs a program and gives its exit code and standard output. A program that cannot start
        /// or that runs past the timeout gives -1 and the reason.
        /// </summary>
        public static Tuple<int, string> RunProcessAndGetOutput(RunParameters parameters)
        {
            try
            {
                using (Process process = new Process())
                {
                    process.StartInfo = new ProcessStartInfo(parameters.fileName, parameters.arguments)
                    {
                        WorkingDirectory = parameters.workingDirectory,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        CreateNoWindow = true,
                    };
                    process.Start();
                    // Read while the program runs, so that a full pipe cannot hold it.
                    Task<string> output = process.StandardOutput.ReadToEndAsync();
                    if (!process.WaitForExit(parameters.timeOut))
                    {
                        process.Kill();
                        return Tuple.Create(-1, parameters.fileName + " timed out.");
                    }
                    Thread.Sleep(parameters.sleepAfter);
                    return Tuple.Create(process.ExitCode, output.Result);
                }
            }
            catch (Exception e)
            {
                return Tuple.Create(-1, e.Message);
            }
        }

        public static bool IsDiskSpaceAvailable(string drive, long bytes)
        {
            return new DriveInfo(drive).AvailableFreeSpace >= bytes;
        }

        /// <summary>
        /// The files of a folder and its subfolders, as paths relative to it.
        /// </summary>
        public static IList<string> GetFolderContent(string folder)
        {
            var directory = new DirectoryInfo(folder);
            string root = directory.FullName.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return directory.GetFiles("*", SearchOption.AllDirectories)
                .Select(file => file.FullName.Substring(root.Length))
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// False when the folder's files together are larger than MaxReportSize.
        /// </summary>
        public static bool CheckReportSize(string folder)
        {
            long size = new DirectoryInfo(folder).GetFiles("*", SearchOption.AllDirectories).Sum(file => file.Length);
            return size <= MaxReportSize;
        }
    }
}
