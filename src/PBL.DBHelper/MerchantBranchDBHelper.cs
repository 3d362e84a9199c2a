/*
 * Fetches a single merchant branch by its id from the store, or null if absent.
 */
using System.Linq;
using Common.DbPropertyLayer;

namespace PBL.DBHelper
{
    public static class MerchantBranchDBHelper
    {
        public static MerchantBranch GetMerchantBranch(long merchantBranchId)
        {
            return Stubs.Store.Table<MerchantBranch>().FirstOrDefault(b => b.Id == merchantBranchId);
        }
    }
}
