/*
 * Core transaction reads and writes. It loads by id through Stubs.Store.Copy, saves, totals the
 * approved refunds of a sale, works out its MDR, and sets its reported state by a load followed by
 * a save.
 */
using System.Linq;
using Common.DbPropertyLayer;

namespace PBL.DBHelper
{
    public static partial class TransactionDBHelper
    {
        public static Transaction GetTransaction(long txnId)
        {
            return Stubs.Store.Copy(Stubs.Store.Table<Transaction>().FirstOrDefault(t => t.ID == txnId));
        }

        public static long SaveTransaction(Transaction transaction)
        {
            return Stubs.Store.Save(transaction);
        }

        /// <summary>What the approved refunds of the transaction (flagged so, or of a refund type) took back of it.</summary>
        public static decimal GetTotalAmountRefundForTransaction(long txnId)
        {
            // A null ResponseCode counts as 0 and so as approved, and a null Amount counts as 0;
            // with no such rows the sum is 0.
            return Stubs.Store.Table<Transaction>().Where(t => t.OriginalTxnId == txnId && (t.IsRefund || IsRefundType(t.TxnTypeId)) && t.ResponseCode.GetValueOrDefault() == 0)
                .Sum(t => t.Amount.GetValueOrDefault());
        }

        /// <summary>The MDR of the transaction: the aggregator's when one is named, else the transaction merchant's.</summary>
        public static TransactionMDRInformation GetTransactionMDRInformation(long txnId, int? aggregatorId)
        {
            var transaction = GetTransaction(txnId);
            if (transaction == null)
            {
                return null;
            }
            var merchantRefId = aggregatorId ?? transaction.MerchantRefId;
            // A rate for the transaction's own type wins; otherwise the merchant's row with no
            // TransactionTypeId is the fallback.
            var mdr = Stubs.Store.Table<MerchantMDR>().FirstOrDefault(m => m.MerchantRefId == merchantRefId && m.TransactionTypeId == transaction.TxnTypeId)
                ?? Stubs.Store.Table<MerchantMDR>().FirstOrDefault(m => m.MerchantRefId == merchantRefId && m.TransactionTypeId == null);
            if (mdr == null)
            {
                return null;
            }
            // The value is percent plus flat, rounded to whole units with decimal.Round's default
            // to-even rule. For example, amount 1200, rate 2 and flat 0.5 give 24.5, which rounds
            // to 24.
            return new TransactionMDRInformation
            {
                TxnId = txnId,
                MDRCalculateValue = decimal.Round(transaction.Amount.GetValueOrDefault() * mdr.MDRValue / 100m + mdr.MDRFlat, 0)
            };
        }

        public static void UpdateTransactionReportedState(long txnId, int reportedState)
        {
            var transaction = GetTransaction(txnId);
            // An unknown id changes nothing.
            if (transaction != null)
            {
                transaction.ReportedState = reportedState;
                SaveTransaction(transaction);
            }
        }
    }
}
