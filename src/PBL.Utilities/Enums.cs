/*
 * Transaction type codes as numbers. The values skip 5–19, 23 and 31–33, so casting a number from
 * a gap gives a value with no named member.
 */
namespace PBL.Utilities
{
    public enum TransactionTypeLookup
    {
        Purchase = 1,
        Refund = 2,
        Void = 3,
        CASH = 4,
        Authorization = 20,
        Completion = 21,
        AuthCompletion = 22,
        AuthCapturePurchase = 24,
        AuthPurchase = 25,
        FastPurchase = 26,
        IncrementalAuth = 27,
        TipAdjustment = 28,
        VoidForTipAdjustment = 29,
        PurchaseForTipAdjustment = 30,
        BraroNiaVoucher = 34,
        BraroNiaVoucherAutoCancellation = 35,
        VoucherRefund = 36,
        CashIn = 37,
        P2P = 38,
        ExtBankTransfer = 39,
    }
}
