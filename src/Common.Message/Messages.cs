/*
 * Request and response shapes passed between services: shadow-balance checks for payments and
 * refunds, the AMS request, a merchant's enabled channels with its account ids and keys, bank
 * notification data in internal and outgoing form, payment notifications, and MoMoPay notification
 * calls. The classes only carry data. The one piece of logic is ExternalRequestBase.ResponseType,
 * a JSON-ignored virtual that names the type an external reply is read into; SharedReq overrides
 * it. Amounts and ids are strings in some classes and decimals or integers in others, so copying
 * between them needs conversion.
 */
using System;
using System.Collections.Generic;
using Common.DbPropertyLayer;
using Framework.Definitions;
using Common.Message.IntegrationMessages;

namespace Common.Message.BalanceManagement
{
    public partial class ValidateShadowBalanceReq : RequestBase
    {
        public Merchant CurrentMerchant { get; set; }
        public Transaction Transaction { get; set; }
        /// <summary>
        /// TxnAmount, TipAmount and FeeAmount are strings, unlike the decimal NetAmount and
        /// OriginalTxnAmount, so the text must be parsed before any arithmetic.
        /// </summary>
        public string TxnAmount { get; set; }
        public string TipAmount { get; set; }
        public string FeeAmount { get; set; }
        public string TerminalId { get; set; }
        public int? TxnTypeId { get; set; }
        public long TrxnId { get; set; }
        public int? CurrencyId { get; set; }
        /// <summary>
        /// A string here, but an int on ValidateRefundShadowBalanceReq.
        /// </summary>
        public string MessageTypeID { get; set; }
        public decimal? NetAmount { get; set; }
        public decimal? OriginalTxnAmount { get; set; }
        public decimal? MDRValue { get; set; }
        public bool IsSetNetAmount { get; set; }
        /// <summary>
        /// Present on both this request and ValidateShadowBalanceRes, so the flag can go in and
        /// come back out.
        /// </summary>
        public bool IsShadowUpdated { get; set; }
        /// <summary>
        /// The MoMoPay commission and delivery totals are non-nullable, so they read 0 when left
        /// unset; the same holds for the matching pair on AMSReq.
        /// </summary>
        public decimal MomoPayCommissionAmount { get; set; }
        public decimal MomoPayOrderTotalDeliveryAmount { get; set; }
    }

    public partial class ValidateShadowBalanceRes : ResponseBase
    {
        /// <summary>
        /// The new modifier hides any Success inherited from ResponseBase. Code that holds the
        /// object as ResponseBase reads the inherited member, so the two values can disagree.
        /// </summary>
        public new bool Success { get; set; }
        public string ErrorMessage { get; set; }
        /// <summary>
        /// A failure can be handed back as an Exception object with ErrorMessage beside it, instead
        /// of being thrown.
        /// </summary>
        public Exception Exception { get; set; }
        public bool IsShadowUpdated { get; set; }
        public int? TransactionLimitStatus { get; set; }
    }

    public partial class ValidateRefundShadowBalanceReq : RequestBase
    {
        public Transaction Transaction { get; set; }
        public string TxnAmount { get; set; }
        /// <summary>
        /// An int here, whereas ValidateShadowBalanceReq carries MessageTypeID as a string.
        /// </summary>
        public int MessageTypeID { get; set; }
    }

    public partial class ValidateRefundShadowBalanceRes : ResponseBase
    {
        /// <summary>
        /// Hides the inherited Success as ValidateShadowBalanceRes does, so set the member the
        /// reader uses.
        /// </summary>
        public new bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public Exception Exception { get; set; }
        public int TransactionStatus { get; set; }
    }
}

namespace Common.Message.Framework.core
{
    public partial class ShadowBalanceReq : RequestBase
    {
        public int MethodId { get; set; }
        public int TrxnAction { get; set; }
        /// <summary>
        /// TrxnAmount is required, while the net and original amounts are nullable and may be
        /// absent.
        /// </summary>
        public decimal TrxnAmount { get; set; }
        public decimal? TrxnNetAmount { get; set; }
        public decimal? OriginalTrxnAmount { get; set; }
        public int MerchantRefId { get; set; }
        public string TerminalId { get; set; }
        public int TransactionType { get; set; }
        public bool ExcludeBalanceLimit { get; set; }
        public int? CurrencyId { get; set; }
        public long? BankId { get; set; }
        /// <summary>
        /// Nullable here, whereas ValidateShadowBalanceReq.TrxnId is a plain long that reads 0 when
        /// unset.
        /// </summary>
        public long? TrxnId { get; set; }
        public int DecimalPlace { get; set; }
    }

