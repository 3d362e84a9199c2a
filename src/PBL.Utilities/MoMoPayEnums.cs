/*
 * Several enums here are different names for the same numbers. The three status enums each map
 * Pending, Success and Failed to identical values, and several request kinds reuse one callback
 * value. The host type and log enums use plain literals instead.
 */
using Common.Framework;

namespace PBL.Utilities
{
    // The kinds and statuses of the MoMo requests, as the transfer and settlement jobs name them; their values
    // are those of Common.Framework.MomoPayCallBackType/MomoPayCallBackStatus, which the listener runs by.

    public enum MomoPayCallBackTypes
    {
        TransferDeliveryAmountStatus = MomoPayCallBackType.TransferDeliveryAmount,
        TransferCommissionAmountStatus = MomoPayCallBackType.TransferCommissionAmount,
    }

    public enum MomoPayCallBackRequestEnum
    {
        /// <summary>
        /// ChkTransferStatus equals MoMoPayManager.CallbackTypes.RefundAfterDelivery, and
        /// PayDelivery and PayCommission equal the two members of MomoPayCallBackTypes, so a stored
        /// number reads as any of these names.
        /// </summary>
        ChkTransferStatus = MomoPayCallBackType.TransferStatusAfterDeliveryStatus,
        Dispense = MomoPayCallBackType.TransferLogisticAmount,
        PayDelivery = MomoPayCallBackType.TransferDeliveryAmount,
        PayCommission = MomoPayCallBackType.TransferCommissionAmount,
    }

    public enum MomoPayCallBackRequestTypes
    {
        TransferToBankCommission = MomoPayCallBackType.AutoSettelCommisson,
    }

    public enum MomoPayCallbackStatues
    {
        /// <summary>
        /// This enum, MomoPayRequestStatus and MomoPayCallBackRequestStatuses agree member by
        /// member, so a number written under one enum reads correctly under another despite the
        /// different names.
        /// </summary>
        Pending = MomoPayCallBackStatus.Pending,
        Completed = MomoPayCallBackStatus.Success,
        Failed = MomoPayCallBackStatus.Failed,
    }

    public enum MomoPayRequestStatus
    {
        RequestSend = MomoPayCallBackStatus.Pending,
        Successed = MomoPayCallBackStatus.Success,
        Failed = MomoPayCallBackStatus.Failed,
    }

    public enum MomoPayCallBackRequestStatuses
    {
        WaitingResponse = MomoPayCallBackStatus.Pending,
        Successful = MomoPayCallBackStatus.Success,
        Failed = MomoPayCallBackStatus.Failed,
    }

    /// <summary>
    /// The class holds only the two nested enums, so callers reach them as
    /// MoMoPayManager.CallbackTypes and MoMoPayManager.Status.
    /// </summary>
    public static class MoMoPayManager
    {
        public enum CallbackTypes
        {
            RefundAfterDelivery = MomoPayCallBackType.TransferStatusAfterDeliveryStatus,
        }

        public enum Status
        {
            awaitingConfirmation = MomoPayCallBackStatus.Pending,
        }
    }

    /// <summary>AMS transaction types of the MoMo transfers.</summary>
    public enum HostTransactionTypes
    {
        /// <summary>
        /// This and the two log enums below use literal numbers, so they do not follow changes to
        /// the Common.Framework values.
        /// </summary>
        TransferDeliveryAmount_Settlement = 31,
    }

    public enum LOG_MESSAGE_TYPE
    {
        COMMUNICATION = 1,
    }

    public enum LogMessagePriority
    {
        LOW = 1,
    }
}
