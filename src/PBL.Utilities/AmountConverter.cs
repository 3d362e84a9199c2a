using System;
using System.Globalization;

namespace PBL.Utilities
{
    /// <summary>Converts amounts between the currency's major unit and its minor unit (piasters).</summary>
    public static class AmountConverter
    {
        public static decimal ConvertFromPiaster(decimal amount, int? decimalFraction = 2)
        {
            return amount / (decimal)Math.Pow(10, decimalFraction ?? 2);
        }

        /// <summary>An amount that may be missing converts as none (0).</summary>
        public static decimal ConvertFromPiaster(decimal? amount, int? decimalFraction = 2)
        {
            return ConvertFromPiaster(amount.GetValueOrDefault(), decimalFraction);
        }

        public static string FormatAmount(decimal amount, int? decimalFraction = 2)
        {
            return ConvertFromPiaster(amount, decimalFraction).ToString("F" + (decimalFraction ?? 2));
        }

        /// <summary>The amount as the MoMo API and the wallets take it: a plain invariant number.</summary>
        public static string ToString(decimal amount)
        {
            return amount.ToString(CultureInfo.InvariantCulture);
        }

        public static decimal ConvertToPiaster(decimal amount, int? decimalFraction = 2)
        {
            return amount * (decimal)Math.Pow(10, decimalFraction ?? 2);
        }

        public static decimal? ConvertToPiaster(decimal? amount, int? decimalFraction = 2)
        {
            return amount == null ? (decimal?)null : ConvertToPiaster(amount.Value, decimalFraction);
        }
    }
}