    public partial class ShadowBalanceRes : ResponseBase
    {
        public bool IsValid { get; set; }
        public string MWActionCode { get; set; }
        public string MWMessage { get; set; }
        public int? TransactionLimitStatus { get; set; }
        /// <summary>
        /// The running totals and count are non-nullable and read 0 when the responder leaves them
        /// unset.
        /// </summary>
        public decimal CurrentRunningDR { get; set; }
        public decimal CurrentRunningCR { get; set; }
        public int CurrentRunningCRCount { get; set; }
    }

    public partial class AMSReq : RequestBase
    {
        public Common.DbPropertyLayer.Merchant Merchant { get; set; }
        public long OriginalTrxnId { get; set; }
        public int? OriginalMerchantRefId { get; set; }
        public int TransactionTypeId { get; set; }
        public string TerminalID { get; set; }
        /// <summary>
        /// AmountTrxn is a decimal, but TipAmount and FeeAmount stay strings, as on
        /// ValidateShadowBalanceReq.
        /// </summary>
        public decimal AmountTrxn { get; set; }
        public string TipAmount { get; set; }
        public string FeeAmount { get; set; }
        public decimal? AMSTransactionNetAmount { get; set; }
        public decimal? MDRCalcValue { get; set; }
        public int? CurrencyID { get; set; }
        public bool IsUpdate { get; set; }
        /// <summary>
        /// IsWithdrawal and IsWithdrawalTransaction are separate flags; setting one leaves the
        /// other false.
        /// </summary>
        public bool IsWithdrawal { get; set; }
        public bool IsWithdrawalTransaction { get; set; }
        public bool IsSetNetAmount { get; set; }
        public decimal MomoPayOrderTotalDeliveryAmount { get; set; }
        public decimal MomoPayCommissionAmount { get; set; }
        public DateTime? SettlementDate { get; set; }
    }

    public partial class AMSRes : ResponseBase
    {
    }

    public partial class FetchMerchantChannelReq : RequestBase
    {
        /// <summary>
        /// The merchant appears three ways: the entity, MerchantId and MerchantRefId. MerchantRefId
        /// is a long here, while the other messages in this file use int.
        /// </summary>
        public Common.DbPropertyLayer.Merchant Merchant { get; set; }
        public decimal? MerchantId { get; set; }
        public long? MerchantRefId { get; set; }
    }

    public partial class FetchMerchantChannelRes : ResponseBase
    {
        /// <summary>
        /// Every flag is non-nullable, so any flag the responder does not set reads false.
        /// </summary>
        public bool IsBankActive { get; set; }
        public bool IsAllowCard { get; set; }
        public bool IsAllowPoint { get; set; }
        public bool IsAllowTahweel { get; set; }
        public bool IsAllowmVisa { get; set; }
        public bool IsPayShield { get; set; }
        public bool IsUPG { get; set; }
        public bool IsDigitalQR { get; set; }
        public bool IsMeezaDigitalEnabled { get; set; }
        public bool IsmVisaEnabled { get; set; }
        public bool IsPresentment { get; set; }
        public bool IsAuthCapture { get; set; }
        public bool IsAuthCaptureMPGS { get; set; }
        public bool IsAuthCaptureOneShotMPGS { get; set; }
        public bool IsAuthCaptureCyberSource { get; set; }
        public bool IsAuthCaptureEPG { get; set; }
        public bool IsInvoiceCloud { get; set; }
        public bool IsMeeza { get; set; }
        public bool IsNPG { get; set; }
        public bool IsmVisa { get; set; }
        public bool IsPayLink { get; set; }
        public bool IsSingleMessageForMeeza { get; set; }
        public bool IsTahweel { get; set; }
        public bool TermsAndConditionsEnabled { get; set; }
        public bool IsTerminalsActive { get; set; }
        public bool Enforce3DSecure { get; set; }
        public bool IsDomesticRoute { get; set; }
        public bool IsR2PBulk { get; set; }
        public bool IsSetmVisaBinRange { get; set; }
        public bool IsMeezaPreAuth { get; set; }
        public bool IsBenefit { get; set; }
        /// <summary>
        /// UPGAccountId reads 0 when unset, while the other account ids below are nullable or
        /// lists.
        /// </summary>
        public int UPGAccountId { get; set; }
        public string UPGMerchantId { get; set; }
        public string WebTerminalId { get; set; }
        public string DigitalQRTerminalId { get; set; }
        /// <summary>
        /// UPGSecretKey, UPGAccessKey, NotifySecretKey, AggNotifySecretKey and MerchantSecureKey
        /// carry key material as plain strings, so logging or serializing the whole response
        /// exposes them.
        /// </summary>
        public string UPGSecretKey { get; set; }
        public string UPGAccessKey { get; set; }
        public int? MasterPathAccountId { get; set; }
        /// <summary>
        /// MiGS and MPGS accounts come as lists of ids and CyberSource accounts as a list of
        /// CyberSourceAccountVM, so one merchant can have several of each.
        /// </summary>
        public List<int> MiGSAccountId { get; set; }
        public List<int> MPGSAccountId { get; set; }
        public List<CyberSourceAccountVM> CyberSourceAccountId { get; set; }
        public int? TouchPointAccountId { get; set; }
        public int? EPGAccountId { get; set; }
        public int? mVisaAccountId { get; set; }
        public int? WalletAccountId { get; set; }
        public int MerchantRefIdForSupportServices { get; set; }
        public decimal MerchantIdForSupportServices { get; set; }
        public string MerchantAcqIdForSupportServices { get; set; }
        public string NotifyURL { get; set; }
        public string NotifySecretKey { get; set; }
        public string AggNotifyURL { get; set; }
        public string AggNotifySecretKey { get; set; }
        public string TermsAndConditions { get; set; }
        public string MerchantSecureKey { get; set; }
        public string Address1 { get; set; }
        public string MerchantName { get; set; }
        public string Lat { get; set; }
        public string Lang { get; set; }
        public int? CategoryCodeId { get; set; }
        public long? StateId { get; set; }
        public long? CountryId { get; set; }
        public decimal? AmountEnforce3DS { get; set; }
    }
}

