/*
 * Encrypts and decrypts strings with RC4, keyed by the UTF-8 bytes of the RC4EncryptionKey
 * configuration parameter, which is reread on every call. RC4 only XORs a keystream, so Transform
 * serves both directions.
 */
using System;
using System.Text;
using Common.Constants;
using Framework.Manager;

namespace PBL.Security
{
    // RC4 with the UTF-8 bytes of the RC4EncryptionKey parameter; ciphertext is Base64 (same input, same output).
    public static class RC4DataEncryption
    {
        /// <summary>
        /// Throws on invalid bytes, so a wrong decryption lands in the catch instead of yielding
        /// replacement characters.
        /// </summary>
        private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);

        public static string EncryptData(string data)
        {
            if (data == null)
            {
                return null;
            }
            return Convert.ToBase64String(Transform(GetKey(), Encoding.UTF8.GetBytes(data)));
        }

        // A value that is not our ciphertext (not Base64 or not UTF-8 once decrypted) is returned as it is.
        public static string DecryptData(string data)
        {
            if (data == null)
            {
                return null;
            }
            // The key is read before the try, so only Base64, transform and UTF-8 failures turn
            // into returning the input.
            byte[] key = GetKey();
            try
            {
                return StrictUtf8.GetString(Transform(key, Convert.FromBase64String(data)));
            }
            catch (Exception)
            {
                return data;
            }
        }

        private static byte[] GetKey()
        {
            return Encoding.UTF8.GetBytes(SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.RC4EncryptionKey));
        }

        /// <summary>
        /// The first two loops build the 256-byte permutation from the key; the third draws one
        /// keystream byte per data byte and XORs it in.
        /// </summary>
        private static byte[] Transform(byte[] key, byte[] data)
        {
            byte[] s = new byte[256];
            for (int i = 0; i < 256; i++)
            {
                s[i] = (byte)i;
            }
            for (int i = 0, j = 0; i < 256; i++)
            {
                // The key repeats: with a 5-byte key, i of 7 uses key[2].
                j = (j + s[i] + key[i % key.Length]) & 255;
                byte t = s[i]; s[i] = s[j]; s[j] = t;
            }
            byte[] result = new byte[data.Length];
            for (int n = 0, i = 0, j = 0; n < data.Length; n++)
            {
                i = (i + 1) & 255;
                j = (j + s[i]) & 255;
                byte t = s[i]; s[i] = s[j]; s[j] = t;
                result[n] = (byte)(data[n] ^ s[(s[i] + s[j]) & 255]);
            }
            return result;
        }
    }
}
