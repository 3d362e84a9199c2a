/*
 * Message classes for card hosts, payment gateways, tokenization and invoice services. Each is a
 * property bag that Newtonsoft.Json writes to and reads from wire JSON. Types derived from
 * ExternalRequestBase or ExternalResponseBase get a ToString that serializes the object's runtime
 * type, and that JSON is what the communication log shows. CardHostReq overrides this: it
 * serializes a shallow clone whose PAN, Track2Data, cvv2 and PinBlock have been overwritten with
 * asterisks, and the request that is sent keeps its real values. RoutingResult on responses is
 * JsonIgnore, so it stays out of both the logged JSON and any deserialized answer.
 */
using System;
using System.Collections.Generic;
using Common.Constants;
using Newtonsoft.Json;

namespace Common.Message.IntegrationMessages
{
    public partial class ExternalRequestBase
    {
        /// <summary>The message as it goes on the wire (JSON), for the communication log.</summary>
        public override string ToString() => JsonConvert.SerializeObject(this);
    }

    public partial class ExternalResponseBase
    {
        /// <summary>
        /// Newtonsoft.Json skips a JsonIgnore property in both directions: it never appears in
        /// ToString's output and is never filled from an answer's JSON, so it holds a value only
        /// when code assigns one.
        /// </summary>
        [JsonIgnore]
        public RoutingResult RoutingResult { get; set; }

        /// <summary>
        /// SerializeObject(this) uses the runtime type, so a derived answer's own fields appear in
        /// the log while RoutingResult is left out.
        /// </summary>
        public override string ToString() => JsonConvert.SerializeObject(this);
    }

    /// <summary>A card transaction in the plain JSON form every card host here takes.</summary>
    public partial class CardHostReq : ExternalRequestBase
    {
        /// <summary>
        /// Every field is a string, so amounts, codes and date-times reach the JSON exactly as the
        /// caller formatted them; nothing here converts, pads or checks them.
        /// </summary>
        public string MessageTypeID { get; set; }
        public string ProcessingCode { get; set; }
        public string PAN { get; set; }
        public string Track2Data { get; set; }
        public string DateExpiration { get; set; }
        public string cvv2 { get; set; }
        public string PinBlock { get; set; }
        /// <summary>
        /// Amounts travel as text: "10000" stays "10000", and no decimal point or scale is added on
        /// the way out.
        /// </summary>
        public string AmountTrxn { get; set; }
        public string TipAmount { get; set; }
        public string FeeAmount { get; set; }
        public string CurrencyCodeTrxn { get; set; }
        public string SystemTraceNr { get; set; }
        public string OrgTrxnStan { get; set; }
        public string DateTimeLocalTrxn { get; set; }
        public string CardAcceptorTerminalID { get; set; }
        public string CardAcceptorIDcode { get; set; }
        public string POSEntryMode { get; set; }
        public string RetrievalRefNr { get; set; }
        public string TransactionNo { get; set; }
        public string ApprovalCode { get; set; }
        public string BatchID { get; set; }
        /// <summary>
        /// A free-form string; CardHostRes carries a field with the same name on the way back.
        /// </summary>
        public string B63 { get; set; }

        /// <summary>
        /// Names CardHostRes as the type that belongs to this request; its fields repeat
        /// MessageTypeID, ApprovalCode, RetrievalRefNr, TransactionNo, SystemTraceNr, AmountTrxn
        /// and B63.
        /// </summary>
        public override Type ResponseType => typeof(CardHostRes);

        /// <summary>The message as JSON for the communication log, with card data blanked out.</summary>
        public override string ToString()
        {
            // MemberwiseClone is a shallow copy. The masked fields are strings that are reassigned
            // on the clone, not changed in place, so this object keeps the real card data it is
            // sent with.
            var masked = (CardHostReq)MemberwiseClone();
            masked.PAN = Mask(PAN);
            masked.Track2Data = Mask(Track2Data);
            masked.cvv2 = Mask(cvv2);
            masked.PinBlock = Mask(PinBlock);
            // Only the four fields above are blanked; every other field, DateExpiration included,
            // serializes as it stands.
            return JsonConvert.SerializeObject(masked);
        }

