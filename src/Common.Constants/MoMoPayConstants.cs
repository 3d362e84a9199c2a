/*
 * Holds the MoMo enums and constants across three namespaces. Some members copy their number from
 * Common.Framework.MomoPayCallBackType or MomoPayCallBackStatus, so they change when those change.
 * Similar names are numbered differently in different places: status 1 is Pending in
 * Common.Framework but Success in MoMoPayCallBackStatus. The short constants in RefundStage and
 * RefundStatus cast enum members for the MomoPayRefundTxnDetails columns.
 */
namespace Common.Constants
{
    /// <summary>The MoMo API's constants.</summary>
    public static class MOMOPayConstants
    {
        /// <summary>The MoMo API call that a host makes for a MOMOPayConfigurations.</summary>
        public enum MOMOPayTransactionType
        {
            /// <summary>
            /// Explicit values 1 to 18 without gaps, so 0 is no transaction type.
            /// </summary>
            R2P = 1,
            R2PTransactionStatus = 2,
            GetOAuthToken = 3,
            GetMerchantInfo = 4,
            CompleteRefund = 5,
            GetToken = 6,
            Transfer = 7,
            Refund = 8,
            GetRefundStatus = 9,
            GetTransferStatus = 10,
            CheckR2Prefund = 11,
            AgentToCustomer = 12,
            CheckTransferFromMerchant = 13,
            CheckTransferLogisticStatus = 14,
            CheckTransferToBankStatusRequest = 15,
            ChkTransferStatus = 16,
            TransferAfterDelivery = 17,
            TransferMoney = 18,
        }

        /// <summary>The status of a request waiting for the MoMo API (MomoPayCallBackRequest.CallBackStatus).</summary>
        public enum MOMOPayCallBackStatus
        {
            /// <summary>
            /// PENDING and FAILED are aliases, so Pending and PENDING compare equal.
            /// </summary>
            Pending = 1,
            PENDING = Pending,
            Succeed = 2,
            Failed = 3,
            FAILED = Failed,
        }

        public enum MOMOPayCallBackType
        {
            /// <summary>
            /// Transfer is TransferToMerchantService, so ManualRefund is 6.
            /// </summary>
            ManualRefund = Common.Framework.MomoPayCallBackType.Transfer,
        }

        /// <summary>AMS transaction types of the MoMo transfers.</summary>
        public enum MOMOPayCallBackMethods
        {
            TransferToBankCommission = 30,
        }

        public enum MOMOPayCallbackRequestType
        {
            /// <summary>
            /// TransferSettelmentReq is 4 and TransferReq is 12, copied from the Common.Framework
            /// values.
            /// </summary>
            TransferSettelmentReq = Common.Framework.MomoPayCallBackType.TransferSettelment,
            TransferReq = Common.Framework.MomoPayCallBackType.AutoSettelCommisson,
        }

        public enum MomoRefundStatus
        {
            ManualRefundPending = 1,
            ManualRefundApprouved = 2,
            ManualRefundFailed = 3,
        }
    }
}

namespace Common.Framework
{
    /// <summary>The kind of a request waiting for the MoMo API (MomoPayCallBackRequest.CallBackType): the listener
    /// runs the job of its kind.</summary>
    public enum MomoPayCallBackType
    {
        /// <summary>
        /// Explicit values 1 to 12 and 14, with no member for 13. Transfer is 6 and
        /// CheckLogisticsTransaction is 11, so each equals the member it aliases.
        /// </summary>
        MerchantInfo = 1,
        R2PTransaction = 2,
        ResetPassword = 3,
        TransferSettelment = 4,
        TransferStatusAfterDeliveryStatus = 5,
        TransferToMerchantService = 6,
        Transfer = TransferToMerchantService,
        RefundRequest = 7,
        CheckRefund = 8,
        TransferDeliveryAmount = 9,
        TransferCommissionAmount = 10,
        TransferLogisticAmount = 11,
        CheckLogisticsTransaction = TransferLogisticAmount,
        AutoSettelCommisson = 12,
        R2PCallBack = 14,
    }

    public enum MomoPayCallBackStatus
    {
        /// <summary>
        /// Completed is Success (2) and LogicFail is Failed (3).
        /// </summary>
        Pending = 1,
        Success = 2,
        Completed = Success,
        Failed = 3,
        LogicFail = Failed,
    }
}

namespace Common.Constants
{
    /// <summary>The framework's constants for the MoMoPay requests.</summary>
    public static class Constants
    {
        /// <summary>
        /// R2PTransaction is 2, the same number as
        /// Common.Framework.MomoPayCallBackType.R2PTransaction.
        /// </summary>
        public enum MOMOPayCallBackType
        {
            R2PTransaction = 2,
        }

        public enum MOMOPayCallBackStatus
        {
            /// <summary>
            /// Uses the numbers 1, 2 and 3 that Common.Framework.MomoPayCallBackStatus gives
            /// Pending, Success and Failed.
            /// </summary>
            Active = 1,
            TerminatedAndSuccessful = 2,
            TerminatedAndFailed = 3,
        }

        public enum CallBackRequestStatus
        {
            Pending = 1,
            Success = 2,
            Failed = 3,
        }

        public enum TransactionType
        {
            Sale = 1,
        }

        /// <summary>
        /// Nested in Constants, so inside that class the name MOMOPayConstants means this class,
        /// not Common.Constants.MOMOPayConstants.
        /// </summary>
        public static class MOMOPayConstants
        {
            public enum OperationStage
            {
                ManualRefund = 4,
            }
        }
    }
}

