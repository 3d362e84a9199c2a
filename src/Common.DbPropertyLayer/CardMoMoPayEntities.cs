using System;

namespace Common.DbPropertyLayer
{
    // The MoMoPay rows that the card files read: a sale under a MoMoPay account and its auto settlement.
    public partial class MomoPayAccount
    {
        public int Id { get; set; }
        public bool IsMaster { get; set; }
    }

    public partial class GroupCategoryCode
    {
        public long Id { get; set; }
        public long BankId { get; set; }
        public int CategoryCodeId { get; set; }
        public int AutoSettlementDays { get; set; }
    }

    public partial class MomoPayAutoSettelmentTransactions
    {
        public long Id { get; set; }
        public long TransactionId { get; set; }
        public DateTime CreationDate { get; set; }
        public DateTime SettelmentDate { get; set; }
    }

    public partial class MomoPayTransactionCommission
    {
        public long Id { get; set; }
        public long TransactionId { get; set; }
        public decimal CommissionAmount { get; set; }
    }
}
