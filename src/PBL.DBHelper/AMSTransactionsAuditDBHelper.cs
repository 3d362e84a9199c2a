/*
 * Saves one AMS transaction audit row through Stubs.Store and returns the result of Save.
 */
using Common.DbPropertyLayer;

namespace PBL.DBHelper
{
    public static class AMSTransactionsAuditDBHelper
    {
        public static long SaveAMSTransactionAudit(AMSTransactionsAudit audit)
        {
            return Stubs.Store.Save(audit);
        }
    }
}
