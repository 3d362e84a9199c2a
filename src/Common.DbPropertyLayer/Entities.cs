/*
 * Defines the plain data records the service reads and writes: merchants and their terminals,
 * transactions, bank settings, logs, balances, fee rules and gateway accounts, all as get/set
 * properties with no logic. Records refer to each other by id values rather than object
 * references, mostly through MerchantRefId, terminal node ids and transaction ids, and the id
 * types do not always match across classes. Every class is partial, so other files add members, as
 * the MoMoPay file does for AMSTransactions, CommunicationLog, Host and TransactionTypes. Several
 * classes share columns by inheriting from AMSTransactions, MDRRule or GatewayAccount.
 */
using System;
using System.Collections.Generic;

namespace Common.DbPropertyLayer
{
    public partial class Merchant
    {
        /// <summary>
        /// The int key other records use to point at a merchant, such as Terminal.MerchantRefId and
        /// Transaction.MerchantRefId; MerchantId below is a separate decimal identifier.
        /// </summary>
        public int MerchantRefId { get; set; }
        /// <summary>
        /// decimal keeps a long numeric identifier exact with no floating-point rounding;
        /// Transaction.MerchantId and Terminal.TerminalId use the same type.
        /// </summary>
        public decimal MerchantId { get; set; }
        public string MerchantName { get; set; }
        /// <summary>
        /// Nullable, so a merchant can exist without a bank; when set it matches the long Bank.Id.
        /// </summary>
        public long? BankId { get; set; }
        public int? AggregatorId { get; set; }
        public bool IsSettledByAggregator { get; set; }
        public string AcquirerId { get; set; }
        public string Address1 { get; set; }
        /// <summary>
        /// Coordinates are held as text, so nothing here checks that they parse as numbers or fall
        /// in range.
        /// </summary>
        public string Lat { get; set; }
        public string Lang { get; set; }
        public int? CategoryCodeId { get; set; }
        public long? StateId { get; set; }
        public long? CountryId { get; set; }
        public bool Enforce3DSecure { get; set; }
        public decimal? AmountEnforce3DS { get; set; }
        public string NotifyURL { get; set; }
        public string NotifySecretKey { get; set; }
        public string MerchantSecureKey { get; set; }
        public bool TermsAndConditionsEnabled { get; set; }
        public string TermsAndConditions { get; set; }
        /// <summary>
        /// Each gateway account id is nullable, so null means no account of that kind is linked;
        /// they are int, matching the int Id of GatewayAccount, MomoPayAccount and UPGAccountData.
        /// </summary>
        public int? MasterPathAccountId { get; set; }
        public int? TouchPointAccountId { get; set; }
        public int? EPGAccountId { get; set; }
        public int? mVisaAccountId { get; set; }
        public int? WalletAccountId { get; set; }
        public int? UPGAccountId { get; set; }
        public int? MomoPayAccountId { get; set; }
        /// <summary>
        /// The flags from here on are independent bools that default to false; nothing in this
        /// class stops several gateways or modes being on at once.
        /// </summary>
        public bool IsAuthCapture { get; set; }
        public bool IsAuthCaptureCyberSource { get; set; }
        public bool IsAuthCaptureEPG { get; set; }
        public bool IsAuthCaptureMPGS { get; set; }
        public bool IsAuthCaptureOneShotMPGS { get; set; }
        public bool IsBenefit { get; set; }
        public bool IsCyberSource { get; set; }
        public bool IsDomesticRoute { get; set; }
        public bool IsEPG { get; set; }
        public bool IsInvoiceCloud { get; set; }
        public bool IsMIGS { get; set; }
        public bool IsMPGS { get; set; }
        public bool IsMeeza { get; set; }
        public bool IsMeezaPreAuth { get; set; }
        public bool IsNPG { get; set; }
        public bool IsPayLink { get; set; }
        public bool IsPayShield { get; set; }
        public bool IsPresentment { get; set; }
        public bool IsR2PBulk { get; set; }
        public bool IsSVAAccount { get; set; }
        public bool IsSetmVisaBinRange { get; set; }
        public bool IsSingleMessageForMeeza { get; set; }
        public bool IsTahweel { get; set; }
        public bool IsTerminalsActive { get; set; }
        public bool IsTouchPoint { get; set; }
        public bool IsUPG { get; set; }
        public bool IsmVisa { get; set; }
        public bool IsMoMoPay { get; set; }
        public bool IsBankCommissionMerchant { get; set; }
        /// <summary>
        /// Has no initializer, so it is null until assigned or loaded, not an empty list.
        /// </summary>
        public List<Terminal> Terminals { get; set; }
    }

