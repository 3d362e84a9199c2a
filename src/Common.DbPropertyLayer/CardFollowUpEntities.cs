/*
 * Declares the back office entities (audit rows and their action logs, approval pipeline rows,
 * module access, exported files, mVisa accounts, NPS settlements) and the receipt view of a
 * transaction. It also extends shared partial entities with more columns and with aliases. The
 * aliases map the names that the follow-up operations use onto existing members.
 * UserProfile.UserId maps to Id; Host.HostId and the communication members map to HostID,
 * MessageFormat and MessageType; Currency.ToString maps to Describtion. The aliases hold no data
 * of their own, so writing UserId writes Id.
 */
using System;

namespace Common.DbPropertyLayer
{
    public partial class Audit
    {
        public int AuditId { get; set; }
        public int UserId { get; set; }
        public string UserName { get; set; }
        public string IpAddress { get; set; }
        public string SessionId { get; set; }
        public string Data { get; set; }
    }

    public partial class AuditactionLog
    {
        public long Id { get; set; }
        /// <summary>
        /// Shares its name and int type with Audit.AuditId, the key a log row can be matched on.
        /// </summary>
        public int AuditId { get; set; }
        public string ActionName { get; set; }
        public string ActionValue { get; set; }
        public DateTime ActionDate { get; set; }
        public long? PipelineId { get; set; }
        public string OldDataUpdateSerialized { get; set; }
        public int ActionType { get; set; }
        public int OperationType { get; set; }
        public string Destination { get; set; }
        public long? BankId { get; set; }
    }

    /// <summary>A transaction as its receipt shows it: with its merchant, terminal, bank and currency.</summary>
    public partial class TransactionReceipt
    {
        public long Id { get; set; }
        public DateTime Date { get; set; }
        public decimal Amount { get; set; }
        public decimal? TipAmount { get; set; }
        public decimal? FeeAmount { get; set; }
        public int? CurrencyId { get; set; }
        public string Currency { get; set; }
        /// <summary>
        /// Read against the TxnType values by cast. For example, 1 matches both
        /// TxnType.RetailPurchase and its alias TxnType.Purchase, and 3 and 4 match no member.
        /// </summary>
        public int TxnTypeId { get; set; }
        /// <summary>
        /// An int?, so a textual code such as TransactionResponseCode.TranResponseCode "00" reads
        /// as 0 here, and null means no code.
        /// </summary>
        public int? ResponseCode { get; set; }
        public string ReceiptNo { get; set; }
        public string ReceiptToken { get; set; }
        public string RRN { get; set; }
        public string STAN { get; set; }
        public string MerchRefTxn { get; set; }
        public string AuthCode { get; set; }
        public string BatchNo { get; set; }
        public string CardNo { get; set; }
        public string CardHolderName { get; set; }
        public string TransactionMethod { get; set; }
        public bool? IsOnlinePinValid { get; set; }
        public bool? IsOfflinePinValid { get; set; }
        public string InstallCampaign { get; set; }
        public string ExtraInformation { get; set; }
        public byte[] Signature { get; set; }
        public int? HostRefID { get; set; }
        public long BankId { get; set; }
        public byte[] MonoLogo { get; set; }
        public string MerchantId { get; set; }
        public int MerchantRefId { get; set; }
        public int? AggregatorId { get; set; }
        public string MerchantName { get; set; }
        public string MerchantAddress { get; set; }
        public string MerchantCity { get; set; }
        public decimal TerminalId { get; set; }
        public long? TerminalNodeId { get; set; }
        public string TerminalName { get; set; }
    }
}

namespace Common.DbPropertyLayer
{
    public partial class UserProfile
    {
        /// <summary>The profile's id (Id) as the back office operations name it.</summary>
        [Newtonsoft.Json.JsonIgnore]
        public int UserId
        {
            // Id values up to int.MaxValue (2147483647) come back unchanged, but a larger one
            // wraps in the default unchecked context: 2147483648 reads as -2147483648. JsonIgnore
            // keeps the alias out of JSON, so only Id is written.
            get { return (int)Id; }
            // The int widens to long without loss, so a set followed by a get returns the same
            // number.
            set { Id = value; }
        }