        /// <summary>
        /// Keeps the length and drops every character: a 5-character value becomes "*****". Null
        /// and empty values pass through unchanged, so the logged JSON still shows whether a field
        /// was present.
        /// </summary>
        private static string Mask(string value) =>
            string.IsNullOrEmpty(value) ? value : new string('*', value.Length);
    }

    /// <summary>A card host's answer: the ISO action code, the authorisation id and the retrieval reference.</summary>
    public partial class CardHostRes : ExternalResponseBase
    {
        public string MessageTypeID { get; set; }
        /// <summary>
        /// A string, so a code with a leading zero keeps it and comparisons against it are text
        /// comparisons.
        /// </summary>
        public string ActionCode { get; set; }
        public string ApprovalCode { get; set; }
        public string RetrievalRefNr { get; set; }
        public string TransactionNo { get; set; }
        public string SystemTraceNr { get; set; }
        public string AmountTrxn { get; set; }
        public string Message { get; set; }
        public string B63 { get; set; }
    }

    public partial class NotifyPaymentReq
    {
        /// <summary>
        /// Time, tip and fee values are strings here as well, so their format and separators are
        /// whatever the sender used.
        /// </summary>
        public string AuthorizationDateTime { get; set; }
        public PBL.Utilities.TransactionTypeLookup TxnType { get; set; }
        public string Message { get; set; }
        public string PaidThrough { get; set; }
        public string NetworkReference { get; set; }
        public string MerchantReference { get; set; }
        public string Tip { get; set; }
        public string PayerAccount { get; set; }
        public string PayerName { get; set; }
        public string SID { get; set; }
        public string Token { get; set; }
        public string ActionCode { get; set; }
        public string Email { get; set; }
        public string Status { get; set; }
        public string AdditionalFees { get; set; }
        public string CurrencyTwo { get; set; }
        public string CurrencyTwoValue { get; set; }
        public string CustomerMobile { get; set; }
        public string MerchantCustomerId { get; set; }
        public string MessageCustomer { get; set; }
        public string OriginalTxnId { get; set; }
    }
}

namespace Common.Message.IntegrationMessages.MPGS
{
    public partial class MPGSRes : ExternalResponseBase
    {
        /// <summary>
        /// Lower-case property names here and in the other gateway classes are written and read as
        /// those exact JSON keys.
        /// </summary>
        public MPGSTransactionData transaction { get; set; }
    }

    public partial class MPGSTransactionData
    {
        public string authorizationCode { get; set; }
    }
}

namespace Common.Message.IntegrationMessages.CyberSource
{
    public partial class CyberSourceRes : ExternalResponseBase
    {
        /// <summary>
        /// Response is kept as one raw string next to the two client reference values.
        /// </summary>
        public string Response { get; set; }
        public string ClientReferenceCode { get; set; }
        public string ClientReferenceTransactionId { get; set; }
    }

    public partial class ValidateAuthenticationRes
    {
        /// <summary>
        /// The nesting _embedded → transactionSummaries → applicationInformation → applications
        /// follows the answer's JSON shape. A key missing from the JSON leaves its property null,
        /// so a reader walking down the chain has to meet null at any level.
        /// </summary>
        public EmbeddedTransactions _embedded { get; set; }
    }

    public partial class EmbeddedTransactions
    {
        public List<TransactionSummary> transactionSummaries { get; set; }
    }

    public partial class TransactionSummary
    {
        public string id { get; set; }
        public ApplicationInformation applicationInformation { get; set; }
    }

    public partial class ApplicationInformation
    {
        public List<ApplicationResult> applications { get; set; }
    }

