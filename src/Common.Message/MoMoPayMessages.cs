/*
 * Declares the message shapes for the MoMoPay flows: internal requests for merchant info, password
 * reset, refund, settlement and transfer checks; R2P and master-transaction requests; and the MoMo
 * API's callback, request, error, token and status payloads. Nine job requests derive from
 * MoMoPayPendingJobReq, so each carries its reference, host, transaction, merchant, terminal and
 * amount fields and adds only what its own check reads. Every type here is partial, so other
 * declarations of the same name and namespace add to it, as the PayLink declarations of
 * GenerateQRReq and GenerateQRRes do. The empty response types carry only what ResponseBase gives
 * them. The types hold data only, with no behaviour and no shared state.
 */
using System;
using System.Collections.Generic;
using Common.Constants;
using Common.DbPropertyLayer;
using Common.Message.IntegrationMessages;
using Framework.Definitions;

namespace Common.Message.MoMoPayManagement
{
    public partial class GetMoMoPayMerchantInfoReq : RequestBase
    {
        /// <summary>
        /// GetMoMoPayResetPasswordReq derives from this type and adds nothing, so every field here
        /// is also that request's whole shape, and a change here changes both.
        /// </summary>
        public Guid Id { get; set; }
        /// <summary>
        /// Snake case here, while MomoPayGetTokenAndRefundReq names the same kind of value
        /// AuthReqId; a serializer that matches property names as written treats these as different
        /// keys, so renaming either one changes the message's shape on the wire.
        /// </summary>
        public string auth_req_id { get; set; }
        public string CallBackURL { get; set; }
        public string FBToken { get; set; }
        public string MobileNumber { get; set; }
        public int HostId { get; set; }
    }

    public partial class GetMoMoPayMerchantInfoRes : ResponseBase
    {
    }

    public partial class GetMoMoPayResetPasswordReq : GetMoMoPayMerchantInfoReq
    {
    }

    public partial class GetMoMoPayResetPasswordRes : ResponseBase
    {
    }

    /// <summary>What the jobs that follow a MoMo request read: the request's reference, host, merchant and amounts.</summary>
    public partial class MoMoPayPendingJobReq : RequestBase
    {
        /// <summary>
        /// Each field here is inherited by all nine job requests that derive from this type, so
        /// adding, removing or retyping a member here changes every one of them at once.
        /// </summary>
        public Guid ReferenceId { get; set; }
        public int HostId { get; set; }
        public long TransactionId { get; set; }
        public int MerchantRefId { get; set; }
        public long TerminalNodeId { get; set; }
        public long TransactionAmount { get; set; }
        /// <summary>
        /// Nullable, unlike TransactionAmount, so null can stand for no delivery amount apart from
        /// zero; readers check HasValue before using .Value, which throws on null.
        /// </summary>
        public long? TransactionDeliveryAmount { get; set; }
    }

    public partial class MomoPayCheckRefundStatusReq : MoMoPayPendingJobReq
    {
        /// <summary>
        /// IsMomo, MasterTransactionId, IsMaster, BaseURL and TransactionLogisticFees appear with
        /// the same types on MomoPayGetTokenAndRefundReq, which does not derive from this type, so
        /// a field added to one must be added to the other by hand.
        /// </summary>
        public bool IsMomo { get; set; }
        /// <summary>
        /// Nullable here, while CheckRefundUsingR2pReq, ChkTransferFromMerchantReq and the other
        /// master-transaction checks declare MasterTransactionId as a plain long that defaults to
        /// 0; copying into one of those needs a choice for null.
        /// </summary>
        public long? MasterTransactionId { get; set; }
        public bool IsMaster { get; set; }
        public string BaseURL { get; set; }
        public long? TransactionLogisticFees { get; set; }
    }

    public partial class MomoPayCheckRefundStatusRes : ResponseBase
    {
    }

    public partial class CheckRefundUsingR2pReq : MoMoPayPendingJobReq
    {
        public long MasterTransactionId { get; set; }
        public string MobileNumber { get; set; }
    }

