using System;
using System.Net;
using System.Text;
using Common.Constants;
using Framework.Manager;
using Newtonsoft.Json;

namespace PBL.HostsCommunicatorEngine
{
    /// <summary>Talks to a service over HTTP: the request goes as JSON to the service's URL plus the action's path,
    /// and the answer is read back as the type the caller asks for. The URL is the configuration parameter the
    /// communicator names, or the URL of the host row of its message format.</summary>
    public abstract class JsonServiceCommunicator
    {
        protected abstract string UrlParameter { get; }

        protected virtual MessageFormat? HostFormat => null;

        public string ServiceUrl
        {
            get
            {
                string url = SysConfigurationManager.GetConfParameterValue(UrlParameter);
                if (string.IsNullOrWhiteSpace(url) && HostFormat != null)
                {
                    url = Framework.Core.MWServer.Instance.HostsFactory.HostsList.Find(h => h.MessageFormat == HostFormat)?.URL;
                }
                return url;
            }
        }

        protected TRes Post<TRes>(object request, string path, string apiKey = null, CUBELang? lang = null)
        {
            string url = ServiceUrl;
            if (string.IsNullOrWhiteSpace(url))
            {
                return default(TRes);
            }
            using (var client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = MwServerConstants.ApplicationJson;
                if (lang != null)
                {
                    client.Headers[HttpRequestHeader.AcceptLanguage] = lang.Value == CUBELang.AR ? MwServerConstants.ArCulture : MwServerConstants.EnCulture;
                }
                if (!string.IsNullOrWhiteSpace(apiKey))
                {
                    client.Headers["ApiKey"] = apiKey;
                }
                string answer = client.UploadString(url.TrimEnd('/') + "/" + path, JsonConvert.SerializeObject(request));
                return JsonConvert.DeserializeObject<TRes>(answer);
            }
        }
    }
}
