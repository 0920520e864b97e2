/*
 * Computes the MD5 digest of a string's ASCII bytes and returns it as 32 uppercase hexadecimal
 * characters.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Helpers
{
    internal static class HashHelper
    {
        public static string CreateMD5(string input)
        {
            // Use input string to calculate MD5 hash
            using (MD5 md5 = MD5.Create())
            {
                // Encoding.ASCII turns each non-ASCII character into '?', so such inputs can hash
                // alike. A null input throws ArgumentNullException.
                var inputBytes = Encoding.ASCII.GetBytes(input);
                var hashBytes = md5.ComputeHash(inputBytes);

                // Convert the byte array to hexadecimal string
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < hashBytes.Length; i++)
                {
                    // X2 writes each byte as two uppercase hex digits, so 0x0A becomes "0A".
                    sb.Append(hashBytes[i].ToString("X2"));
                }
                return sb.ToString();
            }
        }
    }
}
