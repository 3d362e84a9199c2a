/*
 * Settles merchants' MoMo Pay transactions that fall due today. For each due item, the job skips
 * it if a callback is already pending, the AMS record is missing, has no merchant or is already
 * settled, or the transaction did not succeed. It then takes the amount left after refunds and
 * commission and sends a transfer to the MoMo Pay host of the merchant's bank. When that host
 * answers Accepted, it stores a callback request in the database and in the in-memory pending map.
 * The payload properties and message ids are static and shared by every item and call; after each
 * processed item they are encrypted into a communication log.
 */
using Common.Constants;
using Common.DbPropertyLayer;
using Common.Message;
using Common.Message.IntegrationMessages.Bank;
using Framework.Core.BackgroundJobs;
using Framework.Manager;
using Hangfire;
using KellermanSoftware.CompareNetObjects;
using PBL.CommunicationHandler;
using PBL.DBHelper;
using PBL.HostsCommunicatorEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static Framework.Core.BackgroundJobs.BackgroundJobHelper;


namespace Framework.Core.BackgroundJobs
{
    public class MomoPayAutoSettelmentTxnBgJob
    {
        private static string _InternalRequest;
        private static string _InternalResponse;
        private static string _ExternalRequest;
        private static string _ExternalResponse;

        /// <summary>
        /// Each setter stamps the moment of assignment, in 12-hour form with milliseconds and
        /// AM/PM. That stamp is sent with the payload when the communication log is written.
        /// </summary>
        protected static string InternalRequest
        {
            get => _InternalRequest;

            set
            {
                InternalRequestLogDateTime = DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff tt");
                _InternalRequest = value;
            }
        }

        protected static string InternalResponse
        {
            get => _InternalResponse;

            set
            {
                InternalResponseLogDateTime = DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff tt");
                _InternalResponse = value;
            }
        }

        protected static string ExternalRequest
        {
            get => _ExternalRequest;

            set
            {
                ExternalRequestLogDateTime = DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff tt");
                _ExternalRequest = value;
            }
        }

        protected static string ExternalResponse
        {
            get => _ExternalResponse;

            set
            {
                ExternalResponseLogDateTime = DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff tt");
                _ExternalResponse = value;
            }
        }

        private static string InternalRequestLogDateTime { get; set; }
        private static string InternalResponseLogDateTime { get; set; }
        private static string ExternalRequestLogDateTime { get; set; }
        private static string ExternalResponseLogDateTime { get; set; }

