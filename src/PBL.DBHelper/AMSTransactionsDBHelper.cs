/*
 * Looks up the AMS transaction of a switch transaction id (the first match or null) and saves one,
 * passing the name of its id property to Save.
 */
using System.Linq;
using Common.DbPropertyLayer;

namespace PBL.DBHelper
{
    public static class AMSTransactionsDBHelper
    {
        public static AMSTransactions GetAMSTransactionByTxnId(long txnId)
        {
            return Stubs.Store.Table<AMSTransactions>().FirstOrDefault(a => a.TxnId == txnId);
        }

        public static long SaveAMSTransaction(AMSTransactions amsTransaction)
        {
            return Stubs.Store.Save(amsTransaction, nameof(AMSTransactions.AMSTransactionId));
        }
    }
}
