/*
 * Copies a crash dump file to a network share, running the copy under a domain, user and password
 * read from the application settings. Initialize must be called first, since it supplies the
 * uploader that provides the destination path and receives log and error messages. SendDump then
 * builds a retrying copy action and runs it through impersonation with a NewCredentials logon.
 */
using System;
using System.Threading;
using SimpleImpersonation;
using System.IO;
using System.Configuration;

namespace CrashUploader.Base.Local
{
    public class DumpSender : IDumpSender
    {
        ICrashUploader _crashUploader;

		void IDumpSender.Initialize(ICrashUploader crashUploader)
		{
            _crashUploader = crashUploader;
		}

		bool IDumpSender.SendDump(string dumpFilePath)
        {
            string dumpServerPath = _crashUploader.GetDumpServerPath();
            // A server path shorter than two characters, such as an empty setting, means there is
            // nothing to send, and the method reports success without copying.
            if (dumpServerPath.Length < 2)
            {
                return true;
            }

            _crashUploader.LogInfo("Sending crash files.");

            var action = new Func<bool>(() =>
            {
                bool done = false;
                // There are up to three attempts, and done stops the loop after the first
                // successful copy. Each failure is reported through ShowError before the
                // one-second pause.
                for (int i = 0; !done && i < 3; ++i)
                {
                    try
                    {
                        // DirectoryInfo is used only to take the last path segment, so the file
                        // keeps its name on the share. Overwrite is true, so a resend replaces an
                        // earlier copy.
                        var zipFileInfo = new DirectoryInfo(dumpFilePath);
                        string destFile = Path.Combine(dumpServerPath, zipFileInfo.Name);
                        File.Copy(dumpFilePath, destFile, true);
                        done = true;
                    }
                    catch (Exception e)
                    {
                        _crashUploader.ShowError("Cannot send report files to server. Message: " + e.Message);
                    }
                    Thread.Sleep(1000);
                }
                return true;
            });

            bool result = false;
            try
            {
                // With NewCredentials, the given account is used for outgoing network access while
                // the local identity stays the same. result takes the action's return value, and
                // stays false if impersonation itself throws.
                result = Impersonation.RunAsUser(new UserCredentials(ConfigurationManager.AppSettings["DumpServerDomain"], ConfigurationManager.AppSettings["DumpServerUser"], ConfigurationManager.AppSettings["DumpServerPassword"]), LogonType.NewCredentials, action);
            }
            catch (Exception e)
            {
                _crashUploader.ShowError("Failed to upload crash reports. Message: " + e.Message);
            }
            return result;
        }
    }
}
