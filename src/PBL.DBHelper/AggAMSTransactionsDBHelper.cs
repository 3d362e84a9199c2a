/*
 * Reads the aggregated AMS transaction of a switch transaction id (the first match or null) and
 * saves one, passing AMSTransactionId's name to Save.
 */
using System.Linq;
using Common.DbPropertyLayer;

namespace PBL.DBHelper
{
    public static class AggAMSTransactionsDBHelper
    {
        public static AggAMSTransaction GetAggAMSTransactionByTxnId(long txnId)
        {
            return Stubs.Store.Table<AggAMSTransaction>().FirstOrDefault(a => a.TxnId == txnId);
        }

        public static long SaveAggAMSTransaction(AggAMSTransaction amsTransaction)
        {
            return Stubs.Store.Save(amsTransaction, nameof(AggAMSTransaction.AMSTransactionId));
        }
    }
}
