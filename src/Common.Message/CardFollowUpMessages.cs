using System;
using System.Collections.Generic;
using Common.Constants;
using Framework.Definitions;

namespace Common.Message.Framework.core
{
    /// <summary>An authorisation to void: by its transaction id, else by its network reference at the terminal.</summary>
    public partial class VoidAuthTransactionBaseReq : RequestBase
    {
        public long TransactionId { get; set; }
        public string NetworkReference { get; set; }
        public decimal? TerminalId { get; set; }
    }

    public partial class VoidAuthTransactionBaseRes : ResponseBase
    {
        public List<string> Errors { get; set; }
        public string ErrorTicket { get; set; }
    }

    /// <summary>An authorisation to capture, with the amount and the card data the host may need again.</summary>
    public partial class CaptureTransactionBaseReq : VoidAuthTransactionBaseReq
    {
        public decimal Amount { get; set; }
        public string PAN { get; set; }
        public string CVV2 { get; set; }
        public string ExpiryDate { get; set; }
        public string STAN { get; set; }
        public string email { get; set; }
        public bool NotifyOrderPayment { get; set; }
        public string OrderId { get; set; }
        public string MerchantReference { get; set; }
        public bool IsNotify { get; set; }
        public string MobileNo { get; set; }
        public string VerType { get; set; }
        public string VerToken { get; set; }
        public string ThreeDSXID { get; set; }
        public string ThreeDSECI { get; set; }
        public string ThreeDSenrolled { get; set; }
        public string ThreeDSstatus { get; set; }
        public string MotoFlag { get; set; }
        public string ICCardSystemRelatedData { get; set; }
        public string Track2Data { get; set; }
        public string PinBlock { get; set; }
        public string FingerPrintReference { get; set; }
    }

    public partial class CaptureTransactionBaseRes : VoidAuthTransactionBaseRes
    {
        public string AuthCode { get; set; }
        public string ReceiptNumber { get; set; }
        public string MerchantReference { get; set; }
        public string NetworkReference { get; set; }
        public long SystemReference { get; set; }
    }

    /// <summary>A refund to check against the transaction it refunds and what was refunded of it before.</summary>
    public partial class CheckTransactionForRefundReq : RequestBase
    {
        public long TransactionId { get; set; }
        public int? TxnTypeId { get; set; }
        public decimal Amount { get; set; }
        public decimal TransactionAmount { get; set; }
        public long? BankId { get; set; }
        public bool IsRefunded { get; set; }
        public decimal? TotalAmountRefunded { get; set; }
        public Common.DbPropertyLayer.Merchant Merchant { get; set; }
        public int? HostRefId { get; set; }
        public DateTime? TxnDate { get; set; }
        public CUBELang Lang { get; set; }
    }

    public partial class CheckTransactionForRefundRes : ResponseBase
    {
    }
}

namespace Common.Message.CubeMessages
{
    public partial class ExecuteTransactionReq
    {
        public bool IsNotify { get; set; }
        public string vpc_VerType { get; set; }
        public string vpc_3DSECI { get; set; }
        public string vpc_3DSenrolled { get; set; }
        public string vpc_3DSstatus { get; set; }
    }
}

namespace Common.Message.MoMoPayManagement
{
    /// <summary>A card refund of a MoMoPay order's transaction (or of its master transaction) through ExecuteTransaction.</summary>
    public partial class CubeRefundReq : RequestBase
    {
        public bool IsMaster { get; set; }
        public long? MasterTransactionId { get; set; }
        public long? TransactionId { get; set; }
        public decimal MerchantId { get; set; }
        public long TransactionAmount { get; set; }
        public long? TransactionDeliveryAmount { get; set; }
        public long? TransactionLogisticFees { get; set; }
    }

    public partial class CubeRefundRes : ResponseBase
    {
        public new bool Success { get; set; }
        public string ActionCode { get; set; }
        public string TransactionId { get; set; }
    }
}

namespace Common.Message.TransactionMessages
{
    /// <summary>The receipt of a transaction to send to an e-mail address.</summary>
    public partial class SendtransactionReceiptReq : RequestBase
    {
        public string EmailTo { get; set; }
        public string TransactionId { get; set; }
        public string ExternalReceiptNo { get; set; }
        public string MerchantId { get; set; }
        public int? MerchantRefId { get; set; }
    }

    public partial class SendtransactionReceiptRes : ResponseBase
    {
    }
}

namespace Framework.Definitions.YallaBill
{
    /// <summary>YallaBill's operations take the transform operations' request and response.</summary>
    public class YallaBillRequestBase : Transform.TransformRequestBase
    {
    }

    public class YallaBillResponseBase : Transform.TransformResponseBase
    {
    }

    public class YallaBillExtRequestBase : Transform.TransformRequestBase
    {
    }

    /// <summary>The response of YallaBill's external operations: a plain success flag with the message of a failure.</summary>
    public class YallaBillExtResponseBase : ResponseBase
    {
        public new bool Success { get; set; }
        public long? PipelineId { get; set; }
    }
}
