/*
 * Two enums whose member names are the keys of string resources: ErrorMessagesEnum names error
 * texts and NotificationMessagesEnum names notification texts. A member's ToString() gives the key
 * to look up. No member sets a value, so each enum is numbered from 0 in the order written.
 */
namespace Common.Constants
{
    /// <summary>Keys of the ErrorMessages resources (Common.Constants.Resources/ErrorMessages.resx): each member's name is its resource key.</summary>
    public enum ErrorMessagesEnum
    {
        /// <summary>
        /// Spellings mix styles, such as MomoPay_PAYER_NOT_FOUND beside MomoPayCouldNotFindPayer.
        /// Each must match its resource key exactly, so renaming a member needs the same rename of
        /// the key in the resource file.
        /// </summary>
        CannotConfirmOrder,
        ChannelNotAllow,
        CommunicationError,
        E008_INVALID_TRANSACTION_TYPE,
        E012_REVERSAL_NOT_ALLOWED,
        E025_TOTAL_REFUNDED_AMOUNT_ALREADY_REACHED_TO_MAX_TRANSACTION_AMOUNT,
        E026_REFUND_AMOUNT_CAN_NOT_GREATER_THAN_MAX_TRANSACTION_AMOUNT,
        E038_TIMEOUT,
        E041_ALREADY_VOIDED_TRANSACTION,
        E042_ORIGINAL_TRANSACTION_NOT_FOUND,
        E043_CAN_NOT_SEND_ORIGINAL_DATA_IN_VOIDE,
        EXPIRED_CARD,
        F058_PUSH_ORDER_NOT_FOUND,
        F059_PUSH_ORDER_EXPIRED,
        GENERAL_EXCEPTION,
        INSUFFICIENT_FUNDS,
        INVALID_BATCH,
        InActiveMerchantOrTerminal,
        InsufficientBalance,
        InvalidRequestData,
        MERCHANT_TERMINAL_INACTIVE,
        MaintenanceInProgress,
        MomoPayCouldNotFindPayer,
        MomoPayCouldNotPerformTrasaction,
        MomoPayInternalProcessingError,
        MomoPayPayerLimitReached,
        MomoPay_COULD_NOT_PERFORM_TRANSACTION,
        MomoPay_DEFAULT,
        MomoPay_INTERNAL_PROCESSING_ERROR,
        MomoPay_PAYER_LIMIT_REACHED,
        MomoPay_PAYER_NOT_FOUND,
        NotEnoughShadowBalance,
        RequestTypeNotAllow,
        SettlementMaintenanceInProgress,
        SomeErrorOccurred,
        TRANSACTION_LIMIT_EXCEEDED,
        TRANSACTION_REFUSED_DM,
        TRX_ROLLBACK,
        TransactionTypeDoesNotSupportRefund,
    }

    /// <summary>Keys of the NotificationMessages resources (Common.Constants.Resources/NotificationMessages.resx): each member's name is its resource key.</summary>
    public enum NotificationMessagesEnum
    {
        /// <summary>
        /// merchantRefund and merchantSale start lower-case, and ToString() keeps that case.
        /// </summary>
        RefundRequest,
        RefundTransaction,
        SendAuthCapturePurchase,
        SendPurchase,
        SendRefund,
        SendTipAdjustment,
        SubscriberCreditPayment,
        SubscriberCreditTransfer,
        merchantRefund,
        merchantSale,
    }
}
