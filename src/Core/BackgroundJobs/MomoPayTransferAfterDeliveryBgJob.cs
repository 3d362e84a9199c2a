/*
 * Pays merchants the remaining amount of delivered MoMo Pay transactions, run through Hangfire.
 * SettleTransaction scans stored non-settled requests and enqueues a Transfer job for each
 * eligible one. Transfer marks the row Stuck, sends a transfer request through the MOMO host for
 * the merchant's bank, then records a callback row and an in-memory pending request keyed by a new
 * Guid. Thread-static fields carry payloads, their timestamps, message type and format, and caught
 * exceptions from Transfer into the logging helpers, so Transfer resets them first and the helpers
 * read them on the same thread. Logged payloads are RC5-encrypted, and exception logging runs on a
 * separate task from captured copies.
 */
using Common.Constants;
using Common.DbPropertyLayer;
using Common.Exceptions;
using Common.Message.IntegrationMessages.MOMOPay;
using Framework.Manager;
using Hangfire;
using Newtonsoft.Json;
using PBL.DBHelper;
using PBL.HostsCommunicatorEngine;
using PBL.Utilities;
using PBL.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CacheManager = Framework.Manager.CacheManager;

namespace Framework.Core.BackgroundJobs
{
    public class MomoPayTransferAfterDeliveryBgJob
    {
        /// <summary>
        /// A field initializer on a ThreadStatic field runs only on the thread that first
        /// initializes the class, so other threads see null here until Transfer assigns a fresh
        /// list.
        /// </summary>
        [field: ThreadStatic]
        private static List<ExceptionDetails> ListExceptionDetails { get; set; } = new List<ExceptionDetails>();

