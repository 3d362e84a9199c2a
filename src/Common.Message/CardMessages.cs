/*
 * Data shapes passed between the card-transaction operation, its hosts, the refund and reversal
 * operations and the receipt lookup. Apart from the refund-sale request's log form, they hold
 * values and no logic. ExecuteTransactionReq carries the terminal's or web page's fields and nests
 * AdditionalCustomerData, FieldData lists, ServiceData (each with its own FieldData) and MoMoPay
 * sub-merchant delivery amounts. ExecuteTransactionRes returns the host's result. The NPS refund
 * request is the base of the NPG one, so both share its redacted ToString, and responses built on
 * TransformResponseBase start out successful with an empty error list.
 */
using System;
using System.Collections.Generic;
using Common.Constants;
using Common.DbPropertyLayer;
using Common.Message.Framework.core;

namespace Common.Message.CubeMessages
{
    /// <summary>A card transaction as a POS terminal or an e-commerce page sends it (ISO-8583 fields by name).</summary>
    public partial class ExecuteTransactionReq
    {
        /// <summary>
        /// Parsed as an integer together with ProcessingCode to look up the transaction type, so
        /// "0200" with "000000" gives 200 and 0. Text that is not a number, or a lookup result of
        /// zero or less, leaves the type as it was.
        /// </summary>
        public string MessageTypeID { get; set; }
        public string ProcessingCode { get; set; }
        /// <summary>
        /// Taken as the clear card number unless it is blank or contains "X". A blank PAN falls
        /// back to Track2Data. A masked value such as "123456XXXXXX3456" becomes both the clear and
        /// the masked number only when no clear number was found before.
        /// </summary>
        public string PAN { get; set; }
        /// <summary>
        /// Read only when PAN is blank: the part before the first "=", with leading ";" removed, so
        /// ";1234567812345678=2812" gives "1234567812345678".
        /// </summary>
        public string Track2Data { get; set; }
        public string DateExpiration { get; set; }
        public string DateEffective { get; set; }
        public string cvv2 { get; set; }
        public string PINKey { get; set; }
        public string PINData { get; set; }
        public string PinBlock { get; set; }
        public string ICCardSystemRelatedData { get; set; }
        /// <summary>
        /// GetTransactionAmount returns this only when the response's AmountTrxn is null or
        /// whitespace.
        /// </summary>
        public string AmountTrxn { get; set; }
        public string TipAmount { get; set; }
        public string FeeAmount { get; set; }
        public string CurrencyCodeTrxn { get; set; }
        public string SystemTraceNr { get; set; }
        public string OrgTrxnStan { get; set; }
        public DateTime? OrgTranDate { get; set; }
        public string DateTimeLocalTrxn { get; set; }
        public string CardAcceptorTerminalID { get; set; }
        public string CardAcceptorIDcode { get; set; }
        public string CardAcceptorNameLocation { get; set; }
        public string CardAcceptorBusinessCode { get; set; }
        public string AcquirerTerminalId { get; set; }
        public string AcquiringInstID { get; set; }
        public string MerchantName { get; set; }
        public string MerchantType { get; set; }
        public string BankId { get; set; }
        public string NPSAcquirerCode { get; set; }
        public string NPGAcquirerCode { get; set; }
        /// <summary>
        /// Left-padded with zeros to three characters, then its first two digits give the entry
        /// mode: "51" becomes "051" and mode 5, and "0511" gives "05". The mode is kept only if
        /// EntryMode defines it, and a blank or non-numeric value leaves the mode null.
        /// </summary>
        public string POSEntryMode { get; set; }
        public string MsgReasonCode { get; set; }
        public string FunctionCode { get; set; }
        public string MotoFlag { get; set; }
        public string ApprovalCode { get; set; }
        public string AuthCode { get; set; }
        public string ActionCode { get; set; }
        public string RetrievalRefNr { get; set; }
        public string TransactionNo { get; set; }
        /// <summary>
        /// A non-nullable long, so it reads zero when the sender leaves it out.
        /// </summary>
        public long OriginalTransactionId { get; set; }
        public string TargetTransactionId { get; set; }
        public string UniqueReferenceNumber { get; set; }
        public string MerchantReference { get; set; }
        public string BatchID { get; set; }
        public string B63 { get; set; }
        public int HostID { get; set; }
        public bool ISFromPOS { get; set; }
        /// <summary>
        /// Copied to the adapter's IsWebRequest when the adapter is filled for the host.
        /// </summary>
        public bool IsWebRequest { get; set; }
        public bool IsMerchant3DSecure { get; set; }
        public bool IsAllowEnforce3DSAmount { get; set; }
        public bool SignatureRequired { get; set; }
        public bool? isOnlinePinValid { get; set; }
        /// <summary>
        /// Null counts as false in the transaction-type lookup, so an absent flag and false select
        /// the same type.
        /// </summary>
        public bool? isOfflinePinValid { get; set; }
        public string SecureHash { get; set; }
        public string CardHolderName { get; set; }
        public string MobileNo { get; set; }
        public string email { get; set; }
        public string Lat { get; set; }
        public string Lng { get; set; }
        public string ChannelIP_Address { get; set; }
        public string ChannelPort { get; set; }
        public string ApplicationID { get; set; }
        public string ApplicationName { get; set; }
        public string ApplicationLabel { get; set; }
        public string CampaignId { get; set; }
        public string EComIp { get; set; }
        public string DeviceFingerPrint { get; set; }
        public int? TxnSource { get; set; }
        public string FingerPrintReference { get; set; }
        public decimal ForeignAmount { get; set; }
        public string ForeignCurrencyCode { get; set; }
        public string ExchangeRate { get; set; }
        public string RefundReason { get; set; }
        public int? RefundSource { get; set; }
        public long? RefundUserCreatorId { get; set; }
        public string OrderId { get; set; }
        public bool NotifyOrderPayment { get; set; }
        public bool IsICNotify { get; set; }
        public string InvoiceNo { get; set; }
        public string ServiceId { get; set; }
        public string BillerId { get; set; }
        public bool IsLocalInvoice { get; set; }
        /// <summary>
        /// Request-level fields; each ServiceData in Services carries its own list of this same
        /// type.
        /// </summary>
        public List<FieldData> Fields { get; set; }
        public List<ServiceData> Services { get; set; }
        public long? PushOrderId { get; set; }
        public string ExtraInformation { get; set; }
        public string BenefitPaymentId { get; set; }
        public bool IsSaveCard { get; set; }
        public string TokenCustomerId { get; set; }
        public string TokenCardAliasName { get; set; }
        public string MPGSOrderId { get; set; }
        public string vpc_OrderId { get; set; }
        public string vpc_VerToken { get; set; }
        public string vpc_3DSXID { get; set; }
        public long? PointCardTrxnId { get; set; }
        public decimal PointCardTotalAmount { get; set; }
        public AdditionalCustomerData AdditionalCustomerData { get; set; }
        public decimal MomoPayOrderTotalDeliveryAmount { get; set; }
        /// <summary>
        /// Kept as text, while AddAutoSettlementTransactionServiceReq takes the commission as a
        /// decimal, so moving the value from one to the other needs a parse.
        /// </summary>
        public string MomoPayCommissionAmount { get; set; }
        /// <summary>
        /// Wraps the delivery amount of each sub-merchant; nothing in this class computes
        /// MomoPayOrderTotalDeliveryAmount from these entries, so the two are set separately.
        /// </summary>
        public MomoPaySubMerchantsData MomoPaySubMerchantsData { get; set; }
    }

