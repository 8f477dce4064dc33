/*
 * Checks RunProcessAndGetOutput and IsDiskSpaceAvailable against real programs and the root drive
 * of a Unix-like system.
 */
using System;
using CrashUploader.Base;
using Xunit;

namespace CrashUploader.Tests
{
    public class UtilsTests
    {
        /// <summary>
        /// An empty working directory runs the program in the current folder, and with no sleep it
        /// returns as soon as the program ends.
        /// </summary>
        static Tuple<int, string> Run(string fileName, string arguments, int timeOut)
        {
            return Utils.RunProcessAndGetOutput(new RunParameters { workingDirectory = "", fileName = fileName, arguments = arguments, sleepAfter = 0, timeOut = timeOut });
        }

        [Fact]
        public void RunProcessGivesExitCodeAndOutputAndFailsWhereTheProgramDoesNotFinish()
        {
            // The output keeps the trailing newline that echo writes, and the exit code 3 is
            // passed on unchanged.
            Assert.Equal(Tuple.Create(3, "out\n"), Run("sh", "-c \"echo out; exit 3\"", 5000));
            // Start throws for a program that cannot be found, which the catch turns into -1.
            Assert.NotEqual(0, Run("no-such-program.exe", "", 5000).Item1);
            var started = DateTime.Now;
            Assert.NotEqual(0, Run("sleep", "30", 500).Item1);
            // Returning well within 10 seconds shows that the 500 ms timeout ended the wait, not
            // the 30-second sleep.
            Assert.True(DateTime.Now - started < TimeSpan.FromSeconds(10));
        }

        [Fact]
        public void DiskSpaceIsAvailableUpToTheDrivesFreeSpace()
        {
            Assert.True(Utils.IsDiskSpaceAvailable("/", 1));
            // long.MaxValue exceeds any real drive's free space, so the >= check fails.
            Assert.False(Utils.IsDiskSpaceAvailable("/", long.MaxValue));
        }
    }
}
