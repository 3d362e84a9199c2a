/*
 * Defines the PayLink request and response bases and the PayLink, identity, 3-D Secure, UPG and
 * wallet switch messages kept beside them. Each PayLink request type shown derives from
 * PayLinkRequestBase, so it carries merchant, terminal, local time, hash, client and SDK fields.
 * The second GenerateQRReq and GenerateQRRes declarations add members to those partial classes,
 * and the compiled type has both sets. ExternalUPGRequestBase wraps a UPGReq with a service
 * address and reports ExternalUPGResponseBase through its ResponseType override.
 */
using System;
using Framework.Definitions;

namespace Common.Message.CubeMessages.PayLink
{
    /// <summary>What every PayLink request names: the merchant and terminal, the local time of the request
    /// (which makes it unique), and the credentials it comes with (a channel or a secure hash).</summary>
    public class PayLinkRequestBase : RequestBase
    {
        public string MerchantId { get; set; }
        public string TerminalId { get; set; }
        /// <summary>
        /// Kept as text, so its format is whatever the sender writes; UPGReq and
        /// CreateThreeDSTxnReq hold a same-named text field that copies across unchanged.
        /// </summary>
        public string DateTimeLocalTrxn { get; set; }
        public string SecureHash { get; set; }
        /// <summary>
        /// An int, so an unset client reads as 0.
        /// </summary>
        public int ClientId { get; set; }
        public bool IsMobileSDK { get; set; }
    }

    public class PayLinkResponseBase : ResponseBase
    {
        /// <summary>
        /// If ResponseBase declares a Success, the new modifier hides it: code holding the object
        /// as ResponseBase reads that member, code holding it as this type reads this one, and the
        /// two can differ.
        /// </summary>
        public new bool Success { get; set; }
    }

    public partial class GenerateQRReq
    {
        /// <summary>The amount in the currency's smallest unit; when given it sets Amount.</summary>
        public decimal AmountTrxn { get; set; }
        public string OrderId { get; set; }
        public bool IsFromLightBox { get; set; }
        public bool IsFromQRLink { get; set; }
        /// <summary>
        /// Nullable here and on UPGReq but a plain int on StartMerchantTransferReq, so copying to
        /// the transfer request needs a value for null.
        /// </summary>
        public int? MaxNumberOfPayment { get; set; }
        /// <summary>
        /// The six Prompt flags match StartMerchantTransferReq's by name and type, so a
        /// member-by-member copy carries them over unchanged.
        /// </summary>
        public bool PromptBillNumber { get; set; }
        public bool PromptConsumerMobileNumber { get; set; }
        public bool PromptStoreLabel { get; set; }
        public bool PromptLoyaltyNumber { get; set; }
        public bool PromptCustomerLabel { get; set; }
        public bool PromptPurposeOfTransaction { get; set; }
    }

    public partial class GenerateQRRes
    {
        public string TxnDate { get; set; }
        public string Validity { get; set; }
        public string MerchantReference { get; set; }
        /// <summary>
        /// An int here, while R2PRes, GenerateQRWhatsAppRes and CheckTxnStatusRes hold
        /// SystemReference as long; a long above 2147483647 needs an explicit cast, which wraps in
        /// unchecked code and throws in checked code.
        /// </summary>
        public int SystemReference { get; set; }
        public bool InActiveMerchantOrTerminal { get; set; }
        public bool IsTahweelQR { get; set; }
        public bool IsmVisaQR { get; set; }
        /// <summary>
        /// An int here but a string on ExternalUPGResponseBase, so moving the gateway's value needs
        /// parsing; int.Parse throws on empty or non-numeric text.
        /// </summary>
        public int ReceiverCountryId { get; set; }
        public string ResCode { get; set; }
    }

    public class CheckTokenRes
    {
        public bool Success { get; set; }
        /// <summary>
        /// Success and IsValid are separate, so a call can succeed and still report the token
        /// invalid.
        /// </summary>
        public bool IsValid { get; set; }
        public string MerchantId { get; set; }
        public string TerminalId { get; set; }
    }
}

namespace Common.Message.IntegrationMessages.Identity
{
    public class CheckTokenRequest
    {
        public string AuthToken { get; set; }
    }
}