    /// <summary>The host's answer to a card transaction.</summary>
    public partial class ExecuteTransactionRes : global::Framework.Definitions.Cube.CubeResponseBase
    {
        public new bool Success { get; set; }
        public int HostID { get; set; }
        /// <summary>
        /// After execution this is compared with MiGSConstants.SuccessActionCode. The user and bank
        /// notifications go out only when it matches, the stored transaction is the one referenced
        /// and notifications are enabled for the transaction type.
        /// </summary>
        public string ActionCode { get; set; }
        public string TxnResponseCode { get; set; }
        public string MWActionCode { get; set; }
        public string MWMessage { get; set; }
        public string ApprovalCode { get; set; }
        public string RetrievalRefNr { get; set; }
        public string TransactionNo { get; set; }
        public string SystemTraceNr { get; set; }
        public long SystemReference { get; set; }
        public string UniqueReferenceNumber { get; set; }
        /// <summary>
        /// GetTransactionAmount prefers this over the request's AmountTrxn unless it is null or
        /// whitespace.
        /// </summary>
        public string AmountTrxn { get; set; }
        public string POSEntryMode { get; set; }
        public DateTime? DateTime { get; set; }
        public string BatchID { get; set; }
        public string BatchStatus { get; set; }
        public RoutingResult RoutingResult { get; set; }
        public bool ChallengeRequired { get; set; }
        public bool SignatureRequired { get; set; }
        public string DisplayData { get; set; }
        public string CaptureDate { get; set; }
        public string ExternalReceiptToken { get; set; }
        public string TokenCustomerId { get; set; }
        public string TokenCard { get; set; }
        public string MPGSOrderId { get; set; }
        public string MPGSTransactionId { get; set; }
        public string orderStatus { get; set; }
        public string orderResult { get; set; }
        public long RedeemedTouchPoints { get; set; }
    }

