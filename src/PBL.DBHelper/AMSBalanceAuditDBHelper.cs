/*
 * Saves one AMS balance audit row through Stubs.Store and returns Save's result.
 */
using Common.DbPropertyLayer;

namespace PBL.DBHelper
{
    public static class AMSBalanceAuditDBHelper
    {
        public static long SaveAMSBalanceLog(AMSBalanceAudit audit)
        {
            return Stubs.Store.Save(audit);
        }
    }
}
