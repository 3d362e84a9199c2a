/*
 * Queries over Transaction rows, most of them scoped by InBatch to one merchant, terminal node and
 * batch number. VoidTypes separates voids and cancelled pre-authorisation completions from the
 * transactions they cancel. Lookups by STAN, RRN and receipt skip those types, while
 * GetVoidTransactionByStan and GetTransactionByVoidStan look only for them. GetSettlementTotals
 * and UpdateSettlementTransactions both select approved rows whose SettlementId is null. Totals
 * therefore have to be read before the rows are marked, because marked rows drop out of the
 * totals.
 */
using System.Collections.Generic;
using System.Linq;
using Common.DbPropertyLayer;
using Framework.Manager;

namespace PBL.DBHelper
{
    /// <summary>The card jobs' queries over the transactions: by STAN within a terminal's batch, by RRN, and the batch totals.</summary>
    public static partial class TransactionDBHelper
    {
        /// <summary>
        /// These operation values are matched against TxnTypeId to recognise a cancelling
        /// transaction.
        /// </summary>
        private static readonly int[] VoidTypes = { (int)Common.Constants.OperationEnum.Void, (int)Common.Constants.OperationEnum.CancelPreAuthorizationCompletion };

        private static IEnumerable<Transaction> InBatch(long merchantRefId, long nodeId, int batchNo)
        {
            // The filter is applied anew each time a caller enumerates the result.
            return Stubs.Store.Table<Transaction>().Where(t => t.MerchantRefId == merchantRefId && t.TerminalNodeId == nodeId && t.BatchNo == batchNo);
        }

        /// <summary>With a STAN: that STAN if a transaction of the batch already has it; without: the batch's last STAN.</summary>
        public static string GetLastStanForTransaction(long merchantRefId, long nodeId, int batchNo, string stan = null)
        {
            var batch = InBatch(merchantRefId, nodeId, batchNo);
            // A given STAN turns the call into an existence check: the same STAN comes back if a
            // batch row has it, null if none does.
            if (stan != null)
            {
                return batch.Where(t => t.STAN == stan).Select(t => t.STAN).FirstOrDefault();
            }
            // Without a STAN, the row with the highest ID supplies it; an empty batch gives null.
            return batch.OrderByDescending(t => t.ID).Select(t => t.STAN).FirstOrDefault();
        }

        public static Transaction GetTransactionByStan(int batchNo, long nodeId, long merchantRefId, string stan)
        {
            // Voids are skipped because a void can carry the same STAN as the transaction it
            // cancels.
            return Stubs.Store.Copy(InBatch(merchantRefId, nodeId, batchNo).FirstOrDefault(t => t.STAN == stan && !VoidTypes.Contains(t.TxnTypeId)));
        }

        /// <summary>The void in the batch of the transaction with the STAN.</summary>
        public static Transaction GetVoidTransactionByStan(int batchNo, long nodeId, long merchantRefId, string stan)
        {
            var original = GetTransactionByStan(batchNo, nodeId, merchantRefId, stan);
            // A void counts only if approved, and it can match either by carrying the STAN itself
            // or by pointing at the original through OriginalTxnId. When no original is found,
            // only the STAN match remains.
            return Stubs.Store.Copy(InBatch(merchantRefId, nodeId, batchNo).FirstOrDefault(t => VoidTypes.Contains(t.TxnTypeId) && t.ResponseCode == 0
                && (t.STAN == stan || (original != null && t.OriginalTxnId == original.ID))));
        }

        public static Transaction GetTransactionByVoidStan(int batchNo, long nodeId, long merchantRefId, string stan)
        {
            // Unlike GetVoidTransactionByStan, this matches the void by STAN alone and does not
            // require approval.
            return Stubs.Store.Copy(InBatch(merchantRefId, nodeId, batchNo).FirstOrDefault(t => VoidTypes.Contains(t.TxnTypeId) && t.STAN == stan));
        }

        public static Transaction GetTransactionByBatchNodeMerchant(decimal batchId, long nodeId, long merchantRefId)
        {
            // Casting batchId to int drops any fraction; the first row of that batch is returned.
            return Stubs.Store.Copy(InBatch(merchantRefId, nodeId, (int)batchId).FirstOrDefault());
        }

        /// <summary>The approved, not yet settled sales and refunds of the batch, counted and summed; a pre-authorisation
        /// holds money without taking it, so only its completion counts.</summary>
        public static SettlementTotals GetSettlementTotals(long nodeId, long merchantRefId, int batchNo, int hostId)
        {
            // Refund types come from the cached TransactionTypesList, not from the table that
            // IsRefundType reads.
            var refundTypes = CacheManager.Instance.TransactionTypesList.Where(t => t.IsRefund).Select(t => t.TransactionTypeId).ToList();
            // A hostId of 0 accepts every host. Otherwise the row's HostRefId must belong to a
            // Host with that HostID. Authorisations are left out because only their completion
            // moves money.
            var approved = InBatch(merchantRefId, nodeId, batchNo).Where(t => t.ResponseCode == 0 && t.SettlementId == null && !VoidTypes.Contains(t.TxnTypeId)
                && t.TxnTypeId != (int)PBL.Utilities.TransactionTypeLookup.Authorization
                && (hostId == 0 || Stubs.Store.Table<Host>().Any(h => h.HostID == hostId && h.HostRefId == t.HostRefId))).ToList();
            var refunds = approved.Where(t => refundTypes.Contains(t.TxnTypeId)).ToList();
            // For example, approved sales of 100 and 50 and a refund of 30 give SaleTotalCount 2
            // with SaleTotalAmount 150, and RefundTotalCount 1 with RefundTotalAmount 30. A null
            // Amount counts as 0.
            var sales = approved.Except(refunds).ToList();
            return new SettlementTotals
            {
                SaleTotalCount = sales.Count,
                SaleTotalAmount = (long)sales.Sum(t => t.Amount.GetValueOrDefault()),
                RefundTotalCount = refunds.Count,
                RefundTotalAmount = (long)refunds.Sum(t => t.Amount.GetValueOrDefault())
            };
        }

