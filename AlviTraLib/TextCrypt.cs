using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace AlviTraLib
{
    /// <summary>
    /// The encoding of AlviTra.dat, AlviTra.prv and the encrypted start argument:
    /// AES with a key derived from the key string, the IV before the cipher text, as Base64
    /// </summary>
    public static class TextCrypt
    {
        public const string PrivateKey = "PRIVATE_KEY_PLACEHOLDER";

        public static string Encrypt(this string text, string key)
        {
            using (Aes aes = CreateAes(key))
            {
                byte[] cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(text), aes.IV);
                return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
            }
        }

        // throws when text is not cipher text of this key
        public static string Decrypt(this string text, string key)
        {
            byte[] data = Convert.FromBase64String(text);
            using (Aes aes = CreateAes(key))
            {
                return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16)));
            }
        }

        private static Aes CreateAes(string key)
        {
            Aes aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
            return aes;
        }
    }
}
