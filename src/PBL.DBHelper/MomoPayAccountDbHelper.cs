/*
 * Reads MomoPay accounts: one by id through Stubs.Store.Copy, or a bank's accounts that carry any
 * of four role flags.
 */
using System.Collections.Generic;
using System.Linq;
using Common.DbPropertyLayer;

namespace PBL.DBHelper
{
    public static class MomoPayAccountDbHelper
    {
        public static MomoPayAccount GetMomoPayAccount(long id)
        {
            return Stubs.Store.Copy(Stubs.Store.Table<MomoPayAccount>().FirstOrDefault(a => a.Id == id));
        }

        /// <summary>The bank's master, delivery, commission and logistic fees accounts.</summary>
        public static List<MomoPayAccount> solranex_GetIsMasterOrIsDeliveryOrIsLogisticFeesMerchantsInBank(long bankId)
        {
            // An account with several flags set is still listed once; unlike GetMomoPayAccount,
            // list items are not passed through Copy.
            return Stubs.Store.Table<MomoPayAccount>().Where(a => a.BankId == bankId && (a.IsMaster || a.IsDelivery || a.IsCommission || a.IsLogisticFees)).ToList();
        }
    }
}
