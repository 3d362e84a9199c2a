namespace Common.Constants
{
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
        ExecuteTransaction = 4,
    }

    /// <summary>How a stage of a MoMoPay order's refund ended (MomoPayRefundTxnDetails.Status).</summary>
    public enum MomoPayFlowStatus
    {
        Failed = MoMoRefundTxnDetailsStatus.Failed,
        Success = MoMoRefundTxnDetailsStatus.Success,
    }

    /// <summary>Where a refund came from (RefundTransactionDetails.RefundSource).</summary>
    public enum TransactionSource
    {
        MomoPay = TransactionChannel.MOMOPay,
    }

    /// <summary>The transaction types the switch stores on its own.</summary>
    public enum PBLTransactionTypes
    {
        CubeRefund = TransactionType.Refund,
    }
}

namespace Common.Constants
{
    /// <summary>The status of an approval pipeline row: a new one waits for its approver.</summary>
    public enum ApprovalStatus
    {
        Pending = ActiveStatus.Active,
    }

    public enum PipelineStatus
    {
        Pinding = ApprovalStatus.Pending,
    }
}