    public partial class Terminal
    {
        /// <summary>
        /// The int node id other records use for a terminal, as Transaction.TerminalNodeId (int?)
        /// does; TerminalMerchant.TerminalNodeId is a long instead.
        /// </summary>
        public int NodeId { get; set; }
        public decimal TerminalId { get; set; }
        public int MerchantRefId { get; set; }
        public int TerminalTypeId { get; set; }
        public string Name { get; set; }
    }

    public partial class Transaction
    {
        public long ID { get; set; }
        /// <summary>
        /// Date and Amount are nullable, so a transaction row can lack either and readers have to
        /// handle null.
        /// </summary>
        public DateTime? Date { get; set; }
        public decimal? Amount { get; set; }
        /// <summary>
        /// MerchantId is non-nullable and always has a value, 0 if unset, while MerchantRefId and
        /// TerminalId are nullable and may be missing.
        /// </summary>
        public decimal MerchantId { get; set; }
        public int? MerchantRefId { get; set; }
        public decimal? TerminalId { get; set; }
        public int? TerminalNodeId { get; set; }
        /// <summary>
        /// short? while Currency.Id is int, so a currency id above 32767 cannot be held here.
        /// </summary>
        public short? CurrencyId { get; set; }
        public int? ResponseCode { get; set; }
        public string Mobile { get; set; }
        public string Email { get; set; }
        public string OrderId { get; set; }
        public int TxnTypeId { get; set; }
        public string ReceiptToken { get; set; }
        public string ExtraInformation { get; set; }
        public string InvoiceNumber { get; set; }
        public string AuthCode { get; set; }
        public string URN { get; set; }
        public string ExternalReceiptNo { get; set; }
        public string STAN { get; set; }
        public long? MerchantBranchId { get; set; }
        /// <summary>
        /// OriginalTxnId is a long, the same type as ID, so it can hold another transaction's id;
        /// nothing here requires it to be set together with IsRefund.
        /// </summary>
        public bool IsRefund { get; set; }
        public long? OriginalTxnId { get; set; }
        public int? AggregatorId { get; set; }
        /// <summary>
        /// Non-nullable int, so it reads 0 until set.
        /// </summary>
        public int ReportedState { get; set; }
    }

    public partial class BankConfiguration
    {
        public long Id { get; set; }
        public long BankId { get; set; }
        /// <summary>
        /// Both host references are nullable ints, the same type as Host.HostRefId; null leaves no
        /// host chosen for that purpose.
        /// </summary>
        public int? HostRefIdForNotification { get; set; }
        public int? HostRefIdForPoints { get; set; }
        public bool AllowSendEmailUsingSMTP { get; set; }
        public bool DomesticRoute { get; set; }
        public bool IsPayShield { get; set; }
        /// <summary>
        /// The POS, e-commerce and digital QR groups each have a main flag and sub-flags; nothing
        /// here requires a sub-flag to be false when its group's flag is false.
        /// </summary>
        public bool IsPos { get; set; }
        public bool IsPos_NPS { get; set; }
        public bool IsPos_ICS { get; set; }
        public bool Pos_ICS_IsMiGS { get; set; }
        public bool IsEcommerce { get; set; }
        public bool IsEcommerce_NPS { get; set; }
        public bool IsEcommerce_NPG { get; set; }
        public bool IsEcommerce_ICS { get; set; }
        public bool Ecommerce_ICS_IsMiGS { get; set; }
        public bool IsDigQR { get; set; }
        public bool DigQR_IsTahweel { get; set; }
        public bool DigQR_IsmVisa { get; set; }
        public bool IsBenefit { get; set; }
    }

    public partial class CommunicationLog
    {
        public long Id { get; set; }
        public string InternalRequest { get; set; }
        public string InternalResponse { get; set; }
        public string ExternalRequest { get; set; }
        public string ExternalResponse { get; set; }
        public int? BatchId { get; set; }
        public int? TerminalNodeId { get; set; }
        public int? MerchantRefId { get; set; }
        /// <summary>
        /// A long? matching Transaction.ID; nullable so a log row can exist without a transaction.
        /// </summary>
        public long? TransactionLogId { get; set; }
        public int MessageTypeId { get; set; }
        public int MessageFormatId { get; set; }
        /// <summary>
        /// The time is stored as text, as is ResponseDateTime in the other part of this class, so
        /// sorting or comparing depends on the format the writer uses.
        /// </summary>
        public string RequestDateTime { get; set; }
        public string ServiceName { get; set; }
        public int? PwmsId { get; set; }
    }

