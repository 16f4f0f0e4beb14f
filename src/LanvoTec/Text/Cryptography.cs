/*
 * Hashes UTF-8 text with SHA-1 and returns Base64, the form the tests write as stored passwords.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace LanvoTec.Text
{
    public class Cryptography
    {
        // 文字的 SHA-1 散列值 (Base64)
        public static string GetSHA1(string strText)
        {
            using (SHA1 sha1 = SHA1.Create())
            {
                return Convert.ToBase64String(sha1.ComputeHash(Encoding.UTF8.GetBytes(strText)));
            }
        }
    }
}