    public partial class CheckRefundUsingR2pRes : ResponseBase
    {
    }

    public partial class MoMoPayTransferSettelmentReq : MoMoPayPendingJobReq
    {
    }

    public partial class MoMoPayTransferSettelmentRes : ResponseBase
    {
    }

    public partial class MoMoPayCheckTransferStatusAndSettleTransactionAfterDeliveryReq : MoMoPayPendingJobReq
    {
        /// <summary>
        /// The only member this settlement check adds to the pending-job fields.
        /// </summary>
        public string CallBackURL { get; set; }
    }

    public partial class MoMoPayCheckTransferStatusAndSettleTransactionAfterDeliveryRes : ResponseBase
    {
    }

    public partial class ChkTransferFromMerchantReq : MoMoPayPendingJobReq
    {
        public long MasterTransactionId { get; set; }
        public string MobileNumber { get; set; }
        /// <summary>
        /// Nullable, as on MomoPayCheckRefundStatusReq, so it copies across without a null check;
        /// CheckTransferLogisticReq holds a similar nullable under the name
        /// TransactionLogisticAmount.
        /// </summary>
        public long? TransactionLogisticFees { get; set; }
    }

    public partial class ChkTransferFromMerchantRes : ResponseBase
    {
    }

    public partial class MomoPayCheckTransferDeliveryAmountStatusReq : MoMoPayPendingJobReq
    {
        public long MasterTransactionId { get; set; }
    }

    public partial class MomoPayCheckTransferDeliveryAmountStatusRes : ResponseBase
    {
    }

    public partial class MomoPayCheckTransferCommissionAmountStatusReq : MoMoPayPendingJobReq
    {
        public long MasterTransactionId { get; set; }
        /// <summary>
        /// A plain long, so an unset commission reads as 0, not as absent.
        /// </summary>
        public long TransactionCommissionAmount { get; set; }
    }

    public partial class MomoPayCheckTransferCommissionAmountStatusRes : ResponseBase
    {
    }

    public partial class CheckTransferLogisticReq : MoMoPayPendingJobReq
    {
        public long MasterTransactionId { get; set; }
        public long? TransactionLogisticAmount { get; set; }
    }

    public partial class CheckTransferLogisticRes : ResponseBase
    {
    }

    public partial class CheckTransferAutoSettlementCommissionStatusReq : MoMoPayPendingJobReq
    {
        /// <summary>
        /// C# keeps this as a separate property from the inherited TransactionAmount, since names
        /// differ by case; the two can hold different values, so a sender sets the one the reading
        /// code uses, and a case-insensitive binder sees both names as one key.
        /// </summary>
        public long transactionAmount { get; set; }
    }

    public partial class CheckTransferAutoSettlementCommissionStatusRes : ResponseBase
    {
    }

    public partial class MomoPayGetTokenAndRefundReq : RequestBase
    {
        public Guid Id { get; set; }
        public string AuthReqId { get; set; }
        public int HostId { get; set; }
        /// <summary>
        /// Nullable here but a plain int on MoMoPayPendingJobReq, so building a job request from
        /// this one needs a value for the null case.
        /// </summary>
        public int? MerchantRefId { get; set; }
        public string MobileNumber { get; set; }
        public long TransactionAmount { get; set; }
        public long TransactionId { get; set; }
        public long TerminalNodeId { get; set; }
        public bool IsMomo { get; set; }
        public long? MasterTransactionId { get; set; }
        public bool IsMaster { get; set; }
        public long? TransactionDeliveryAmount { get; set; }
        public string BaseURL { get; set; }
        public long? TransactionLogisticFees { get; set; }
    }

    public partial class MomoPayGetTokenAndRefundRes : ResponseBase
    {
    }

