/*
 * Defines the PayLink status, WhatsApp QR, push notification and card point messages. Each request
 * derives from PayLinkRequestBase, and each response from PayLinkResponseBase directly or through
 * CheckTxnStatusRes, so all carry the shared merchant, terminal, time and hash fields and the
 * Success that base declares with new. CheckBenefitTxnStatusRes adds nothing, so Benefit and QR
 * status answers share one shape.
 */
using System;
using PBL.Utilities;

namespace Common.Message.CubeMessages.PayLink
{
    /// <summary>A QR for a merchant found by its mobile number, to be sent over WhatsApp.</summary>
    public class GenerateQRWhatsAppReq : PayLinkRequestBase
    {
        public string MobileNumber { get; set; }
        /// <summary>The amount in the currency's smallest unit.</summary>
        public decimal Amount { get; set; }
        /// <summary>
        /// Nullable, so a request without a currency leaves it null instead of 0.
        /// </summary>
        public int? CurrencyId { get; set; }
        public string MerchantReference { get; set; }
    }

    public class GenerateQRWhatsAppRes : PayLinkResponseBase
    {
        public long TxnId { get; set; }
        /// <summary>
        /// A long here, unlike the int SystemReference on GenerateQRRes.
        /// </summary>
        public long SystemReference { get; set; }
        public string MName { get; set; }
        public string Validity { get; set; }
        /// <summary>The QR as a base64 PNG image.</summary>
        public string QRImage { get; set; }
    }

    /// <summary>A QR order or payment looked up by its id, system reference or merchant reference.</summary>
    public class CheckTxnStatusReq : PayLinkRequestBase
    {
        /// <summary>
        /// All four lookup keys are optional, the longs nullable and the strings null when unset;
        /// nothing in the type requires at least one.
        /// </summary>
        public long? TxnId { get; set; }
        public long? SystemReference { get; set; }
        public string MerchantReference { get; set; }
        public string MoMoPayR2PRef { get; set; }
    }

    public class CheckTxnStatusRes : PayLinkResponseBase
    {
        public bool IsPaid { get; set; }
        public bool IsTahweelPaid { get; set; }
        public bool IsMVisaPaid { get; set; }
        public bool IsMoMoPayPaid { get; set; }
        public bool IsAlreadyPaid { get; set; }
        public bool IsCancelled { get; set; }
        public bool IsReachedMaxNumOfPayment { get; set; }
        public long CubeTxnId { get; set; }
        public long SystemReference { get; set; }
        public string SystemTxnId { get; set; }
        public string ExternalTxnId { get; set; }
        public string NetworkReference { get; set; }
        public string MerchantReference { get; set; }
        public string Reference { get; set; }
        /// <summary>
        /// An int, while GenerateQRReq.AmountTrxn is decimal; an explicit cast truncates toward
        /// zero, so 12.9 becomes 12.
        /// </summary>
        public int AmountTrxn { get; set; }
        /// <summary>
        /// Date is a nullable DateTime and TxnDate is text, so a status can carry either, both or
        /// neither.
        /// </summary>
        public DateTime? Date { get; set; }
        public string TxnDate { get; set; }
        public string PaidThrough { get; set; }
        public string Payer { get; set; }
        public string PayerName { get; set; }
        public string Scheme { get; set; }
        public string Reason { get; set; }
    }

    /// <summary>A Benefit payment looked up by the reference it was made with.</summary>
    public class CheckBenefitTxnStatusReq : PayLinkRequestBase
    {
        public string ExtraInfo { get; set; }
        /// <summary>
        /// Amount and Currency are text, so no numeric check happens when the request is bound.
        /// </summary>
        public string Amount { get; set; }
        public string Currency { get; set; }
    }

    public class CheckBenefitTxnStatusRes : CheckTxnStatusRes
    {
    }

    /// <summary>A payment that the gateway notifies: paid through a QR (Tahweel, mVisa) or a card.</summary>
    public class TxnPushNotificationsReq : PayLinkRequestBase
    {
        public TransactionTypeLookup TxnType { get; set; }
        public string PaidThrough { get; set; }
        public string MerchantReference { get; set; }
        /// <summary>
        /// Text here, while CheckTxnStatusRes holds SystemReference as long, so matching the two
        /// needs parsing.
        /// </summary>
        public string SystemReference { get; set; }
        public string NetworkReference { get; set; }
        public string AuthorizationDateTime { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Amount and Tip are text, so their format is whatever the notifier sends.
        /// </summary>
        public string Amount { get; set; }
        public string Tip { get; set; }
        public string Currency { get; set; }
        public string PayerAccount { get; set; }
        public string PayerName { get; set; }
        public string ActionCode { get; set; }
        public string Scheme { get; set; }
        /// <summary>
        /// Nullable, so a notification without it leaves null.
        /// </summary>
        public int? SID { get; set; }
        public string Token { get; set; }
    }

    public class TxnPushNotificationsRes : PayLinkResponseBase
    {
    }

    /// <summary>A card's loyalty points and what of an amount they can pay.</summary>
    public class CheckCardBalanceForPointReq : PayLinkRequestBase
    {
        public string PAN { get; set; }
        public string CardHolderName { get; set; }
        public string DateExpiration { get; set; }
        /// <summary>
        /// AmountTrxn and TipAmount are text, while the response's amounts are decimals.
        /// </summary>
        public string AmountTrxn { get; set; }
        public string TipAmount { get; set; }
    }

    public class CheckCardBalanceForPointRes : PayLinkResponseBase
    {
        public int HostID { get; set; }
        /// <summary>
        /// Each raw value has a Formatted twin; both are settable strings, so the code filling them
        /// keeps them in step.
        /// </summary>
        public string TotalTouchPoints { get; set; }
        public string TotalTouchPointsFormatted { get; set; }
        public string EquivalentAmount { get; set; }
        public string EquivalentAmountFormatted { get; set; }
        public bool IsAllowPayByPoint { get; set; }
        public bool CanPayTotalAmountByPoint { get; set; }
        /// <summary>
        /// TotalAmountFromPoint, TotalTipsFormPoint, TotalAmountFromCard, TotalTipsFromCard and
        /// TotalAmountWithTips are independent decimals; nothing in the type makes the parts add up
        /// to the total.
        /// </summary>
        public decimal TotalAmountFromPoint { get; set; }
        public decimal TotalTipsFormPoint { get; set; }
        public decimal TotalAmountFromCard { get; set; }
        public decimal TotalTipsFromCard { get; set; }
        public decimal TotalAmountWithTips { get; set; }
        public string TotalAmountWithTipsFormatted { get; set; }
    }
}
