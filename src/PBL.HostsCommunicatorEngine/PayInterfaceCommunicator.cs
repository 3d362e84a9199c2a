using Common.Constants;

namespace PBL.HostsCommunicatorEngine
{
    public enum PayInterfaceCommunicatorServices
    {
        CheckStatus,
        CUBEGetCommunicationLog,
    }

    /// <summary>Talks to the payment interface (the pages that wait for a payment) at its URL (configuration
    /// parameter PayInterfaceServiceUrl).</summary>
    public class PayInterfaceCommunicator : JsonServiceCommunicator
    {
        public static PayInterfaceCommunicator Instance { get; } = new PayInterfaceCommunicator();

        protected override string UrlParameter => ConfParameterConstants.PayInterfaceServiceUrl;

        public T SendRequest<T>(object request, PayInterfaceCommunicatorServices service, CUBELang language, bool isInternal, bool enableMomoQRGenerator = false)
        {
            return Post<T>(request, service.ToString());
        }
    }
}
