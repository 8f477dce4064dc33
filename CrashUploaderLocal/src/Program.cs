/*
 * Parses the command-line arguments, creates the local dump and symbol senders, and calls
 * Uploader.PreRun. It then builds an Uploader from the parsed report folder, server and flags, and
 * runs it.
 */
using CrashUploader.Base;
using CrashUploader.Base.Local;
using CrashUploader.Base.UI;
using System;

namespace CrashUploader.Local
{
    internal static class CrashUploader
    {
        /// <summary>
        /// Entry point of the pure local uploader
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            ApplicationArguments Arguments = Utils.ParseOptions(args);

            IDumpSender Sender = new DumpSender();
            ISymbolSender SymSender = new SymbolSender();

            Uploader.PreRun();

            // The senders are passed only as their interfaces, so the Uploader works through
            // ISymbolSender and IDumpSender.
            ICrashUploader ReportUploader = new Uploader(Arguments.ReportFolder,
                Arguments.DumpServer,
                Arguments.AutoReport,
                Arguments.CommitSymbols,
                SymSender,
                Sender);

            ReportUploader.Run();
        }
    }
}
