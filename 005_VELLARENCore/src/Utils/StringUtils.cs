using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace VELLAREN.Core.Utils
{
    public static class StringUtils
    {
        public static string Base64Encode(string utf8String)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(utf8String));
        }

        public static string Base64Decode(string base64Utf8String)
        {
            return Encoding.UTF8.GetString(
                Convert.FromBase64String(base64Utf8String)
            );
        }

        public static string ComputeSha256Hash(string rawData)
        {
            // Create a SHA256   
            using (SHA256 sha256Hash = SHA256.Create())
            {
                // ComputeHash - returns byte array  
                byte[] bytes = sha256Hash.ComputeHash(Encoding.UTF8.GetBytes(rawData));

                // Convert byte array to a string   
                StringBuilder builder = new StringBuilder();
                for (int i = 0; i < bytes.Length; i++)
                {
                    builder.Append(bytes[i].ToString("x2"));
                }
                return builder.ToString();
            }
        }

        /// <summary>
        /// Escapes backslashes and double quotes so the string can be placed inside a JSON string.
        /// </summary>
        public static string JsonEscape(this string str)
        {
            str = str.Replace("\\", "\\\\");
            str = str.Replace("\"", "\\\"");
            return str;
        }
    }
}
