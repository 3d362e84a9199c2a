using System.Collections.Generic;

namespace Common.Message.TransactionMessages
{
    /// <summary>An account paid by an invoice transaction, with the services paid on it (the transaction's ExtraInformation).</summary>
    public class AccountPaymentDetails
    {
        public string AccountNumber { get; set; }
        public List<ServicePaymentDetails> Services { get; set; } = new List<ServicePaymentDetails>();
    }

    public class ServicePaymentDetails
    {
        public string Name { get; set; }
        public decimal Amount { get; set; }
    }
}
