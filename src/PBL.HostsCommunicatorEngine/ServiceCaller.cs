using System.Net;
using System.Text;
using Common.Constants;
using Framework.Manager;
using Newtonsoft.Json;

namespace PBL.HostsCommunicatorEngine
{
    /// <summary>Posts a request as JSON to a service whose URL a configuration parameter gives, under the name of
    /// the service's action, and reads the JSON answer.</summary>
    internal static class ServiceCaller
    {
        public static T Post<T>(string urlParameter, string action, object request, string acceptLanguage = null)
        {
            using (var client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = MwServerConstants.ApplicationJson;
                if (acceptLanguage != null)
                {
                    client.Headers[HttpRequestHeader.AcceptLanguage] = acceptLanguage;
                }
                string url = SysConfigurationManager.GetConfParameterValue(urlParameter).TrimEnd('/') + "/" + action;
                return JsonConvert.DeserializeObject<T>(client.UploadString(url, JsonConvert.SerializeObject(request)));
            }
        }
    }
}
