using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace WelmeTec
{
    /// <summary>
    /// Checks a Windows account through LogonUser. A user written DOMAIN\user or user@domain names its
    /// domain, any other the local machine.
    /// </summary>
    internal class WindowsCridentialValidator
    {
        private const int LOGON32_LOGON_NETWORK = 3;
        private const int LOGON32_PROVIDER_DEFAULT = 0;

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword,
                                             int dwLogonType, int dwLogonProvider, out IntPtr phToken);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        private int lastError;

        public bool CheckCredential(string user, string password)
        {
            // LogonUser takes a user@domain name with no domain.
            string domain = user.Contains("@") ? null : ".";
            int slash = user.IndexOf('\\');
            if (slash >= 0)
            {
                domain = user.Substring(0, slash);
                user = user.Substring(slash + 1);
            }

            IntPtr token;
            if (!LogonUser(user, domain, password, LOGON32_LOGON_NETWORK, LOGON32_PROVIDER_DEFAULT, out token))
            {
                lastError = Marshal.GetLastWin32Error();
                return false;
            }

            CloseHandle(token);
            return true;
        }

        public string GetLastErrorMessage()
        {
            return new Win32Exception(lastError).Message;
        }
    }
}