    public partial class AMSTransactions
    {
        public long AMSTransactionId { get; set; }
        /// <summary>
        /// TxnId is a nullable long matching Transaction.ID, while the audit row's TrxnId is a
        /// non-nullable long.
        /// </summary>
        public long? TxnId { get; set; }
        public int? MerchantRefID { get; set; }
        public int TransactionTypeId { get; set; }
        public decimal CRDRType { get; set; }
        /// <summary>
        /// All amount fields are non-nullable decimals, so an unset one reads 0 rather than null.
        /// </summary>
        public decimal Amount { get; set; }
        public decimal Tips { get; set; }
        public decimal ConvFees { get; set; }
        public decimal AcqFees { get; set; }
        public decimal MDRCalcValue { get; set; }
        public decimal NetAmount { get; set; }
        public decimal ConsumerAmount { get; set; }
        public bool IsSettled { get; set; }
        public bool IsWithdrawal { get; set; }
        /// <summary>
        /// Neither date is nullable, so an unset one holds DateTime.MinValue.
        /// </summary>
        public DateTime CreateDateTime { get; set; }
        public DateTime UpdateDateTime { get; set; }
    }

    public partial class AMSBalance
    {
        public long AMSBalanceId { get; set; }
        public int MerchantRefID { get; set; }
        public decimal Balance { get; set; }
        /// <summary>
        /// Nullable, unlike Balance, so a row can carry no limit value.
        /// </summary>
        public decimal? MaxBalanceLimit { get; set; }
        public DateTime LastUpdateDate { get; set; }
    }

    public partial class AggAMSTransaction : AMSTransactions
    {
    }

    public partial class UpdateShadowBalance
    {
        /// <summary>
        /// Fields come in pairs, OldBalance with CurrentBalance and each CurrentRunning value with
        /// its NewRunning value, so one object carries both sides of a change.
        /// </summary>
        public bool TrxnStatus { get; set; }
        public int? TransactionLimitStatus { get; set; }
        public decimal OldBalance { get; set; }
        public decimal CurrentBalance { get; set; }
        public decimal CurrentRunningCR { get; set; }
        public decimal CurrentRunningDR { get; set; }
        public int CurrentRunningCRCount { get; set; }
        public decimal NewRunningCR { get; set; }
        public decimal NewRunningDR { get; set; }
        public int NewRunningCRCount { get; set; }
    }

    /// <summary>The MDR rule a transaction was charged by.</summary>
    public partial class MDRRule
    {
        /// <summary>
        /// Every bound is nullable, so a rule can lack any BIN, date or amount bound; BinFrom and
        /// BinTo are strings, not numbers.
        /// </summary>
        public decimal? MDRValue { get; set; }
        public int? MDRCalculationMethod { get; set; }
        public string BinFrom { get; set; }
        public string BinTo { get; set; }
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
        public decimal? AmountFrom { get; set; }
        public decimal? AmountTo { get; set; }
        public decimal? MaxMDRLimits { get; set; }
        public decimal? MinMDRLimits { get; set; }
        public decimal? MDRFlat { get; set; }
        public string TahweelScheme { get; set; }
        public decimal? AcqFees { get; set; }
    }

    public partial class TransactionMDRInformation : MDRRule
    {
        /// <summary>
        /// Adds the transaction id and a computed value to every inherited MDRRule field, so one
        /// row holds both.
        /// </summary>
        public long TxnId { get; set; }
        public decimal? MDRCalculateValue { get; set; }
        public long? MerchantMDRExpTemplateId { get; set; }
    }

    public partial class MailDocument
    {
        /// <summary>
        /// A Stream has no JSON form of its own, so Json.NET hands this property to
        /// StreamJsonConverter for writing and reading.
        /// </summary>
        [Newtonsoft.Json.JsonConverter(typeof(StreamJsonConverter))]
        public System.IO.Stream File { get; set; }
        public string FileName { get; set; }
    }
}

