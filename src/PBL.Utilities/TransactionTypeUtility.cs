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
    }
}
