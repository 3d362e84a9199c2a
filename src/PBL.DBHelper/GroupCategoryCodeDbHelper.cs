/*
 * Finds the group category code row for one bank and one category code id; both must match, and a
 * miss gives null.
 */
using System.Linq;
using Common.DbPropertyLayer;

namespace PBL.DBHelper
{
    public static class GroupCategoryCodeDbHelper
    {
        public static GroupCategoryCode GetGroupByBankIdAndCategoryCodeId(long bankId, int categoryCodeId)
        {
            return Stubs.Store.Table<GroupCategoryCode>().FirstOrDefault(g => g.BankId == bankId && g.CategoryCodeId == categoryCodeId);
        }
    }
}