namespace Common.Message.BankNotificationManagement
{
    public partial class BankNotificationModel
    {
        /// <summary>
        /// Nearly every field is a string. TransactionDateTime is a DateTime here but a string on
        /// SharedReq, so it must be formatted when copied there.
        /// </summary>
        public int? HostRefId { get; set; }
        public string Action { get; set; }
        public string MerchantId { get; set; }
        public string MerchantRefId { get; set; }
        public string MerchantName { get; set; }
        public string TerminalId { get; set; }
        public string TerminalNodeId { get; set; }
        public string TransactionAmount { get; set; }
        public string CardHolderName { get; set; }
        public string ExternalReceiptNo { get; set; }
        public string MaskCard { get; set; }
        public string TransactionId { get; set; }
        public string PayLinkUrl { get; set; }
        public DateTime TransactionDateTime { get; set; }
        public string UserName { get; set; }
        /// <summary>
        /// UserName, Password and GeneratedOtp are plain strings, so anything that logs this model
        /// logs them too.
        /// </summary>
        public string Password { get; set; }
        public string SupportTicketMessage { get; set; }
        public string PayerName { get; set; }
        public string MerchantMessage { get; set; }
        /// <summary>
        /// Spelled GeneratedOtp here but GeneratedOTP on SharedReq, so a case-sensitive copy by
        /// name misses it.
        /// </summary>
        public string GeneratedOtp { get; set; }
    }
}

namespace Common.Message.IntegrationMessages
{
    public partial class NotifyPaymentReq
    {
        /// <summary>
        /// Every field, the amount included, is a string, with SecureHash carried beside them.
        /// </summary>
        public string MerchantId { get; set; }
        public string TerminalId { get; set; }
        public string Amount { get; set; }
        public string Currency { get; set; }
        public string DateTimeLocalTrxn { get; set; }
        public string SystemReference { get; set; }
        public string SecureHash { get; set; }
    }
}

namespace Common.Message.ApprovalPipelineMessages
{
    public partial class DataAudit
    {
        /// <summary>
        /// One changed field: its name with old and new values, all as strings whatever the field's
        /// own type.
        /// </summary>
        public string FieldName { get; set; }
        public string FieldNewValue { get; set; }
        public string FieldOldValue { get; set; }
    }
}

namespace Common.Message.Framework.core
{
    public partial class RefundShadowBalanceReq
    {
        public int MethodId { get; set; }
        /// <summary>
        /// A decimal, whereas ValidateRefundShadowBalanceReq takes its amount as the string
        /// TxnAmount.
        /// </summary>
        public decimal RefundTrxnAmount { get; set; }
        public long TxnId { get; set; }
    }
}

namespace Common.Message.CubeMessages
{
    public partial class ExecuteTransactionReq : global::Framework.Definitions.Cube.CubeRequestBase
    {
    }

    public partial class BankCommunicator
    {
        public long BankId { get; set; }
        public string Name { get; set; }
        public bool IsActive { get; set; }
    }
}

namespace Common.Message.IntegrationMessages
{
    public partial class ExternalRequestBase
    {
        /// <summary>The type the host's answer to this request is read as.</summary>
        [Newtonsoft.Json.JsonIgnore]
        public virtual Type ResponseType => typeof(ExternalResponseBase);
    }

