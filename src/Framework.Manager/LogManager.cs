/*
 * Saves exception, communication and SMS rows to the store and returns the id of the saved row.
 * Communication and SMS calls can update an existing row instead of adding one: the communication
 * call does so when its responseDate names an existing row, and the SMS call when its id matches
 * one.
 */
using System;
using System.Linq;
using Common.Constants;
using Common.DbPropertyLayer;

namespace Framework.Manager
{
    /// <summary>Writes exception, communication and SMS logs to the store.</summary>
    public static partial class LogManager
    {
        /// <summary>
        /// Passes a null message on, so the exception's own message becomes the text.
        /// </summary>
        public static long LogException(Exception ex, long communicationLogId = 0, string clientIpAddress = null)
        {
            return LogException(null, ex, communicationLogId, clientIpAddress);
        }

        /// <summary>Keeps the exception; its log id is the ticket a caller may quote.</summary>
        public static long LogException(string message, Exception ex, long communicationLogId = 0, string clientIpAddress = null)
        {
            // The text falls back to ex?.Message; with both null, the row has no message and no
            // exception text.
            return Stubs.Store.Save(new ExceptionLog
            {
                Message = message ?? ex?.Message,
                Exception = ex?.ToString(),
                CommunicationLogId = communicationLogId,
                ClientIpAddress = clientIpAddress,
                CreateDate = DateTime.Now
            });
        }

        /// <summary>
        /// Saves only the text and the time, as an ExceptionLog row.
        /// </summary>
        public static void LogMessage(string message, int messageType = 0)
        {
            Stubs.Store.Save(new ExceptionLog { Message = message, CreateDate = DateTime.Now });
        }

        /// <summary>
        /// Passes the type on as its int value.
        /// </summary>
        public static void LogMessage(string message, global::PBL.Utilities.LOG_MESSAGE_TYPE messageType, global::PBL.Utilities.LogMessagePriority priority)
        {
            LogMessage(message, (int)messageType);
        }

        public static long LogCommunicationMessage(string intRequest, string intResponse, string extRequest, string extResponse, long batchId = 0, long? terminalNodeId = null,
            long? merchantRefId = null, long? transactionLogId = null, int? messageTypeId = null, int messageFormatId = 0, string requestDate = null, long responseDate = 0, string serviceName = null,
            string intRequestDateTime = null, string intResponseDateTime = null, string extRequestDateTime = null, string extResponseDateTime = null, int? pwmsId = null)
        {
            // responseDate is used as the id of an existing log. When it is positive and a row has
            // that id, this call updates that row; otherwise it inserts a new row.
            var log = Stubs.Store.Table<CommunicationLog>().FirstOrDefault(l => responseDate > 0 && l.Id == responseDate);
            if (log != null)
            {
                // A null argument keeps the earlier value, so a call with only extResponse leaves
                // the stored internal response as it was.
                log.ExternalResponse = extResponse ?? log.ExternalResponse;
                log.InternalResponse = intResponse ?? log.InternalResponse;
                return log.Id;
            }
            // A null messageTypeId is stored as 0. BatchId and the node and merchant ids are
            // stored as int.
            return Stubs.Store.Save(new CommunicationLog
            {
                InternalRequest = intRequest,
                InternalResponse = intResponse,
                ExternalRequest = extRequest,
                ExternalResponse = extResponse,
                BatchId = (int)batchId,
                TerminalNodeId = (int?)terminalNodeId,
                MerchantRefId = (int?)merchantRefId,
                TransactionLogId = transactionLogId,
                MessageTypeId = messageTypeId.GetValueOrDefault(),
                MessageFormatId = messageFormatId,
                RequestDateTime = requestDate,
                ServiceName = serviceName,
                PwmsId = pwmsId
            });
        }

        /// <summary>Logs an SMS: with smsLogId 0 a new row for the message, else the status of that row.</summary>
        public static long LogSMS(SMSAPIType api, string mobileNumber, string message, string status, long smsLogId, long? bankId = null)
        {
            // With smsLogId 0 this normally finds no row and creates one from the message details.
            // A matching id updates that row's status instead.
            var log = Stubs.Store.Table<SMSLog>().FirstOrDefault(s => s.Id == smsLogId);
            if (log == null)
            {
                log = new SMSLog { Api = api.ToString(), MobileNumber = mobileNumber, Message = message, BankId = bankId, CreateDate = DateTime.Now };
            }
            // A null status keeps the old one.
            log.Status = status ?? log.Status;
            // Returns the id of the row, whether new or updated.
            return Stubs.Store.Save(log);
        }
    }
}
