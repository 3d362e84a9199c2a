/*
 * Sends one SMS through a gateway that takes every field in the URL query and answers with JSON.
 * It succeeds only on HTTP 200 plus a data.status of SUCCESS in any letter case. All six inputs,
 * four of them per-bank configuration, must be non-blank, or the call returns false without
 * logging. Credentials and text are percent-escaped into a template that is appended to the
 * configured URL, together with the local send time. A gateway failure becomes an exception
 * carrying the status and the first error title, which the catch turns into an error log entry and
 * a false result.
 */
using System;
using System.Linq;
using System.Net;
using Framework.Definitions.SMS;
using Framework.Interfaces;
using Framework.Manager;
using Newtonsoft.Json;
using RestSharp;
using Framework.Definitions;
using Common.Constants;
using Common.Exceptions;
using Common.Message.BankNotificationManagement;

namespace Framework.Core
{
    internal class SmartSMSGatewayManager : ISms
    {
        /// <summary>
        /// Per-thread bank scope read by the four configuration properties; SendSms sets it before
        /// the first of them is evaluated.
        /// </summary>
        [ThreadStatic]
        private static long? _bankId;
        private static long? BankId { get => _bankId; set => _bankId = value; }
        private static string ServiceUrl => SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.SmartSMSGatewayServiceUrl, BankId);
        private static string Username => SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.SmartSMSGatewayUsername, BankId);
        private static string Password => SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.SmartSMSGatewayPassword, BankId);
        private static string SenderId => SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.SmartSMSGatewaySenderId, BankId);

        public bool SendSms(string toMobileNumber, string smsMessage, string logMessage, long communicationLogId = 0, long? bankId = null, BankNotificationModel bankNotificationModel = null)
        {
            BankId = PBLOperationBase<RequestBase, ResponseBase>.WillSendFromBankApi(bankId) ? bankId : null;
            if (string.IsNullOrWhiteSpace(ServiceUrl) || string.IsNullOrWhiteSpace(Username) || string.IsNullOrWhiteSpace(Password) || string.IsNullOrWhiteSpace(SenderId) || string.IsNullOrWhiteSpace(toMobileNumber) || string.IsNullOrWhiteSpace(smsMessage))
            {
                return false;
            }

            long smsLogId = 0L;

            try
            {
                var isSuccessfulHttpRes = false;

                smsLogId = LogManager.LogSMS(SMSAPIType.SmartSMSGateway, toMobileNumber, logMessage, null, 0, bankId);

                // Trim('?') drops question marks from both ends of the configured URL before the
                // template is appended; the timestamp uses server local time.
                string url = ServiceUrl.Trim('?') + string.Format(MwServerConstants.SmartSMSGateWayTemplate, Uri.EscapeDataString(Username), Uri.EscapeDataString(Password), Uri.EscapeDataString(SenderId), Uri.EscapeDataString(toMobileNumber), Uri.EscapeDataString(smsMessage), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                var client = new RestClient(url);
                var request = new RestRequest(Method.POST);
                request.AddHeader(MwServerConstants.ContentType, MwServerConstants.ApplicationJson);

                IRestResponse restResponse = client.Execute(request);

                SmartSMSGatewayResponse resp = null;
                // The body is parsed only on 200; any other status returns false at the check
                // below, with no status written to the log row.
                if (restResponse.StatusCode == HttpStatusCode.OK)
                {
                    resp = JsonConvert.DeserializeObject<SmartSMSGatewayResponse>(restResponse.Content);
                }

                if (restResponse.StatusCode == HttpStatusCode.OK && resp != null) isSuccessfulHttpRes = true;

                if (!isSuccessfulHttpRes) return false;

                if (resp?.data != null && !string.IsNullOrWhiteSpace(resp.data.status) && resp.data.status.ToUpper() == "SUCCESS")
                {
                    LogManager.LogSMS(SMSAPIType.SmartSMSGateway, null, null, SMSAPIStatus.Success.ToString(), smsLogId);
                }
                else
                {
                    string errMsg = "Error";
                    // Builds the error text as the status alone or status-title, e.g. FAILED and
                    // Invalid number give FAILED-Invalid number; a missing status leaves Error.
                    if (resp?.data != null && !string.IsNullOrWhiteSpace(resp.data.status))
                    {
                        errMsg = resp.data.status;
                        if (resp.errors != null && resp.errors.Any())
                        {
                            string title = resp.errors.First().title;
                            if (title != null)
                            {
                                errMsg += "-" + title;
                            }
                        }
                    }

                    throw new Exception(string.Format(MwServerConstants.VodafoneSMSErrorFormat, restResponse.StatusCode, errMsg));
                }

                return true;
            }
            catch (Exception ex)
            {
                LogManager.LogSMS(SMSAPIType.SmartSMSGateway, null, null, SMSAPIStatus.Error.ToString(), smsLogId);
                LogManager.LogException(ex, communicationLogId);
                return false;
            }
        }

    }
}