    public partial class AdditionalCustomerData
    {
        /// <summary>
        /// Nullable, so a fee that is absent stays distinct from a fee of zero.
        /// </summary>
        public decimal? AdditionalFees { get; set; }
        public string CurrencyTwo { get; set; }
        public string CurrencyTwoValue { get; set; }
        public string CustomerMobile { get; set; }
        public string MerchantCustomerId { get; set; }
        public string MessageCustomer { get; set; }
    }

    public partial class FieldData
    {
        public string Id { get; set; }
        public string Value { get; set; }
    }

    public partial class ServiceData
    {
        public string Id { get; set; }
        public decimal Amount { get; set; }
        public decimal AmountTrxn { get; set; }
        public List<FieldData> Fields { get; set; }
    }

    public partial class MomoPaySubMerchantsData
    {
        public List<MomoPaySubMerchantData> SubMerchantsData { get; set; }
    }

    public partial class MomoPaySubMerchantData
    {
        public decimal DeliveryAmount { get; set; }
    }

    public partial class BankCommunicator
    {
        /// <summary>
        /// Both host-order lists are assigned from the Bank row's lists of the same names when
        /// BankFactory builds its list of banks. They are null when the row has none.
        /// </summary>
        public List<int> HostsOrderPOS { get; set; }
        public List<int> HostsOrderEcommerce { get; set; }
    }

    /// <summary>What the adapter reads from a transaction to build the SMS to the card holder.</summary>
    public partial class SMSModel
    {
        public bool IsSendSMS { get; set; }
        public string TransactionSMSTemplate { get; set; }
        public string toMobileNumber { get; set; }
        public string PAN { get; set; }
        public string Curr { get; set; }
        public string Amount { get; set; }
        public string MerchantName { get; set; }
        public string MerchantID { get; set; }
        public string ReferenceNumber { get; set; }
        public string BankName { get; set; }
        public long? BankId { get; set; }
        public string ReceiptToken { get; set; }
        public long CommunicationLogId { get; set; }
    }
}

namespace Common.Message.Framework.core
{
    public partial class ReversalTransactionReq : global::Framework.Definitions.RequestBase
    {
        public Common.DbPropertyLayer.Merchant CurrentMerchant { get; set; }
        public Terminal CurrentTerminal { get; set; }
        /// <summary>The message of the transaction to reverse; its JSON names its type (as the background job keeps it).</summary>
        [Newtonsoft.Json.JsonProperty(TypeNameHandling = Newtonsoft.Json.TypeNameHandling.Auto)]
        public Common.Message.IntegrationMessages.ExternalRequestBase Message { get; set; }
        public int HostId { get; set; }
        public string SystemTraceNr { get; set; }
        public string DateTimeLocalTrxn { get; set; }
        public string FingerPrintReference { get; set; }
        public string AmountTrxn { get; set; }
        public string TipAmount { get; set; }
        public string FeeAmount { get; set; }
        public bool IsWebRequest { get; set; }
    }

    public partial class ReversalTransactionRes : global::Framework.Definitions.ResponseBase
    {
        /// <summary>
        /// Hides ResponseBase's SuccessEnum-typed Success with a bool. Code that holds the object
        /// as ResponseBase reads and writes the base member, not this one, so the two values can
        /// differ.
        /// </summary>
        public new bool Success { get; set; }
    }

    public partial class CheckActivityMerchantAndTerminalReq : global::Framework.Definitions.RequestBase
    {
        public Common.DbPropertyLayer.Merchant CurrentMerchant { get; set; }
        public Terminal CurrentTerminal { get; set; }
        public TransactionChannel CheckForChannel { get; set; }
    }

    public partial class CheckActivityMerchantAndTerminalRes : global::Framework.Definitions.ResponseBase
    {
        /// <summary>
        /// False by default, so a response that never sets it reads as invalid.
        /// </summary>
        public bool IsValid { get; set; }
    }
}

namespace Common.Message.Framework.core
{
    public partial class PWMSRefundReq : global::Framework.Definitions.RequestBase
    {
        public Common.DbPropertyLayer.Merchant CurrentMerchant { get; set; }
        public FetchMerchantChannelRes MerchantChannel { get; set; }
        public Transaction Txn { get; set; }
        public decimal Amount { get; set; }
        public string RefundReason { get; set; }
        public bool IsEnableMultiRefund { get; set; }
        public RefundTransactionDetails RefundTransactionDetails { get; set; }
        public bool IsShadowUpdated { get; set; }
    }

