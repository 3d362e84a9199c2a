using System.Net;
using System.Text;
using Common.Constants;
using Framework.Manager;
using Newtonsoft.Json;

namespace PBL.HostsCommunicatorEngine
{
    /// <summary>Posts a request as JSON to an outside server's URL (a configuration parameter) under the action's
    /// name, in the request's language, and reads the answer as the type asked for.</summary>
    public abstract class ServiceCommunicator<TAction>
    {
        protected abstract string UrlParameter { get; }

        public T SendRequest<T>(object request, TAction action, CUBELang language)
        {
            using (var client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = MwServerConstants.ApplicationJson;
                client.Headers[HttpRequestHeader.AcceptLanguage] = language == CUBELang.AR ? MwServerConstants.ArCulture : MwServerConstants.EnCulture;
                string url = SysConfigurationManager.GetConfParameterValue(UrlParameter).TrimEnd('/') + "/" + action;
                return JsonConvert.DeserializeObject<T>(client.UploadString(url, JsonConvert.SerializeObject(request)));
            }
        }
    }

    public enum IdentityCommunicatorActions
    {
        CheckToken,
    }

    /// <summary>Talks to the identity server, which checks the API keys (bearer tokens) it gave out.</summary>
    public class IdentityCommunicator : ServiceCommunicator<IdentityCommunicatorActions>
    {
        public static IdentityCommunicator Instance { get; } = new IdentityCommunicator();

        protected override string UrlParameter => ConfParameterConstants.IdentityServiceUrl;
    }

    public enum ThreeDSServerCommunicatorActions
    {
        CreateThreeDSTxn,
    }

    /// <summary>Talks to the 3-D Secure server, which keeps the card payments waiting for their authentication.</summary>
    public class ThreeDSCommunicator : ServiceCommunicator<ThreeDSServerCommunicatorActions>
    {
        public static ThreeDSCommunicator Instance { get; } = new ThreeDSCommunicator();

        protected override string UrlParameter => ConfParameterConstants.ThreeDSServiceUrl;
    }
}