        /// <summary>
        /// A background job usually has no current HTTP context, so this yields null there; it
        /// yields an empty string only if reading the request throws.
        /// </summary>
        private static string clientIpAddress
        {
            get
            {
                try
                {
                    return System.Web.HttpContext.Current?.Request?.UserHostAddress;
                }
                catch (Exception)
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Nothing in this class adds to this list; it is passed as-is to LogException on every
        /// save.
        /// </summary>
        private static List<ExceptionDetails> ListExceptionDetails { get; set; } = new List<ExceptionDetails>();

        /// <summary>
        /// Receives the id returned by each communication-log save, and is overwritten on every
        /// processed item.
        /// </summary>
        private static long currCommunicationLog = 0;
        private static long MasterTransactionId { get; set; }
        /// <summary>
        /// Taken from the MoMo Pay communicator chosen for the latest transfer, and reused when the
        /// log is written.
        /// </summary>
        private static int MessageTypeId { get; set; }
        private static int MessageFormatId { get; set; }

        public static void SettleMomoPayTransactions()
        {
            // Only the date part is kept, so the due-date lookup gets midnight of the current day.
            DateTime now = DateTime.Now.Date;

            var transactionToBeSettleToMomoPay = MomoPayAutoSettelmentTransactionsDbHelper.GetDueDateTransactions(now);

            if (transactionToBeSettleToMomoPay != null && transactionToBeSettleToMomoPay.Any())
            {
                foreach (var item in transactionToBeSettleToMomoPay)
                {
                    // Waits two seconds before every item, the first included, which spaces out
                    // calls to the MoMo Pay host.
                    Thread.Sleep((int)TimeSpan.FromSeconds(2).TotalMilliseconds);

                    // Set before the skip checks, so it always holds the current due item. The log
                    // is only written for items that reach the end of the loop body.
                    InternalRequest = Newtonsoft.Json.JsonConvert.SerializeObject(item);

                    // A pending callback for this transaction means a transfer is already in
                    // flight. Skipping it prevents a second transfer while the first callback is
                    // awaited.
                    if (MoMoPayCallBackManager.PendingRequests != null && MoMoPayCallBackManager.PendingRequests.Any(x => x.Value.TransactionId == item.TransactionId))
                        continue;

                    AMSTransactions aMSTransactions = AMSTransactionsDBHelper.GetAMSTransactionByTxnId(item.TransactionId);

                    // An unsettled AMS record with a merchant reference is required. A settled
                    // record or one without a merchant never gets a transfer.
                    if (aMSTransactions == null || aMSTransactions.MerchantRefID == null || aMSTransactions.IsSettled)
                        continue;

                    var transaction = TransactionDBHelper.GetTransaction(item.TransactionId);

                    // Only transactions with response code 0 are settled.
                    if (transaction == null || transaction.ResponseCode != 0)
                        continue;

                    decimal refundedAmount = 0,
                        remainingAmount = 0,
                        nonSettledAmount = 0;

                    // Refunds are found as transactions linked by original id and filtered to the
                    // Refund type. A null sum counts as 0.
                    if (item.IsRefund)
                    {
                        var refundTransactions = TransactionDBHelper.GetTransactionByOriginalTxnId(item.TransactionId);

                        if (refundTransactions != null && refundTransactions.Any())
                        {
                            refundTransactions = refundTransactions.Where(x => x.TxnTypeId == (byte)TxnType.Refund).ToList();
                            refundedAmount = refundTransactions.Sum(x => x.Amount) ?? 0;
                        }
                    }

                    // Example: an AMS amount of 10000 with refunds of 2500 leaves 7500 to settle.
                    remainingAmount = aMSTransactions.Amount - refundedAmount;

                    // A fully refunded transaction (remaining 0 or less) sends nothing but still
                    // falls through to the communication log.
                    if (remainingAmount > 0)
                    {
                        var merchant = MerchantDBHelper.GetMerchant((long)aMSTransactions.MerchantRefID);

                        // Picks the first configured host with the MoMo Pay format whose bank
                        // matches the merchant's bank. Without one, the item is skipped and not
                        // logged.
                        var momoPayCommunicator = MWServer.Instance?.HostsFactory?.HostsList?.Where(s => s.MessageFormat == MessageFormat.MOMOPay && s.BankId == merchant?.BankId)?.FirstOrDefault();

                        if (momoPayCommunicator == null)
                            continue;

                        MessageTypeId = momoPayCommunicator.MessageType;
                        MessageFormatId = (int)momoPayCommunicator.MessageFormat;

                        // The new GUID is the key that links the callback. It is parsed back below
                        // as the callback record id and as the pending-map key.
                        var momoPayConfiguration = new MOMOPayConfigurations
                        {
                            TransactionType = MOMOPayConstants.MOMOPayTransactionType.AgentToCustomer,
                            RequestReferenceId = Guid.NewGuid().ToString()
                        };

                        var momoPayAccount = MomoPayAccountDbHelper.GetMomoPayAccount(merchant.MomoPayAccountId.GetValueOrDefault());

                        if (momoPayAccount == null)
                            continue;

                        // The account's API credentials go on the configuration only when both
                        // user id and password are present.
                        if (!string.IsNullOrEmpty(momoPayAccount?.APIUserId) && !string.IsNullOrEmpty(momoPayAccount?.APIUserPassword))
                        {
                            momoPayConfiguration.MomoPayApiUser = momoPayAccount.APIUserId;
                            momoPayConfiguration.MomoPayApiPassword = momoPayAccount.APIUserPassword;
                        }

                        var decimalFraction = CurrencyManagement.GetDecimalFraction(transaction.CurrencyId);

                        var momoPayTransactionCommission = MomoPayTransactionCommissionDbHelper.GetMomoPayTransactionCommissionByTxnId(transaction.ID);

                        // Commission is subtracted while still in minor units, then converted
                        // using the currency's decimal fraction. Example: remaining 7500 minus
                        // commission 500 gives 7000 before conversion.
                        decimal netAmount = PBL.Utilities.AmountConverter.ConvertFromPiaster(remainingAmount - momoPayTransactionCommission.CommissionAmount, decimalFraction);

                        var request = new Common.Message.IntegrationMessages.MOMOPay.TransferReq();
                        request.amount = PBL.Utilities.AmountConverter.ToString(netAmount);

                        // The currency text comes from the cached currency list and is null if the
                        // id is not cached.
                        request.currency = Manager.CacheManager.Instance.CurrencyList.FirstOrDefault(s => s.Id == transaction.CurrencyId)?.Describtion;
                        request.externalId = transaction.ID.ToString();
                        request.payee = new Common.Message.IntegrationMessages.MOMOPay.Payer
                        {
                            partyId = momoPayAccount.MomoPayMobileNumber,
                            partyIdType = "MSISDN"
                        };
                        // This value is replaced below by payerMessage, so the payee note and the
                        // payer message end up with the same text.
                        request.payeeNote = netAmount.ToString();
                        request.payerMessage = $"Transfer for transaction id {transaction.ID} with total amount {PBL.Utilities.AmountConverter.ConvertFromPiaster(aMSTransactions.Amount, decimalFraction)}, refund amount {refundedAmount} net amount {netAmount.ToString()} original trx ID {transaction.ExternalReceiptNo}  URN {transaction.URN}";
                        request.payeeNote = request.payerMessage;

                        // ExternalRequest and ExternalResponse are assigned only on this transfer
                        // path.
                        ExternalRequest = Newtonsoft.Json.JsonConvert.SerializeObject(request);

                        var response = momoPayCommunicator.SendMessage(request, momoPayConfiguration);

                        ExternalResponse = Newtonsoft.Json.JsonConvert.SerializeObject(response);

                        var MOMOPayResponse = (Common.Message.IntegrationMessages.MOMOPay.MOMOPayExternalRes)response;

                        // Only HTTP 202 Accepted counts as success. Any other result skips the
                        // callback records and the communication log for this item.
                        if (MOMOPayResponse == null || MOMOPayResponse.ResponseCode != System.Net.HttpStatusCode.Accepted)
                            continue;

                        // The callback record starts in Unknown status under the same GUID that
                        // was sent as the reference id. It stores the transaction's full amount,
                        // not the net amount.
                        Common.DbPropertyLayer.MomoPayCallBackRequest momoPayCallBackRequest = new Common.DbPropertyLayer.MomoPayCallBackRequest()
                        {
                            IdGuid = Guid.Parse(momoPayConfiguration.RequestReferenceId),
                            CallBackType = (byte)MOMOCallBackType.TransferOfFunds,
                            CallBackStatus = (byte)CallBackRequestStatus.Unknown,
                            MerchantRefId = merchant.MerchantRefId,
                            TerminalNodeId = transaction.TerminalNodeId,
                            MobileNumber = momoPayAccount.MomoPayMobileNumber,
                            TransactionId = transaction.ID,
                            HostRefId = momoPayCommunicator.HostRefId,
                            TransactionAmount = Convert.ToInt64(transaction.Amount)
                        };

                        PBL.DBHelper.MomoPayCallBackRequestDBHelper.SaveMomoPayCallBackRequest(momoPayCallBackRequest);

                        // The entry is scheduled five minutes ahead. While it remains, later runs
                        // skip this transaction at the pending check. TryAdd leaves an existing
                        // key untouched.
                        MoMoPayCallBackManager.PendingRequests.TryAdd(Guid.Parse(momoPayConfiguration.RequestReferenceId), new PendingRequest()
                        {
                            RunTime = DateTime.Now.AddMinutes(5),
                            CallBackType = (byte)MOMOCallBackType.TransferOfFunds,

                            MobileNumber = momoPayAccount.MomoPayMobileNumber,
                            HostId = momoPayCommunicator.HostID,
                            TransactionId = transaction.ID,

                            MerchantRefId = merchant.MerchantRefId,
                            TerminalNodeId = transaction.TerminalNodeId,
                            TransactionAmount = Convert.ToInt64(transaction.Amount),
                        });
                    }

                    // Reached when the amount was fully refunded or the transfer was accepted.
                    SaveCommunicationLogsAndExceptionLogs(FillCommunicationLogObj(item), out currCommunicationLog);

                }
            }
        }

        /// <summary>
        /// Builds the log header by reloading the transaction, its merchant and that merchant's
        /// default terminal. The payloads come from the static properties, not from this object.
        /// </summary>
        private static CommunicationLog FillCommunicationLogObj(MomoPayAutoSettelmentTransactions request)
        {
            var transaction = TransactionDBHelper.GetTransaction(request.TransactionId);
            // A null merchant reference becomes 0 before the merchant lookup.
            var merchant = MerchantDBHelper.GetMerchant(long.Parse((transaction.MerchantRefId).GetValueOrDefault().ToString()));
            var terminal = TerminalDBHelper.GetOneDefaultTerminalByMerchantRefId(merchant.MerchantRefId);

            var communicationLog = new CommunicationLog()
            {
                RequestDateTime = DateTime.Now.ToString(),
                MerchantRefId = merchant?.MerchantRefId,
                TerminalNodeId = terminal?.NodeId,
                TransactionLogId = request.TransactionId
            };
            return communicationLog;
        }

        /// <summary>
        /// Writes nothing unless InternalRequest is non-blank and a log object exists. Each
        /// non-blank payload is RC5-encrypted and blank ones become null. A payload's timestamp is
        /// sent only when that payload is non-blank. The service name is encrypted too.
        /// </summary>
        private static void SaveCommunicationLogsAndExceptionLogs(CommunicationLog obj, out long communicationLogId)
        {
            communicationLogId = 0;
            long curCommunicationLogId = 0;

            if (!string.IsNullOrWhiteSpace(InternalRequest) && obj != null)
            {
                string internalRequest = !string.IsNullOrWhiteSpace(InternalRequest) ? PBL.Security.RC5DataEncryption.EncryptData(InternalRequest) : null;
                string internalResponse = !string.IsNullOrWhiteSpace(InternalResponse) ? PBL.Security.RC5DataEncryption.EncryptData(InternalResponse) : null;

                string externalRequest = !string.IsNullOrWhiteSpace(ExternalRequest) ? PBL.Security.RC5DataEncryption.EncryptData(ExternalRequest) : null;
                string externalResponse = !string.IsNullOrWhiteSpace(ExternalResponse) ? PBL.Security.RC5DataEncryption.EncryptData(ExternalResponse) : null;

                // The returned id is copied into a local so the background task below captures
                // this call's id.
                curCommunicationLogId = communicationLogId = LogManager.LogCommunicationMessage(internalRequest, internalResponse, externalRequest, externalResponse, obj.TransactionLogId.GetValueOrDefault(), obj.TerminalNodeId, obj.MerchantRefId, MessageTypeId, MessageFormatId, obj.BatchId.GetValueOrDefault(), obj.RequestDateTime, 0, PBL.Security.RC5DataEncryption.EncryptData(typeof(MomoPayAutoSettelmentTxnBgJob).Name), !string.IsNullOrWhiteSpace(InternalRequest) ? InternalRequestLogDateTime : null, !string.IsNullOrWhiteSpace(InternalResponse) ? InternalResponseLogDateTime : null, !string.IsNullOrWhiteSpace(ExternalRequest) ? ExternalRequestLogDateTime : null, !string.IsNullOrWhiteSpace(ExternalResponse) ? ExternalResponseLogDateTime : null, null);

                // Exception logging runs on a thread-pool task that is not awaited, so the job
                // continues before it finishes.
                Task.Run(delegate {
                    LogException(typeof(MomoPayAutoSettelmentTxnBgJob).Name, ListExceptionDetails, obj, curCommunicationLogId, clientIpAddress, MessageTypeId, MessageFormatId);
                });
            }
        }

        /// <summary>
        /// Logs each collected exception against the communication log id. The message overload is
        /// used only when a message is present. It then writes a second communication entry with no
        /// payloads. Any failure is caught and logged, so the task never faults.
        /// </summary>
        private static void LogException(string serviceName, List<ExceptionDetails> listExceptionDetails, CommunicationLog obj, long curCommunicationLogId, string clientIpAddress, int MessageTypeId, int MessageFormatId)
        {
            try
            {
                if (listExceptionDetails.Any())
                {
                    foreach (ExceptionDetails exceptionDetails in listExceptionDetails)
                    {
                        if (!string.IsNullOrWhiteSpace(exceptionDetails.Message))
                        {
                            LogManager.LogException(exceptionDetails.Message, exceptionDetails.Exception, curCommunicationLogId, clientIpAddress);
                        }
                        else
                        {
                            LogManager.LogException(exceptionDetails.Exception, curCommunicationLogId, clientIpAddress);
                        }
                    }
                }
                // This entry carries only the identifiers, the current time and the encrypted
                // service name.
                LogManager.LogCommunicationMessage(null, null, null, null, obj.TransactionLogId.GetValueOrDefault(),
                                          obj.TerminalNodeId, obj.MerchantRefId, MessageTypeId, MessageFormatId,
                                          obj.BatchId.GetValueOrDefault(), DateTime.Now.ToString(), 0,
                                          PBL.Security.RC5DataEncryption.EncryptData(serviceName));
            }
            catch (Exception exp)
            {
                LogManager.LogException(exp);
            }
        }
    }
}
