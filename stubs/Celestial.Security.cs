// Stand-in replacement for the maker's Celestial.Security library, which no registry serves:
// SHA-1 password hashes and AES encryption of stored secrets.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Celestial.Security
{
    public static class CSecurityFuncs
    {
        const string _passphrase = "Celestial.Security stand-in key";

        public static string ComputeHash_SHA1(string s)
        {
            using (SHA1 sha = SHA1.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(s ?? ""));
                return BitConverter.ToString(h).Replace("-", "").ToLowerInvariant();
            }
        }

        static Aes CreateAes()
        {
            Aes aes = Aes.Create();
            using (Rfc2898DeriveBytes kdf = new Rfc2898DeriveBytes(_passphrase, Encoding.UTF8.GetBytes("Celestial.Security"), 1000))
            {
                aes.Key = kdf.GetBytes(32);
            }
            return aes;
        }

        /// <summary>AES-256-CBC with a random IV; answers base64 of IV + cipher text.</summary>
        public static string Encrypt(string s)
        {
            using (Aes aes = CreateAes())
            {
                aes.GenerateIV();
                byte[] b = Encoding.UTF8.GetBytes(s);
                byte[] c = aes.CreateEncryptor().TransformFinalBlock(b, 0, b.Length);
                return Convert.ToBase64String(aes.IV.Concat(c).ToArray());
            }
        }

        public static string Decrypt(string s)
        {
            byte[] all = Convert.FromBase64String(s);
            using (Aes aes = CreateAes())
            {
                aes.IV = all.Take(16).ToArray();
                byte[] b = aes.CreateDecryptor().TransformFinalBlock(all, 16, all.Length - 16);
                return Encoding.UTF8.GetString(b);
            }
        }
    }
}
