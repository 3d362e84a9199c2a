using System.Net;
using System.Text;
using Common.Constants;
using Framework.Manager;
using Newtonsoft.Json;

namespace PBL.HostsCommunicatorEngine
{
    public enum PayInterfaceCommunicatorServices
    {
        CheckStatus,
    }

    /// <summary>Talks to the payment interface (the pages that wait for a payment): the request goes as JSON to
    /// its URL (configuration parameter PayInterfaceServiceUrl) under the service's name.</summary>
    public class PayInterfaceCommunicator
    {
        public static PayInterfaceCommunicator Instance { get; } = new PayInterfaceCommunicator();

        public T SendRequest<T>(object request, PayInterfaceCommunicatorServices service, CUBELang language, bool isInternal, bool enableMomoQRGenerator = false)
        {
            using (var client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = MwServerConstants.ApplicationJson;
                string url = SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.PayInterfaceServiceUrl).TrimEnd('/') + "/" + service;
                return JsonConvert.DeserializeObject<T>(client.UploadString(url, JsonConvert.SerializeObject(request)));
            }
        }
    }
}
