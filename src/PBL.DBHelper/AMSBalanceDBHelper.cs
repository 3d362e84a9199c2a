/*
 * Reads a merchant's AMS balance row and moves it by a signed net amount, creating the row from
 * the passed object when none exists yet.
 */
using System;
using System.Linq;
using Common.DbPropertyLayer;

namespace PBL.DBHelper
{
    public static class AMSBalanceDBHelper
    {
        public static AMSBalance GetMerchantAMSBalance(long merchantRefId)
        {
            return Stubs.Store.Table<AMSBalance>().FirstOrDefault(b => b.MerchantRefID == merchantRefId);
        }

        /// <summary>Saves the merchant's AMS balance row, moved by the net amount, and returns its id.</summary>
        public static long SaveAMSBalance(AMSBalance amsBalance, long trxnNetAmount)
        {
            // Makes the read, add and save one step within this process, so two concurrent updates
            // cannot both start from the same balance.
            lock (typeof(AMSBalanceDBHelper))
            {
                // With no stored row, the passed object becomes the row, so its own Balance is the
                // starting value.
                var row = GetMerchantAMSBalance(amsBalance.MerchantRefID) ?? amsBalance;
                row.MaxBalanceLimit = amsBalance.MaxBalanceLimit;
                row.Balance += trxnNetAmount;
                row.LastUpdateDate = DateTime.Now;
                // The caller's object receives the new balance and the saved id: a stored 1000
                // moved by -250 gives 750 on both.
                amsBalance.Balance = row.Balance;
                return amsBalance.AMSBalanceId = Stubs.Store.Save(row, nameof(AMSBalance.AMSBalanceId));
            }
        }
    }
}
