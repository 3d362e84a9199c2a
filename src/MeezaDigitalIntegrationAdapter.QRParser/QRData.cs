namespace MeezaDigitalIntegrationAdapter.QRParser
{
    /// <summary>The data of an EMV merchant-presented QR code.</summary>
    public class QRData
    {
        public QRData(bool isStatic)
        {
            IsStatic = isStatic;
        }

        /// <summary>A static code is paid many times, a dynamic one (with its amount) once.</summary>
        public bool IsStatic { get; }

        public MVisaAccountInformation MVisaAccountInformation { get; set; }
        public string MerchantCategoryCode { get; set; }
        public string TransactionCurrency { get; set; }
        public string TransactionAmount { get; set; }
        public string CountryCode { get; set; }
        public string MerchantName { get; set; }
        public string MerchantCity { get; set; }
        public AdditionalDataFieldTemplate AdditionalDataFieldTemplate { get; set; }
    }

    /// <summary>Merchant account information of Visa (id 02): the merchant's mVisa PAN.</summary>
    public class MVisaAccountInformation
    {
        public string PAN { get; set; }
    }

    /// <summary>The additional data field template (id 62).</summary>
    public class AdditionalDataFieldTemplate
    {
        public string BillNumber { get; set; }
        public string StoreLabel { get; set; }
        public string ReferenceLabel { get; set; }
        public string CustomerLabel { get; set; }
        public string TerminalLabel { get; set; }
        public string PurposeOfTransaction { get; set; }
    }

    /// <summary>One data object of the payload: its two-digit id, two-digit length and value.</summary>
    public class ILVItem
    {
        public ILVItem(string id, string value)
        {
            Id = id;
            Value = value;
        }

        public string Id { get; }
        public string Value { get; }

        public override string ToString()
        {
            return Id + Value.Length.ToString("00") + Value;
        }
    }
}