    public partial class PWMSRefundRes : global::Framework.Definitions.ResponseBase
    {
        public string ExternalResponse { get; set; }
        public string ExternalResponseLogDateTime { get; set; }
        public string ExternalTxnId { get; set; }
        public string RefNumber { get; set; }
        public string NetworkReference { get; set; }
        public string ReceiverAccountName { get; set; }
        public string ReceiverAccountNumber { get; set; }
        public string ReceiverName { get; set; }
        public string ReceiverScheme { get; set; }
        public string TxnDate { get; set; }
    }

    public partial class AddAutoSettlementTransactionServiceReq : global::Framework.Definitions.RequestBase
    {
        public long MerchantRefId { get; set; }
        public long TransactionId { get; set; }
        public decimal MomoPayCommissionAmount { get; set; }
    }

    public partial class AddAutoSettlementTransactionServiceRes : global::Framework.Definitions.ResponseBase
    {
    }
}

namespace Common.Message.IntegrationMessages.PWMS
{
    public partial class ConfirmRefundTransferReq
    {
        public int ChannelId { get; set; }
        public string MID { get; set; }
        public string TID { get; set; }
        public decimal Amount { get; set; }
        public string TahweelTxnId { get; set; }
        public string RefundReason { get; set; }
        public bool EnableMultiRefundPerBank { get; set; }
        public int? RefundSource { get; set; }
        public long? RefundUserCreatorId { get; set; }
        public string SecureHash { get; set; }
    }

    public partial class ConfirmRefundTransferRes
    {
        /// <summary>
        /// The class has no base response type, so Success here is a plain bool rather than
        /// ResponseBase's enum.
        /// </summary>
        public bool Success { get; set; }
        public string Message { get; set; }
        public string ExternalTxnId { get; set; }
        public string ReceiverName { get; set; }
        public string ReceiverAccountNumber { get; set; }
        public string ReceiverScheme { get; set; }
        public string TxnDate { get; set; }
    }
}

namespace Common.Message.NPSMessages
{
    public partial class RefundSaleNPSReq : global::Framework.Definitions.Transform.TransformRequestBase
    {
        public decimal Amount { get; set; }
        public string PAN { get; set; }
        public string CVV { get; set; }
        public string DateExpiration { get; set; }
        public string Track2Data { get; set; }
        public string PinBlock { get; set; }
        public string ICCardSystemRelatedData { get; set; }
        public Transaction Transaction { get; set; }
        public RefundTransactionDetails RefundTransactionDetails { get; set; }
        public long CurrentCommunicationLog { get; set; }

        /// <summary>The request as JSON for the communication log, without the card's number, CVV, PIN block and track data.</summary>
        public override string ToString()
        {
            // Serializes every public property, including the nested Transaction and
            // RefundTransactionDetails, then drops keys by their serialized names. Removing a
            // missing key does nothing, so a renamed property would stay in the log unless these
            // strings are changed with it. RefundSaleNPGReq inherits this override unchanged.
            Newtonsoft.Json.Linq.JObject logParameter = Newtonsoft.Json.Linq.JObject.FromObject(this);
            logParameter.Remove("PAN");
            logParameter.Remove("CVV");
            logParameter.Remove("PinBlock");
            logParameter.Remove("Track2Data");
            // Serializing the JObject with default settings writes no indentation, so the log
            // entry stays on one line.
            return Newtonsoft.Json.JsonConvert.SerializeObject(logParameter);
        }
    }

    public partial class RefundSaleNPSRes : global::Framework.Definitions.Transform.TransformResponseBase
    {
        public Transaction Transaction { get; set; }
    }
}

namespace Common.Message.NPGMessages
{
    public partial class RefundSaleNPGReq : Common.Message.NPSMessages.RefundSaleNPSReq
    {
    }

    public partial class RefundSaleNPGRes : global::Framework.Definitions.Transform.TransformResponseBase
    {
        public Transaction Transaction { get; set; }
        /// <summary>
        /// The NPG response adds an external transaction id, which the NPS response does not have.
        /// </summary>
        public string ExternalTxnId { get; set; }
    }
}

namespace Common.Message.TransactionMessages
{
    public partial class FetchCustomerReceiptReq : global::Framework.Definitions.Transform.TransformRequestBase
    {
        /// <summary>
        /// The only input of the receipt lookup; the matching response starts as a success through
        /// TransformResponseBase's constructor until the operation marks it otherwise.
        /// </summary>
        public string ReceiptToken { get; set; }
    }

    public partial class FetchCustomerReceiptRes : global::Framework.Definitions.Transform.TransformResponseBase
    {
        public long TransactionId { get; set; }
        public string ReceiptNo { get; set; }
        public string Receipt { get; set; }
        public DateTime TransactionDateTime { get; set; }
        public string CardHolderName { get; set; }
        public string MaskCard { get; set; }
        public bool BankHasTemplate { get; set; }
        public string MailSubject { get; set; }
        public string MailBody { get; set; }
    }
}
