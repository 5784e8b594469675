using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PTGUI.Services
{
    /// <summary>
    /// The encoding of the values kept in appsettings.json: AES with the key and IV below, the
    /// cipher text written as Base64. An empty or missing value stays as it is.
    /// </summary>
    public static class EncryptingService
    {
        private static readonly byte[] Key = Encoding.ASCII.GetBytes("PT-appsettings-key-0123456789abc");
        private static readonly byte[] IV = Encoding.ASCII.GetBytes("PT-appsettingsIV");

        public static string EncryptString(string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
            {
                return plainText;
            }

            using (var aes = Aes.Create())
            {
                var plainBytes = Encoding.UTF8.GetBytes(plainText);
                return Convert.ToBase64String(aes.CreateEncryptor(Key, IV).TransformFinalBlock(plainBytes, 0, plainBytes.Length));
            }
        }

        public static string DecryptString(string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText))
            {
                return cipherText;
            }

            using (var aes = Aes.Create())
            {
                var cipherBytes = Convert.FromBase64String(cipherText);
                return Encoding.UTF8.GetString(aes.CreateDecryptor(Key, IV).TransformFinalBlock(cipherBytes, 0, cipherBytes.Length));
            }
        }
    }
}