    public partial class ApplicationResult
    {
        /// <summary>
        /// Each application in the list has its own name and reasonCode, so one summary can hold
        /// several results.
        /// </summary>
        public string name { get; set; }
        public string reasonCode { get; set; }
    }

    public partial class ProcessPaymentReq : ExternalRequestBase
    {
        /// <summary>
        /// As an ExternalRequestBase, its logged JSON includes the clientReferenceInformation
        /// object with code and transactionId.
        /// </summary>
        public ClientReferenceInformation clientReferenceInformation { get; set; }
    }

    public partial class ClientReferenceInformation
    {
        public string code { get; set; }
        public string transactionId { get; set; }
    }
}

namespace Common.Message.IntegrationMessages.EPG
{
    public partial class EPGRes : ExternalResponseBase
    {
        /// <summary>
        /// The answer is kept as one raw string; only Status.Identifier of a query answer is
        /// mapped, as a typed path.
        /// </summary>
        public string Response { get; set; }
    }

    public partial class QueryTransactionRes
    {
        /// <summary>
        /// Transaction, then Status, then Identifier. A missing Transaction key leaves Transaction
        /// null.
        /// </summary>
        public EPGTransaction Transaction { get; set; }
    }

    public partial class EPGTransaction
    {
        public EPGStatus Status { get; set; }
    }

    public partial class EPGStatus
    {
        public string Identifier { get; set; }
    }
}

namespace Common.Message.IntegrationMessages.ADCBTouchPoints
{
    public partial class SharedReq : ExternalRequestBase
    {
        /// <summary>
        /// Merchant and sub-merchant id/name pairs, all strings; as an ExternalRequestBase they all
        /// appear in the logged JSON.
        /// </summary>
        public string merchantId { get; set; }
        public string merchantName { get; set; }
        public string subMerchantId { get; set; }
        public string subMerchantName { get; set; }
    }
}

namespace Common.Message.IntegrationMessages.Tokenization
{
    public partial class CreatePaymentTokenReq
    {
        /// <summary>
        /// Full card number, CVV, track 2 data and PIN block are plain strings. This class defines
        /// no masked ToString of its own, unlike CardHostReq.
        /// </summary>
        public string CardHolderName { get; set; }
        public string CardNumber { get; set; }
        public string CVV { get; set; }
        public string ExpDate { get; set; }
        public string SecureHash { get; set; }
        /// <summary>
        /// An int, so it goes out as a JSON number; every other field here is a string.
        /// </summary>
        public int PaymentMethod { get; set; }
        public string MessageTypeID { get; set; }
        public string DateTimeLocalTrxn { get; set; }
        public string Track2Data { get; set; }
        public string ICCardSystemRelatedData { get; set; }
        public string PinBlock { get; set; }
    }

    public partial class CreatePaymentTokenRes : global::Framework.Definitions.ResponseBase
    {
        public string TokenPostFix { get; set; }
    }

    public partial class GetPaymentTokenReq
    {
        /// <summary>
        /// Several tokens in one request; the answer's PaymentTokenList holds a CardTokens entry
        /// per token found.
        /// </summary>
        public List<string> Tokens { get; set; }
        public string SecureHash { get; set; }
        public string MessageTypeID { get; set; }
        public string DateTimeLocalTrxn { get; set; }
    }

    public partial class GetPaymentTokenRes : global::Framework.Definitions.ResponseBase
    {
        public List<CardTokens> PaymentTokenList { get; set; }
    }

    public partial class CardTokens
    {
        /// <summary>
        /// Token is what ties each returned card entry back to one of the requested Tokens.
        /// </summary>
        public string Token { get; set; }
        public string CardNumber { get; set; }
        public string ExpDate { get; set; }
        public string CVV { get; set; }
        public string Track2Data { get; set; }
        public string ICCardSystemRelatedData { get; set; }
        public string PinBlock { get; set; }
    }
}

