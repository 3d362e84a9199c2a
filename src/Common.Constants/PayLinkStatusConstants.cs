namespace Common.Constants
{
    /// <summary>Where a payment was made, as a status inquiry answers it.</summary>
    public enum SupportChannel
    {
        WEBPAY,
        MobilePOS,
        PWTAHWEELQR,
        MVISAQR,
    }

    /// <summary>An InvoiceCloud order's status as its inquiry answers it.</summary>
    public enum OrderStatusEnum
    {
        OrderCanceled = OrderStatus.Canceled,
    }

    public enum TransactionResult
    {
        Approved = 0,
    }

    /// <summary>A MoMoPay request to pay's callback, by the values of MomoPayCallBackRequest.</summary>
    public enum MomoPayCallBackTypeEnum
    {
        CallBack = Common.Framework.MomoPayCallBackType.R2PCallBack,
    }

    public enum MomoPayCallBackStatusEnum
    {
        Pending = Common.Framework.MomoPayCallBackStatus.Pending,
        Paid = Common.Framework.MomoPayCallBackStatus.Success,
    }

    public static partial class ConfParameterConstants
    {
        public const string NotificationSecureHashEnabled = "NotificationSecureHashEnabled";
    }

    public static partial class MwServerConstants
    {
        public const string InvalidMobileNumber = "Invalid mobile number.";
        public const string CardHolderName = "CardHolderName";
        public const string DateExpiration = "DateExpiration";
        public const string PointNotConfigureInBank = "Points are not configured for the bank.";
        public const string InValidHostForPoint = "Invalid host for points.";
    }
}
