using System.Net;
using System.Text;
using Common.Constants;
using Newtonsoft.Json;

namespace Framework.Manager
{
    /// <summary>Sends push notifications to the devices' tokens through the push service (configuration
    /// parameter PushNotificationServiceUrl).</summary>
    public static partial class PushNotificationManager
    {
        /// <summary>Tells the device that what it waited for is ready (it reads the rest from the service).</summary>
        public static void Notify(string fbToken)
        {
            Post(SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.PushNotificationServiceUrl), JsonConvert.SerializeObject(new { to = fbToken }));
        }

        /// <summary>A notification to the merchant app user's device, sent as a background job.</summary>
        public static void NotifyAsync(string fbToken, int channel, string message, long notificationId, CUBELang lang, string transactionId, string title, string imageUrl = null)
        {
            string url = SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.PushNotificationServiceUrl);
            if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(fbToken))
            {
                return;
            }
            var body = JsonConvert.SerializeObject(new { to = fbToken, Channel = channel, Message = message, NotificationId = notificationId, Lang = lang.ToString(), TransactionId = transactionId, Title = title, ImageUrl = imageUrl });
            Hangfire.BackgroundJob.Enqueue(() => Post(url, body));
        }

        public static void Post(string url, string body)
        {
            using (var client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = MwServerConstants.ApplicationJson;
                client.UploadString(url, body);
            }
        }
    }
}