        public string UserName { get; set; }
        public string UserType { get; set; }
        public long? BankId { get; set; }
        public string CurrentSessionId { get; set; }
        public DateTime? LastActivityDate { get; set; }
    }

    public partial class ApprovalPipeline
    {
        public long Id { get; set; }
        public long BankId { get; set; }
        public int MakerId { get; set; }
        public string SerializedRequest { get; set; }
        /// <summary>
        /// A plain int that holds ApprovalStatus numbers. A new row stores
        /// (int)ApprovalStatus.Pending, which is 1.
        /// </summary>
        public int Status { get; set; }
        public int ActionType { get; set; }
        public DateTime CreationDate { get; set; }
        public int OperationType { get; set; }
        public long? ParentId { get; set; }
        public string MagicField { get; set; }
        public string OldDataUpdateSerialized { get; set; }
    }

    public partial class ApprovalModuleAccess
    {
        public long Id { get; set; }
        public int UserId { get; set; }
        public int PipelineOperation { get; set; }
    }

    public partial class ExportedFilesDownload
    {
        public long Id { get; set; }
        public string ExportFileName { get; set; }
        public string ExportFileFullPath { get; set; }
        public DateTime CreateDate { get; set; }
        public DateTime? UpdateDate { get; set; }
        public int UserId { get; set; }
        public int Status { get; set; }
    }

    public partial class mVisaAccount
    {
        public long Id { get; set; }
        public long BankId { get; set; }
        public bool IsMerchant { get; set; }
        public int mVisaRange { get; set; }
        public int mVisaSequence { get; set; }
        public string AccountId { get; set; }
        public string MerchantAccountId { get; set; }
        public int? MerchantRefId { get; set; }
        public long? TerminalNodeId { get; set; }
        public bool IsTemp { get; set; }
    }

    public partial class NPSSettlement
    {
        public long Id { get; set; }
        public long BankId { get; set; }
        public long LastTransactionId { get; set; }
    }

    public partial class Merchant
    {
        public byte[] Logo { get; set; }
    }

    public partial class Currency
    {
        /// <summary>The currency as an amount is written with it (EGP 100.00).</summary>
        public override string ToString() => Describtion;
    }

    public partial class Host
    {
        public string StoreId { get; set; }
    }

    public partial class Terminal
    {
        /// <summary>
        /// An int?, while mVisaAccount.Id is a long, so linking the two needs a cast from long that
        /// can overflow above int.MaxValue.
        /// </summary>
        public int? mVisaAccountId { get; set; }
    }

    public partial class BankConfiguration
    {
        public string mVisaBin { get; set; }
        public string SupportTicketEmail { get; set; }
        public byte[] MonoLogo { get; set; }
    }

    public partial class Transaction
    {
        /// <summary>An authorisation whose capture the host approved.</summary>
        public bool IsCaptured { get; set; }
    }

    /// <summary>The host row under the names the follow-up operations read it by.</summary>
    public partial class Host
    {
        /// <summary>
        /// This and the next three members are getter-only aliases over HostID, MessageFormat and
        /// MessageType. Json.NET writes them on serialisation but can't set them when reading JSON.
        /// </summary>
        public int? HostId => HostID;
        /// <summary>
        /// This member and the next read the same MessageFormat, one as text through ToString and
        /// one as a number through a cast, so the two can't disagree.
        /// </summary>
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
        /// <summary>
        /// A plain settable value here, unlike Transaction.TotalAmountRefunded, which queries the
        /// database on every read. It holds whatever was assigned and is not recomputed.
        /// </summary>
        public decimal TotalAmountRefunded { get; set; }
    }

    /// <summary>An exceptional MDR rule of a merchant's MDR template (the audit names its fields).</summary>
    public partial class MerchantMDRTemplateExceptional
    {
        /// <summary>
        /// A string, so ordering by it is by character: "10" sorts before "2" unless the values
        /// have equal length.
        /// </summary>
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
