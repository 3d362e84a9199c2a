/*
 * Closes the generic push-notification service over the PayLink request and response types.
 */
using Common.Message.CubeMessages.PayLink;

namespace Framework.Core
{
    public class TxnPushNotificationsService : TxnPushNotificationsService<TxnPushNotificationsReq, TxnPushNotificationsRes>
    {
    }
}
