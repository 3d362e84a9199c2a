namespace Framework.Operations
{
    /// <summary>The transaction types a Tahweel refund maps: a payment refunds as a refund, a pre-authorisation as its refund.</summary>
    public enum TransactionTypes
    {
        Payment = 1,
        Refund = 2,
        PreAuth = 20,
        RefundPreAuth = 22,
    }
}
