/*
 * Adds MomoPay lookups to the merchant, terminal, transaction and terminal-merchant helpers. They
 * find a merchant by MomoPayAccountId, a merchant's default terminal, and the transactions that
 * point back at an original one. They also check that a merchant and terminal pair belongs to a
 * bank.
 */
using System.Collections.Generic;
using System.Linq;
using Common.DbPropertyLayer;

namespace PBL.DBHelper
{
    public static partial class MerchantDBHelper
    {
        public static Merchant GetMerchantByMoMoPayAccountId(int momoPayAccountId)
        {
            return Stubs.Store.Table<Merchant>().FirstOrDefault(m => m.MomoPayAccountId == momoPayAccountId);
        }
    }

    public static partial class TerminalDBHelper
    {
        /// <summary>The merchant's first terminal.</summary>
        public static Terminal GetOneDefaultTerminalByMerchantRefId(decimal merchantRefId)
        {
            // Default means the lowest NodeId among the merchant's terminals; a merchant with no
            // terminals gives null.
            return Stubs.Store.Table<Terminal>().Where(t => t.MerchantRefId == merchantRefId).OrderBy(t => t.NodeId).FirstOrDefault();
        }
    }

    public static partial class TransactionDBHelper
    {
        /// <summary>The transactions made on the given one (its refunds).</summary>
        public static List<Transaction> GetTransactionByOriginalTxnId(long originalTxnId)
        {
            // Each match goes through Stubs.Store.Copy; no match gives an empty list.
            return Stubs.Store.Table<Transaction>().Where(t => t.OriginalTxnId == originalTxnId).Select(Stubs.Store.Copy).ToList();
        }
    }

    public static partial class TerminalMerchantDBHelper
    {
        /// <summary>Whether the sub merchant and its terminal are of the bank and the terminal is the merchant's.</summary>
        public static bool MomoPayValidateMerchantWithMasterMerchant(long merchantId, long terminalId, long bankId)
        {
            var merchant = Stubs.Store.Table<Merchant>().FirstOrDefault(m => m.MerchantId == merchantId && m.BankId == bankId);
            // The bank is checked on the merchant row only, and the terminal just has to carry
            // that merchant's MerchantRefId. No merchant means false, with no terminal lookup.
            return merchant != null && Stubs.Store.Table<Terminal>().Any(t => t.TerminalId == terminalId && t.MerchantRefId == merchant.MerchantRefId);
        }
    }
}