    public partial class MoMoPayAuthorizeMerchantForRefundReq : RequestBase
    {
        /// <summary>
        /// Carries whole Merchant and Terminal objects, where the job requests carry only
        /// MerchantRefId and TerminalNodeId.
        /// </summary>
        public Merchant Merchant { get; set; }
        public Terminal Terminal { get; set; }
        public long TransactionId { get; set; }
        public long? MasterTransactionId { get; set; }
        public long TransactionAmount { get; set; }
        public long? TransactionDeliveryAmount { get; set; }
        public long? TransactionLogisticFees { get; set; }
        public long? BankId { get; set; }
        public string BaseURL { get; set; }
    }

    public partial class MoMoPayAuthorizeMerchantForRefundRes : ResponseBase
    {
        public bool Sucess { get; set; }
        /// <summary>
        /// A string here, while MoMoPayPendingJobReq.ReferenceId is a Guid; passing it on takes
        /// Guid.Parse, which throws on text that is not a GUID, or Guid.TryParse, which returns
        /// false.
        /// </summary>
        public string ReferenceId { get; set; }
    }
}

namespace Common.Message.Framework.core
{
    public partial class MoMoPayCheckRequestToPayReq : RequestBase
    {
        public Guid Id { get; set; }
        public int HostId { get; set; }
        /// <summary>
        /// Sub merchant data as one string, while AddMomoPayMasterTransactionsServiceReq and
        /// MomoPaySubMerchantsData hold it as a typed object; nothing here declares the string's
        /// layout.
        /// </summary>
        public string MomoPaySubMerchantsDataStr { get; set; }
        public string MerchantReference { get; set; }
        public string MobileNumber { get; set; }
        public string MomoPayApiUser { get; set; }
        public string MomoPayApiPassword { get; set; }
        /// <summary>
        /// Both master ids are nullable, so a request without a master merchant or terminal leaves
        /// them null.
        /// </summary>
        public int? MasterMerchantRefId { get; set; }
        public int? MasterTerminalNodeId { get; set; }
    }

    public partial class MoMoPayCheckRequestToPayRes : ResponseBase
    {
    }

    public partial class AddMomoPayMasterTransactionsServiceReq : RequestBase
    {
        public int CurrencyCodeId { get; set; }
        public int MasterMerchantMomoPayAccountId { get; set; }
        public long MasterTransactionId { get; set; }
        /// <summary>
        /// Written with its full namespace because Common.Message.CubeMessages is not among the
        /// usings above.
        /// </summary>
        public Common.Message.CubeMessages.MomoPaySubMerchantsData MomoPaySubMerchantsData { get; set; }
        public long BankId { get; set; }
        public string MerchantReference { get; set; }
        public string MasterTransactionExternalReceiptNo { get; set; }
        /// <summary>
        /// Nullable decimal, so an absent value is null instead of 0.
        /// </summary>
        public decimal? MasterTransactionRRN { get; set; }
        public int? HostRefId { get; set; }
    }

    public partial class AddMomoPayMasterTransactionsServiceRes : ResponseBase
    {
    }
}

namespace Common.Message.CubeMessages
{
    public partial class R2PReq : RequestBase
    {
        /// <summary>
        /// Amount and AmountTrxn have different types and nothing here derives one from the other,
        /// so a sender sets each itself.
        /// </summary>
        public decimal Amount { get; set; }
        public int AmountTrxn { get; set; }
        public int Currency { get; set; }
        /// <summary>
        /// Nullable here but a plain long on R2PRes, so copying the response's value back needs no
        /// check, while the reverse needs one.
        /// </summary>
        public long? SystemReference { get; set; }
        public long TxnId { get; set; }
        public bool IsMoMoPay { get; set; }
        public int? MomoPayAccountId { get; set; }
        public string MomoPaySubMerchantsDataStr { get; set; }
        public long? CurrentUserBankId { get; set; }
        public int MerchantRefId { get; set; }
        public long? TerminalNodeId { get; set; }
        public string TerminalId { get; set; }
        public string MerchantId { get; set; }
        public string MobileNumber { get; set; }
        public string PayerMessage { get; set; }
        public string PayeeNote { get; set; }
        public string MerchantReference { get; set; }
        public string ISOQR { get; set; }
        public string Validity { get; set; }
        public string LoyaltyNumber { get; set; }
        public string CustomerLabel { get; set; }
        public string PurposeOfTransaction { get; set; }
        public string BillNumber { get; set; }
        public bool Tip { get; set; }
        public decimal? ConvenienceFeeFixed { get; set; }
        public decimal? ConvenienceFeePercentage { get; set; }
        public string ConsumerMobileNumber { get; set; }
        public string TransactionReference { get; set; }
        public int? ReceiverType { get; set; }
        public CUBELang RequestLanguage { get; set; }
    }

