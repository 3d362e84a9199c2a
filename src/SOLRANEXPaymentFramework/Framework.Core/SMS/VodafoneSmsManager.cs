/*
 * Sends one SMS as a signed XML POST. The request fields are gathered into a VodafoneSmsReq,
 * signed by SmsSecureHash with a per-bank secret, and formatted into an XML template. RestSharp
 * deserializes the reply into SubmitSMSResponse, and only a ResultStatus equal to the SUCCESS
 * constant counts as sent. Credentials and sender come from the thread's bank scope, while the
 * service URL is always read without a bank id.
 */
using System;
using System.Net;
using Common.Constants;
using Framework.Core.Security;
using Framework.Definitions.SMS;
using Framework.Interfaces;
using Framework.Manager;
using RestSharp;
using Framework.Definitions;
using Common.Message.BankNotificationManagement;

namespace Framework.Core
{
    internal class VodafoneSmsManager : ISms
    {
        /// <summary>
        /// Per-thread bank scope, assigned at the top of SendSms and read by the four bank-scoped
        /// properties.
        /// </summary>
        [ThreadStatic]
        private static long? _bankId;
        private static long? BankId { get { return _bankId; } set { _bankId = value; } }
        private static string AccountId => SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.VodafoneSMSAccountId, BankId);
        private static string Password => SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.VodafoneSMSPassword, BankId);
        private static string SenderName => SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.VodafoneSMSSenderName, BankId);
        private static string VodafoneSecretKey => SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.VodafoneSecretKey, BankId);
        private static string VodafoneServiceUrl => SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.VodafoneServiceUrl);

        public bool SendSms(string toMobileNumber, string smsMessage, string logMessage, long communicationLogId = 0, long? bankId = null, BankNotificationModel bankNotificationModel = null)
        {
            BankId = PBLOperationBase<RequestBase, ResponseBase>.WillSendFromBankApi(bankId) ? bankId : null;

            // The secret key and service URL are not checked here; only the account, password,
            // sender and inputs are.
            if (string.IsNullOrWhiteSpace(AccountId) || string.IsNullOrWhiteSpace(Password) ||
                string.IsNullOrWhiteSpace(SenderName) || string.IsNullOrWhiteSpace(toMobileNumber) || string.IsNullOrWhiteSpace(smsMessage))
            {
                return false;
            }

            long smsLogId = 0L;

            try
            {
                var isSuccessfulHttpRes = false;

                smsLogId = LogManager.LogSMS(SMSAPIType.VodafoneGateway, toMobileNumber, logMessage, null, 0, bankId);
                var sendSmsReq = new VodafoneSmsReq
                {
                    ReceiverMSISDN = toMobileNumber,
                    AccountId = AccountId,
                    Password = Password,
                    SenderName = SenderName,
                    SMSText = smsMessage
                };

                // The hash must be computed after all five fields are set, because it covers every
                // non-blank one of them.
                sendSmsReq.SecureHash = SmsSecureHash.GenerateHashString(sendSmsReq, VodafoneSecretKey);

                var client = new RestClient(VodafoneServiceUrl);
                var request = new RestRequest(Method.POST);
                request.AddHeader(MwServerConstants.ContentType, MwServerConstants.ApplicationXml);
                // The template takes six values in order: account, password, hash, sender,
                // receiver and text.
                var body = string.Format(MiGSConstants.MessaageTemplate, sendSmsReq.AccountId, sendSmsReq.Password, sendSmsReq.SecureHash, sendSmsReq.SenderName, toMobileNumber, sendSmsReq.SMSText);
                request.AddParameter(MwServerConstants.ApplicationXml, body, ParameterType.RequestBody);
                IRestResponse<SubmitSMSResponse> restResponse = client.Execute<SubmitSMSResponse>(request);

                var vodafoneSMSResponse = restResponse.Data;

                if (restResponse.StatusCode == HttpStatusCode.OK && vodafoneSMSResponse != null) isSuccessfulHttpRes = true;

                // A missing or unparsed reply has no ResultStatus, so it also fails this check;
                // the exception carries the result and SMS status for the error log.
                if (vodafoneSMSResponse?.ResultStatus != MwServerConstants.SUCCESS)
                    throw new Exception(string.Format(MwServerConstants.VodafoneSMSErrorFormat, vodafoneSMSResponse?.ResultStatus, vodafoneSMSResponse?.SMSStatus));

                // Reached only on SUCCESS, so the logged status is always that value.
                LogManager.LogSMS(SMSAPIType.VodafoneGateway, null, null,
                    vodafoneSMSResponse?.ResultStatus, smsLogId, null);

                return true;
            }
            catch (Exception ex)
            {
                LogManager.LogSMS(SMSAPIType.VodafoneGateway, null, null, SMSAPIStatus.Error.ToString(), smsLogId);
                LogManager.LogException(ex, communicationLogId);
                return false;
            }
        }
    }
}
