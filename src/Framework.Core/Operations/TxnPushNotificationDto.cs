/*
 * Plain data holder for one transaction's details with no behavior of its own. It bundles
 * transaction identity, merchant and terminal ids, a notify URL and secret key, and payment
 * details. Amount and Tip are kept as strings, while TerminalId is a decimal and MerchantId a
 * nullable decimal.
 */
using Common.DbPropertyLayer;
using PBL.Utilities;

namespace Framework.Core
{
    public class TxnPushNotificationDto
    {
        public long TxnId { get;  set; }

        /// <summary>
        /// Nullable, so it can be left empty when no other transaction is linked.
        /// </summary>
        public long? OriginalTxnId { get; set; }

        public decimal? MerchantId { get; set; }

        public decimal TerminalId { get; set; }

        public string NotifyURL { get; set; }

        public string NotifySecretkey { get; set; }

        public int MerchantRefId { get; set; }

        public int? TerminalNodeId { get; set; }

        public string DateTimeLocalTrxn { get; set; }

        public string AuthorizationDateTime { get; set; }

        /// <summary>
        /// A TransactionTypeLookup value rather than a numeric type id.
        /// </summary>
        public TransactionTypeLookup TxnType { get; set; }

        public string Message { get; set; }

        public string PaidThrough { get; set; }

        public string SystemReference { get; set; }
        
        public string NetworkReference { get; set; }

        public string MerchantReference { get; set; }

        public string Amount { get; set; }

        public string Tip { get; set; }

        public string Currency { get; set; }

        public string PayerAccount { get; set; }

        public string PayerName { get; set; }

        public string ActionCode { get; set; }

        public int? SID { get; set; }

        public string Token { get; set; }

        public string Scheme { get; set; }
    }
}
