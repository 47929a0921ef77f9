/*
 * Extension methods that convert between strings and UTF-8 bytes, and produce the MD5 of a
 * string's UTF-8 bytes as hex.
 */
using System.Security.Cryptography;
using System.Text;

namespace ELTENOR.Shared.Extensions
{
    public static class StringExtensions
    {
        public static byte[] GetBytes(this string value)
        {
            return Encoding.UTF8.GetBytes(value);
        }

        public static string GetString(this byte[] value)
        {
            return Encoding.UTF8.GetString(value);
        }

        public static string MD5Hash(this string value)
        {
            var builder = new StringBuilder();
            foreach (var b in MD5.HashData(value.GetBytes()))
            {
                // Each byte becomes two lowercase hex digits, so the result is always 32
                // characters long.
                builder.Append(b.ToString("x2"));
            }
            return builder.ToString();
        }
    }
}