        public static List<TransactionWithToken> GetAllTransactionWithTokenForUploadBatch(decimal batchId, long nodeId, long merchantRefId)
        {
            var tokens = Stubs.Store.Table<TransactionsToken>();
            return InBatch(merchantRefId, nodeId, (int)batchId).Select(t =>
            {
                // The row is built by a JSON round trip, which copies the properties that share
                // names with TransactionWithToken.
                var row = Newtonsoft.Json.Linq.JObject.FromObject(t).ToObject<TransactionWithToken>();
                // The first token whose OriginalTrxnId is the transaction's ID is used; a row
                // without a token keeps a null Token.
                row.Token = tokens.FirstOrDefault(k => k.OriginalTrxnId == t.ID)?.Token;
                return row;
            }).ToList();
        }

        /// <summary>The transaction with the retrieval reference (as RRN or external receipt number), at the terminal and
        /// for the invoice when given.</summary>
        public static Transaction GetTransactionByRRN(string rrn, decimal? terminalId = null, string invoiceNo = null)
        {
            // A blank reference returns null before any query runs.
            if (string.IsNullOrWhiteSpace(rrn))
            {
                return null;
            }
            // A reference that isn't numeric leaves number at 0. For example, "123456" can match
            // RRN 123456 or the receipt number "123456".
            decimal.TryParse(rrn, out decimal number);
            return Stubs.Store.Copy(Stubs.Store.Table<Transaction>().FirstOrDefault(t => (t.RRN == number || t.ExternalReceiptNo == rrn)
                && !VoidTypes.Contains(t.TxnTypeId) && (terminalId == null || t.TerminalId == terminalId) && (invoiceNo == null || t.InvoiceNumber == invoiceNo)));
        }

        public static Transaction GetTransactionByExternalReceiptNumber(string externalReceiptNo, long? merchantRefId, decimal? terminalId)
        {
            // A null merchant or terminal drops that condition from the match.
            return Stubs.Store.Copy(Stubs.Store.Table<Transaction>().FirstOrDefault(t => t.ExternalReceiptNo == externalReceiptNo
                && (merchantRefId == null || t.MerchantRefId == merchantRefId) && (terminalId == null || t.TerminalId == terminalId)));
        }

        public static Transaction GetTransactionByExternalReceiptNumberAndTerminal(string externalReceiptNo, decimal terminalId)
        {
            return GetTransactionByExternalReceiptNumber(externalReceiptNo, null, terminalId);
        }
    }

    public static class TerminalMerchantBatchDBHelper
    {
        /// <summary>The batch with the number, or without a number the terminal's latest batch at the merchant.</summary>
        public static TerminalMerchantBatch GetTerminalMerchantBatch(long merchantRefId, long nodeId, int? batchId = null)
        {
            // With a number, that batch is returned; without one, the batch with the highest
            // BatchId for the merchant and node.
            return Stubs.Store.Copy(Stubs.Store.Table<TerminalMerchantBatch>().Where(b => b.MerchantRefId == merchantRefId && b.NodeId == nodeId
                && (batchId == null || b.BatchId == batchId)).OrderByDescending(b => b.BatchId).FirstOrDefault());
        }

        public static long SaveTerminalMerchantBatch(TerminalMerchantBatch batch)
        {
            return Stubs.Store.Save(batch);
        }
    }

    public static class SettlementDBHelper
    {
        public static int SaveSettlement(Settlement settlement)
        {
            return (int)Stubs.Store.Save(settlement);
        }

        /// <summary>Marks the approved transactions of the batch at the host as settled by the settlement.</summary>
        public static void UpdateSettlementTransactions(long nodeId, int merchantRefId, int batchNo, int hostRefId, int settlementId)
        {
            // A hostRefId of 0 marks the rows of every host; otherwise only rows whose HostRefId
            // equals it are marked.
            foreach (var transaction in Stubs.Store.Table<Transaction>().Where(t => t.TerminalNodeId == nodeId && t.MerchantRefId == merchantRefId
                && t.BatchNo == batchNo && t.ResponseCode == 0 && t.SettlementId == null && (hostRefId == 0 || t.HostRefId == hostRefId)))
            {
                // The field is set on each row the query yields, with no call to Save.
                transaction.SettlementId = settlementId;
            }
        }
    }
}
