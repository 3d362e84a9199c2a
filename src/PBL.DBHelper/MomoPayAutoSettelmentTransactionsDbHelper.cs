/*
 * Reads auto-settlement rows that have come due, and saves new or changed ones through
 * Stubs.Store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.DbPropertyLayer;

namespace PBL.DBHelper
{
    public static class MomoPayAutoSettelmentTransactionsDbHelper
    {
        /// <summary>The sales due by the date (the one sale when its id is given).</summary>
        public static List<MomoPayAutoSettelmentTransactions> GetDueDateTransactions(DateTime date, long? transactionId = null)
        {
            // A DueDate equal to the cutoff counts as due. When an id is given but that row is not
            // yet due, the result is an empty list.
            return Stubs.Store.Table<MomoPayAutoSettelmentTransactions>().Where(t => t.DueDate <= date && (transactionId == null || t.TransactionId == transactionId)).Select(Stubs.Store.Copy).ToList();
        }

        public static long SaveAutoSettelmentTransactions(MomoPayAutoSettelmentTransactions transaction)
        {
            return Stubs.Store.Save(transaction);
        }
    }
}
