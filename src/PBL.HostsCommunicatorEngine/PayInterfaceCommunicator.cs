using Common.Constants;

namespace PBL.HostsCommunicatorEngine
{
    public enum PayInterfaceCommunicatorServices
    {
        CheckStatus,
    }

    /// <summary>Talks to the payment interface (the pages that wait for a payment) at its URL (configuration
    /// parameter PayInterfaceServiceUrl).</summary>
    public class PayInterfaceCommunicator
    {
        public static PayInterfaceCommunicator Instance { get; } = new PayInterfaceCommunicator();

        public T SendRequest<T>(object request, PayInterfaceCommunicatorServices service, CUBELang language, bool isInternal, bool enableMomoQRGenerator = false)
        {
            return ServiceCaller.Post<T>(ConfParameterConstants.PayInterfaceServiceUrl, service.ToString(), request);
        }
    }
}
