/*
 * Saves a MomoPayRefundTxnDetails record through Stubs.Store and returns the long that Save gives
 * back.
 */
using Common.DbPropertyLayer;

namespace PBL.DBHelper
{
    public static class MomoPayRefundTxnDetailsDbHelper
    {
        public static long SaveMomoPayRefundTxnDetails(MomoPayRefundTxnDetails details)
        {
            return Stubs.Store.Save(details);
        }
    }
}
