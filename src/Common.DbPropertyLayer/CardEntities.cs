/*
 * Adds columns to partial entity classes of the card payment data: transactions, terminals,
 * merchants, banks, hosts, batches, settlements, BIN routes, tokens and provider accounts. Each
 * class is partial, so these members join those declared under the same class name elsewhere in
 * Common.DbPropertyLayer, and the follow-up entities extend several of them further. Almost every
 * member is an auto-property holding a column. The exception is Transaction.TotalAmountRefunded,
 * which queries TransactionDBHelper with the transaction's ID on every read.
 */
using System;
using System.Collections.Generic;

namespace Common.DbPropertyLayer
{
    public partial class Transaction
    {
        public long? DCCTxnId { get; set; }
        public string InstallCampaign { get; set; }
        /// <summary>
        /// Holds a ReportedStatus number as a plain int: 0 Pending, 1 Success, 2 Failed, 3 Aborted,
        /// or -1 NotApplicable. Comparing it with the enum needs a cast.
        /// </summary>
        public int Reported { get; set; }
        public int? HostRefId { get; set; }
        public int? AcquirerId { get; set; }
        public string MerchantName { get; set; }
        public bool? IsOnlinePinValid { get; set; }
        public bool? IsOfflinePinValid { get; set; }
        public string CardNo { get; set; }
        public string CardHolderName { get; set; }
        public int? TransactionMethodId { get; set; }
        public string PosConditionCode { get; set; }
        /// <summary>
        /// This is an int, while TerminalMerchantBatch.BatchId is a decimal and
        /// TransactionReceipt.BatchNo is a string, so copying a batch number between them needs a
        /// conversion.
        /// </summary>
        public int BatchNo { get; set; }
        public string ApplicationId { get; set; }
        public string ApplicationName { get; set; }
        public string ApplicationLabel { get; set; }
        public string InvoiceReference1 { get; set; }
        public string InvoiceReference2 { get; set; }
        public string InvoiceReference3 { get; set; }
        /// <summary>
        /// A decimal here but a string on TransactionReceipt. A number keeps no leading zeros, so
        /// text made from it has none: 0012 is stored as 12 and prints as "12".
        /// </summary>
        public decimal? RRN { get; set; }
        public double? Lat { get; set; }
        public double? Lng { get; set; }
        /// <summary>
        /// Nullable, and C#'s lifted operators carry the null through: Amount + TipAmount is null
        /// when TipAmount is null, so a sum that must exist needs TipAmount ?? 0.
        /// </summary>
        public decimal? TipAmount { get; set; }
        public decimal? FeeAmount { get; set; }
        public bool IsRefunded { get; set; }
        public long? SettlementId { get; set; }

        /// <summary>What was refunded of the transaction so far.</summary>
        [Newtonsoft.Json.JsonIgnore]
        public decimal TotalAmountRefunded => PBL.DBHelper.TransactionDBHelper.GetTotalAmountRefundForTransaction(ID);
    }

    /// <summary>A transaction with the card token it was stored under, for a batch upload.</summary>
    public partial class TransactionWithToken : Transaction
    {
        public string Token { get; set; }
    }

    public partial class Terminal
    {
        public bool IsCard { get; set; }
        public int Status { get; set; }
        public long? DigQRNodeId { get; set; }
        public int? ConfigurationProfile_Id { get; set; }
        public string AcquirerTerminalId { get; set; }
        public string SID { get; set; }
        public string Token { get; set; }
        public string TerminalEmail { get; set; }
    }

    public partial class Merchant
    {
        public bool VPOSEnabled { get; set; }
        public bool IsTokenized { get; set; }
        public long? TokenizationAccountId { get; set; }
    }

    public partial class BankConfiguration
    {
        public bool VPOSEnabled { get; set; }
        public bool IgnoreDMCardPresent { get; set; }
        public bool IgnoreDMCardNotPresent { get; set; }
        public string NPSPOSAcquirerCode { get; set; }
        public string NPSECommerceAcquirerCode { get; set; }
        public string NPGECommerceAcquirerCode { get; set; }
    }

