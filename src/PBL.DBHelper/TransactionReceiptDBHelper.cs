/*
 * Looks up a transaction by receipt token, by id or by external receipt number, and turns each hit
 * into a TransactionReceipt through ToReceipt. ToReceipt joins the transaction to its merchant,
 * terminal and currency rows, to the merchant's state and to the bank configuration cache. So each
 * receipt costs several table scans beyond the transaction lookup. A missing joined row still
 * yields a receipt, with those fields null or defaulted.
 */
using System.Collections.Generic;
using System.Linq;
using Common.DbPropertyLayer;
using Framework.Manager;

namespace PBL.DBHelper
{
    /// <summary>The receipts of the transactions: each transaction with its merchant, terminal, currency and bank.</summary>
    public static partial class TransactionDBHelper
    {
        public static TransactionReceipt GetTransactionReceipt(string receiptToken)
        {
            // Takes the first transaction whose token matches exactly; no match gives null through
            // ToReceipt.
            return ToReceipt(Stubs.Store.Table<Transaction>().FirstOrDefault(t => t.ReceiptToken == receiptToken));
        }

        public static TransactionReceipt GetTransactionReceipt(long transactionId)
        {
            return ToReceipt(Stubs.Store.Table<Transaction>().FirstOrDefault(t => t.ID == transactionId));
        }

        public static List<TransactionReceipt> GetTransactionReceiptByExternalReceiptNo(string externalReceiptNo)
        {
            // Every transaction sharing the external receipt number becomes its own receipt, and
            // no match gives an empty list rather than null.
            return Stubs.Store.Table<Transaction>().Where(t => t.ExternalReceiptNo == externalReceiptNo).Select(ToReceipt).ToList();
        }

        private static TransactionReceipt ToReceipt(Transaction transaction)
        {
            // This lets both single lookups return null when no transaction is found.
            if (transaction == null)
            {
                return null;
            }
            var merchant = Stubs.Store.Table<Merchant>().FirstOrDefault(m => m.MerchantRefId == transaction.MerchantRefId);
            var terminal = Stubs.Store.Table<Terminal>().FirstOrDefault(t => t.NodeId == transaction.TerminalNodeId);
            var currency = Stubs.Store.Table<Currency>().FirstOrDefault(c => c.Id == transaction.CurrencyId);
            // The state is only looked up when a merchant was found and has a StateId; its name
            // fills MerchantCity.
            var state = merchant?.StateId == null ? null : Stubs.Store.Table<State>().FirstOrDefault(s => s.Id == merchant.StateId);
            // With no merchant, or a merchant without a BankId, the bank id is 0, and that 0 is
            // both stored on the receipt and used for the logo lookup.
            long bankId = merchant?.BankId ?? 0;
            // Missing nullable values fall to their defaults: no date gives DateTime.MinValue, and
            // no amount or merchant ref id gives 0. The RRN is written with format "0", so
            // 123456789012 stays "123456789012" with no decimals, and a null RRN falls back to the
            // external receipt number. The merchant's own name wins over the name stored on the
            // transaction.
            return new TransactionReceipt
            {
                Id = transaction.ID,
                Date = transaction.Date.GetValueOrDefault(),
                Amount = transaction.Amount.GetValueOrDefault(),
                TipAmount = transaction.TipAmount,
                FeeAmount = transaction.FeeAmount,
                CurrencyId = transaction.CurrencyId,
                Currency = currency?.Describtion,
                TxnTypeId = transaction.TxnTypeId,
                ResponseCode = transaction.ResponseCode,
                ReceiptNo = transaction.ExternalReceiptNo,
                ReceiptToken = transaction.ReceiptToken,
                RRN = transaction.RRN?.ToString("0") ?? transaction.ExternalReceiptNo,
                STAN = transaction.STAN,
                MerchRefTxn = transaction.OrderId,
                AuthCode = transaction.AuthCode,
                BatchNo = transaction.BatchNo.ToString(),
                CardNo = transaction.CardNo,
                CardHolderName = transaction.CardHolderName,
                IsOnlinePinValid = transaction.IsOnlinePinValid,
                IsOfflinePinValid = transaction.IsOfflinePinValid,
                InstallCampaign = transaction.InstallCampaign,
                ExtraInformation = transaction.ExtraInformation,
                HostRefID = transaction.HostRefId,
                BankId = bankId,
                MonoLogo = CacheManager.Instance.GetBankConfiguration(bankId)?.MonoLogo,
                MerchantId = transaction.MerchantId.ToString("0"),
                MerchantRefId = transaction.MerchantRefId.GetValueOrDefault(),
                AggregatorId = transaction.AggregatorId,
                MerchantName = merchant?.MerchantName ?? transaction.MerchantName,
                MerchantAddress = merchant?.Address1,
                MerchantCity = state?.Name,
                TerminalId = transaction.TerminalId.GetValueOrDefault(),
                TerminalNodeId = transaction.TerminalNodeId,
                TerminalName = terminal?.Name
            };
        }
    }
}