    public partial class ExternalConfigurations
    {
    }

    public partial class ExternalResponseBase
    {
    }

    public partial class NotifyPaymentRes
    {
        /// <summary>
        /// A plain bool declared without new, unlike the ResponseBase responses above; it reads
        /// false until set.
        /// </summary>
        public bool Success { get; set; }
    }

    public partial class MOMOPayNotificationConfigurations : ExternalConfigurations
    {
        public Common.Constants.MOMOPayNotificationConstants.MOMOPayNotificationType NotificationType { get; set; }
    }

    public partial class MOMOPayNotificationExternalReq : ExternalRequestBase
    {
        /// <summary>
        /// The lower-case names are kept as declared, because Newtonsoft writes a property under
        /// its own name when no JsonProperty attribute renames it. Renaming one here changes the
        /// JSON field name.
        /// </summary>
        public string body { get; set; }
        public string from { get; set; }
        /// <summary>
        /// A string, not a bool, so its text is written exactly as given.
        /// </summary>
        public string isFromRange { get; set; }
        public string to { get; set; }
    }

    public partial class MOMOPayNotificationExternalRes : ExternalResponseBase
    {
        /// <summary>
        /// statusCode is a string in both versions; the text field is statusDescription here but
        /// statusMessage on the V2 response.
        /// </summary>
        public string statusCode { get; set; }
        public string statusDescription { get; set; }
    }

    public partial class MOMOPayNotificationV2ExternalReq : ExternalRequestBase
    {
        public string clientCorrelator { get; set; }
        public string message { get; set; }
        /// <summary>
        /// An array, so one V2 request can name several receivers, where the first version has a
        /// single to string.
        /// </summary>
        public string[] receiverAddress { get; set; }
        public string senderAddress { get; set; }
    }

    public partial class MOMOPayNotificationV2ExternalRes : ExternalResponseBase
    {
        public string statusCode { get; set; }
        public string statusMessage { get; set; }
    }
}

namespace Common.Message.IntegrationMessages.BankNotificationManagement
{
    public partial class SharedReq : ExternalRequestBase
    {
        /// <summary>
        /// Carries BankNotificationModel's fields plus TranCode, AccessKey, SrcAccount and Message,
        /// but has no MerchantRefId or TerminalNodeId.
        /// </summary>
        public string TranCode { get; set; }
        public string AccessKey { get; set; }
        public string SrcAccount { get; set; }
        public string Message { get; set; }
        public int? HostRefId { get; set; }
        public string Action { get; set; }
        public string MerchantId { get; set; }
        public string MerchantName { get; set; }
        public string TerminalId { get; set; }
        public string TransactionAmount { get; set; }
        public string CardHolderName { get; set; }
        public string ExternalReceiptNo { get; set; }
        public string MaskCard { get; set; }
        public string TransactionId { get; set; }
        public string PayLinkUrl { get; set; }
        /// <summary>
        /// A string, so the DateTime from BankNotificationModel must be turned into text before it
        /// is set.
        /// </summary>
        public string TransactionDateTime { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string SupportTicketMessage { get; set; }
        public string PayerName { get; set; }
        public string MerchantMessage { get; set; }
        public string GeneratedOTP { get; set; }

        /// <summary>
        /// Makes the reply read as SendBankNotificationRes instead of the default
        /// ExternalResponseBase. A new request type with its own reply needs the same override.
        /// </summary>
        public override Type ResponseType => typeof(SendBankNotificationRes);
    }

    public partial class SendBankNotificationResponse
    {
        public string ResponseCode { get; set; }
        public string ResponseMessage { get; set; }
    }

    public partial class SendBankNotificationRes : ExternalResponseBase
    {
        /// <summary>
        /// The reply's code and message sit one level down, and Response stays null if the reply
        /// has no such object.
        /// </summary>
        public SendBankNotificationResponse Response { get; set; }
    }
}

namespace Common.Message.MerchantMessages
{
    public partial class SaveMerchantReq : RequestBase
    {
        /// <summary>
        /// Not initialised, so the list is null unless the caller sets it.
        /// </summary>
        public List<MerchantDocument> MerchantDocuments { get; set; }
    }

    public partial class MerchantDocument
    {
        public string FileName { get; set; }
        public string FilePath { get; set; }
    }
}

namespace Common.Message.IntegrationMessages.MOMOPayNotification
{
    public partial class SharedRes : ExternalResponseBase
    {
        /// <summary>
        /// Nullable, so a response with no status set reads null rather than a default code.
        /// </summary>
        public System.Net.HttpStatusCode? ResponseCode { get; set; }
        public string ResponseStr { get; set; }
    }
}
