/*
 * Plain shapes for SMS gateway calls: one request with account, sender, receiver, text and hash,
 * and reply shapes with code, status or error fields.
 */
using System.Collections.Generic;

namespace Framework.Definitions.SMS
{
    public class VodafoneSmsReq
    {
        public string AccountId { get; set; }
        public string Password { get; set; }
        public string SenderName { get; set; }
        public string ReceiverMSISDN { get; set; }
        public string SMSText { get; set; }
        public string SecureHash { get; set; }
    }
}

namespace Framework.Definitions.SMS
{
    public class IvasSMSRes
    {
        public int code { get; set; }
        public string message { get; set; }
    }

    public class SmartSMSGatewayResponse
    {
        public SmartSMSGatewayData data { get; set; }
        /// <summary>
        /// Stays null when nothing fills it, so readers should test for null before looking through
        /// it.
        /// </summary>
        public List<SmartSMSGatewayError> errors { get; set; }
    }

    public class SmartSMSGatewayData
    {
        public string status { get; set; }
    }

    public class SmartSMSGatewayError
    {
        public string title { get; set; }
    }

    public class SubmitSMSResponse
    {
        /// <summary>
        /// Two separate status strings; neither is parsed or checked here.
        /// </summary>
        public string ResultStatus { get; set; }
        public string SMSStatus { get; set; }
    }
}
