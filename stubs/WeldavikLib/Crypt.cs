// Stand-in of the maker's library ClrLib: decryption of update packages.
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ClrLib
{
    /// <summary>
    /// An encrypted file is the ASCII bytes WUPK, a 16-byte IV and the AES-256-CBC cipher text
    /// (PKCS7) under the SHA-256 of the key text.
    /// </summary>
    public static class Crypt
    {
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("WUPK");

        /// <summary>
        /// Replaces an encrypted file by its plain bytes; any other file is left as it is.
        /// </summary>
        public static void vDecryptFile(string path, string key)
        {
            byte[] data = File.ReadAllBytes(path);
            if (data.Length < Magic.Length + 16 || !data.Take(Magic.Length).SequenceEqual(Magic))
            {
                return;
            }
            using (var aes = Aes.Create())
            using (var sha = SHA256.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
                aes.IV = data.Skip(Magic.Length).Take(16).ToArray();
                using (var decryptor = aes.CreateDecryptor())
                {
                    int start = Magic.Length + 16;
                    File.WriteAllBytes(path, decryptor.TransformFinalBlock(data, start, data.Length - start));
                }
            }
        }
    }
}
