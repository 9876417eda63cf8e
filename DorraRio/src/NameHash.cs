/*
 * Hashes a string with MD5 over its ASCII bytes, where any non-ASCII character becomes '?' before
 * hashing, and returns the 16-byte digest as 32 uppercase hex characters.
 */
using System.Security.Cryptography;
using System.Text;

namespace DorraRio
{
    public class NameHash
    {
        public static string CreateMD5(string input)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] inputBytes = Encoding.ASCII.GetBytes(input);
                byte[] hashBytes = md5.ComputeHash(inputBytes);
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < hashBytes.Length; i++)
                {
                    sb.Append(hashBytes[i].ToString("X2"));
                }
                return sb.ToString();
            }
        }
    }
}
