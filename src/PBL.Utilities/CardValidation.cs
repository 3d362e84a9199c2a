/*
 * Checks a card number with the Luhn checksum and rejects null, blank or any non-digit input such
 * as spaces or dashes.
 */
using System.Linq;

namespace PBL.Utilities
{
    public static class CardValidation
    {
        /// <summary>Whether the card number's digits pass the Luhn check.</summary>
        public static bool checkLuhn(string cardNo)
        {
            if (string.IsNullOrWhiteSpace(cardNo) || !cardNo.All(char.IsDigit))
            {
                return false;
            }
            int sum = 0;
            bool second = false;
            for (int i = cardNo.Length - 1; i >= 0; i--)
            {
                int digit = cardNo[i] - '0';
                if (second)
                {
                    // Every second digit from the right is doubled, minus 9 if above 9. For
                    // 79927398713 the sum is 70, which passes.
                    digit *= 2;
                    if (digit > 9)
                    {
                        digit -= 9;
                    }
                }
                sum += digit;
                second = !second;
            }
            return sum % 10 == 0;
        }
    }
}
