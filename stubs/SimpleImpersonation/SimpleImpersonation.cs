// Stand-in for the SimpleImpersonation library, which is not served here. A Windows logon is a
// sign-in service, so this does not log on: RunAsUser runs the function under the current account.
using System;

namespace SimpleImpersonation
{
    public enum LogonType
    {
        NewCredentials,
    }

    /// <summary>
    /// The account to log on with; no logon takes place here.
    /// </summary>
    public class UserCredentials
    {
        public UserCredentials(string domain, string username, string password)
        {
        }
    }

    public static class Impersonation
    {
        public static T RunAsUser<T>(UserCredentials credentials, LogonType logonType, Func<T> function)
        {
            return function();
        }
    }
}