    public partial class Bank
    {
        /// <summary>
        /// No initializer, so the list is null until it is assigned. Its order is kept as stored,
        /// since a List keeps insertion order.
        /// </summary>
        public List<int> HostsOrderPOS { get; set; }
        public List<int> HostsOrderEcommerce { get; set; }
    }

    public partial class TerminalMerchant
    {
        public int MerchantRefId { get; set; }
    }

    public partial class Host
    {
        public string TPMerchantId { get; set; }
        public string TPMerchantName { get; set; }
        public string TPEncryptionKey { get; set; }
        public bool IsMiGSEnabled { get; set; }
        public string IPAddress { get; set; }
        public int Port1 { get; set; }
    }

    public partial class Country
    {
        public string Iso { get; set; }
    }

    public partial class TransactionTypes
    {
        public string MessageTypeID { get; set; }
        public string ProcessingCode { get; set; }
        public int TransactionChannel { get; set; }
    }

    /// <summary>The batch a terminal's transactions go into at a merchant; Status 1 open, 0 closed, 2 settlement failed.</summary>
    public partial class TerminalMerchantBatch
    {
        public long Id { get; set; }
        public long NodeId { get; set; }
        public int MerchantRefId { get; set; }
        public decimal BatchId { get; set; }
        public int Status { get; set; }
        public DateTime? OpenDate { get; set; }
        public DateTime? CloseDate { get; set; }
        public string ClosedBy { get; set; }
    }

    public partial class SettlementTotals
    {
        /// <summary>
        /// The counts are int and the amounts are long, while transaction amounts are decimal.
        /// Summing transactions into these needs a cast, and a decimal-to-long cast drops any
        /// fraction: (long)12.75m is 12.
        /// </summary>
        public int SaleTotalCount { get; set; }
        public long SaleTotalAmount { get; set; }
        public int RefundTotalCount { get; set; }
        public long RefundTotalAmount { get; set; }
    }

    public partial class Settlement
    {
        public int Id { get; set; }
        /// <summary>
        /// Batch numbers are typed differently on each entity: int here, decimal on
        /// TerminalMerchantBatch and int on Transaction.
        /// </summary>
        public int BatchId { get; set; }
        public decimal MerchantId { get; set; }
        public int MerchantRefId { get; set; }
        public decimal TerminalId { get; set; }
        public long TerminalNodeId { get; set; }
        public DateTime Date { get; set; }
        public int SalesCount { get; set; }
        public long SaleTotals { get; set; }
        public int RefundCount { get; set; }
        public long RefundTotals { get; set; }
    }

    public partial class ConfigurationProfileParamter
    {
        public long Id { get; set; }
        public int ConfigurationProfileId { get; set; }
        public string ParamterName { get; set; }
        public string ParamterValue { get; set; }
    }

    /// <summary>Which host serves a card BIN range at a bank (or a merchant).</summary>
    public partial class TransactionRoute
    {
        public long Id { get; set; }
        /// <summary>
        /// BinFrom and BinTo are strings, so comparisons order them by character, not by number:
        /// "45" sorts after "123". A range check works only on values of equal length or on parsed
        /// numbers.
        /// </summary>
        public string BinFrom { get; set; }
        public string BinTo { get; set; }
        public long? BankId { get; set; }
        public int? MerchantRefId { get; set; }
        public int? HostId { get; set; }
    }

    public partial class TransactionResponseCode
    {
        public long Id { get; set; }
        /// <summary>
        /// Kept as a string, whereas TransactionReceipt.ResponseCode is an int?, so "05" becomes 5
        /// when parsed into it.
        /// </summary>
        public string TranResponseCode { get; set; }
        public string Description { get; set; }
    }

    public partial class TransactionsToken
    {
        public long Id { get; set; }
        public long OriginalTrxnId { get; set; }
        public string Token { get; set; }
        public DateTime CreateDate { get; set; }
    }

    public partial class TransactionDetails
    {
        public long Id { get; set; }
        public long TransactionId { get; set; }
        public int? InstallmentMonths { get; set; }
        public string IPAddress { get; set; }
        public string DeviceFingerprint { get; set; }
        public int? TxnSource { get; set; }
    }

