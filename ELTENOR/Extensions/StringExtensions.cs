/*
 * Two string helpers. One rejects null, empty, and any name containing / \ : * ? " < > |. The
 * other hashes the UTF-8 bytes with SHA-256.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ELTENOR.Extensions
{
    public static class StringExtensions
    {
        public static bool IsValidFileName(this string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return false;
            }
            return !str.ToCharArray().Any(c => c == '/' || c == '\\' || c == ':' || c == '*' || c == '?' || c == '"' || c == '<' || c == '>' || c == '|');
        }

        public static string ComputeSha256Hash(this string rawData)
        {
            // Create a SHA256   
            using (var sha256Hash = SHA256.Create())
            {
                // ComputeHash - returns byte array  
                var bytes = sha256Hash.ComputeHash(Encoding.UTF8.GetBytes(rawData));

                // Convert byte array to a string   
                var builder = new StringBuilder();

                for (var i = 0; i < bytes.Length; i++)
                {
                    // x2 writes two lowercase hex digits per byte, so byte 10 becomes 0a and the
                    // 32-byte digest always gives 64 characters.
                    builder.Append(bytes[i].ToString("x2"));
                }

                return builder.ToString();
            }
        }
    }
}
