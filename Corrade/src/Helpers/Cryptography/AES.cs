/*
 * Encrypts and decrypts byte arrays under a password with AES-256 in CBC mode and a random salt
 * for each message. Encrypt draws 16 salt bytes from a shared generator, derives both key and IV
 * from the password and salt with PBKDF2 at 1000 iterations, and returns the salt followed by the
 * ciphertext. Decrypt splits that layout apart and repeats the same derivation, so both methods
 * must keep identical cipher settings, salt length and iteration count.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace Corrade.Helpers.Cryptography
{
    /// <summary>
    ///     AES encryption and decryption.
    /// </summary>
    public static class AES
    {
        private static readonly RNGCryptoServiceProvider Rng = new RNGCryptoServiceProvider();

        /// <summary>
        /// Length of the salt prefix on every encrypted array; Decrypt reads exactly this many
        /// leading bytes as the salt.
        /// </summary>
        private const int AES_KEY_SALT_BYTES = 16;

        public static byte[] Encrypt(byte[] plain, string password)
        {
            using (Rijndael cipher = Rijndael.Create())
            {
                cipher.BlockSize = 128;
                cipher.Mode = CipherMode.CBC;
                cipher.KeySize = 256;
                cipher.Padding = PaddingMode.PKCS7;
                byte[] keySalt = new byte[AES_KEY_SALT_BYTES];
                Rng.GetBytes(keySalt);
                Rfc2898DeriveBytes pass = new Rfc2898DeriveBytes(password, keySalt, 1000);
                // The key takes the first 32 derived bytes and the IV the next 16, so the order of
                // these two GetBytes calls must match the order in Decrypt.
                cipher.Key = pass.GetBytes(cipher.KeySize / 8);
                cipher.IV = pass.GetBytes(cipher.BlockSize / 8);
                MemoryStream memoryStream = new MemoryStream();
                using (CryptoStream cryptoStream = new CryptoStream(memoryStream, cipher.CreateEncryptor(),
                    CryptoStreamMode.Write))
                {
                    cryptoStream.Write(plain, 0, plain.Length);
                    // Closing flushes the final padded block into the memory stream; reading the
                    // stream before this would drop that block.
                    cryptoStream.Close();
                    byte[] cipherBytes = memoryStream.ToArray();
                    // For a 20-byte input, PKCS7 pads it to 32 bytes, so the result is 16 salt
                    // bytes plus 32 cipher bytes, 48 in all.
                    return keySalt.Concat(cipherBytes).ToArray();
                }
            }
        }

        public static byte[] Decrypt(byte[] cipher, string password)
        {
            using (Rijndael rijndael = Rijndael.Create())
            {
                rijndael.BlockSize = 128;
                rijndael.Mode = CipherMode.CBC;
                rijndael.KeySize = 256;
                rijndael.Padding = PaddingMode.PKCS7;
                byte[] keySalt = cipher.Take(AES_KEY_SALT_BYTES).ToArray();
                byte[] cipherBytes = cipher.Skip(AES_KEY_SALT_BYTES).ToArray();
                Rfc2898DeriveBytes pass = new Rfc2898DeriveBytes(password, keySalt, 1000);
                rijndael.Key = pass.GetBytes(rijndael.KeySize / 8);
                rijndael.IV = pass.GetBytes(rijndael.BlockSize / 8);
                MemoryStream memoryStream = new MemoryStream();
                using (CryptoStream cryptoStream = new CryptoStream(memoryStream, rijndael.CreateDecryptor(),
                    CryptoStreamMode.Write))
                {
                    cryptoStream.Write(cipherBytes, 0, cipherBytes.Length);
                    cryptoStream.Close();
                    byte[] plainBytes = memoryStream.ToArray();
                    return plainBytes;
                }
            }
        }
    }
}