    public partial class TransactionFee
    {
        public long Id { get; set; }
        public long TransactionId { get; set; }
        public decimal Amount { get; set; }
        public DateTime Date { get; set; }
        public int FeeType { get; set; }
    }

    public partial class RefundTransactionDetails
    {
        public long Id { get; set; }
        public long OriginalTxnId { get; set; }
        public string RefundReason { get; set; }
        /// <summary>
        /// Holds a TransactionSource number. It is an int?, so it needs a cast to and from the
        /// enum, and it is null when no source is set.
        /// </summary>
        public int? RefundSource { get; set; }
        public long? RefundUserCreatorId { get; set; }
    }

    public partial class DCCTransaction
    {
        public long Id { get; set; }
        public string ExchangeRate { get; set; }
        public string ForeignAmount { get; set; }
        public string ForeignCurrency { get; set; }
    }

    public partial class NPSTransactionDetails
    {
        public long Id { get; set; }
        public long TransactionId { get; set; }
        public string EncryptedCardNo { get; set; }
        public string CaptureDate { get; set; }
        public string ExternalReceiptToken { get; set; }
        public string Token3D { get; set; }
    }

    public partial class MPGSTransaction
    {
        public long Id { get; set; }
        public long CubeOriginalTxnId { get; set; }
        public string MPGSTxnId { get; set; }
        public string OrderId { get; set; }
        public int TxnType { get; set; }
        public string AuthCode { get; set; }
    }

    public partial class MPGSAccountVM : MPGSAccount
    {
    }

    public partial class MPGSAccount
    {
        public int HostRefId { get; set; }
        public string MerchantName { get; set; }
        public string URL { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool IsSubMerchant { get; set; }
    }

    public partial class CyberSourceAccountVM : CyberSourceAccount
    {
    }

    public partial class CyberSourceAccount
    {
        public int HostRefId { get; set; }
        public string MerchantId { get; set; }
        public string KeyId { get; set; }
        public string SecretKey { get; set; }
        public string ThirdPartyCertificationNumber { get; set; }
    }

    public partial class TouchPointAccount
    {
        public int Id { get; set; }
        public string SubMerchantId { get; set; }
        public string SubMerchantName { get; set; }
    }

    public partial class EPGAccount
    {
        public int Id { get; set; }
        public string SSLCertContent { get; set; }
        public string SSLCertPassword { get; set; }
        public string Customer { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }

    public partial class TokenizationAccount
    {
        public long Id { get; set; }
        public long TokenizationType { get; set; }
        public string ApiKey { get; set; }
    }

    public partial class PushPaymentOrder
    {
        public long Id { get; set; }
        public int MerchantRefId { get; set; }
        public long NodeId { get; set; }
        /// <summary>
        /// Typed with the enum itself, unlike most status columns here, so no cast is needed to
        /// compare it.
        /// </summary>
        public Common.Constants.PushPaymentOrderEnums.PushOrderStatus Status { get; set; }
        public DateTime ExpiryDateTime { get; set; }
        public DateTime? UpdateTime { get; set; }
        public long? TxnId { get; set; }
    }

    public partial class UserProfile
    {
        /// <summary>
        /// A long here, but the follow-up entities expose it again as an int through UserId, and
        /// that getter casts it down.
        /// </summary>
        public long Id { get; set; }
        public int? MerchantRefId { get; set; }
        public long? TerminalNodeId { get; set; }
        public string Email { get; set; }
        public string FBToken { get; set; }
        public string Lang { get; set; }
    }

    public partial class UserNotification
    {
        public long Id { get; set; }
        public DateTime Date { get; set; }
        public long TransId { get; set; }
        public string To { get; set; }
        public string ToName { get; set; }
        public string From { get; set; }
        public string FromName { get; set; }
        public int MerchantRefId { get; set; }
        public string Message { get; set; }
        public string MessageAr { get; set; }
    }

    public partial class PointDetail
    {
        public long Id { get; set; }
        public long PointTransactionId { get; set; }
        public long? CardTransactionId { get; set; }
        public long RedeemedTouchPoints { get; set; }
        public long TotalAmountByPoint { get; set; }
        public long TotalAmountByCard { get; set; }
    }
}
