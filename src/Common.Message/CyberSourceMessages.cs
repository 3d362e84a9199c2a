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

        /// <summary>
        /// Answers to this request are read as CyberSourceRes.
        /// </summary>
        public override Type ResponseType => typeof(CyberSourceRes);

        /// <summary>The request as JSON for the communication log, without the card's number and security code.</summary>
        public override string ToString()
        {
            var json = Newtonsoft.Json.Linq.JObject.FromObject(this);
            // A search request carries no payment information. The token is then null, both
            // removals are skipped, and the JSON is logged whole.
            var card = json.SelectToken("paymentInformation.card") as Newtonsoft.Json.Linq.JObject;
            // Only the number and security code go; the expiry month and year stay in the log.
            card?.Remove("number");
            card?.Remove("securityCode");
            return json.ToString(Newtonsoft.Json.Formatting.None);
        }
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
