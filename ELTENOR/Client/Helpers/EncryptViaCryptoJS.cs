/*
 * Decrypts a password-protected string. DecryptString base64-decodes the input and splits the text
 * into a salt, an IV and a base64 ciphertext, then hands the bytes to DecryptStringFromBytes. That
 * method derives a key with PBKDF2 and runs AES-CBC decryption. Errors while reading the decrypted
 * stream are logged and give null; errors in DecryptString's own parsing reach the caller.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Serilog;

namespace ELTENOR.Client.Helpers
{
    public class EncryptViaCryptoJS
    {
        private static string DecryptStringFromBytes(byte[] cipherText, byte[] salt, byte[] iv, string password)
        {
            string plaintext = null;
            // Both sides must use the same salt and 1000 iterations to get the same key.
            using (Rfc2898DeriveBytes deriveBytes = new Rfc2898DeriveBytes(password, salt, 1000))
            {
                // 128 / 8 = 16 bytes, which gives a 128-bit AES key.
                byte[] generatedKey = deriveBytes.GetBytes(128 / 8);

                // Create an Rijndael object
                // with the specified key and IV.
                using (var rijAlg = new RijndaelManaged())
                {
                    rijAlg.Mode = CipherMode.CBC;
                    rijAlg.Padding = PaddingMode.PKCS7;
                    rijAlg.FeedbackSize = 128;

                    rijAlg.Key = generatedKey;
                    // The IV must be 16 bytes to match the 128-bit block. A different length
                    // throws here, outside the try, so the exception reaches the caller.
                    rijAlg.IV = iv;

                    // Create an Rijndael.NET decryptor object.
                    ICryptoTransform decryptor = rijAlg.CreateDecryptor(rijAlg.Key, rijAlg.IV);

                    // A wrong password usually shows up as a padding error when the stream is
                    // read, and that error is caught below.
                    try
                    {

                        using (var msDecrypt = new MemoryStream(cipherText))
                        {
                            using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                            {
                                using (var srDecrypt = new StreamReader(csDecrypt))
                                {
                                        // Read the decrypted bytes from the decrypting stream
                                        // and place them in a string.
                                        plaintext = srDecrypt.ReadToEnd();
                                }    
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Warning(e, "Unable to decrypt");
                        plaintext = null;
                    }

                }
            }

            return plaintext;
        }

        public static string DecryptString(string encryptedString, string password)
        {
            encryptedString = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(encryptedString));

            // The decoded text holds 16 characters of salt, then 16 of IV, then base64 ciphertext.
            // Text shorter than 32 characters makes Substring throw.
            var salt = encryptedString.Substring(0,16);
            var iv = encryptedString.Substring(16, 16);
            var cipherTextBase64 = encryptedString.Substring(32, encryptedString.Length - 32);

            // Sixteen ASCII characters encode to 16 bytes; non-ASCII characters would make the
            // arrays longer.
            var saltBytes = System.Text.Encoding.UTF8.GetBytes(salt);
            var ivBytes = System.Text.Encoding.UTF8.GetBytes(iv);
            var cipherTextBytes = Convert.FromBase64String(cipherTextBase64);

            return DecryptStringFromBytes(cipherTextBytes, saltBytes, ivBytes, password);
        }
    }
}
