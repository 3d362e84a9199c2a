/*
 * Reads and saves a bank's mVisa accounts, split at range 50 into non-aggregator ranges below it
 * and aggregator ranges from it up. The Last queries sort and take the final account, so an empty
 * result is null.
 */
using System.Collections.Generic;
using System.Linq;
using Common.DbPropertyLayer;

namespace PBL.DBHelper
{
    /// <summary>The mVisa accounts of the banks. Ranges 0-49 are single merchants' and terminals', 50-99 aggregators'.</summary>
    public static class mVisaAccountDBHelper
    {
        /// <summary>
        /// This boundary is shared by GetTempByBank and both Last queries, so moving it
        /// reclassifies existing accounts.
        /// </summary>
        private const int FirstAggregatorRange = 50;

        /// <summary>
        /// It returns IEnumerable, so the sorting after it runs as LINQ to Objects, where OrderBy
        /// keeps table order among equal keys.
        /// </summary>
        private static IEnumerable<mVisaAccount> OfBank(long bankId)
        {
            return Stubs.Store.Table<mVisaAccount>().Where(a => a.BankId == bankId);
        }

        public static mVisaAccount GetmVisaAccount(long id)
        {
            return Stubs.Store.Copy(Stubs.Store.Table<mVisaAccount>().FirstOrDefault(a => a.Id == id));
        }

        public static mVisaAccount GetmVisaAccountByMerchantRefIdAndTerminalNodeId(int merchantRefId, long terminalNodeId)
        {
            return Stubs.Store.Copy(Stubs.Store.Table<mVisaAccount>().FirstOrDefault(a => a.MerchantRefId == merchantRefId && a.TerminalNodeId == terminalNodeId));
        }

        /// <summary>A temporary account of the bank: of an aggregator range or not, or of the given range.</summary>
        public static mVisaAccount GetTempByBank(long bankId, bool isAggregator = false, int? mVisaRange = null)
        {
            // With a range given, only that exact range counts and isAggregator is ignored.
            // Otherwise range 52 matches only when isAggregator is true, and range 7 only when it
            // is false.
            return Stubs.Store.Copy(OfBank(bankId).FirstOrDefault(a => a.IsTemp
                && (mVisaRange != null ? a.mVisaRange == mVisaRange : (a.mVisaRange >= FirstAggregatorRange) == isAggregator)));
        }

        public static mVisaAccount GetLastmVisaAccountByBank(long bankId)
        {
            // Sorts by range, then by sequence, and takes the last: of (3,9), (4,1) and (3,12) it
            // returns (4,1).
            return Stubs.Store.Copy(OfBank(bankId).Where(a => a.mVisaRange < FirstAggregatorRange)
                .OrderBy(a => a.mVisaRange).ThenBy(a => a.mVisaSequence).LastOrDefault());
        }

        public static mVisaAccount GetLastmVisaAccountAggregatorByBank(long bankId)
        {
            // Sequence is not sorted here, so among several accounts in the top range the one last
            // in table order wins.
            return Stubs.Store.Copy(OfBank(bankId).Where(a => a.mVisaRange >= FirstAggregatorRange).OrderBy(a => a.mVisaRange).LastOrDefault());
        }

        public static mVisaAccount GetLastmVisaAccountAggregatorByBankAndmVisaRange(long bankId, int mVisaRange)
        {
            // Any range is accepted here, aggregator or not.
            return Stubs.Store.Copy(OfBank(bankId).Where(a => a.mVisaRange == mVisaRange).OrderBy(a => a.mVisaSequence).LastOrDefault());
        }

        public static bool IsFoundmVisaAccount(string encryptedAccountId)
        {
            // Compares the stored AccountId exactly with the given string.
            return Stubs.Store.Table<mVisaAccount>().Any(a => a.AccountId == encryptedAccountId);
        }

        public static long SavemVisaAccount(mVisaAccount account)
        {
            return Stubs.Store.Save(account);
        }
    }
}