namespace Common.Message.IntegrationMessages.ThreeDSServer
{
    public class CreateThreeDSTxnReq
    {
        public string MerchantID { get; set; }
        public string DateTimeLocalTrxn { get; set; }
        /// <summary>
        /// A Guid, so an unset value is Guid.Empty, not null.
        /// </summary>
        public Guid TxnGuid { get; set; }
        public string PaymentServerURL { get; set; }
        public string Command { get; set; }
        public string Gateway { get; set; }
        public string MerchTxnRef { get; set; }
        public string OrderInfo { get; set; }
        public string ReturnURL { get; set; }
        public string ResponseURL { get; set; }
        /// <summary>
        /// SecureHash, SecureHashTxn and SecureHashType are independent strings; nothing in the
        /// type ties the hash to its type name.
        /// </summary>
        public string SecureHash { get; set; }
        public string SecureHashTxn { get; set; }
        public string SecureHashType { get; set; }
        public string MerchantName { get; set; }
        public string GatewayType { get; set; }
        public int TxnStatus { get; set; }
        public long ThreeDSId { get; set; }
        public string Currency { get; set; }
        /// <summary>
        /// Amount and Currency are text here, unlike UPGReq's decimal and int.
        /// </summary>
        public string Amount { get; set; }
        public string Version { get; set; }
        public string MerchantAccount { get; set; }
        public string CardType { get; set; }
        public string AccessCode { get; set; }
        public string OriginalRequest { get; set; }
        public string ThreeDSXID { get; set; }
        public string Lang { get; set; }
        public bool Is3ds2 { get; set; }
    }

    public class CreateThreeDSTxnRes : ResponseBase
    {
        /// <summary>
        /// The only member added to ResponseBase.
        /// </summary>
        public long TxnId { get; set; }
    }
}

namespace Common.Message.IntegrationMessages.UPG
{
    /// <summary>A QR order as the UPG gateway takes it.</summary>
    public class UPGReq
    {
        public decimal Amount { get; set; }
        public string BillNumber { get; set; }
        public string ConsumerMobileNumber { get; set; }
        public decimal? ConvenienceFeeFixed { get; set; }
        public decimal? ConvenienceFeePercentage { get; set; }
        /// <summary>
        /// An int here but a string on GenerateQRReq, so building this from that request needs
        /// parsing.
        /// </summary>
        public int Currency { get; set; }
        public string CustomerLabel { get; set; }
        public string DateTimeLocalTrxn { get; set; }
        public string LoyaltyNumber { get; set; }
        public string MerchantId { get; set; }
        public string MerchantReference { get; set; }
        public bool mVisaQR { get; set; }
        public string PurposeOfTransaction { get; set; }
        public string SecureHash { get; set; }
        public bool TahweelQR { get; set; }
        public string TerminalId { get; set; }
        public bool Tip { get; set; }
        public string Validity { get; set; }
        public int? MaxNumberOfPayment { get; set; }
        public long TxnId { get; set; }
        /// <summary>
        /// Nullable, while TxnId is a plain long that defaults to 0.
        /// </summary>
        public long? SystemReference { get; set; }
    }

    public class ExternalUPGRequestBase : ExternalRequestBase
    {
        /// <summary>
        /// Wraps the UPGReq rather than deriving from it, so with default member serialization the
        /// order fields sit one level down under Request.
        /// </summary>
        public UPGReq Request { get; set; }
        /// <summary>The gateway's service the request goes to.</summary>
        public string ServiceURl { get; set; }
        /// <summary>
        /// Expression-bodied with no setter, so every instance reports the same type.
        /// </summary>
        public override Type ResponseType => typeof(ExternalUPGResponseBase);
    }

