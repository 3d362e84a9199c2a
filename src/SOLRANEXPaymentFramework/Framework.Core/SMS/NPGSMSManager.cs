/*
 * Sends one SMS as an HTTP GET to a configured gateway, passing credentials, recipient and text as
 * query parameters, and treats a plain 200 status as success. The recipient is normalized to a
 * +218-prefixed number before it is logged and sent. Configuration and input problems are thrown
 * inside the try, so they are logged as errors and the method still returns false.
 */
using System;
using System.Net;
using Common.Exceptions;
using Framework.Definitions.SMS;
using Framework.Manager;
using RestSharp;
using Framework.Definitions;
using Common.Constants;
using Framework.Interfaces;
using Common.Message.BankNotificationManagement;

namespace Framework.Core
{
    internal class NPGSMSManager : ISms
    {
        /// <summary>
        /// Holds the bank scope for the current thread; SendSms sets it first and the three
        /// configuration properties read it.
        /// </summary>
        [ThreadStatic]
        private static long? _bankId;
        private static long? BankId { get { return _bankId; } set { _bankId = value; } }
        private static string ServiceUrl => SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.NPGSMSServiceUrl, BankId);
        private static string Username => SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.NPGSMSUsername, BankId);
        private static string Password => SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.NPGSMSPassword, BankId);

        public bool SendSms(string toMobileNumber, string smsMessage, string logMessage, long communicationLogId = 0, long? bankId = null, BankNotificationModel bankNotificationModel = null)
        {
            BankId = PBLOperationBase<RequestBase, ResponseBase>.WillSendFromBankApi(bankId) ? bankId : null;
            long smsLogId = 0L;

            try
            {
                // Only the URL is checked; the username and password are not validated.
                if (string.IsNullOrWhiteSpace(ServiceUrl))
                {
                    throw new PBLException("Invalid SMS gateway configuration");
                }

                if (string.IsNullOrWhiteSpace(toMobileNumber) || string.IsNullOrWhiteSpace(smsMessage))
                {
                    throw new PBLException("Invalid SMS params");
                }

                if (!string.IsNullOrWhiteSpace(toMobileNumber))
                {
                    // Removes every +218 and 00218 occurrence, then leading zeros, then adds +218
                    // back, so 00218912345678 and 0912345678 both become +218912345678.
                    toMobileNumber = toMobileNumber.Replace("+218", string.Empty).Replace("00218", string.Empty).TrimStart('0');
                    toMobileNumber = "+218" + toMobileNumber;
                }

                var isSuccessfulHttpRes = false;
                // Logged after normalization, so the log shows the number that is actually sent.
                smsLogId = LogManager.LogSMS(SMSAPIType.NPGSMSGateway, toMobileNumber, logMessage, null, 0, bankId);

                var client = new RestClient(ServiceUrl);
                var request = new RestRequest(Method.GET);
                request.AddParameter("username", Username, ParameterType.QueryString);
                request.AddParameter("password", Password, ParameterType.QueryString);
                request.AddParameter("to", toMobileNumber, ParameterType.QueryString);
                request.AddParameter("message", smsMessage, ParameterType.QueryString);

                IRestResponse restResponse = client.Execute(request);

                // A transport failure is logged here too; its status code is not 200, so it also
                // reaches the throw below.
                if (restResponse.ErrorException != null)
                    LogManager.LogException(restResponse.ErrorException);

                if (restResponse.StatusCode == HttpStatusCode.OK) isSuccessfulHttpRes = true;

                if (isSuccessfulHttpRes)
                {
                    LogManager.LogSMS(SMSAPIType.NPGSMSGateway, null, null, SMSAPIStatus.Success.ToString(), smsLogId);
                }
                else
                {
                    // Only the status code and a fixed Error text go into the message; the
                    // response body is not read.
                    string errMsg = "Error";
                    throw new Exception(string.Format(MwServerConstants.VodafoneSMSErrorFormat, restResponse.StatusCode, errMsg));
                }

                return true;
            }
            catch (Exception ex)
            {
                LogManager.LogSMS(SMSAPIType.NPGSMSGateway, null, null, SMSAPIStatus.Error.ToString(), smsLogId);
                LogManager.LogException(ex, communicationLogId);
                return false;
            }
        }
    }
}