namespace Common.Message.IntegrationMessages.BraroniaTokenization
{
    /// <summary>The card as BraroNia's token service takes it.</summary>
    public partial class CardTokenReqBase
    {
        /// <summary>
        /// Shared by the register and create requests. IsDefault and Verify stay false when the
        /// JSON omits them, because Newtonsoft.Json leaves the default in place.
        /// </summary>
        public string CardHolderName { get; set; }
        public string CardNumber { get; set; }
        public string CVC { get; set; }
        public string ExpDate { get; set; }
        public bool IsDefault { get; set; }
        public BraroNiaTokenPaymentMethod PaymentMethod { get; set; }
        public bool Verify { get; set; }
        public string CardAliasName { get; set; }
    }

    public partial class CardTokenResBase
    {
        /// <summary>
        /// Success, Message and Token are shared by both answers; CreateTokenRes adds nothing to
        /// them.
        /// </summary>
        public bool Success { get; set; }
        public string Message { get; set; }
        public string Token { get; set; }
    }

    public partial class RegisterCustomerWithCardTokenReq : CardTokenReqBase
    {
        /// <summary>
        /// Registering adds the customer's email and name to the card fields, and the answer adds a
        /// CustomerId string.
        /// </summary>
        public string CustomerEmail { get; set; }
        public string CustomerName { get; set; }
    }

    public partial class RegisterCustomerWithCardTokenRes : CardTokenResBase
    {
        public string CustomerId { get; set; }
    }

    public partial class CreateTokenReq : CardTokenReqBase
    {
        /// <summary>
        /// Takes CustomerId as a string, the same type RegisterCustomerWithCardTokenRes hands back.
        /// </summary>
        public string CustomerId { get; set; }
    }

    public partial class CreateTokenRes : CardTokenResBase
    {
    }
}

namespace Common.Message.IntegrationMessages.Invoice
{
    public partial class FieldExData
    {
        /// <summary>
        /// An id/value pair. Fields lists in the fetch and notify requests use it, and so does each
        /// ServiceExData.
        /// </summary>
        public long Id { get; set; }
        public string Value { get; set; }
    }

    public partial class ServiceExData
    {
        public long Id { get; set; }
        /// <summary>
        /// A decimal, written as a JSON number rather than as a string.
        /// </summary>
        public decimal Amount { get; set; }
        /// <summary>
        /// The list is named Fileds, and that spelling is the JSON key it reads and writes.
        /// </summary>
        public List<FieldExData> Fileds { get; set; }
    }

    /// <summary>What every InvoiceCloud answer carries.</summary>
    public partial class InvoiceCloudResBase
    {
        /// <summary>
        /// Success and Message are on every answer type derived from this class;
        /// ConfirmPaymentOrderExternalRes carries nothing else.
        /// </summary>
        public bool Success { get; set; }
        public string Message { get; set; }
    }

    public partial class OrderStatusInqExReq
    {
        /// <summary>
        /// OrderId is a long here, so it goes out as a JSON number; ConfirmPaymentOrderExternalReq
        /// sends its OrderId as a string.
        /// </summary>
        public long OrderId { get; set; }
        public string TxnDateTime { get; set; }
        public string hmac { get; set; }
    }

    public partial class OrderStatusInqExRes : InvoiceCloudResBase
    {
        /// <summary>
        /// The status comes twice, as an int code and as text, and OrderCurrency is an int too.
        /// </summary>
        public int OrderStatusCode { get; set; }
        public string OrderStatus { get; set; }
        public string OrderKey { get; set; }
        public int OrderCurrency { get; set; }
        public string MerchantReference { get; set; }
    }

    public partial class FetchInvoiceExReq
    {
        public string MerchantId { get; set; }
        public string TerminalId { get; set; }
        public string ServiceId { get; set; }
        public string InvoiceNumber { get; set; }
        public decimal Amount { get; set; }
        /// <summary>
        /// A bool that is false when the JSON omits it.
        /// </summary>
        public bool ApplyBusinessRoles { get; set; }
        public string BillerId { get; set; }
        public bool IsLocalInvoice { get; set; }
        public List<FieldExData> Fields { get; set; }
        public List<ServiceExData> Services { get; set; }
    }

