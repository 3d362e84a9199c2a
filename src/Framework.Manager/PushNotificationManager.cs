using Common.Constants;

namespace Framework.Manager
{
    /// <summary>Push notifications to the merchant app users: each one goes to the push service of the configuration
    /// parameter PushNotificationServiceUrl, as a background job.</summary>
    public static class PushNotificationManager
    {
        public static void NotifyAsync(string fbToken, int channel, string message, long notificationId, CUBELang lang, string transactionId, string title, string imageUrl = null)
        {
            string url = SysConfigurationManager.GetConfParameterValue("PushNotificationServiceUrl");
            if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(fbToken))
            {
                return;
            }
            var body = Newtonsoft.Json.JsonConvert.SerializeObject(new { Token = fbToken, Channel = channel, Message = message, NotificationId = notificationId, Lang = lang.ToString(), TransactionId = transactionId, Title = title, ImageUrl = imageUrl });
            Hangfire.BackgroundJob.Enqueue(() => Post(url, body));
        }

        public static void Post(string url, string body)
        {
            using (var client = new System.Net.WebClient())
            {
                client.Headers[System.Net.HttpRequestHeader.ContentType] = MwServerConstants.ApplicationJson;
                client.UploadString(url, body);
            }
        }
    }
}
