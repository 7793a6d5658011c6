// Decrypts data stored encrypted in the database: Base64 of (16-byte IV + AES-256-CBC/PKCS7
// ciphertext), key = SHA-256 of the UTF-8 passphrase, result UTF-8.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Jalvavel
{
    public static class Security
    {
        public static string Decrypt(string text, string passphrase)
        {
            byte[] data = Convert.FromBase64String(text);
            using (var aes = Aes.Create())
            {
                aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(passphrase));
                aes.IV = data.AsSpan(0, 16).ToArray();
                return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), aes.IV, PaddingMode.PKCS7));
            }
        }
    }
}