namespace Common.DbPropertyLayer
{
    public partial class Bank
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public bool IsActive { get; set; }
    }

    public partial class AMSTransactionsAudit
    {
        public long Id { get; set; }
        /// <summary>
        /// AMSTxnID and TrxnId are non-nullable longs, matching AMSTransactions.AMSTransactionId
        /// and Transaction.ID.
        /// </summary>
        public long AMSTxnID { get; set; }
        public long TrxnId { get; set; }
        public string AuditMessage { get; set; }
        public DateTime CreateDateTime { get; set; }
    }

    public partial class AMSBalanceAudit
    {
        public long Id { get; set; }
        public long AMSBalanceId { get; set; }
        public string AuditMessage { get; set; }
        public DateTime CreateDate { get; set; }
    }

    public partial class ShadowBalanceAudit
    {
        public long Id { get; set; }
        public int MerchantRefId { get; set; }
        public int MethodId { get; set; }
        public int TransactionTypeId { get; set; }
        public long? OriginalTrxnId { get; set; }
        public string AuditMessage { get; set; }
        public DateTime CreateDate { get; set; }
    }

    public partial class AggTransactionMDR : MDRRule
    {
        /// <summary>
        /// Parallel to TransactionMDRInformation but with its own names: TransactionId and
        /// CalculatedValue instead of TxnId and MDRCalculateValue.
        /// </summary>
        public long Id { get; set; }
        public long TransactionId { get; set; }
        public decimal? CalculatedValue { get; set; }
    }

    public partial class UPGAccountData
    {
        public int Id { get; set; }
        /// <summary>
        /// WebTerminalId and DigitalQRTerminalId sit beside the IsDigitalQR flag; both are strings
        /// and may be null.
        /// </summary>
        public string UPGMerchantId { get; set; }
        public bool IsDigitalQR { get; set; }
        public string WebTerminalId { get; set; }
        public string DigitalQRTerminalId { get; set; }
        public bool IsMeezaDigitalEnabled { get; set; }
        public bool IsmVisaEnabled { get; set; }
        public string SecretKey { get; set; }
        public string SecureKeyForUPG { get; set; }
    }
}

namespace Common.DbPropertyLayer
{
    public partial class ConfigurationParameter
    {
        public long Id { get; set; }
        public string ParamName { get; set; }
        public string ParamValue { get; set; }
        /// <summary>
        /// Nullable, so a parameter row may carry no bank id; nothing here makes ParamName unique
        /// across banks.
        /// </summary>
        public long? BankId { get; set; }
    }

    public partial class ExceptionLog
    {
        public long Id { get; set; }
        public string Message { get; set; }
        public string Exception { get; set; }
        /// <summary>
        /// Non-nullable, so an exception row always carries a communication log id, 0 if unset.
        /// </summary>
        public long CommunicationLogId { get; set; }
        public string ClientIpAddress { get; set; }
        public DateTime CreateDate { get; set; }
    }

    public partial class SMSLog
    {
        public long Id { get; set; }
        public string Api { get; set; }
        public string MobileNumber { get; set; }
        public string Message { get; set; }
        public string Status { get; set; }
        public long? BankId { get; set; }
        public DateTime CreateDate { get; set; }
    }
}

namespace Common.DbPropertyLayer
{
    public partial class Host
    {
        public long Id { get; set; }
        /// <summary>
        /// Host has three identifiers: the long Id and the int HostRefId and HostID;
        /// BankConfiguration's host references share the int type of HostRefId.
        /// </summary>
        public int HostRefId { get; set; }
        public int HostID { get; set; }
        public int MessageType { get; set; }
        /// <summary>
        /// Typed as the MessageFormat enum, while CommunicationLog.MessageFormatId is a plain int.
        /// </summary>
        public Common.Constants.MessageFormat MessageFormat { get; set; }
        public long? BankId { get; set; }
        public string URL { get; set; }
        public string APIUserId { get; set; }
        public string APIUserPassword { get; set; }
        public string SamsungPayAPI { get; set; }
        public string SamsungPaySDKJS { get; set; }
        public int MomoPaySMSVersion { get; set; }
        public string MoMoPayTargetEnvironment { get; set; }
        public string CorrelationId { get; set; }
    }

    public partial class TransactionTypes
    {
        public long Id { get; set; }
        public int TransactionTypeId { get; set; }
        public string DisplayName { get; set; }
        public bool IsRefund { get; set; }
    }

