namespace Common.Message.IntegrationMessages.Invoice
{
    /// <summary>An InvoiceCloud order asked for by its key (POID) or its id.</summary>
    public partial class OrderDetailsInqExternalReq
    {
        public string POID { get; set; }
        public long OrderId { get; set; }
        public long MerchantId { get; set; }
    }

    public partial class OrderDetailsInqExternalRes : InvoiceCloudResBase
    {
        public string OrderKey { get; set; }
        public int OrderStatus { get; set; }
        public bool IsPaid { get; set; }
        public int MaxNumberOfPayment { get; set; }
        public string PayerName { get; set; }
    }
}
