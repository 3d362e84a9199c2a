/*
 * Sends one SMS through the Twilio REST API using per-bank account credentials and sender number.
 * The recipient is rewritten into + form, a log row is opened, and the created message's status is
 * recorded against it. A returned error code is turned into an exception, so the catch logs an
 * error and returns false.
 */
using System;
using Framework.Interfaces;
using Framework.Manager;
using Twilio;
using Twilio.Clients;
using Twilio.Rest.Api.V2010.Account;
using Twilio.Types;
using Framework.Definitions;
using Common.Constants;
using Common.Exceptions;
using Common.Message.BankNotificationManagement;

namespace Framework.Core
{
    internal class TwilioSmsManager : ISms
    {
        /// <summary>
        /// Bank scope for the current thread, read by the three credential properties; each call
        /// resets it.
        /// </summary>
        [ThreadStatic]
        private static long? _bankId;
        private static long? BankId { get => _bankId; set => _bankId = value; }
        private static string TwilioAccountSID => SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.TwilioAccountSID, BankId);
        private static string TwilioAuthToken => SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.TwilioAuthToken, BankId);
        private static string TwilioFromNumber => SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.TwilioFromNumber, BankId);

        public bool SendSms(string toMobileNumber, string smsMessage, string logMessage, long communicationLogId = 0, long? bankId = null, BankNotificationModel bankNotificationModel = null)
        {
            BankId = PBLOperationBase<RequestBase, ResponseBase>.WillSendFromBankApi(bankId) ? bankId : null;

            // Any blank credential or input returns false before anything is logged.
            if (string.IsNullOrWhiteSpace(TwilioAccountSID) || string.IsNullOrWhiteSpace(TwilioAuthToken) ||
                string.IsNullOrWhiteSpace(TwilioFromNumber) || string.IsNullOrWhiteSpace(toMobileNumber) || string.IsNullOrWhiteSpace(smsMessage))
            {
                return false;
            }

            long smsLogId = 0L;

            try
            {
                // Strips leading plus signs, then prefixes + or, for numbers starting 01, +2:
                // +15550001111 stays +15550001111 and 01012345678 becomes +201012345678.
                toMobileNumber = toMobileNumber.TrimStart('+');
                toMobileNumber = string.Format((!toMobileNumber.StartsWith("01")) ? "+{0}" : "+2{0}",
                    toMobileNumber);
                // Init sets the library's global client; a separate client with the same
                // credentials reuses that client's HTTP client and is passed explicitly to Create.
                TwilioClient.Init(TwilioAccountSID, TwilioAuthToken);
                var client = new TwilioRestClient(TwilioAccountSID, TwilioAuthToken, httpClient: TwilioClient.GetRestClient().HttpClient);
                smsLogId = LogManager.LogSMS(SMSAPIType.Twilio, toMobileNumber, logMessage, null, 0, bankId);
                var to = new PhoneNumber(toMobileNumber);
                var @from = new PhoneNumber(TwilioFromNumber);
                var body = smsMessage;

                var messageResource = MessageResource.Create(
                    to: to,
                    from: @from,
                    body: body,
                    client: client
                    );

                // A null result skips status logging, and the method still returns true.
                if (messageResource != null)
                {
                    LogManager.LogSMS(SMSAPIType.Twilio,null, null, messageResource.Status.ToString(), smsLogId);

                    // The status is written before this check, so an error code leaves both the
                    // reported status and the later error entry on the same log id.
                    if (messageResource.ErrorCode.HasValue)
                    {
                        var msg = string.Format(MwServerConstants.TwilioSMSErrorFormat, messageResource.ErrorCode, messageResource.Status.ToString(), messageResource.ErrorMessage);
                        throw new PBLSystemException(msg);
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.LogSMS(SMSAPIType.Twilio, null, null, SMSAPIStatus.Error.ToString(), smsLogId);
                LogManager.LogException(ex, communicationLogId);
                return false;
            }
            return true;
        }
    }
}
