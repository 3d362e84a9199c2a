/*
 * Encrypts text with RC5 and decrypts it back. EncryptData pads the UTF-8 bytes to whole 8-byte
 * blocks, chains each block with the previous ciphertext block, encrypts it in place and returns
 * Base64. DecryptData runs the same steps in reverse, then checks the padding and the UTF-8. Both
 * read the key from configuration and expand a fresh 26-word schedule on every call, so calls
 * share no state and a changed key applies at once.
 */
using System;
using System.Text;
using Common.Constants;
using Framework.Manager;

namespace PBL.Security
{
    // RC5-32/12/16, CBC with a zero IV, PKCS#7 padding, Base64 text; key = UTF-8 of RC5EncryptionKey, zero-padded or cut to 16 bytes.
    public static class RC5DataEncryption
    {
        /// <summary>
        /// Twelve rounds give a schedule of 2 * 12 + 2 = 26 words, s[0] to s[25], which both block
        /// methods index.
        /// </summary>
        private const int Rounds = 12;
        /// <summary>
        /// This decoder throws on invalid bytes instead of substituting them, so DecryptData can
        /// fall back to returning its input when the decrypted bytes are not UTF-8.
        /// </summary>
        private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);

        public static string EncryptData(string data)
        {
            if (data == null)
            {
                return null;
            }
            uint[] s = ExpandKey(GetKey());
            byte[] plain = Encoding.UTF8.GetBytes(data);
            // The pad is always 1 to 8 bytes. A 5-byte input gets three bytes of 3, and a length
            // that is a multiple of 8 (empty included) gets a whole block of 8s, so the last byte
            // always gives the pad length.
            int pad = 8 - plain.Length % 8;
            byte[] buffer = new byte[plain.Length + pad];
            Buffer.BlockCopy(plain, 0, buffer, 0, plain.Length);
            for (int i = plain.Length; i < buffer.Length; i++)
            {
                buffer[i] = (byte)pad;
            }
            uint prevA = 0, prevB = 0;
            for (int off = 0; off < buffer.Length; off += 8)
            {
                uint a = ReadWord(buffer, off) ^ prevA;
                uint b = ReadWord(buffer, off + 4) ^ prevB;
                EncryptBlock(s, ref a, ref b);
                WriteBlock(buffer, off, a, b);
                prevA = a;
                prevB = b;
            }
            return Convert.ToBase64String(buffer);
        }

        // A value that is not our ciphertext (not Base64, bad length or padding, not UTF-8) is returned as it is.
        public static string DecryptData(string data)
        {
            if (data == null)
            {
                return null;
            }
            // The key is read outside the try, so a failure to get it propagates instead of
            // returning the input.
            uint[] s = ExpandKey(GetKey());
            try
            {
                byte[] buffer = Convert.FromBase64String(data);
                if (buffer.Length == 0 || buffer.Length % 8 != 0)
                {
                    return data;
                }
                uint prevA = 0, prevB = 0;
                for (int off = 0; off < buffer.Length; off += 8)
                {
                    uint a = ReadWord(buffer, off);
                    uint b = ReadWord(buffer, off + 4);
                    // The ciphertext is kept before decryption overwrites it in place, because the
                    // next block must be XORed with it.
                    uint nextA = a, nextB = b;
                    DecryptBlock(s, ref a, ref b);
                    WriteBlock(buffer, off, a ^ prevA, b ^ prevB);
                    prevA = nextA;
                    prevB = nextB;
                }
                int pad = buffer[buffer.Length - 1];
                if (pad < 1 || pad > 8)
                {
                    return data;
                }
                // Every pad byte must equal the count. A block ending in 03 03 03 loses three
                // bytes, while one ending in 01 02 03 is rejected.
                for (int i = buffer.Length - pad; i < buffer.Length; i++)
                {
                    if (buffer[i] != pad)
                    {
                        return data;
                    }
                }
                return StrictUtf8.GetString(buffer, 0, buffer.Length - pad);
            }
            catch (Exception)
            {
                return data;
            }
        }

        private static byte[] GetKey()
        {
            byte[] key = new byte[16];
            byte[] value = Encoding.UTF8.GetBytes(SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.RC5EncryptionKey));
            // A longer value is cut to 16 bytes and a shorter one is followed by zeros. For
            // example, a 10-byte value gives 10 key bytes and 6 zeros.
            Buffer.BlockCopy(value, 0, key, 0, Math.Min(value.Length, key.Length));
            return key;
        }

        private static uint[] ExpandKey(byte[] key)
        {
            uint[] l = new uint[key.Length / 4];
            for (int i = key.Length - 1; i >= 0; i--)
            {
                // This packs the key into 4 little-endian words: bytes 0 to 3 form l[0], with byte
                // 0 lowest.
                l[i / 4] = (l[i / 4] << 8) + key[i];
            }
            uint[] s = new uint[2 * Rounds + 2];
            s[0] = 0xB7E15163;
            for (int i = 1; i < s.Length; i++)
            {
                s[i] = s[i - 1] + 0x9E3779B9;
            }
            uint a = 0, b = 0;
            // The key mixing takes 3 × max(26, 4) = 78 steps, with i and j wrapping independently
            // over s and l.
            for (int k = 0, i = 0, j = 0; k < 3 * Math.Max(s.Length, l.Length); k++)
            {
                a = s[i] = Rotl(s[i] + a + b, 3);
                b = l[j] = Rotl(l[j] + a + b, (int)(a + b));
                i = (i + 1) % s.Length;
                j = (j + 1) % l.Length;
            }
            return s;
        }

        private static void EncryptBlock(uint[] s, ref uint a, ref uint b)
        {
            a += s[0];
            b += s[1];
            for (int i = 1; i <= Rounds; i++)
            {
                a = Rotl(a ^ b, (int)b) + s[2 * i];
                b = Rotl(b ^ a, (int)a) + s[2 * i + 1];
            }
        }

        private static void DecryptBlock(uint[] s, ref uint a, ref uint b)
        {
            for (int i = Rounds; i >= 1; i--)
            {
                // Each round is undone in reverse order: b was computed last, so it is recovered
                // first, by subtraction and right rotation.
                b = Rotr(b - s[2 * i + 1], (int)a) ^ a;
                a = Rotr(a - s[2 * i], (int)b) ^ b;
            }
            b -= s[1];
            a -= s[0];
        }

        private static uint ReadWord(byte[] buffer, int off)
        {
            return (uint)(buffer[off] | buffer[off + 1] << 8 | buffer[off + 2] << 16 | buffer[off + 3] << 24);
        }

        private static void WriteBlock(byte[] buffer, int off, uint a, uint b)
        {
            for (int i = 0; i < 4; i++)
            {
                buffer[off + i] = (byte)(a >> (8 * i));
                buffer[off + 4 + i] = (byte)(b >> (8 * i));
            }
        }

        private static uint Rotl(uint x, int n)
        {
            n &= 31;
            // Only the low five bits of n count, so a rotation of 35 acts as 3 and a rotation of 0
            // returns x unchanged.
            return (x << n) | (x >> ((32 - n) & 31));
        }

        private static uint Rotr(uint x, int n)
        {
            n &= 31;
            return (x >> n) | (x << ((32 - n) & 31));
        }
    }
}
