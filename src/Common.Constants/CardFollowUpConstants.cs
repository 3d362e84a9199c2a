/*
 * Holds the constants of the card follow-up and back office operations: message texts in
 * MwServerConstants, UserModuleConstants and BusinessExceptionConstants, configuration parameter
 * names in ConfParameterConstants, audit wording in PipeLineActionsConstants, and enums whose
 * numbers are stored as plain ints on the entities. Several classes are partial, so members
 * declared under the same class name elsewhere in Common.Constants join them. Some enums take
 * their values from other enums. For example, ApprovalStatus.Pending comes from
 * ActiveStatus.Active, and PipelineStatus.Pinding comes from ApprovalStatus.Pending, so changing a
 * source value moves every value derived from it.
 */
namespace Common.Constants
{
    public static partial class MwServerConstants
    {
        /// <summary>
        /// These values are the message texts themselves, not lookup keys, so changing the wording
        /// changes what the message reads.
        /// </summary>
        public const string NoAnyChangeInRequest = "The request changes nothing.";
        public const string TransactionNotRelatedToThisMerchant = "The transaction does not belong to this merchant.";
        public const string IssuerNotResponding = "The issuer is not responding.";
        public const string InvalidDateExpiration = "Invalid expiry date.";
        public const string InvalidCardNumber = "Invalid card number.";
        public const string InvalidTransactionVoidAmount = "A void must be of the transaction's whole amount.";
    }

    public static partial class ConfParameterConstants
    {
        /// <summary>
        /// Every constant here has a value equal to its own name, and that value is the key looked
        /// up in the configuration. Renaming a constant keeps the key, but editing its string looks
        /// up a different parameter.
        /// </summary>
        public const string LogOutTimeOut = "LogOutTimeOut";
        public const string PathToSaveExportFiles = "PathToSaveExportFiles";
        public const string SendEmailWithPassword = "SendEmailWithPassword";
        public const string SendSMSWithPassword = "SendSMSWithPassword";
        public const string SendEmailWithSupportTicket = "SendEmailWithSupportTicket";
        public const string UserCreationBodyEmailTemplate = "UserCreationBodyEmailTemplate";
        public const string UserCreationBodyEmailTemplateBankOrTerminal = "UserCreationBodyEmailTemplateBankOrTerminal";
        public const string UserCreationSubjectEmailTemplate = "UserCreationSubjectEmailTemplate";
        public const string UserCreationSendSMSMessage = "UserCreationSendSMSMessage";
        public const string UserResetPasswordBodyEmailTemplate = "UserResetPasswordBodyEmailTemplate";
        public const string UserResetPasswordSubjectEmailTemplate = "UserResetPasswordSubjectEmailTemplate";
        public const string UserNewPasswordSendSMSMessage = "UserNewPasswordSendSMSMessage";
        public const string UserNewPasswordSendSMSMessage_Ar = "UserNewPasswordSendSMSMessage_Ar";
        public const string OrderPaymentSubjectEmailTemplate = "OrderPaymentSubjectEmailTemplate";
        public const string OrderPaymentBodyEmailTemplate = "OrderPaymentBodyEmailTemplate";
        public const string NPSListnerEnabled = "NPSListnerEnabled";
        public const string IsEnableOfflineRefundNPS = "IsEnableOfflineRefundNPS";
        public const string CutoverNPS = "CutoverNPS";
    }

    public static partial class BankNotificationManagementConstants
    {
        public const string Refund = "Refund";
        public const string SupportTicket = "SupportTicket";
    }

    public static class BusinessExceptionConstants
    {
        public const string InvalidRequest = "Invalid request.";
    }

    /// <summary>The header that a caller of the back office operations gives, and its value.</summary>
    public static class KeyAuthConstants
    {
        /// <summary>
        /// The same string serves as the header name and as the configuration parameter that holds
        /// the expected value.
        /// </summary>
        public const string KeyAuth = "KeyAuth";
        /// <summary>
        /// Expression-bodied, so each read calls GetConfParameterValue again with the name KeyAuth
        /// and returns whatever the configuration holds at that moment.
        /// </summary>
        public static string KeyAuthValue => global::Framework.Manager.SysConfigurationManager.GetConfParameterValue(KeyAuth);
    }