namespace Common.Constants
{
    public enum MoMoPayCallBackStatus
    {
        /// <summary>
        /// Success and Sent are both 1 and cannot be told apart, and Expired is 2.
        /// </summary>
        Success = 1,
        Sent = 1,
        Expired = 2,
    }

    public enum MoMoPayCallBacKRequestType
    {
        /// <summary>
        /// 8 is also the number of Common.Framework.MomoPayCallBackType.CheckRefund, so a cast
        /// between the two names it CheckRefund.
        /// </summary>
        MoMoRefund = 8,
    }

    public enum MOMOCallBackType
    {
        /// <summary>
        /// TransferSettelment is 4, so TransferOfFunds is 4.
        /// </summary>
        TransferOfFunds = Common.Framework.MomoPayCallBackType.TransferSettelment,
    }

    public enum CallBackRequestStatus
    {
        /// <summary>
        /// Common.Framework.MomoPayCallBackStatus.Pending is 1, so Unknown is 1.
        /// </summary>
        Unknown = Common.Framework.MomoPayCallBackStatus.Pending,
    }

    public enum MoMoRefundTxnDetailsStage
    {
        /// <summary>
        /// ConfirmAuthorization is 0, so a stage never set reads as ConfirmAuthorization.
        /// </summary>
        ConfirmAuthorization = 0,
        GetToken = 1,
        Refund = 2,
        RefundStatus = 3,
    }

    public enum MoMoRefundTxnDetailsStatus
    {
        Failed = 0,
        Success = 1,
        Sent = 2,
    }

    /// <summary>MomoPayRefundTxnDetails.Stage values.</summary>
    public static class RefundStage
    {
        /// <summary>
        /// Casting an enum constant to short is itself constant, so these can be const and assigned
        /// to a short column without a cast at the call site.
        /// </summary>
        public const short ConfirmAuthorization = (short)MoMoRefundTxnDetailsStage.ConfirmAuthorization;
    }

    /// <summary>MomoPayRefundTxnDetails.Status values.</summary>
    public static class RefundStatus
    {
        public const short Failed = (short)MoMoRefundTxnDetailsStatus.Failed;
        /// <summary>
        /// Pending takes the number of Sent, 2, not a member called Pending.
        /// </summary>
        public const short Pending = (short)MoMoRefundTxnDetailsStatus.Sent;
    }

    public enum Source
    {
        API = 1,
        Manual = 2,
    }

    public static class MomoPayConstants
    {
        /// <summary>MomoPayRefundTxnDetails.Status values.</summary>
        public enum MomoPayRefundTxnStatus
        {
            /// <summary>
            /// Failed 0 and Success 1 match MoMoRefundTxnDetailsStatus, and that enum's Sent (2)
            /// has no member here.
            /// </summary>
            Failed = 0,
            Success = 1,
        }
    }

    public enum TransactionPaymentType
    {
        /// <summary>
        /// Takes whatever value PBL.Utilities.TransactionTypeLookup.Refund has and changes with it.
        /// </summary>
        Refund = PBL.Utilities.TransactionTypeLookup.Refund,
    }

    /// <summary>Transaction.Reported values.</summary>
    public enum NotifyStatus
    {
        NotNotified = 0,
        Success = 1,
    }

    public enum MomoPayTransferAfterDeliveryStatusEum
    {
        /// <summary>
        /// Faild is another name for Failed (5), and Stuck follows as 6.
        /// </summary>
        Ready = 1,
        Pending = 2,
        Transfered = 3,
        Successed = 4,
        Failed = 5,
        Faild = Failed,
        Stuck = 6,
    }

    public static partial class MwServerConstants
    {
        public const string InvalidAmount = "Invalid amount.";
        public const string InvalidTransaction = "Invalid transaction.";
        public const string InvalidTxnId = "Invalid transaction id.";
        public const string InvalidMomoPayData = "Invalid MoMoPay data.";
        public const string RepeatedMerchants = "A merchant is repeated in the sub merchants' data.";
        public const string ErrorResponseCode = "The host answered with an error code.";
        public const string MomoPayRefundError = "The MoMo refund failed.";
        public const string TransactionAlreadyRefunded = "The transaction is already refunded.";
        public const string TransactionAlreadySetteled = "The transaction is already settled.";
        public const string UserName = "The MoMoPay account has no user name (mobile number).";
    }

    public static partial class ConfParameterConstants
    {
        /// <summary>
        /// Each key equals its member name.
        /// </summary>
        public const string IsUseSignalR = "IsUseSignalR";
        public const string MomoPayTransferAfterDeliveryDays = "MomoPayTransferAfterDeliveryDays";
        public const string MomoPayTransferAfterDeliveryJobMinutes = "MomoPayTransferAfterDeliveryJobMinutes";
        public const string MomoPayAutoSettelmentJobMinutes = "MomoPayAutoSettelmentJobMinutes";
        public const string PWMSServiceUrl = "PWMSServiceUrl";
        public const string PayInterfaceServiceUrl = "PayInterfaceServiceUrl";
        public const string PushNotificationServiceUrl = "PushNotificationServiceUrl";
    }
}

namespace PBL.Flows.ProcessingFlows
{
    /// <summary>Minutes before a processing flow's next status check.</summary>
    public enum CalllTypesENUM
    {
        /// <summary>
        /// Shares its name with MOMOPayTransactionType.CheckTransferLogisticStatus (14), but here
        /// the 10 is a number of minutes, not a transaction type.
        /// </summary>
        CheckTransferLogisticStatus = 10,
    }
}
