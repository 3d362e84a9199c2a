using System;
using Common.Constants;

namespace Common.DbPropertyLayer
{
    /// <summary>A request waiting for the MoMo API: a request to pay, a transfer, a refund or an authorization.</summary>
    public partial class MomoPayCallBackRequest
    {
        public long Id { get; set; }
        public Guid IdGuid { get; set; }
        public int CallBackType { get; set; }
        public int CallBackStatus { get; set; }
        public int? MerchantRefId { get; set; }
        public long? TerminalNodeId { get; set; }
        public string MobileNumber { get; set; }
        public string MomoPaySubMerchantsData { get; set; }
        public int? HostRefId { get; set; }
        public string MerchantReference { get; set; }
        public string MomoPayApiUser { get; set; }
        public string MomoPayApiPassword { get; set; }
        public long? TransactionId { get; set; }
        public string AuthReqId { get; set; }
        public string CallBackURL { get; set; }
        public bool IsProcessing { get; set; }
        public long TransactionAmount { get; set; }
        public long? TransactionDeliveryAmount { get; set; }
        public long? TransactionLogisticFees { get; set; }
        public long? MasterTransactionId { get; set; }
        public string BaseURL { get; set; }
        public bool IsMaster { get; set; }
        public bool IsMomo { get; set; }
        public string ResponseStr { get; set; }
    }

    /// <summary>A merchant's MoMoPay account: its wallet and its API user.</summary>
    public partial class MomoPayAccount
    {
        public int Id { get; set; }
        public string MomoPayMobileNumber { get; set; }
        public string APIUserId { get; set; }
        public string APIUserPassword { get; set; }
        public long? BankId { get; set; }
        public bool EnableMomoQRGenerator { get; set; }
        public bool IsMaster { get; set; }
        public bool IsDelivery { get; set; }
        public bool IsCommission { get; set; }
        public bool IsLogisticFees { get; set; }
        public bool AllowTransferCommissionAmount { get; set; }
    }

    /// <summary>One stage of a MoMo refund and how it ended.</summary>
    public partial class MomoPayRefundTxnDetails
    {
        public long Id { get; set; }
        public long? MasterTransactionId { get; set; }
        public long? TransactionId { get; set; }
        public int? MerchantRefId { get; set; }
        public long? TerminalNodeId { get; set; }
        public short Stage { get; set; }
        public short Status { get; set; }
        public string Reason { get; set; }
        public DateTime DateTime { get; set; }
        public long TransactionAmount { get; set; }
        public long? TransactionDeliveryAmount { get; set; }
        public long? TransactionLogisticFees { get; set; }
    }

    /// <summary>A sub merchant's share of a MoMoPay sale, settled after delivery.</summary>
    public partial class MomoPaySettelmentAfterDelivery
    {
        public long Id { get; set; }
        public long MasterTransactionId { get; set; }
        public long? TransactionId { get; set; }
        public int MerchantRefId { get; set; }
        public long TerminalNodeId { get; set; }
        public long Amount { get; set; }
        public long DeliveryAmount { get; set; }
        public long CommissionAmount { get; set; }
        public long? LogisticFeesAmount { get; set; }
        public long? OriginalId { get; set; }
        public long? DeliveryOriginalId { get; set; }
        public long? CommissionOriginalId { get; set; }
        public long? LogisticFeesOriginalId { get; set; }
        public bool IsRefund { get; set; }
        public bool IsSettled { get; set; }
        public string ServiceName { get; set; }
        public Source source { get; set; }
    }

    /// <summary>A sale's transfer to the merchant's wallet after delivery.</summary>
    public partial class MomoPayTransferAfterDeliveryStatus
    {
        public long Id { get; set; }
        public long TransactionId { get; set; }
        public int MerchantRefId { get; set; }
        public long BankId { get; set; }
        public int CurrencyId { get; set; }
        public decimal? NetAmount { get; set; }
        public decimal RefundAmount { get; set; }
        public decimal RefundDeliveryAmount { get; set; }
        public MomoPayTransferAfterDeliveryStatusEum Status { get; set; }
        public bool IsSettled { get; set; }
        public DateTime? SettelmentDateTime { get; set; }
        public DateTime? TransferDateTime { get; set; }
        public string CallBackRequestURL { get; set; }
    }

    /// <summary>A sale due to be settled to the merchant's MoMo wallet.</summary>
    public partial class MomoPayAutoSettelmentTransactions
    {
        public long Id { get; set; }
        public long TransactionId { get; set; }
        public DateTime CreationDate { get; set; }
        public DateTime SettelmentDate { get; set; }
        public bool IsRefund { get; set; }
        public bool IsSettled { get; set; }
        public DateTime DueDate { get; set; }
    }

    /// <summary>The commission taken from a MoMoPay sale.</summary>
    public partial class MomoPayTransactionCommission
    {
        public long Id { get; set; }
        public long TransactionId { get; set; }
        public decimal CommissionAmount { get; set; }
    }

    /// <summary>A bank's group of merchant categories and the days after which their MoMoPay sales are settled.</summary>
    public partial class GroupCategoryCode
    {
        public long Id { get; set; }
        public long BankId { get; set; }
        public int CategoryCodeId { get; set; }
        public int AutoSettlementDays { get; set; }
    }

    public partial class AMSTransactions
    {
        public string ExternalReferenceId { get; set; }
        public bool IsSuspect { get; set; }
    }

    public partial class CommunicationLog
    {
        public string ResponseDateTime { get; set; }
    }

    public partial class Host
    {
        /// <summary>Status checks after one minute instead of the usual wait.</summary>
        public bool ManualCheckStatus { get; set; }

        /// <summary>The service's URL that the MoMo API calls back when a request completes.</summary>
        public string CallBackURL { get; set; }
    }

    public partial class TransactionTypes
    {
        public const int Purchase = 1;
    }
}

namespace Common.DbPropertyLayer
{
    /// <summary>A PayLink QR order and the wallet switch's transaction behind it.</summary>
    public partial class QROrder
    {
        public long Id { get; set; }
        public long? PWMSTxnId { get; set; }
    }
}
