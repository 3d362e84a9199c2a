/*
 * Converts a stored Transaction into a TransactionData through an implicit operator. It copies the
 * ids, amounts, card and refund fields and looks up the currency's description in the Currency
 * table by the transaction's CurrencyId. A null transaction converts to null, so a Transaction
 * that may be null can be assigned straight to a TransactionData.
 */
namespace Common.DbPropertyLayer
{
    /// <summary>A stored transaction as the notifications read it: ids as numbers to format, the currency by name.</summary>
    public partial class TransactionData
    {
        public long ID { get; set; }
        public decimal? MerchantId { get; set; }
        public int? MerchantRefId { get; set; }
        /// <summary>
        /// Non-nullable, unlike the transaction's own TerminalId, so a transaction with no terminal
        /// id gives 0 here.
        /// </summary>
        public decimal TerminalId { get; set; }
        public int? TerminalNodeId { get; set; }
        public decimal? Amount { get; set; }
        public decimal? TipAmount { get; set; }
        public short? CurrencyId { get; set; }
        public string Currency { get; set; }
        public string Mobile { get; set; }
        public string URN { get; set; }
        public string ExternalReceiptNo { get; set; }

        /// <summary>
        /// Any assignment of a Transaction to a TransactionData runs this, and each run makes one
        /// Find on the Currency table.
        /// </summary>
        public static implicit operator TransactionData(Transaction transaction)
        {
            if (transaction == null)
            {
                return null;
            }
            // Currency comes from the row whose Id equals CurrencyId, read through the
            // null-conditional; when no row matches, Currency stays null while CurrencyId still
            // holds the raw value.
            return new TransactionData
            {
                ID = transaction.ID,
                MerchantId = transaction.MerchantId,
                MerchantRefId = transaction.MerchantRefId,
                TerminalId = transaction.TerminalId.GetValueOrDefault(),
                TerminalNodeId = transaction.TerminalNodeId,
                Amount = transaction.Amount,
                TipAmount = transaction.TipAmount,
                CurrencyId = transaction.CurrencyId,
                Currency = Stubs.Store.Table<Currency>().Find(c => c.Id == transaction.CurrencyId)?.Describtion,
                Mobile = transaction.Mobile,
                URN = transaction.URN,
                ExternalReceiptNo = transaction.ExternalReceiptNo,
                Date = transaction.Date,
                ResponseCode = transaction.ResponseCode,
                TxnTypeId = transaction.TxnTypeId,
                HostRefId = transaction.HostRefId,
                CardNo = transaction.CardNo,
                CardHolderName = transaction.CardHolderName,
                IsRefunded = transaction.IsRefunded,
                TotalAmountRefunded = transaction.TotalAmountRefunded
            };
        }
    }
}
