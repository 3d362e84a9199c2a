using System.Linq;

namespace PBL.Utilities
{
    public static class TransactionTypeUtility
    {
        /// <summary>The action a bank notification names for the transaction type: its display name in the TransactionTypes table.</summary>
        public static string MapToBankNotificationTransactionType(int? txnTypeId)
        {
            return Framework.Manager.CacheManager.Instance.TransactionTypesList?.FirstOrDefault(t => t.TransactionTypeId == txnTypeId)?.DisplayName;
        }

        /// <summary>Whether a transaction of the type can be refunded (a financial message that is no refund itself),
        /// once unless the bank allows several refunds, while its amount is not all refunded.</summary>
        public static bool RefundEnabled(int? txnTypeId, bool isRefunded, bool isEnableMultiRefund, decimal transactionAmount, decimal? totalAmountRefunded,
            global::Common.Constants.MessageFormat messageFormat, System.DateTime? txnDate)
        {
            var type = Framework.Manager.CacheManager.Instance.TransactionTypesList?.FirstOrDefault(t => t.TransactionTypeId == txnTypeId);
            if (type == null || type.IsRefund || (type.MessageTypeID != "0200" && type.MessageTypeID != "0220"))
            {
                return false;
            }
            if (isRefunded && !isEnableMultiRefund)
            {
                return false;
            }
            return totalAmountRefunded.GetValueOrDefault() < transactionAmount;
        }
    }
}
