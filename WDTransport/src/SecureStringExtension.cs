using System;
using System.Text;
using System.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace WDTransport
{
    /// <summary>
    /// Converts passwords between SecureString, plain text and a Base64 string protected with
    /// DPAPI.
    /// </summary>
    public static class SecureStringExtension
    {
        /// <summary>
        /// The same entropy bytes must be passed to Protect and Unprotect, or stored passwords can
        /// no longer be decrypted.
        /// </summary>
        static byte[] entropy = new byte[] { 0x00, 0x00, 0x00, 0x00 };

        public static string ConvertToUnsecureString(this SecureString securePassword)
        {
            if (securePassword == null)
            {
                throw new ArgumentNullException("securePassword");
            }
            IntPtr unmanagedString = IntPtr.Zero;
            try
            {
                // The unmanaged copy holds the password in plain text, so it is zeroed and freed
                // in the finally block even if reading it fails.
                unmanagedString = Marshal.SecureStringToGlobalAllocUnicode(securePassword);
                return Marshal.PtrToStringUni(unmanagedString);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(unmanagedString);
            }
        }

        /// <summary>
        /// This method used to convert the password string to secure string.
        /// </summary>
        public static SecureString ConvertToSecureString(this string password)
        {
            if (password == null)
            {
                throw new ArgumentNullException("password");
            }

            char[] passwordChars = password.ToCharArray();

            SecureString securePassword = new SecureString();
            foreach (char c in passwordChars)
            {
                securePassword.AppendChar(c);
            }

            // The result is read-only, so callers cannot append to it.
            securePassword.MakeReadOnly();
            return securePassword;
        }

        public static string ConvertToEncryptedString(this SecureString securePassword)
        {
            if (securePassword == null)
            {
                throw new ArgumentNullException("securePassword");
            }

            Byte[] plaintext = System.Text.Encoding.Unicode.GetBytes(securePassword.ConvertToUnsecureString());
            // CurrentUser scope: only this account on this machine can decrypt the value.
            Byte[] ciphertext = ProtectedData.Protect(plaintext, entropy, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(ciphertext);
        }

        /// <summary>
        /// Reverses ConvertToEncryptedString; input that is not Base64 throws FormatException and
        /// data protected elsewhere fails in Unprotect. A value stored before with LocalMachine
        /// scope is still read; it is written back with CurrentUser scope on its next save.
        /// </summary>
        public static SecureString ConvertToEncryptedSecureString(this string password)
        {
            Byte[] ciphertext = Convert.FromBase64String(password);
            Byte[] plaintext;
            try
            {
                plaintext = ProtectedData.Unprotect(ciphertext, entropy, DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException)
            {
                plaintext = ProtectedData.Unprotect(ciphertext, entropy, DataProtectionScope.LocalMachine);
            }
            return System.Text.Encoding.Unicode.GetString(plaintext).ConvertToSecureString();
        }
    }
}
