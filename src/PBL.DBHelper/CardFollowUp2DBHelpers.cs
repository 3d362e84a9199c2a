using System.Linq;
using Common.DbPropertyLayer;

namespace PBL.DBHelper
{
    public static class HostsDBHelper
    {
        public static Host GetHost(long hostRefId)
        {
            return Stubs.Store.Copy(Stubs.Store.Table<Host>().FirstOrDefault(h => h.HostRefId == hostRefId));
        }
    }

    public static partial class TransactionDBHelper
    {
        /// <summary>The approved captures of an authorisation: the approved transactions after it that are no refunds.</summary>
        public static decimal GetCountCapturedOfTransaction(long txnId)
        {
            return Stubs.Store.Table<Transaction>().Count(t => t.OriginalTxnId == txnId && t.ResponseCode == 0 && !t.IsRefund && !IsRefundType(t.TxnTypeId));
        }

        /// <summary>A type the TransactionTypes table marks as a refund (refunds, voids, reversals).</summary>
        public static bool IsRefundType(int txnTypeId)
        {
            return Stubs.Store.Table<TransactionTypes>().Any(t => t.TransactionTypeId == txnTypeId && t.IsRefund);
        }
    }
}

namespace PBL.DBHelper
{
    public static partial class MerchantDBHelper
    {
        /// <summary>An MDR value as the audit shows it: a number with two decimals, anything else as it is.</summary>
        public static string FormatMDRValue(string value)
        {
            return decimal.TryParse(value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out decimal mdr)
                ? mdr.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
                : value;
        }
    }
}
