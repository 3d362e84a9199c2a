/*
 * Saves an audit row for shadow balance changes, returning what Stubs.Store.Save returns.
 */
using Common.DbPropertyLayer;

namespace PBL.DBHelper
{
    public static class ShadowBalanceAuditDBHelper
    {
        public static long ShadowBalanceAuditInsert(ShadowBalanceAudit audit)
        {
            return Stubs.Store.Save(audit);
        }
    }
}