    /// <summary>An answer that carries the invoice's three references.</summary>
    public partial class InvoiceReferencesRes : InvoiceCloudResBase
    {
        /// <summary>
        /// Three plain reference strings; FetchInvoiceExRes uses them as they are, and
        /// VoidInvoicePaymentExRes adds two fields to them.
        /// </summary>
        public string Reference1 { get; set; }
        public string Reference2 { get; set; }
        public string Reference3 { get; set; }
    }

    public partial class FetchInvoiceExRes : InvoiceReferencesRes
    {
    }

    public partial class VoidInvoicePaymentExReq
    {
        /// <summary>
        /// MerchantId is a long here but a string in FetchInvoiceExReq and NotifyInvoiceExReq, so
        /// it goes out as a JSON number for voids and as a JSON string for the other two.
        /// </summary>
        public long MerchantId { get; set; }
        public string TerminalId { get; set; }
        public string InvoiceNumber { get; set; }
        public string NetworkReferenceNumber { get; set; }
        public string TransactionRefNo { get; set; }
        /// <summary>
        /// Amount is a decimal while Currency is a string, so the two are written as a number and a
        /// text value.
        /// </summary>
        public decimal Amount { get; set; }
        public string Currency { get; set; }
        public bool OnlyApplyBusinessRoles { get; set; }
        public InvoicePaymentMethod PaymentMethod { get; set; }
        public long BraroNiaRefNo { get; set; }
        public string SystemTraceNum { get; set; }
    }

    public partial class VoidInvoicePaymentExRes : InvoiceReferencesRes
    {
        public string InvoiceNumber { get; set; }
        public string ExtraInformation { get; set; }
    }

    public partial class NotifyInvoiceExReq
    {
        public string MerchantId { get; set; }
        public string TerminalId { get; set; }
        public decimal Amount { get; set; }
        public string Currency { get; set; }
        public List<FieldExData> Fields { get; set; }
        public List<ServiceExData> Services { get; set; }
        public string ServiceId { get; set; }
        /// <summary>
        /// StatusCode is an int, so its JSON form is a number.
        /// </summary>
        public int StatusCode { get; set; }
        public string TransactionRefNo { get; set; }
        public string ReceiptNo { get; set; }
        public InvoicePaymentMethod PaymentMethod { get; set; }
        public long BraroNiaRefNo { get; set; }
        public string InvoiceNumber { get; set; }
        public string SystemTraceNum { get; set; }
        public bool IsLocalInvoice { get; set; }
        public string BillerId { get; set; }
        public string ReceiptToken { get; set; }
    }

    public partial class NotifyInvoiceExRes : InvoiceCloudResBase
    {
        /// <summary>
        /// DisplayData and DisplayInfo sit beside the base's Success and Message.
        /// </summary>
        public string DisplayData { get; set; }
        public string DisplayInfo { get; set; }
        public string InvoiceNumber { get; set; }
        public string ExtraInformation { get; set; }
    }

    public partial class ConfirmPaymentOrderExternalReq
    {
        /// <summary>
        /// OrderId and PaymentMethod are strings here, unlike the long and enum-typed fields of the
        /// same names in the other requests.
        /// </summary>
        public string OrderId { get; set; }
        public string BraroNiaTxnSource { get; set; }
        public string PaymentRefNumber { get; set; }
        public string ReceiptNo { get; set; }
        public string PaymentMethod { get; set; }
        public long BraroNiaRefNo { get; set; }
        public string MerchantEmail { get; set; }
    }

    public partial class ConfirmPaymentOrderExternalRes : InvoiceCloudResBase
    {
    }
}
