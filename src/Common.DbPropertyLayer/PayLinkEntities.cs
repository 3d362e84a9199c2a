using System;

namespace Common.DbPropertyLayer
{
    /// <summary>A user of the back office or of a POS, with the API session token it last logged in with.</summary>
    public partial class UserProfile
    {
        public string ApiAuthToken { get; set; }
        public DateTime? ApiTokenExpiresAt { get; set; }
        /// <summary>The user's secure hash key, kept encrypted.</summary>
        public string SecureHashKey { get; set; }
    }

    /// <summary>A card payment that waits for its 3-D Secure authentication.</summary>
    public partial class ThreeDSTrxn
    {
        public string OriginalRequest { get; set; }
        public int TxnStatus { get; set; }
        public string PaymentServerURL { get; set; }
        public string Command { get; set; }
        public string Gateway { get; set; }
        public string MerchTxnRef { get; set; }
        public string OrderInfo { get; set; }
        public string ReturnURL { get; set; }
        public string ResponseURL { get; set; }
        public string SecureHash { get; set; }
        public string SecureHashType { get; set; }
        public string MerchantName { get; set; }
        public int GatewayType { get; set; }
        public long ThreeDSId { get; set; }
        public string Currency { get; set; }
        public string Amount { get; set; }
        public string Version { get; set; }
        public string MerchantAccount { get; set; }
        public string CardType { get; set; }
        public string AccessCode { get; set; }
        public string ThreeDSXID { get; set; }
        public string Lang { get; set; }
        public bool Is3ds2 { get; set; }
    }
}

namespace Common.DbPropertyLayer
{
    public partial class Merchant
    {
        public bool IsMobileSDK { get; set; }
        public bool IsDeleted { get; set; }
    }

    public partial class Terminal
    {
        /// <summary>Whether the terminal takes card, Meeza digital (Tahweel) and mVisa QR payments.</summary>
        public bool IsTahweel { get; set; }
        public bool IsMVisa { get; set; }
        public bool SuspendTahweel { get; set; }
        public bool SuspendmVisa { get; set; }
        /// <summary>The digital-QR terminal that takes the QR payments of this terminal.</summary>
    }

    public partial class Host
    {
        /// <summary>The merchant store the host knows the requests under.</summary>
    }

    public partial class BankConfiguration
    {
        public bool IsMobileSDK { get; set; }
    }

    public partial class TerminalMerchant
    {
        public bool IsPrimary { get; set; }
    }

    public partial class QROrder
    {
        public int? MerchantRefId { get; set; }
        public int? TerminalNodeId { get; set; }
        /// <summary>The terminal the request came from, when it is not the QR order's terminal.</summary>
        public int? ReqTerminalNodeId { get; set; }
        public string MerchantReference { get; set; }
        public string OrderId { get; set; }
        public string BillNumber { get; set; }
        public string TransactionReference { get; set; }
        /// <summary>Minutes the QR can be paid in; 0 for no expiry.</summary>
        public long Validity { get; set; }
        public long? mVisaOrderId { get; set; }
        public short OrderSource { get; set; }
        /// <summary>The QR payload's additional data field template (id 62) as it was composed.</summary>
        public string AdditionalDataField { get; set; }
    }

    /// <summary>A channel (an app or partner system) that signs its requests with its own secret key.</summary>
    public partial class Channel
    {
        public int Id { get; set; }
        public string SecretKey { get; set; }
    }

    public partial class mVisaAccount
    {
        /// <summary>The merchant's mVisa PAN, kept encrypted.</summary>
    }

    public partial class mVisaOrder
    {
        public long Id { get; set; }
        public string OrderId { get; set; }
        public decimal Amount { get; set; }
        public DateTime Date { get; set; }
        public int TerminalNodeId { get; set; }
        public short Status { get; set; }
    }
}
