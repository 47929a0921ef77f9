/*
 * String extensions that encrypt and decrypt with a Rijndael cipher in CBC mode, deriving the key
 * from DatabaseContext's static application and database keys plus an optional column key. Encrypt
 * emits salt, IV and ciphertext as one Base64 string and Decrypt splits that same layout, so both
 * must agree on sizes and on the key string. Those static keys must be set before either call.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ELTENOR.Database.Client.Extensions
{
    public static class EncryptionExtensions
    {
        /// <summary>
        /// 128 bits is the block size and, divided by 8, the 16-byte length of key, salt and IV.
        /// </summary>
        private const int Keysize = 128;
        /// <summary>
        /// PBKDF2 iteration count; changing it changes every derived key, so existing ciphertext
        /// would no longer decrypt.
        /// </summary>
        private const int DerivationIterations = 1000;

        /// <summary>
        /// With usePredictableSaltIv, equal plaintext and key always give equal output; otherwise
        /// each call draws fresh salt and IV. Example: "abc" is 3 bytes, PKCS7 pads it to 16, plus
        /// 32 bytes of salt and IV gives 48 bytes, or 64 Base64 characters.
        /// </summary>
        public static string Encrypt(this string plainText, string columnEncryptionKey = "", bool usePredictableSaltIv = false)
        {
            var dbEncryptionKey = DatabaseContext.DbEncryptionKey;
            var appEncryptionKey = DatabaseContext.AppEncryptionKey;
            if (string.IsNullOrEmpty(appEncryptionKey)) throw new Exception("Missing Application Encryption Key");
            if (string.IsNullOrEmpty(dbEncryptionKey)) throw new Exception("Missing Database Encryption Key");
            // Decrypt builds the same joined string, so the column key used here must be passed
            // again to decrypt.
            columnEncryptionKey = $"{appEncryptionKey}-{dbEncryptionKey}-{columnEncryptionKey}";

            
            // This string must decode to 16 bytes: the IV must match the block size and Decrypt
            // always reads 16 salt bytes.
            var saltStringBytes = usePredictableSaltIv ? Convert.FromBase64String(DatabaseContext.PredictableIvString) : GenerateRandomEntropy();
            var ivStringBytes = usePredictableSaltIv ? Convert.FromBase64String(DatabaseContext.PredictableIvString) : GenerateRandomEntropy();
            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);

            using var password = new Rfc2898DeriveBytes(columnEncryptionKey, saltStringBytes, DerivationIterations);
            var keyBytes = password.GetBytes(Keysize / 8);
            using var symmetricKey = new RijndaelManaged { BlockSize = Keysize, Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7 };
            using var encryptor = symmetricKey.CreateEncryptor(keyBytes, ivStringBytes);
            using var memoryStream = new MemoryStream();
            using var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write);
            cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
            cryptoStream.FlushFinalBlock();

            // Layout Decrypt relies on: 16 salt bytes, 16 IV bytes, then ciphertext.
            var cipherTextBytes = saltStringBytes.Concat(ivStringBytes).ToArray().Concat(memoryStream.ToArray()).ToArray();
            memoryStream.Close();
            cryptoStream.Close();

            return Convert.ToBase64String(cipherTextBytes);
        }

        /// <summary>
        /// Salt and IV come from the input, so both modes decrypt without a flag. Any failure, such
        /// as a missing key, bad Base64 or a wrong key that breaks the padding, is logged as Fatal
        /// and returns null.
        /// </summary>
        public static string Decrypt(this string cipherText, string columnEncryptionKey = "")
        {
            try
            {
                var dbEncryptionKey = DatabaseContext.DbEncryptionKey;
                var appEncryptionKey = DatabaseContext.AppEncryptionKey;
                
                if (string.IsNullOrEmpty(appEncryptionKey)) throw new Exception("Missing Application Encryption Key");
                if (string.IsNullOrEmpty(dbEncryptionKey)) throw new Exception("Missing Database Encryption Key");
                
                columnEncryptionKey = $"{appEncryptionKey}-{dbEncryptionKey}-{columnEncryptionKey}";

                var cipherTextBytesWithSaltAndIv = Convert.FromBase64String(cipherText);
                var saltStringBytes = cipherTextBytesWithSaltAndIv.Take(Keysize / 8).ToArray();
                var ivStringBytes = cipherTextBytesWithSaltAndIv.Skip(Keysize / 8).Take(Keysize / 8).ToArray();
                // Everything after the first 32 bytes is ciphertext.
                var cipherTextBytes = cipherTextBytesWithSaltAndIv.Skip(Keysize / 8 * 2).Take(cipherTextBytesWithSaltAndIv.Length - ((Keysize / 8) * 2)).ToArray();

                using var password = new Rfc2898DeriveBytes(columnEncryptionKey, saltStringBytes, DerivationIterations);
                var keyBytes = password.GetBytes(Keysize / 8);
                using var symmetricKey = new RijndaelManaged { BlockSize = Keysize, Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7 };
                using var decryptor = symmetricKey.CreateDecryptor(keyBytes, ivStringBytes);
                using var memoryStream = new MemoryStream(cipherTextBytes);
                using var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);
                // Sized to the ciphertext, which is never shorter than the unpadded plaintext.
                var plainTextBytes = new byte[cipherTextBytes.Length];
                // Read to the end, since one Read may return only part of the plaintext; only
                // decryptedByteCount bytes are decoded.
                var decryptedByteCount = cryptoStream.ReadAtLeast(plainTextBytes, plainTextBytes.Length, false);
                memoryStream.Close();
                cryptoStream.Close();
                return Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);
            }
            catch (Exception ex)
            {
                Serilog.Log.Fatal(ex, "Decryption Failed");
                return null;
            }
        }

        /// <summary>
        /// Returns 16 random bytes from the system generator, called once for the salt and again
        /// for the IV.
        /// </summary>
        private static byte[] GenerateRandomEntropy()
        {
            var randomBytes = new byte[Keysize / 8];
            using var rngCsp = new RNGCryptoServiceProvider();
            rngCsp.GetBytes(randomBytes);

            return randomBytes;
        }
    }
}
