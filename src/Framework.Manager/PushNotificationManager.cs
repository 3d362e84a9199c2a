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
            using (var client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = MwServerConstants.ApplicationJson;
                client.UploadString(SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.PushNotificationServiceUrl), JsonConvert.SerializeObject(new { to = fbToken }));
            }
        }
    }
}
