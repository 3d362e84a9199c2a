/*
 * Sends one SMS through a JSON HTTP gateway and returns true only when the gateway answers 200
 * with a parseable body whose code is 5. SendSms first sets the thread's bank id, which every
 * configuration property reads on each access, so the credentials and URL come from the same bank
 * scope. A log row is created before the request, and its id is reused to record the gateway's
 * message or an error status.
 */
using System;
using System.Net;
using System.Web.Script.Serialization;
using Framework.Interfaces;
using Framework.Manager;
using Framework.Definitions.SMS;
using RestSharp;
using Framework.Definitions;
using Common.Constants;
using Common.Exceptions;
using Common.Message.BankNotificationManagement;

namespace Framework.Core
{
    internal class IvasSmsManager : ISms
    {
        /// <summary>
        /// Thread-static, so concurrent sends on different threads keep their own bank scope; each
        /// SendSms call overwrites it before any configuration is read.
        /// </summary>
        [ThreadStatic]
        private static long? _bankId;
        private static long? BankId { get { return _bankId; } set { _bankId = value; } }
        private static string Email => SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.IvasSMSEmail, BankId);
        private static string Password => SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.IvasSMSpassword, BankId);
        private static string IvasServiceUrl => SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.IvasServiceUrl, BankId);

        public bool SendSms(string toMobileNumber, string smsMessage, string logMessage, long communicationLogId = 0, long? bankId = null, BankNotificationModel bankNotificationModel = null)
        {
            BankId = PBLOperationBase<RequestBase, ResponseBase>.WillSendFromBankApi(bankId) ? bankId : null;

            // Missing credentials or inputs return false before any log row is created.
            if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(Password) || string.IsNullOrWhiteSpace(toMobileNumber) || string.IsNullOrWhiteSpace(smsMessage))
            {
                return false;
            }

            long smsLogId = 0L;

            try
            {
                var isSuccessfulHttpRes = false;

                smsLogId = LogManager.LogSMS(SMSAPIType.Ivas, toMobileNumber, logMessage, null, 0, bankId);
                var b = new
                {
                    email = Email,
                    password = Password,
                    to = toMobileNumber,
                    message = smsMessage
                };

                JavaScriptSerializer ser = new JavaScriptSerializer();
                string data = ser.Serialize(b);

                var client = new RestClient(IvasServiceUrl);
                var request = new RestRequest(Method.POST);
                request.AddHeader(MwServerConstants.ContentType, MwServerConstants.ApplicationJson);
                request.AddParameter(MwServerConstants.ApplicationJson, data, ParameterType.RequestBody);

                IRestResponse restResponse = client.Execute(request);

                // Deserialization runs before the status check, so an unparseable body throws and
                // the catch handles it as an error.
                IvasSMSRes resp = ser.Deserialize<IvasSMSRes>(restResponse.Content);

                if (restResponse.StatusCode == HttpStatusCode.OK && resp != null) isSuccessfulHttpRes = true;

                // A non-200 reply or an empty parse result returns false without a status being
                // written to the log row.
                if (!isSuccessfulHttpRes) return false;

                LogManager.LogSMS(SMSAPIType.Ivas,null, null, resp.message, smsLogId);

                // The gateway's message is logged first, so a code other than 5 is still on
                // record; the throw then goes to the catch, which records an error status and
                // returns false.
                if (resp.code != 5)
                    throw new PBLSystemException(MwServerConstants.SendMessageError);

                return true;
            }
            catch (Exception ex)
            {
                LogManager.LogSMS(SMSAPIType.Ivas, null, null, SMSAPIStatus.Error.ToString(), smsLogId);
                LogManager.LogException(ex, communicationLogId);
                return false;
            }
        }
    }
}
