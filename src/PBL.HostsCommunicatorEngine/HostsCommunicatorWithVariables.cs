/*
 * Wraps a host send so that one exchange leaves a record: the request and the answer as text, and
 * any network failure kept in an exception list instead of thrown. The configuration classes here
 * travel in the Configurations part of the JSON body that HostsCommunicator.SendMessage posts, one
 * class per gateway.
 */
using System;
using System.Collections.Generic;
using Common.Message.IntegrationMessages;
using Common.Message.IntegrationMessages.UPG;

namespace PBL.HostsCommunicatorEngine
{
    public partial class HostsCommunicator
    {
        /// <summary>
        /// Exposes HostID under another name, while JsonIgnore keeps it out of the serialized host.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public int HostId => HostID;
    }

    /// <summary>A host with what one exchange left behind: the messages as sent and received, and the errors met.</summary>
    public class HostsCommunicatorWithVariables : HostsCommunicator
    {
        public long CommunicationLogId { get; set; }
        public string MerchantId { get; set; }
        public string ExternalRequest { get; set; }
        public string ExternalResponse { get; set; }
        public string AdditionalExternalRequest { get; set; }
        public string AdditionalExternalResponse { get; set; }
        /// <summary>
        /// Starts empty and only grows: each caught WebException is appended and nothing here
        /// clears it, so a reused instance accumulates errors.
        /// </summary>
        public List<Exception> ListExceptionLogs { get; set; } = new List<Exception>();

        /// <summary>Sends the request and keeps it and the answer; a host that can't be reached is kept as an error
        /// and answers nothing.</summary>
        public new ExternalResponseBase SendMessage(ExternalRequestBase request, ExternalConfigurations configurations = null)
        {
            // Set before sending, so the request is kept even when the send fails; a null request
            // leaves it null.
            ExternalRequest = request?.ToString();
            try
            {
                // This method is declared with new, so a caller holding a plain HostsCommunicator
                // reference reaches the base method and nothing is recorded.
                var response = base.SendMessage(request, configurations);
                ExternalResponse = response?.ToString();
                return response;
            }
            catch (System.Net.WebException ex)
            {
                // Only WebException is caught; JSON or cast errors still propagate. For a MoMo
                // host, error statuses come back as responses, so only failures without any
                // response reach this point.
                ListExceptionLogs.Add(ex);
                return null;
            }
        }

        /// <summary>Sends a request to the UPG gateway, which answers in its own form.</summary>
        public ExternalUPGResponseBase SendMessage(ExternalUPGRequestBase request)
        {
            // Goes through the recording overload above, so UPG exchanges are logged too. A null
            // result from an unreachable host stays null, while an answer of another type makes
            // the cast throw.
            return (ExternalUPGResponseBase)SendMessage(request, null);
        }
    }

    /// <summary>The settings of one exchange that a host needs beside the message.</summary>
    public class AdditionalConfigurations : ExternalConfigurations
    {
    }

    public class MPGSConfigurations : AdditionalConfigurations
    {
        public string MerchantName { get; set; }
        public string URL { get; set; }
        public string MPGSUser { get; set; }
        public string MPGSPass { get; set; }
        public string OrderId { get; set; }
        public string TranactionNo { get; set; }
        public string POSEntryMode { get; set; }
        public bool IsWebRequest { get; set; }
        public bool MerchantIsAuthCapture { get; set; }
        public bool MerchantIsAuthCaptureOneShot { get; set; }
        public Common.Constants.MPGSConstants.TransactionType TrxnType { get; set; }
        public decimal TerminalId { get; set; }
        public decimal MerchantId { get; set; }
        public bool IsSubMerchant { get; set; }
        public bool Is3ds2 { get; set; }
        public string AuthCode { get; set; }
    }

    public class CybersourceConfigurations : AdditionalConfigurations
    {
        public string CyberMerchantId { get; set; }
        public string CyberSourceKeyId { get; set; }
        public string CyberSourceSecretKey { get; set; }
        public string ThirdPartyCertificationNumber { get; set; }
        public bool IsWebRequest { get; set; }
        public string POSEntryMode { get; set; }
        /// <summary>
        /// StringEnumConverter writes TxnTypeId as its enum name rather than its number.
        /// </summary>
        [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public Common.Constants.CyberSourceConstants.TrasnactionType TxnTypeId { get; set; }
        public string TranactionNo { get; set; }
    }

    /// <summary>
    /// The SSL certificate and its password travel as strings inside the JSON body.
    /// </summary>
    public class EPGConfigurations : AdditionalConfigurations
    {
        public string SSLCertContent { get; set; }
        public string SSLCertPassword { get; set; }
        public string Customer { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public Common.Constants.EPGConstants.TrasnactionType EPGTransactionType { get; set; }
    }

    public class ADCBTouchPointsConfigurations : AdditionalConfigurations
    {
        public Common.Constants.ADCBTouchPointConstants.TrasnactionType ADCBTouchPointsTransactionType { get; set; }
        public bool IsWebRequest { get; set; }
        public string SubMerchantId { get; set; }
        public string SubMerchantName { get; set; }
    }
}
