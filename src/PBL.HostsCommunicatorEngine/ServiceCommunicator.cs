using Common.Constants;

namespace PBL.HostsCommunicatorEngine
{
    /// <summary>Talks to an outside server whose actions the type names, in the request's language.</summary>
    public abstract class ServiceCommunicator<TAction> : JsonServiceCommunicator
    {
        public T SendRequest<T>(object request, TAction action, CUBELang language)
        {
            return Post<T>(request, action.ToString(), null, language);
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
