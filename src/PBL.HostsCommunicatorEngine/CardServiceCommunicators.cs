using Common.Constants;
using Common.Message.IntegrationMessages;
using Common.Message.IntegrationMessages.Invoice;

namespace PBL.HostsCommunicatorEngine
{
    /// <summary>A domestic switch: connected while its URL is known; a message goes as JSON to the URL plus the request's
    /// type name and comes back as the response type the request names.</summary>
    public abstract class SwitchCommunicator : JsonServiceCommunicator
    {
        public bool IsLogoff => false;

        public bool Isconnected => !string.IsNullOrWhiteSpace(ServiceUrl);

        public bool IsLoggedIn => Isconnected;

        public ExternalResponseBase SendMessage(ExternalRequestBase request)
        {
            var answer = Post<Newtonsoft.Json.Linq.JObject>(request, request.GetType().Name) ?? new Newtonsoft.Json.Linq.JObject();
            return (ExternalResponseBase)answer.ToObject(request.ResponseType);
        }
    }

    /// <summary>The national payment switch (NPS) for domestic card routing: its host row of format NPS.</summary>
    public class NPSCommunicator : SwitchCommunicator
    {
        public static NPSCommunicator Instance { get; } = new NPSCommunicator();

        protected override string UrlParameter => "NPSServiceUrl";

        protected override MessageFormat? HostFormat => MessageFormat.NPS;
    }

    /// <summary>The national payment gateway (NPG): its host row of format NPG.</summary>
    public class NPGCommunicator : SwitchCommunicator
    {
        public static NPGCommunicator Instance { get; } = new NPGCommunicator();

        protected override string UrlParameter => "NPGServiceUrl";

        protected override MessageFormat? HostFormat => MessageFormat.NPG;
    }

    /// <summary>InvoiceCloud: orders and invoices that a card payment settles (configuration parameter InvoiceCloudServiceUrl).</summary>
    public class InvoiceCloudCommunicator : JsonServiceCommunicator
    {
        public static InvoiceCloudCommunicator Instance { get; } = new InvoiceCloudCommunicator();

        protected override string UrlParameter => "InvoiceCloudServiceUrl";

        public T SendRequest<T>(object request, InvoiceCloudCommunicatorServices service, CUBELang lang, bool isExternal = true)
        {
            return Post<T>(request, service.ToString(), null, lang);
        }

        /// <summary>The HMAC-SHA256 of the order id and time, keyed with InvoiceCloudSecretKey.</summary>
        public string GetOrderStatusHmac(OrderStatusInqExReq request)
        {
            string key = Framework.Manager.SysConfigurationManager.GetConfParameterValue("InvoiceCloudSecretKey") ?? string.Empty;
            return PBL.Security.SecureHash.GenerateSecureHash(request.OrderId + request.TxnDateTime, key);
        }
    }

    /// <summary>The card tokenization service (configuration parameter TokenizationServiceUrl).</summary>
    public class TokenizationCommunicator : JsonServiceCommunicator
    {
        public static TokenizationCommunicator Instance { get; } = new TokenizationCommunicator();

        protected override string UrlParameter => "TokenizationServiceUrl";

        public T SendRequest<T>(object request, string action, CUBELang lang = default)
        {
            return Post<T>(request, action, null, lang);
        }
    }

    /// <summary>BraroNia's customer and card token service (configuration parameter BraroniaTokenizationServiceUrl).</summary>
    public class BraroniaTokenizationCommunicator : JsonServiceCommunicator
    {
        public static BraroniaTokenizationCommunicator Instance { get; } = new BraroniaTokenizationCommunicator();

        protected override string UrlParameter => "BraroniaTokenizationServiceUrl";

        public T SendRequest<T>(object request, BraroniaTokenizationCommunicatorControllers controller, BraroniaTokenizationCommunicatorActions action, CUBELang lang, string apiKey)
        {
            return Post<T>(request, controller + "/" + action, apiKey, lang);
        }
    }

    /// <summary>PWMS, the wallet service that refunds Tahweel transfers (configuration parameter PWMSServiceUrl).</summary>
    public class PWMSCommunicator : JsonServiceCommunicator
    {
        public static PWMSCommunicator Instance { get; } = new PWMSCommunicator();

        protected override string UrlParameter => "PWMSServiceUrl";

        public T SendRequest<T>(object request, PWMSCommunicatorActions action, CUBELang? language = null)
        {
            return Post<T>(request, action.ToString(), null, language);
        }
    }
}