    public static class UserModuleConstants
    {
        public const string UserNotAuthorizes = "The user is not authorized.";
        public const string SessionTerminated = "The session has ended.";
        public const string AnotherSessionLogin = "The user signed in from another session.";
    }

    public static class PipeLineActionsConstants
    {
        /// <summary>
        /// A composite format with three slots joined by single spaces. The phrases below fit a
        /// middle slot: string.Format(AuditActionMessage, "a", UserCreate, "b") gives "a created a
        /// user b".
        /// </summary>
        public const string AuditActionMessage = "{0} {1} {2}";
        public const string UserCreate = "created a user";
        public const string UserUpdate = "updated a user";
        public const string UserDelete = "deleted a user";
        public const string UserStatus = "changed a user's status";
        public const string UserResetPassword = "reset a user's password";
        public const string MerchantCreate = "created a merchant";
        public const string MerchantUpdate = "updated a merchant";
        public const string MerchantDelete = "deleted a merchant";
        public const string TerminalCreate = "created a terminal";
        public const string TerminalUpdate = "updated a terminal";
        public const string TerminalDelete = "deleted a terminal";
        public const string DisputeTransaction = "disputed a transaction";
    }

    /// <summary>The titles of a receipt's reference number (keys of NotificationMessages).</summary>
    public static class RRNTitle
    {
        public const string RRN = "RRN";
        public const string UPGTxnId = "UPGTxnId";
        public const string TahweelRef = "TahweelRef";
    }

    /// <summary>
    /// The values are explicit, so reordering the members keeps every number, and 0 names no
    /// operation.
    /// </summary>
    public enum PipelineOperations
    {
        User = 1,
        Merchant = 2,
        Terminal = 3,
        Transaction = 4,
    }

    /// <summary>
    /// The values are implicit and follow declaration order, from SwitchOfflineUser = 0 to Approver
    /// = 16. Inserting or moving a member renumbers every member after it, which changes the
    /// meaning of any number already stored.
    /// </summary>
    public enum SystemUserType
    {
        SwitchOfflineUser,
        MerchantApp,
        BankEndUser,
        BankAdministrator,
        BankSupervisor,
        BackEndUser,
        Support,
        MerchantUser,
        POSMerchantAdmin,
        POSMerchantUser,
        POSUser,
        Super,
        Master,
        MerchantAdmin,
        MerchantTerminal,
        BankAdmin,
        Approver,
    }

    public enum ExportFileStatus
    {
        New = 0,
        Pending = 1,
        Completed = 2,
    }

    public enum ActiveStatus
    {
        Inactive = 0,
        Active = 1,
    }

    /// <summary>The merchant notification state of a transaction (Transaction.Reported).</summary>
    public enum ReportedStatus
    {
        Pending = 0,
        Success = 1,
        Failed = 2,
        Aborted = 3,
        /// <summary>
        /// Negative, so it stays apart from the four states that TransactionReportedStateEnum
        /// shares with this enum number for number.
        /// </summary>
        NotApplicable = -1,
    }

    public enum TransactionReportedStateEnum
    {
        Pending = 0,
        Success = 1,
        Failed = 2,
        Aborted = 3,
    }

    /// <summary>The transaction types that a receipt tells apart (TransactionTypes table ids).</summary>
    public enum TxnType
    {
        /// <summary>
        /// The values skip 3 and 4, so casting either number gives a TxnType that no member names,
        /// and Enum.IsDefined returns false for it.
        /// </summary>
        RetailPurchase = 1,
        PurchaseReversal = 5,
        FullRedeemPurchase = 6,
        SubscriptionPurchase = 7,
        SubscriptionPurchaseReversal = 8,
        ECashPurchaseReversal = 9,
        VasPurchase = 10,
        /// <summary>
        /// An alias: Purchase and RetailPurchase are both 1, so they compare equal, but ToString on
        /// 1 may print either name.
        /// </summary>
        Purchase = RetailPurchase,
        Refund = 2,
    }

