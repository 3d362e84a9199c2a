/*
 * Sends one SMS through a SOAP gateway client and chooses the sender name from global or
 * bank-specific configuration. This sender also requires a non-empty logMessage, and the bank id
 * is applied only after those input checks. The gateway's boolean result is recorded on the log
 * row, and a false result is logged as an exception and returned.
 */
using Common.Constants;
using Common.Message.BankNotificationManagement;
using Framework.Definitions;
using Framework.Interfaces;
using Framework.Manager;
using Framework.Manager.UPGSMSServiceReference;
using System;
using System.ServiceModel;
using System.Net.Security;
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace Framework.Core
{
    internal class UpgSmsManager : ISms
    {
        [ThreadStatic]
        private static long? _bankId;
        private static long? BankId { get { return _bankId; } set { _bankId = value; } }
        private static string UpgServiceUrl => SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.UpgServiceUrl);
        private static string UpgSenderName => SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.UpgSmsSenderName);
        /// <summary>
        /// Read without a bank id; Convert.ToBoolean gives false for a missing value and throws
        /// FormatException for text other than true or false, which would surface before the try.
        /// </summary>
        private static bool UpgSetSenderNameByBank => Convert.ToBoolean(SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.UpgSetSenderNameByBank));
        /// <summary>
        /// Same parameter as UpgSenderName, but looked up with the thread's bank id.
        /// </summary>
        private static string UpgSenderNameByBankId => SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.UpgSmsSenderName, BankId);

        public bool SendSms(string toMobileNumber, string smsMessage, string logMessage, long communicationLogId = 0, long? bankId = null, BankNotificationModel bankNotificationModel = null)
        {
            if (string.IsNullOrEmpty(toMobileNumber) || string.IsNullOrEmpty(smsMessage) || string.IsNullOrEmpty(logMessage)) return false;

            BankId = PBLOperationBase<RequestBase, ResponseBase>.WillSendFromBankApi(bankId) ? bankId : null;
            var upgSenderName = UpgSenderName;

            // The bank-specific sender name replaces the global one only when the flag is on and
            // that lookup is non-empty.
            if (UpgSetSenderNameByBank)
            {
                if (!string.IsNullOrEmpty(UpgSenderNameByBankId))
                {
                    upgSenderName = UpgSenderNameByBankId;

                }
            }

            long smsLogId = 0L;

            try
            {
                // ServicePointManager's callback is process-wide, so assigning it here affects
                // every later HTTPS call in the application; it accepts a certificate only when
                // there are no policy errors.
                ServicePointManager.ServerCertificateValidationCallback = 
                    (object sender,X509Certificate certificate,X509Chain chain,SslPolicyErrors sslPolicyErrors) =>
                {
                    return sslPolicyErrors == SslPolicyErrors.None;
                };
                
                smsLogId = LogManager.LogSMS(SMSAPIType.UPGGateway, toMobileNumber, logMessage, null, 0, bankId);
               
                bool result = false;

                using (Framework.Manager.UPGSMSServiceReference.SMSClient upgSmsService = new Framework.Manager.UPGSMSServiceReference.SMSClient())
                {
                    // The message language is fixed to English.
                    result = upgSmsService.Send(mesLan: Framework.Manager.UPGSMSServiceReference.SmsLanguage.EN, msg: smsMessage, org: upgSenderName, mesReec: toMobileNumber);
                }             

                LogManager.LogSMS(SMSAPIType.UPGGateway, null, null, result.ToString(), smsLogId);

                if (!result)
                {
                    LogManager.LogException(new Exception("Error while sending SMS through UPG gateway"));
                    return false;
                }
                return true;
            }
            catch (Exception e) 
            {
                LogManager.LogSMS(SMSAPIType.UPGGateway, null, null, SMSAPIStatus.Error.ToString(), smsLogId);
                LogManager.LogException(e, communicationLogId);
                return false;
            } 
        }
    }
}
