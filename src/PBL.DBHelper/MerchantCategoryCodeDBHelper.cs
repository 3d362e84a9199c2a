/*
 * Reads one merchant category code row by its int id; when no row has that id the result is null.
 */
using System.Linq;
using Common.DbPropertyLayer;

namespace PBL.DBHelper
{
    public static class MerchantCategoryCodeDBHelper
    {
        public static MerchantCategoryCode GetMerchantCategoryCode(int categoryCodeId)
        {
            return Stubs.Store.Table<MerchantCategoryCode>().FirstOrDefault(c => c.Id == categoryCodeId);
        }
    }
}
