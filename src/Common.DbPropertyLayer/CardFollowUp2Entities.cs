using System;

namespace Common.DbPropertyLayer
{
    public partial class Transaction
    {
        /// <summary>An authorisation whose capture the host approved.</summary>
        public bool IsCaptured { get; set; }
    }

    /// <summary>The host row under the names the follow-up operations read it by.</summary>
    public partial class Host
    {
        public int? HostId => HostID;
        public string CommunicationMessageFormatName => MessageFormat.ToString();
        public int? CommunicationMessageFormatId => (int)MessageFormat;
        public int? CommuncationMessageTypeId => MessageType;
    }

    public partial class TransactionData
    {
        public DateTime? Date { get; set; }
        public int? ResponseCode { get; set; }
        public int TxnTypeId { get; set; }
        public int? HostRefId { get; set; }
        public string CardNo { get; set; }
        public string CardHolderName { get; set; }
        public bool IsRefunded { get; set; }
        public decimal TotalAmountRefunded { get; set; }
    }
}

namespace Common.DbPropertyLayer
{
    /// <summary>An exceptional MDR rule of a merchant's MDR template (the audit names its fields).</summary>
    public partial class MerchantMDRTemplateExceptional
    {
        public string RuleOrder { get; set; }
        public decimal MDRValue { get; set; }
        public decimal MDRFlat { get; set; }
    }

    /// <summary>A merchant's MDR for one terminal type and channel (the audit names its fields).</summary>
    public partial class MerchantMDRListData
    {
        public decimal MDRValue { get; set; }
        public decimal MDRFlat { get; set; }
    }
}