        /// <summary>
        /// Raw backing fields let Transfer clear the payloads without going through the setters,
        /// which would stamp log times.
        /// </summary>
        [ThreadStatic] private static string _InternalRequest;
        [ThreadStatic] private static string _InternalResponse;
        [ThreadStatic] private static string _ExternalRequest;
        [ThreadStatic] private static string _ExternalResponse;
        /// <summary>
        /// Each setter records the time of assignment as month/day/year with a 12-hour clock,
        /// milliseconds and an AM/PM marker; the matching timestamp is logged only when its payload
        /// is non-blank.
        /// </summary>
        protected static string InternalRequest { get { return _InternalRequest; } set { InternalRequestLogDateTime = DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff tt"); _InternalRequest = value; } }
        protected static string InternalResponse { get { return _InternalResponse; } set { InternalResponseLogDateTime = DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff tt"); _InternalResponse = value; } }
        protected static string ExternalRequest { get { return _ExternalRequest; } set { ExternalRequestLogDateTime = DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff tt"); _ExternalRequest = value; } }
        protected static string ExternalResponse { get { return _ExternalResponse; } set { ExternalResponseLogDateTime = DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff tt"); _ExternalResponse = value; } }
        [field: ThreadStatic] private static string InternalRequestLogDateTime { get; set; }
        [field: ThreadStatic] private static string InternalResponseLogDateTime { get; set; }
        [field: ThreadStatic] private static string ExternalRequestLogDateTime { get; set; }
        [field: ThreadStatic] private static string ExternalResponseLogDateTime { get; set; }
        /// <summary>
        /// On a Hangfire worker thread there is normally no HTTP context, so this yields null; any
        /// exception while reading it yields an empty string.
        /// </summary>
        private static string clientIpAddress
        {
            get
            {
                try { return System.Web.HttpContext.Current?.Request?.UserHostAddress; }
                catch (Exception)
                {
                    return string.Empty;
                }
            }
        }
        /// <summary>
        /// These stay zero unless a MOMO host is found for the merchant's bank, and are logged
        /// as-is either way.
        /// </summary>
        [field: ThreadStatic] private static int MessageTypeId { get; set; }
        [field: ThreadStatic] private static int MessageFormatId { get; set; }
        [ThreadStatic] private static long currCommunicationLog = 0;


        public static void SettleTransaction()
        {
            var requests = MomoPayTransferAfterDeliveryStatusDbHelper.GetMomoPayTransferAfterDeliveryStatusInitialNonSettledRequests();
            // int.TryParse sets the out value to 0 on failure, so a missing or non-numeric setting
            // means zero waiting days for that item.
            var transferDays = 0;
            foreach (var item in requests)
            {
                // Each request adds a two-second pause, so scanning 30 requests takes at least a
                // minute whether or not any is enqueued.
                Thread.Sleep(TimeSpan.FromSeconds(2));
                // Requests whose refund equals or exceeds the net amount have nothing left to pay
                // and are skipped.
                if (item.NetAmount > item.RefundAmount)
                {
                    var enqueue = false;
                    // The waiting period is read per bank, so items from different banks can use
                    // different day counts.
                    int.TryParse(SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.MomoPayTransferAfterDeliveryDays, item.BankId), out transferDays);

                    if (item.SettelmentDateTime != null)
                    {
                        // Only dates are compared: settled on day D with 3 transfer days gives
                        // D+3, which must be strictly before today, so the item qualifies from D+4
                        // onward.
                        if (item.SettelmentDateTime.Value.AddDays(transferDays).Date < DateTime.Now.Date)
                            enqueue = true;
                    }

                    // Independently of the settlement check, any item whose transfer time is more
                    // than ten minutes old is enqueued again.
                    if (item.TransferDateTime != null && item.TransferDateTime.Value.AddMinutes(10) < DateTime.Now)
                        enqueue = true;

                    if (enqueue)
                        BackgroundJob.Enqueue(() => Transfer(item));
                }
            }

        }

        public static void Transfer(MomoPayTransferAfterDeliveryStatus item)
        {
            // Thread-static values survive between jobs on a reused worker thread, so every
            // per-job value is cleared before use.
            ListExceptionDetails = new List<ExceptionDetails>();
            _InternalRequest = _InternalResponse = _ExternalRequest = _ExternalResponse = null;
            MessageTypeId = MessageFormatId = 0;
            // The row is saved as Stuck before anything is sent, so if the process stops
            // mid-transfer the row keeps that status instead of its earlier one.
            item.Status = MomoPayTransferAfterDeliveryStatusEum.Stuck;
            MomoPayTransferAfterDeliveryStatusDbHelper.SaveMomoPayTransfetAfterDeliveryStatus(item);

            try
            {
                // Setting InternalRequest is what later allows
                // SaveCommunicationLogsAndExceptionLogs to write anything; its absence skips all
                // logging.
                InternalRequest = JsonConvert.SerializeObject(item);
                var momoPaySettlementAfterDelivery = MomoPaySettelmentAfterDeliveryDbHelper.GetByTxnIdAndMerchantRefId(item.TransactionId, item.MerchantRefId);
                var MasterTransaction = momoPaySettlementAfterDelivery.MasterTransactionId;
                var transaction = TransactionDBHelper.GetTransaction(MasterTransaction);
                // The merchant reference is parsed as int, so a value outside int range throws and
                // goes down the failure path.
                var childMerchant = MerchantDBHelper.GetMerchant(int.Parse(item.MerchantRefId.ToString()));
                var terminal = TerminalDBHelper.GetOneDefaultTerminalByMerchantRefId(item.MerchantRefId);
                var momoPayAccount = MomoPayAccountDbHelper.GetMomoPayAccount(childMerchant.MomoPayAccountId ?? 0);
                var decimalFraction = CurrencyManagement.GetDecimalFraction(item.CurrencyId);

                // The amount sent is net minus refund, e.g. net 15000 and refund 5000 give 10000
                // before conversion with the currency's decimal fraction.
                var momoPayTransferAfterDeliveryAmount = PBL.Utilities.AmountConverter.ConvertFromPiaster(item.NetAmount - item.RefundAmount, decimalFraction);
                // This Guid links the outgoing request, the saved callback row and the
                // pending-request entry.
                var requestReferenceId = Guid.NewGuid();
                var additionalConfiguration = new MOMOPayConfigurations()
                {
                    TransactionType = MOMOPayConstants.MOMOPayTransactionType.TransferAfterDelivery,
                    RequestReferenceId = requestReferenceId.ToString()
                };

                // Currency comes from the cached currency list by id and is null when the id is
                // not cached.
                var request = new TransferReq
                {
                    amount = PBL.Utilities.AmountConverter.ToString(momoPayTransferAfterDeliveryAmount),
                    currency = CacheManager.Instance.CurrencyList.FirstOrDefault(s => s.Id == item.CurrencyId)?.Describtion,
                    externalId = item.TransactionId.ToString(),
                    payee = new Payer()
                    {
                        partyId = momoPayAccount.MomoPayMobileNumber,
                        partyIdType = "MSISDN"
                    },
                    payeeNote = momoPayTransferAfterDeliveryAmount.ToString(),

                    payerMessage = $"Transfer for transaction id {item.TransactionId} with total amount {PBL.Utilities.AmountConverter.ConvertFromPiaster(momoPaySettlementAfterDelivery.CommissionAmount + item.NetAmount + item.RefundAmount, decimalFraction)}" +
                                   $" and net amount {momoPayTransferAfterDeliveryAmount} original trx ID {transaction?.ExternalReceiptNo}  URN {transaction?.URN}"
                };

                // log external request
                ExternalRequest = JsonConvert.SerializeObject(request);

                // The host is the first MOMO-format host for the merchant's bank; when none
                // matches, host stays null and the SendMessage call below throws, which marks the
                // row Failed.
                var host = MWServer.Instance.HostsFactory?.HostsList?.Where(s => s.MessageFormat == Common.Constants.MessageFormat.MOMO).Where(s => s.BankId == childMerchant.BankId)
                    .FirstOrDefault();

                if (host != null)
                {
                    MessageTypeId = host.MessageType;
                    MessageFormatId = (int)host.MessageFormat;
                }

                // Account-level credentials replace the host's only when both user id and password
                // are non-blank; otherwise the host's credentials are used through the ??
                // fallbacks below.
                if (childMerchant.MomoPayAccountId.HasValue)
                {
                    var accountCredentials = MomoPayAccountDbHelper.GetMomoPayAccount(childMerchant.MomoPayAccountId.Value);
                    if (!string.IsNullOrWhiteSpace(accountCredentials?.APIUserId) && !string.IsNullOrWhiteSpace(accountCredentials?.APIUserPassword))
                    {
                        additionalConfiguration.MomoPayApiUser = accountCredentials.APIUserId;
                        additionalConfiguration.MomoPayApiPassword = accountCredentials.APIUserPassword;
                    }
                }
                var integrationMessage = host.SendMessage(request, additionalConfiguration);
                ExternalResponse = JsonConvert.SerializeObject(integrationMessage);
                // A response of another type makes this cast throw, which also ends in the failure
                // path.
                var extRes = (MOMOPayExternalRes)integrationMessage;

                // Anything other than HTTP 202 Accepted, including a null response, is treated as
                // a failure.
                if (extRes?.ResponseCode != System.Net.HttpStatusCode.Accepted)
                    throw new PBLException(MwServerConstants.ErrorInReadingMessageFromServer);


                // The callback row starts as awaiting confirmation; the delivery amount is
                // delivery minus refunded delivery when delivery is positive, e.g. 2000 and 500
                // give 1500, otherwise 0.
                MomoPayCallBackRequestDBHelper.SaveMomoPayCallBackRequest(new MomoPayCallBackRequest
                {
                    IdGuid = requestReferenceId,
                    CallBackType = (int)MoMoPayManager.CallbackTypes.RefundAfterDelivery,
                    CallBackStatus = (int)MoMoPayManager.Status.awaitingConfirmation,
                    MerchantRefId = childMerchant.MerchantRefId,
                    TerminalNodeId = terminal.NodeId,
                    MobileNumber = momoPayAccount.MomoPayMobileNumber,
                    TransactionId = item.TransactionId,
                    CallBackURL = item.CallBackRequestURL,
                    HostRefId = host.HostRefId,
                    TransactionAmount = (long)item.NetAmount - (long)item.RefundAmount,
                    TransactionDeliveryAmount = momoPaySettlementAfterDelivery.DeliveryAmount > 0 ? (momoPaySettlementAfterDelivery.DeliveryAmount - (long)item.RefundDeliveryAmount) : 0,
                    MomoPayApiUser = additionalConfiguration.MomoPayApiUser ?? host.APIUserId,
                    MomoPayApiPassword = additionalConfiguration.MomoPayApiPassword ?? host.APIUserPassword
                });

                // RunTime is one minute ahead for hosts with manual status checks and five minutes
                // otherwise; TryAdd skips an existing key, which a fresh Guid avoids.
                MoMoPayCallBackManager.PendingRequests.TryAdd(requestReferenceId, new PendingRequest
                {
                    RunTime = host.ManualCheckStatus ? DateTime.Now.AddMinutes(1) : DateTime.Now.AddMinutes(5),
                    CallBackType = (int)MoMoPayManager.CallbackTypes.RefundAfterDelivery,
                    MobileNumber = momoPayAccount.MomoPayMobileNumber,
                    HostId = host.HostID,
                    TransactionId = item.TransactionId,
                    MerchantRefId = childMerchant.MerchantRefId,
                    TerminalNodeId = terminal.NodeId,
                    TransactionAmount = (long)item.NetAmount - (long)item.RefundAmount,
                    TransactionDeliveryAmount = momoPaySettlementAfterDelivery.DeliveryAmount > 0 ? (momoPaySettlementAfterDelivery.DeliveryAmount - (long)item.RefundDeliveryAmount) : 0,
                    MomoPayApiUser = additionalConfiguration.MomoPayApiUser ?? host.APIUserId,
                    MomoPayApiPassword = additionalConfiguration.MomoPayApiPassword ?? host.APIUserPassword,
                    MasterTransactionId = MasterTransaction
                });

                // Success is logged with all four payloads that were set, including the serialized
                // external response.
                var Comobj = FillCommunicationLogObj(item);
                SaveCommunicationLogsAndExceptionLogs(Comobj, out currCommunicationLog);
            }
            catch (Exception e)
            {
                // The caught exception goes into the thread's list so LogException writes it
                // against the communication log id.
                ListExceptionDetails.Add(new ExceptionDetails(e));
                item.Status = MomoPayTransferAfterDeliveryStatusEum.Failed;
                MomoPayTransferAfterDeliveryStatusDbHelper.SaveMomoPayTransfetAfterDeliveryStatus(item);
                var Comobj = FillCommunicationLogObj(item);
                SaveCommunicationLogsAndExceptionLogs(Comobj, out currCommunicationLog);
                // Rethrowing lets Hangfire record the job as failed after the Failed status and
                // logs are saved.
                throw;
            }

        }

        /// <summary>
        /// Loads the transaction again by TransactionId to get merchant and terminal for the log;
        /// RequestDateTime uses the current culture's default format, unlike the fixed format of
        /// the payload timestamps.
        /// </summary>
        private static CommunicationLog FillCommunicationLogObj(MomoPayTransferAfterDeliveryStatus request)
        {
            var transaction = TransactionDBHelper.GetTransaction(request.TransactionId);

            var communicationLog = new CommunicationLog
            {
                RequestDateTime = DateTime.Now.ToString(),
                MerchantRefId = transaction.MerchantRefId == null ? null : transaction.MerchantRefId,
                TerminalNodeId = transaction.TerminalNodeId == null ? null : transaction.TerminalNodeId,
                TransactionLogId = request.TransactionId
            };
            return communicationLog;
        }

        /// <summary>
        /// Writes nothing and returns id 0 when InternalRequest is blank or obj is null; otherwise
        /// each non-blank payload is encrypted, blank ones are passed as null, and the service name
        /// is encrypted too.
        /// </summary>
        private static void SaveCommunicationLogsAndExceptionLogs(CommunicationLog obj, out long communicationLogId)
        {
            communicationLogId = 0;
            var curCommunicationLogId = (long)0;
            if (!string.IsNullOrWhiteSpace(InternalRequest) && obj != null)
            {
                var encInternalRequest = !string.IsNullOrWhiteSpace(InternalRequest) ? RC5DataEncryption.EncryptData(InternalRequest) : null;
                var encExternalRequest = !string.IsNullOrWhiteSpace(ExternalRequest) ? RC5DataEncryption.EncryptData(ExternalRequest) : null;
                var encInternalResponse = !string.IsNullOrWhiteSpace(InternalResponse) ? RC5DataEncryption.EncryptData(InternalResponse) : null;
                var encExternalResponse = !string.IsNullOrWhiteSpace(ExternalResponse) ? RC5DataEncryption.EncryptData(ExternalResponse) : null;
                communicationLogId = curCommunicationLogId = LogManager.LogCommunicationMessage(encInternalRequest,
                                encInternalResponse,
                                encExternalRequest,
                                encExternalResponse,
                                obj.TransactionLogId.GetValueOrDefault(),
                                obj.TerminalNodeId,
                                obj.MerchantRefId,
                                MessageTypeId,
                                MessageFormatId,
                                obj.BatchId ?? 0,
                                obj.RequestDateTime,
                                0,
                                RC5DataEncryption.EncryptData(typeof(MomoPayTransferAfterDeliveryBgJob).Name),
                                !string.IsNullOrWhiteSpace(InternalRequest) ? InternalRequestLogDateTime : null,
                                !string.IsNullOrWhiteSpace(InternalResponse) ? InternalResponseLogDateTime : null,
                                !string.IsNullOrWhiteSpace(ExternalRequest) ? ExternalRequestLogDateTime : null,
                                !string.IsNullOrWhiteSpace(ExternalResponse) ? ExternalResponseLogDateTime : null
                                );
                // Thread-static values are copied into locals because the task below runs on a
                // pool thread where those fields hold other values.
                var exceptionDetails = ListExceptionDetails;
                var messageTypeId = MessageTypeId;
                var messageFormatId = MessageFormatId;
                var ipAddress = clientIpAddress;
                Task.Run(() => LogException(typeof(MomoPayTransferAfterDeliveryBgJob).Name, exceptionDetails, obj, curCommunicationLogId, ipAddress, messageTypeId, messageFormatId));
            }
        }

        /// <summary>
        /// Writes each captured exception against the communication log id, using the message
        /// overload when a message is present, then adds a second communication log entry with no
        /// payloads and the current time; any failure is logged with id 0 so the background task
        /// does not end with an unhandled exception.
        /// </summary>
        private static void LogException(string serviceName, List<ExceptionDetails> listExceptionDetails, CommunicationLog obj, long curCommunicationLogId, string clientIpAddress, int MessageTypeId, int MessageFormatId)
        {
            try
            {
                if (listExceptionDetails.Any())
                {
                    foreach (var exObj in listExceptionDetails)
                    {
                        if (!string.IsNullOrWhiteSpace(exObj.Message))
                        {
                            LogManager.LogException(exObj.Message, exObj.Exception, curCommunicationLogId, clientIpAddress);
                        }
                        else
                        {
                            LogManager.LogException(exObj.Exception, curCommunicationLogId, clientIpAddress);
                        }
                    }
                }

                LogManager.LogCommunicationMessage(null, null, null, null, obj.TransactionLogId.GetValueOrDefault(),
                                                     obj.TerminalNodeId,
                                                     obj.MerchantRefId,
                                                     MessageTypeId,
                                                     MessageFormatId,
                                                     obj.BatchId ?? 0, DateTime.Now.ToString(),
                                                     0,
                                                     RC5DataEncryption.EncryptData(serviceName));
            }
            catch (Exception e)
            {
                LogManager.LogException(e, 0, null);
            }

        }
    }
}
