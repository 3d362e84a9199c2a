/*
 * Saves one aggregated transaction MDR row through Stubs.Store and returns Save's result.
 */
using Common.DbPropertyLayer;

namespace PBL.DBHelper
{
    public static class AggTransactionMDRHelper
    {
        public static long SaveTransactionMDR(AggTransactionMDR transactionMDR)
        {
            return Stubs.Store.Save(transactionMDR);
        }
    }
}
