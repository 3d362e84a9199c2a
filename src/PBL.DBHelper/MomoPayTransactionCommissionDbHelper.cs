/*
 * Reads and saves MomoPayTransactionCommission rows in Stubs.Store: lookup goes by transaction id,
 * and saving hands the row straight to Save.
 */
using System.Linq;
using Common.DbPropertyLayer;

namespace PBL.DBHelper
{
    public static class MomoPayTransactionCommissionDbHelper
    {
        public static MomoPayTransactionCommission GetMomoPayTransactionCommissionByTxnId(long transactionId)
        {
            // Takes the first row whose TransactionId matches, so with duplicates the earliest in
            // table order wins; when none matches, Copy receives null.
            return Stubs.Store.Copy(Stubs.Store.Table<MomoPayTransactionCommission>().FirstOrDefault(c => c.TransactionId == transactionId));
        }

        public static long SaveMomoPayTransactionCommission(MomoPayTransactionCommission commission)
        {
            return Stubs.Store.Save(commission);
        }
    }
}
