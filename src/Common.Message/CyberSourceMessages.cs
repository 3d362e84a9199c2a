using System;

namespace Common.Message.IntegrationMessages.CyberSource
{
    /// <summary>A payment request of CyberSource's REST API: the merchant's reference, the card, the amount, and
    /// whether the authorisation is captured at once (a sale) or held (a pre-authorisation); a transaction search
    /// gives its query instead.</summary>
    public partial class ProcessPaymentReq
    {
        public string query { get; set; }
        public CyberSourcePaymentInformation paymentInformation { get; set; }
        public CyberSourceOrderInformation orderInformation { get; set; }
        public CyberSourceProcessingInformation processingInformation { get; set; }

        public override Type ResponseType => typeof(CyberSourceRes);
    }

    public partial class CyberSourcePaymentInformation
    {
        public CyberSourceCard card { get; set; }
    }

    public partial class CyberSourceCard
    {
        public string number { get; set; }
        public string expirationMonth { get; set; }
        public string expirationYear { get; set; }
        public string securityCode { get; set; }
    }

    public partial class CyberSourceOrderInformation
    {
        public CyberSourceAmountDetails amountDetails { get; set; }
    }

    public partial class CyberSourceAmountDetails
    {
        public string totalAmount { get; set; }
        public string currency { get; set; }
    }

    public partial class CyberSourceProcessingInformation
    {
        public bool capture { get; set; }
    }
}