    public partial class R2PRes : ResponseBase
    {
        public string TxnDate { get; set; }
        public string ReceiverAccountNumber { get; set; }
        public string ReceiverName { get; set; }
        public string ReceiverScheme { get; set; }
        public string MerchantReference { get; set; }
        /// <summary>
        /// CheckTxnStatusReq has a member of the same name, so a status lookup can take this value
        /// as it is.
        /// </summary>
        public string MoMoPayR2PRef { get; set; }
        public string ISOQR { get; set; }
        public string MName { get; set; }
        public long SystemReference { get; set; }
        public long TxnId { get; set; }
        public string Validity { get; set; }
        /// <summary>
        /// Raw exchanges kept as text next to the parsed fields above.
        /// </summary>
        public string ExternalRequest { get; set; }
        public string ExternalResponse { get; set; }
    }

    /// <summary>A sub merchant's share of a MoMoPay sale.</summary>
    public partial class MomoPaySubMerchantData
    {
        public string MerchantId { get; set; }
        public string TerminalId { get; set; }
        /// <summary>
        /// Amount, CommissionAmount and LogisticFees are independent decimals; no total or relation
        /// among them is computed in this type.
        /// </summary>
        public decimal Amount { get; set; }
        public decimal CommissionAmount { get; set; }
        public decimal LogisticFees { get; set; }
    }

    public partial class MomoPaySubMerchantsData
    {
    }

    /// <summary>The members of the card response that the MoMo operations read back from the adapter.</summary>
    public partial class ExecuteTransactionRes
    {
        public string Message { get; set; }
    }
}

namespace Common.Message.MoMo
{
    /// <summary>The MoMo API's callback: the request to pay or transfer as it completed.</summary>
    public partial class MoMoPayCallBackReq
    {
        /// <summary>
        /// Lower camel case like the other MoMo API types below; with a binder that matches names
        /// as written, renaming one changes which key fills it.
        /// </summary>
        public string externalId { get; set; }
        public string financialTransactionId { get; set; }
        public string status { get; set; }
    }
}

namespace Common.Message.IntegrationMessages.MOMOPay
{
    /// <summary>The MoMo API's answer: its HTTP status and its own JSON.</summary>
    public partial class MOMOPayExternalRes : ExternalResponseBase
    {
        public System.Net.HttpStatusCode ResponseCode { get; set; }
        /// <summary>
        /// Kept as text, so reading it into ErrorResponseRes, oAuthTokenRes or a status type is a
        /// step the caller takes.
        /// </summary>
        public string ResponseStr { get; set; }
    }

    public partial class Payer
    {
        /// <summary>
        /// The same Payer type is the payer of SendR2PReq and the payee of TransferReq.
        /// </summary>
        public string partyIdType { get; set; }
        public string partyId { get; set; }
    }

    public partial class SendR2PReq : ExternalRequestBase
    {
        /// <summary>
        /// Amount and currency are strings, unlike R2PReq's decimal Amount and int Currency, so the
        /// caller chooses how numbers are formatted before building this.
        /// </summary>
        public string amount { get; set; }
        public string currency { get; set; }
        public string externalId { get; set; }
        public Payer payer { get; set; }
        public string payerMessage { get; set; }
        public string payeeNote { get; set; }
    }

