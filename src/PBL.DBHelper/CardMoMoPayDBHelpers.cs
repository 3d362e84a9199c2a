using System.Linq;
using Common.DbPropertyLayer;

namespace PBL.DBHelper
{
    public static partial class MomoPayAccountDbHelper
    {
        public static MomoPayAccount GetMomoPayAccount(int id)
        {
            return Stubs.Store.Table<MomoPayAccount>().FirstOrDefault(a => a.Id == id);
        }
    }

    public static partial class GroupCategoryCodeDbHelper
    {
        public static GroupCategoryCode GetGroupByBankIdAndCategoryCodeId(long bankId, int categoryCodeId)
        {
            return Stubs.Store.Table<GroupCategoryCode>().FirstOrDefault(g => g.BankId == bankId && g.CategoryCodeId == categoryCodeId);
        }
    }

    public static partial class MomoPayAutoSettelmentTransactionsDbHelper
    {
        public static long SaveAutoSettelmentTransactions(MomoPayAutoSettelmentTransactions row)
        {
            return Stubs.Store.Save(row);
        }
    }

    public static partial class MomoPayTransactionCommissionDbHelper
    {
        public static long SaveMomoPayTransactionCommission(MomoPayTransactionCommission row)
        {
            return Stubs.Store.Save(row);
        }
    }
}
