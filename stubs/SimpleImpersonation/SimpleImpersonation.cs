// Stand-in for the SimpleImpersonation library, which is not served here. A Windows logon is a
// sign-in service, so this does not log on: RunAsUser runs the function under the current account.
using System;

namespace SimpleImpersonation
{
    public enum LogonType
    {
        NewCredentials,
    }

    public class UserCredentials
    {
        public UserCredentials(string domain, string username, string password)
        {
            Domain = domain;
            Username = username;
        }

        public string Domain { get; }
        public string Username { get; }
    }

    public static class Impersonation
    {
        public static T RunAsUser<T>(UserCredentials credentials, LogonType logonType, Func<T> function)
        {
            return function();
        }
    }
}
