using System;

namespace PBL.Utilities
{
    /// <summary>Converts amounts between the currency's major unit and its minor unit (piasters).</summary>
    public static class AmountConverter
    {
        public static decimal ConvertFromPiaster(decimal amount, int? decimalFraction = 2)
        {
            return amount / (decimal)Math.Pow(10, decimalFraction ?? 2);
        }

        public static decimal? ConvertFromPiaster(decimal? amount, int? decimalFraction = 2)
        {
            return amount == null ? (decimal?)null : ConvertFromPiaster(amount.Value, decimalFraction);
        }

        public static string FormatAmount(decimal amount, int? decimalFraction = 2)
        {
            return ConvertFromPiaster(amount, decimalFraction).ToString("F" + (decimalFraction ?? 2));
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
