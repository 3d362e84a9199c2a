using Common.Constants;

namespace Framework.Manager
{
    public static partial class PushNotificationManager
    {
        /// <summary>A notification of a merchant's payment, without a title.</summary>
        public static void NotifyAsync(string fbToken, int channel, string message, long notificationId, CUBELang lang, string transactionId, string merchantRef)
        {
            NotifyAsync(fbToken, channel, message, notificationId, lang, transactionId, null, null);
        }
    }
}
