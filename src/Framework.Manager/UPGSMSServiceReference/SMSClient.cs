/*
 * A service client for SMS. The contract has one Send operation, and the client binds over basic
 * HTTP to the endpoint URL read from configuration.
 */
using System.ServiceModel;
using Common.Constants;

namespace Framework.Manager.UPGSMSServiceReference
{
    /// <summary>
    /// EN is 0 and AR is 1.
    /// </summary>
    public enum SmsLanguage
    {
        EN,
        AR,
    }

    [ServiceContract(Name = "SMS")]
    public interface ISMS
    {
        [OperationContract]
        bool Send(SmsLanguage mesLan, string msg, string org, string mesReec);
    }

    /// <summary>The client of the UPG SMS web service, at the configured UpgServiceUrl.</summary>
    public class SMSClient : ClientBase<ISMS>, ISMS
    {
        /// <summary>
        /// Reads the URL each time a client is built, so a changed value affects only clients built
        /// afterward.
        /// </summary>
        public SMSClient()
            : base(new BasicHttpBinding(), new EndpointAddress(SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.UpgServiceUrl)))
        {
        }

        public bool Send(SmsLanguage mesLan, string msg, string org, string mesReec)
        {
            // Forwards the call over the channel and returns the service's boolean answer.
            return Channel.Send(mesLan, msg, org, mesReec);
        }
    }
}
