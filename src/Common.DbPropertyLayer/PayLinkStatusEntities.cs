namespace Common.DbPropertyLayer
{
    public partial class QROrder
    {
        /// <summary>The transaction that paid the order.</summary>
        public long? TransactionId { get; set; }
    }

    /// <summary>A QR order as an order's payments list it.</summary>
    public class QROrderDetails : QROrder
    {
    }

    public partial class mVisaOrder
    {
        public long? mVisaTransactionId { get; set; }
    }

    /// <summary>An mVisa payment of an order, with the transaction it was stored as.</summary>
    public partial class mVisaTransaction
    {
        public long Id { get; set; }
        public long? TransactionId { get; set; }
        public string ReferenceNumber { get; set; }
    }

    public partial class Transaction
    {
        /// <summary>The wallet scheme a Tahweel payer paid from.</summary>
        public string TahweelSchemeName { get; set; }
    }

    public partial class Merchant
    {
        /// <summary>The merchant's mobile number, by which a WhatsApp QR request finds it.</summary>
        public string MobileNumber { get; set; }
    }

    /// <summary>Why a Benefit payment failed, kept under the reference it was started with.</summary>
    public partial class BenefitError
    {
        public System.Guid Id { get; set; }
        public string Error { get; set; }
    }
}
