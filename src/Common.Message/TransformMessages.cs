/*
 * Plain message classes that carry data between operations and carry no logic. LogAuditReq pairs
 * an audit record with its action log. The merchant bin request and response derive from the
 * transform base types, so they also carry the caller's user, session and export fields, and the
 * response starts out marked Success with an empty error list. The partial classes add fields to
 * existing transaction, receipt, card-host and refund messages, and to the merchant save request.
 */
using Common.DbPropertyLayer;

namespace Common.Message.AuditLogMessagess
{
    /// <summary>An audit entry with its action, as the audit job is given it.</summary>
    public class LogAuditReq
    {
        public Audit UserAudit { get; set; }
        public AuditactionLog UserAction { get; set; }
    }
}

namespace Common.Message.MerchantMessages
{
    /// <summary>
    /// Inherits CurrentUserId, SessionId, RequestIp and the export flags from TransformRequestBase,
    /// so callers fill those alongside the fields below.
    /// </summary>
    public class MVisaBinMerchantReq : global::Framework.Definitions.Transform.TransformRequestBase
    {
        public long BankId { get; set; }
        /// <summary>
        /// The nullable ids stay null when the caller leaves them unset, unlike BankId, which
        /// defaults to 0.
        /// </summary>
        public int? MerchantRefId { get; set; }
        public int? AggregatorMerchantRefId { get; set; }
        public long? TerminalNodeId { get; set; }
        public bool IsMerchant { get; set; }
        public bool IsSetmVisaBinRange { get; set; }
    }

    /// <summary>
    /// The TransformResponseBase constructor sets Success to Success, so a new instance reads as
    /// successful until an operation changes it.
    /// </summary>
    public class MVisaBinMerchantRes : global::Framework.Definitions.Transform.TransformResponseBase
    {
        public long NewId { get; set; }
        public string NewmVisaAccountId { get; set; }
        public string NewMerchantAccountId { get; set; }
    }
}

namespace Common.Message.CubeMessages
{
    public partial class ExecuteTransactionRes
    {
        public string MessageTypeID { get; set; }
        public string ProcessingCode { get; set; }
        public string CurrencyCode { get; set; }
        public string MerchantName { get; set; }
        public string POSCondCode { get; set; }
        public bool isOfflinePinValid { get; set; }
    }
}

namespace Common.Message.IntegrationMessages
{
    /// <summary>A card message to the national switch (NPS) or gateway (NPG), its fields by name.</summary>
    public partial class IsoMessageReq : CardHostReq
    {
        public string AcquiringInstID { get; set; }
        public string AcquirerCode { get; set; }
        public string AcquirerTerminalId { get; set; }
        public string MerchantName { get; set; }
        public string MerchantType { get; set; }
        public string POSCondCode { get; set; }
        public string OrgTranDate { get; set; }

        /// <summary>
        /// Names IsoMessageRes as the type of the reply, so code that reads ResponseType for this
        /// request gets IsoMessageRes.
        /// </summary>
        public override System.Type ResponseType => typeof(IsoMessageRes);
    }

    public partial class IsoMessageRes : CardHostRes
    {
        public string ProcessingCode { get; set; }
        public string CurrencyCode { get; set; }
        public string MerchantName { get; set; }
        public string POSCondCode { get; set; }
        public string CaptureDate { get; set; }
    }
}

namespace Common.Message.NPSMessages
{
    public partial class RefundSaleNPSRes
    {
        public string ExternalTxnId { get; set; }
    }
}

namespace Common.Message.TransactionMessages
{
    public partial class FetchCustomerReceiptReq
    {
        public string TransactionId { get; set; }
        public string ExternalReceiptNo { get; set; }
        public string MerchantId { get; set; }
        public int? MerchantRefId { get; set; }
        public string Lng { get; set; }
        public string Type { get; set; }
    }

    public partial class FetchCustomerReceiptRes
    {
        public int? ResponseCode { get; set; }
        public string ReceiptToken { get; set; }
        public long BankId { get; set; }
        public string MerchantId { get; set; }
        /// <summary>
        /// Carried here as a string, while the matching request carries MerchantRefId as int?.
        /// </summary>
        public string MerchantRefId { get; set; }
        public string MerchantName { get; set; }
        public decimal TerminalId { get; set; }
        public string TerminalNodeId { get; set; }
        public int? CurrencyId { get; set; }
        public decimal TransTotalAmount { get; set; }
        public global::PBL.Utilities.NotificationObject NotificationObject { get; set; }
    }
}

namespace Common.Message.MerchantMessages
{
    public partial class SaveMerchantReq
    {
        /// <summary>
        /// Holds the whole merchant entity to be saved; LogoPath travels next to it rather than
        /// inside it.
        /// </summary>
        public Common.DbPropertyLayer.Merchant Merchant { get; set; }
        public string LogoPath { get; set; }
    }
}
