/*
 * Checks two error paths that end without sending anything: a crash folder whose name is not a
 * date, and a report larger than Utils.MaxReportSize. Each test runs the program in a Game folder
 * of its own and then reads its log, the server folder and the crash list.
 */
using System.IO;
using CrashUploader.Base;
using Xunit;

namespace CrashUploader.Tests
{
    public class ErrorPathTests
    {
        [Fact]
        public void CrashFolderNamedWithoutDateEndsAfterTheError()
        {
            using (var game = new Game("notadate"))
            {
                // With --autoreport the run ends without a click, so WaitForEnd can be used in
                // place of Send.
                game.Start("--dumpserver=" + game.Server, "--autoreport");
                game.WaitForEnd();

                Assert.Contains("[ERROR]: Cannot parse date time from file name.", game.Log);
                // Nothing reaches the server, and the crash folder is kept rather than removed.
                Assert.Empty(Directory.GetFiles(game.Server));
                Assert.True(Directory.Exists(game.Crash));
            }
        }

        [Fact]
        public void ReportTooBigIsNotSent()
        {
            using (var game = new Game())
            {
                // SetLength makes the file exactly MaxReportSize bytes; with crash.dmp (4 bytes)
                // and game.log (3 bytes) the folder holds MaxReportSize + 7 bytes, so
                // CheckReportSize returns false.
                using (var dump = File.Create(Path.Combine(game.Crash, "full.dmp")))
                    dump.SetLength(Utils.MaxReportSize);
                game.Start("--dumpserver=" + game.Server);
                game.Send();

                Assert.Contains("[ERROR]: Report folder too big to send.", game.Log);
                Assert.DoesNotContain("Compressing crash files.", game.Log);
                Assert.Empty(Directory.GetFiles(game.Server));
                // Read opens with FileMode.Open, so the crash list must exist; being empty, it
                // records no zip.
                Assert.Equal("", game.CrashList);
            }
        }
    }
}
