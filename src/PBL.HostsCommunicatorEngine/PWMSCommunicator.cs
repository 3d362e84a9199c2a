using System.Net;
using System.Text;
using Common.Constants;
using Framework.Manager;
using Newtonsoft.Json;

namespace PBL.HostsCommunicatorEngine
{
    public enum PWMSCommunicatorActions
    {
        SendRequestToPay,
        StartMerchantTransfer,
    }

    /// <summary>Talks to the mobile wallet switch (PWMS): the request goes as JSON to its URL (configuration
    /// parameter PWMSServiceUrl) under the action's name, in the request's language.</summary>
    public class PWMSCommunicator
    {
        public static PWMSCommunicator Instance { get; } = new PWMSCommunicator();

        public T SendRequest<T>(object request, PWMSCommunicatorActions action, CUBELang language)
        {
            using (var client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = MwServerConstants.ApplicationJson;
                client.Headers[HttpRequestHeader.AcceptLanguage] = language == CUBELang.AR ? MwServerConstants.ArCulture : MwServerConstants.EnCulture;
                string url = SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.PWMSServiceUrl).TrimEnd('/') + "/" + action;
                return JsonConvert.DeserializeObject<T>(client.UploadString(url, JsonConvert.SerializeObject(request)));
            }
        }
    }
}
