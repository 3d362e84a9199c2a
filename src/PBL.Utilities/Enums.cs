namespace PBL.Utilities
{
    public enum TransactionTypeLookup
    {
        Purchase = 1,
        Refund = 2,
        Void = 3,
        CASH = 4,
    }
}