    public partial class TransferReq : ExternalRequestBase
    {
        public string amount { get; set; }
        public string currency { get; set; }
        public string externalId { get; set; }
        /// <summary>
        /// Named payee, where SendR2PReq names its party payer. MomoPayRefundReq derives from this
        /// type and adds nothing, so a refund has the same shape as a transfer.
        /// </summary>
        public Payer payee { get; set; }
        public string payerMessage { get; set; }
        public string payeeNote { get; set; }
    }

    public partial class MomoPayRefundReq : TransferReq
    {
    }

    public partial class ErrorResponseRes
    {
        public string code { get; set; }
        public string message { get; set; }
    }

    public partial class oAuthTokenRes
    {
        public string access_token { get; set; }
    }

    public partial class GetR2PStatusRes
    {
        /// <summary>
        /// GetTransferStatusRes derives from this type and adds nothing, so transfer and R2P status
        /// answers are read into one shape.
        /// </summary>
        public string amount { get; set; }
        public string currency { get; set; }
        public string financialTransactionId { get; set; }
        public string externalId { get; set; }
        public string status { get; set; }
        public string reason { get; set; }
    }

    public partial class GetTransferStatusRes : GetR2PStatusRes
    {
    }

    public partial class MomoPayRefundStatusRes
    {
        /// <summary>
        /// Capitalised, unlike status on GetR2PStatusRes, so a binder that matches names exactly
        /// reads a different key for each.
        /// </summary>
        public string Status { get; set; }
    }
}

namespace Common.Message.IntegrationMessages.PayInterface
{
    public partial class CheckStatusReq
    {
        public string OrderKey { get; set; }
    }

    public partial class CheckStatusRes
    {
        public bool Success { get; set; }
    }
}

namespace Common.Message.IntegrationMessages.PWMS
{
    public partial class SendRequestToPayReq
    {
        /// <summary>
        /// A long, matching TxnId on GetTransactionStatusReq.
        /// </summary>
        public long MobileTransactionId { get; set; }
        public string To { get; set; }
        public string ISOQR { get; set; }
        public int ChannelId { get; set; }
        public string MerchantId { get; set; }
        public int? ReceiverType { get; set; }
        public string SecureHash { get; set; }
    }

    public partial class SendRequestToPayRes
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string ReceiverName { get; set; }
        public string ReceiverScheme { get; set; }
    }
}

namespace Common.Message.CubeMessages.PayLink
{
    public partial class GenerateQRReq : PayLinkRequestBase
    {
        /// <summary>
        /// Decimal; the other GenerateQRReq declaration adds AmountTrxn beside it.
        /// </summary>
        public decimal Amount { get; set; }
        public string Validity { get; set; }
        public string MerchantReference { get; set; }
        public bool mVisaQR { get; set; }
        public bool TahweelQR { get; set; }
        public string LoyaltyNumber { get; set; }
        public string CustomerLabel { get; set; }
        public string PurposeOfTransaction { get; set; }
        public string BillNumber { get; set; }
        public bool Tip { get; set; }
        public decimal? ConvenienceFeeFixed { get; set; }
        public decimal? ConvenienceFeePercentage { get; set; }
        public string ConsumerMobileNumber { get; set; }
        public string TransactionReference { get; set; }
        /// <summary>
        /// A string here, while R2PReq and UPGReq hold Currency as int, so moving it across needs
        /// parsing.
        /// </summary>
        public string Currency { get; set; }
    }

    public partial class GenerateQRRes : PayLinkResponseBase
    {
        public long TxnId { get; set; }
        public string ISOQR { get; set; }
        public string MName { get; set; }
    }
}

namespace Common.Message.IntegrationMessages
{
    public partial class NotifyPaymentReq
    {
        public string ReferenceId { get; set; }
        /// <summary>
        /// A nullable enum named in full, so null stands for no refund status apart from any enum
        /// value.
        /// </summary>
        public Common.Constants.MOMOPayConstants.MomoRefundStatus? MomoRefundStatus { get; set; }
        public string SubMerchantId { get; set; }
        public string SubTerminalId { get; set; }
    }
}
