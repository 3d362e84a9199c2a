/*
 * Returns the bank with the given id, or null when no row matches.
 */
using System.Linq;
using Common.DbPropertyLayer;

namespace PBL.DBHelper
{
    public static class BankDBHelper
    {
        public static Bank GetBank(long bankId)
        {
            return Stubs.Store.Table<Bank>().FirstOrDefault(b => b.Id == bankId);
        }
    }
}