    public partial class Currency
    {
        public int Id { get; set; }
        public string Code { get; set; }
        public string Describtion { get; set; }
        public string DescriptionAr { get; set; }
        /// <summary>
        /// Nullable: a currency row can lack a decimal place count.
        /// </summary>
        public int? DecimalPlace { get; set; }
    }

    public partial class Country
    {
        public long Id { get; set; }
        public string Name { get; set; }
    }

    public partial class State
    {
        public long Id { get; set; }
        public string Name { get; set; }
    }

    public partial class Governorate
    {
        public long Id { get; set; }
        public string Name { get; set; }
    }

    public partial class IssuancePlaceOffice
    {
        public long Id { get; set; }
        public string Name { get; set; }
    }
}

namespace Common.DbPropertyLayer
{
    public partial class ShadowBalance
    {
        public long Id { get; set; }
        public int MerchantRefId { get; set; }
        /// <summary>
        /// The balance and running values are non-nullable, so a new row reads 0 for each and
        /// DateTime.MinValue for RunningDate.
        /// </summary>
        public decimal Balance { get; set; }
        public decimal RunningCR { get; set; }
        public decimal RunningDR { get; set; }
        public int RunningCRCount { get; set; }
        public decimal MonthlyRunningCR { get; set; }
        public DateTime RunningDate { get; set; }
    }

    public partial class MerchantTransactionLimit
    {
        public long Id { get; set; }
        public int MerchantRefId { get; set; }
        /// <summary>
        /// Every limit is non-nullable, so a limit that is not set reads 0 rather than null.
        /// </summary>
        public decimal MinTxnAmount { get; set; }
        public decimal MaxTxnLimit { get; set; }
        public int DailyCountLimit { get; set; }
        public decimal DailyLimitAmount { get; set; }
        public decimal MonthlyLimitAmount { get; set; }
    }

    public partial class RefundShadowBalance
    {
        public long Id { get; set; }
        public long TxnId { get; set; }
        public int MethodId { get; set; }
        public decimal RefundedAmount { get; set; }
        public int StatusID { get; set; }
    }

    public partial class MerchantMDR
    {
        public long Id { get; set; }
        /// <summary>
        /// A long here, while Merchant.MerchantRefId is int; TransactionTypeId is nullable, so a
        /// row can carry no transaction type.
        /// </summary>
        public long MerchantRefId { get; set; }
        public int? TransactionTypeId { get; set; }
        public decimal MDRValue { get; set; }
        public decimal MDRFlat { get; set; }
    }

    public partial class TerminalMerchant
    {
        public long Id { get; set; }
        public long TerminalNodeId { get; set; }
        /// <summary>
        /// Links a terminal node to a branch; MerchantBranchId is nullable and, like
        /// Transaction.MerchantBranchId, a long matching MerchantBranch.Id.
        /// </summary>
        public long? MerchantBranchId { get; set; }
    }

    public partial class Lookup
    {
        public long Id { get; set; }
        public string Entity { get; set; }
        public string Value { get; set; }
        public string DisplayName { get; set; }
    }

    public partial class MerchantBranch
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string MerchantName { get; set; }
    }

    public partial class MerchantCategoryCode
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string CatName { get; set; }
    }

    /// <summary>A merchant's account with a card acquiring gateway at a bank.</summary>
    public partial class GatewayAccount
    {
        public int Id { get; set; }
        /// <summary>
        /// MerchantRefId and BankId are long here though Merchant.MerchantRefId is int; the three
        /// subclasses add no members.
        /// </summary>
        public long MerchantRefId { get; set; }
        public long BankId { get; set; }
    }

    public partial class MiGSAccount : GatewayAccount
    {
    }

    public partial class MPGSAccount : GatewayAccount
    {
    }

    public partial class CyberSourceAccount : GatewayAccount
    {
    }
}

namespace Common.DbPropertyLayer
{
    public partial class AcquirerFee
    {
        public long Id { get; set; }
        public long BankId { get; set; }
        public int? TransactionTypeId { get; set; }
        /// <summary>
        /// Percent and Flat sit side by side like MerchantMDR's MDRValue and MDRFlat, and
        /// TransactionTypeId is nullable here too.
        /// </summary>
        public decimal Percent { get; set; }
        public decimal Flat { get; set; }
    }
}
