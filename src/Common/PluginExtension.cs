using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Torritix.Services.PHome.Common
{
    public static class PluginExtension
    {
        /// <summary>
        /// Returns the plain text of a secure string; a key that is not set gives an empty string.
        /// </summary>
        public static string ConvertSecureStringToString(SecureString secureString)
        {
            if (secureString == null)
            {
                return string.Empty;
            }

            IntPtr unmanagedString = IntPtr.Zero;
            try
            {
                unmanagedString = Marshal.SecureStringToGlobalAllocUnicode(secureString);
                return Marshal.PtrToStringUni(unmanagedString);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(unmanagedString);
            }
        }
    }
}
