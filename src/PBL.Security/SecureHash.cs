using System;
using System.Security.Cryptography;
using System.Text;

namespace PBL.Security
{
    public static class SecureHash
    {
        // The key is used as UTF-8 text, as SmsSecureHash does: no caller or nearby code treats these keys as hex.
        public static string GenerateSecureHash(string data, string key)
        {
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
            {
                byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(data));
                return BitConverter.ToString(hash).Replace("-", "").ToUpper();
            }
        }
    }
}
