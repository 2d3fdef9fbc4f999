using System;
using System.Security.Cryptography;
using System.Text;

namespace Torritix.Services.PHome.Setting
{
    /// <summary>
    /// AES encryption with a key derived from the given key material. The random IV is kept in
    /// front of the cipher text, and the whole is returned as Base64.
    /// </summary>
    public class PHomeEncryption
    {
        // salt used when the caller gives none
        private static byte[] ourDefaultSalt = Encoding.UTF8.GetBytes("PHome.Setting.Salt");

        private byte[] myKey;

        private PHomeEncryption(string key, byte[] salt)
        {
            myKey = Rfc2898DeriveBytes.Pbkdf2(key, salt ?? ourDefaultSalt, 10000, HashAlgorithmName.SHA256, 32);
        }

        public static PHomeEncryption getInstance(string key, byte[] salt)
        {
            return new PHomeEncryption(key, salt);
        }

        // null or empty text is given back as it is
        public string GetEncryptedString(string plain)
        {
            if (string.IsNullOrEmpty(plain))
            {
                return plain;
            }

            using (Aes aes = Aes.Create())
            {
                aes.Key = myKey;
                byte[] cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plain), aes.IV);
                byte[] result = new byte[aes.IV.Length + cipher.Length];
                aes.IV.CopyTo(result, 0);
                cipher.CopyTo(result, aes.IV.Length);
                return Convert.ToBase64String(result);
            }
        }
    }
}
