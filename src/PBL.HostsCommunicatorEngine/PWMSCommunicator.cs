using Common.Constants;

namespace PBL.HostsCommunicatorEngine
{
    public enum PWMSCommunicatorActions
    {
        SendRequestToPay,
        StartMerchantTransfer,
    }

    /// <summary>Talks to the mobile wallet switch (PWMS) at its URL (configuration parameter PWMSServiceUrl), in the
    /// request's language.</summary>
    public class PWMSCommunicator
    {
        public static PWMSCommunicator Instance { get; } = new PWMSCommunicator();

        public T SendRequest<T>(object request, PWMSCommunicatorActions action, CUBELang language)
        {
            return ServiceCaller.Post<T>(ConfParameterConstants.PWMSServiceUrl, action.ToString(), request, language == CUBELang.AR ? MwServerConstants.ArCulture : MwServerConstants.EnCulture);
        }
    }
}