    public enum TransactionChannelEnum
    {
        POS = 1,
        Web = 2,
        EDC = 10,
    }

    /// <summary>The mobile applications' names (the receipt reads none of them).</summary>
    public static class EnumMobileAppName
    {
    }

    public static partial class MwServerConstants
    {
        public const string InvalidTerminal = "Invalid terminal.";
        public const string InvalidCapterRequestForOriginalTransaction = "The original transaction is not an authorisation to capture.";
        public const string TransactionAlreadyCaptured = "The transaction is already captured.";
        public const string InvalidTransactionCaptureAmount = "The capture amount is greater than the authorised amount.";
        public const string ErrorWhileGenerateSecureHash = "Error while generating the secure hash.";
        public const string RequestTokenNotFound = "The card token of the transaction is not found.";
        public const string InvalidEmailTo = "Invalid e-mail address.";
        public const string TransactionIsNotValidToRefund = "The transaction is not approved and can't be refunded.";
        public const string NotAllowForThisUser = "Not allowed for this user.";
        /// <summary>
        /// A code rather than a message text. It is kept as a string so its leading zero survives.
        /// </summary>
        public const string ManualEntryMode = "012";
    }

    public static partial class MiGSConstants
    {
        public const string MeezaTID = "0220";
        public const string MeezaCapture = "000000";
    }

    public static partial class ConfParameterConstants
    {
        public const string EnableRefundWithConvFees = "EnableRefundWithConvFees";
        public const string EnableRefundConvFeesWithTahweelRefund = "EnableRefundConvFeesWithTahweelRefund";
        public const string EnableRefundConvFeesWithNPSRefund = "EnableRefundConvFeesWithNPSRefund";
        public const string EnableRefundConvFeesWithmVisaRefund = "EnableRefundConvFeesWithmVisaRefund";
        public const string EnableRefundConvFeesWithVisaOrMasterCardRefund = "EnableRefundConvFeesWithVisaOrMasterCardRefund";
        public const string EnableMultiRefundTransactionPerBank = "EnableMultiRefundTransactionPerBank";
    }

    /// <summary>The stages of a MoMoPay order's card refund (MomoPayRefundTxnDetails.Stage), after those of its MoMo refund.</summary>
    public enum MomoPayFlowStage
    {
        /// <summary>
        /// The underlying type is int, while MomoPayRefundTxnDetails.Stage is a short, so storing
        /// this value there needs an explicit cast.
        /// </summary>
        ExecuteTransaction = 4,
    }

    /// <summary>How a stage of a MoMoPay order's refund ended (MomoPayRefundTxnDetails.Status).</summary>
    public enum MomoPayFlowStatus
    {
        /// <summary>
        /// Both values come from MoMoRefundTxnDetailsStatus, so a status written by the card refund
        /// stage reads the same as one from the MoMo refund stage; a cast to short is needed for
        /// MomoPayRefundTxnDetails.Status.
        /// </summary>
        Failed = MoMoRefundTxnDetailsStatus.Failed,
        Success = MoMoRefundTxnDetailsStatus.Success,
    }

    /// <summary>Where a refund came from (RefundTransactionDetails.RefundSource).</summary>
    public enum TransactionSource
    {
        /// <summary>
        /// Takes the number of TransactionChannel.MOMOPay, so a refund's source and a channel share
        /// one value. RefundSource is an int?, so the value is stored by cast.
        /// </summary>
        MomoPay = TransactionChannel.MOMOPay,
    }

    /// <summary>The transaction types the switch stores on its own.</summary>
    public enum PBLTransactionTypes
    {
        CubeRefund = TransactionType.Refund,
    }

    /// <summary>The status of an approval pipeline row: a new one waits for its approver.</summary>
    public enum ApprovalStatus
    {
        /// <summary>
        /// Pending is 1 through ActiveStatus.Active, and PipelineStatus.Pinding takes the same
        /// number again, so all three equal 1 and move together if ActiveStatus.Active changes.
        /// </summary>
        Pending = ActiveStatus.Active,
    }

    public enum PipelineStatus
    {
        Pinding = ApprovalStatus.Pending,
    }
}
