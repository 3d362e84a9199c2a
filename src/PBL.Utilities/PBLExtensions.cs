using System;
using PBL.Security;

namespace PBL.Utilities
{
    public static class PBLExtensions
    {
        /// <summary>The card number with all but its first six and last four digits as X.</summary>
        public static string MaskCard(this string cardNo)
        {
            if (string.IsNullOrEmpty(cardNo) || cardNo.Length <= 10)
            {
                return cardNo;
            }
            return cardNo.Substring(0, 6) + new string('X', cardNo.Length - 10) + cardNo.Substring(cardNo.Length - 4);
        }

        /// <summary>The text cut or padded on the right to exactly the length.</summary>
        public static string PadRightExact(this string value, int length, char padding)
        {
            value = value ?? string.Empty;
            return value.Length > length ? value.Substring(0, length) : value.PadRight(length, padding);
        }

        public static int toInt32(this string value)
        {
            int.TryParse(value, out int result);
            return result;
        }

        /// <summary>The value as stored encrypted (RC4) in the data, in clear.</summary>
        public static string DecryptData(this string value)
        {
            return string.IsNullOrWhiteSpace(value) ? value : RC4DataEncryption.DecryptData(value);
        }
    }
}