    /// <summary>The UPG gateway's answer, every value as text.</summary>
    public class ExternalUPGResponseBase : ExternalResponseBase
    {
        public bool InActiveMerchantOrTerminal { get; set; }
        public bool IsmVisaQR { get; set; }
        public bool IsTahweelQR { get; set; }
        public string ISOQR { get; set; }
        public string MerchantReference { get; set; }
        public string Message { get; set; }
        public string MName { get; set; }
        public string ReceiverCountryId { get; set; }
        public string ResCode { get; set; }
        /// <summary>
        /// Text here, while PayLinkResponseBase and CheckTxnStatusRes use bool; bool.Parse accepts
        /// only True or False in any case, with surrounding whitespace, and throws on values such
        /// as 1.
        /// </summary>
        public string Success { get; set; }
        public int SystemReference { get; set; }
        public string TxnDate { get; set; }
        /// <summary>
        /// TxnId is text while CubeTxnId is a long, so the two need different handling when copied
        /// into numeric fields.
        /// </summary>
        public string TxnId { get; set; }
        public string Validity { get; set; }
        /// <summary>
        /// These six flags have bool twins of the same name on CheckTxnStatusRes, which adds
        /// IsMoMoPayPaid; a copy by name leaves that one false.
        /// </summary>
        public bool IsPaid { get; set; }
        public bool IsTahweelPaid { get; set; }
        public bool IsMVisaPaid { get; set; }
        public bool IsAlreadyPaid { get; set; }
        public bool IsCancelled { get; set; }
        public bool IsReachedMaxNumOfPayment { get; set; }
        public int AmountTrxn { get; set; }
        public long CubeTxnId { get; set; }
        /// <summary>
        /// Nullable, so a missing date is null rather than DateTime.MinValue.
        /// </summary>
        public DateTime? Date { get; set; }
        public string ExternalTxnId { get; set; }
        public string NetworkReference { get; set; }
        public string PaidThrough { get; set; }
        public string Payer { get; set; }
        public string PayerName { get; set; }
        public string Reference { get; set; }
        public string Scheme { get; set; }
        public string SystemTxnId { get; set; }
    }

    /// <summary>The UPG gateway's answer to a QR order's status.</summary>
    public class UPGRes
    {
    }
}

namespace Common.Message.IntegrationMessages.PWMS
{
    /// <summary>A merchant transfer that the wallet switch opens for a QR order; it answers the QR payload.</summary>
    public class StartMerchantTransferReq
    {
        /// <summary>
        /// Uses MID and TID where PayLink requests use MerchantId and TerminalId, so a copy by name
        /// does not fill them.
        /// </summary>
        public decimal Amount { get; set; }
        public bool IsQR { get; set; }
        public string MID { get; set; }
        public string TID { get; set; }
        public string MerchantCategoryCode { get; set; }
        public string CountryCode { get; set; }
        public string MerchantName { get; set; }
        public string MerchantCity { get; set; }
        public int ChannelId { get; set; }
        public string OrderId { get; set; }
        public string BillNumber { get; set; }
        public string ConsumerMobileNumber { get; set; }
        public string LoyaltyNumber { get; set; }
        public string CustomerLabel { get; set; }
        public string PurposeOfTransaction { get; set; }
        public bool Tip { get; set; }
        public bool PromptBillNumber { get; set; }
        public bool PromptConsumerMobileNumber { get; set; }
        public bool PromptStoreLabel { get; set; }
        public bool PromptLoyaltyNumber { get; set; }
        public bool PromptCustomerLabel { get; set; }
        public bool PromptPurposeOfTransaction { get; set; }
        public string ReferenceNumber { get; set; }
        public string StoreLabel { get; set; }
        /// <summary>
        /// A long, while GenerateQRReq holds Validity as a string, so moving it needs parsing.
        /// </summary>
        public long TransactionValidity { get; set; }
        public decimal? ConvenienceFeeFixed { get; set; }
        public decimal? ConvenienceFeePercentage { get; set; }
        /// <summary>
        /// A plain int, so an unset limit reads as 0.
        /// </summary>
        public int MaxNumberOfPayment { get; set; }
        public string mVisaAccountId { get; set; }
        public string SecureHash { get; set; }
    }

    public class StartMerchantTransferRes
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// A long, matching TxnId on GetTransactionStatusReq, which can query this transfer.
        /// </summary>
        public long TxnId { get; set; }
        public string ISOQR { get; set; }
    }
}

namespace Common.Message.CubeMessages.PayLink
{
    /// <summary>A payment by card through a payment link.</summary>
    public class PayByCardReq : PayLinkRequestBase
    {
    }
}
