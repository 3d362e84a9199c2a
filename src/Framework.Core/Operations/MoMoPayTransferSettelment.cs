/*
 * Polls a MoMo Pay host for the status of a settlement transfer and applies the outcome.
 * ExecuteOperation acts only when the callback record found by ReferenceId is a pending settlement
 * request. A SUCCESSFUL status marks the record Succeed; FAILED, REJECTED or an HTTP 500, 400 or
 * 404 marks it Failed; anything else leaves it Pending and queues a rerun. On success, a flag on
 * the commission account decides the next step: either enqueue a Hangfire job that runs
 * TransferAutoSettlementCommissionAmount, or mark the settlement and AMS records settled and add
 * an offsetting withdrawal entry. The base-class logging properties are filled before each
 * communication log save.
 */
using System; // C# core system functions
using System.Collections.Generic; // List
using System.Linq; // for list manipulation
using System.Threading.Tasks; // task
using Common.Constants; // payment method
using Common.DbPropertyLayer; // Merchant ... etc
using Common.Exceptions; // exceptions
using Framework.Core; // Base
using Framework.Manager; // Manages (Communication, ... etc)
using PBL.DBHelper; // Database helpers
using PBL.HostsCommunicatorEngine; // communicating with hosts
using PBL.Utilities; // Utilities
using System.Net; //For HttpStatusCode
using Newtonsoft.Json; //For Serialize & Deserialize JSON
using Hangfire; // background jobs

using static Common.Constants.MOMOPayConstants;
using Common.Message.IntegrationMessages;
using Common.Message.IntegrationMessages.MOMOPay;
using Common.Message.MoMoPayManagement;


namespace Framework.Core
{
    /// <summary>
    /// The generic parameters let subclasses use derived request and response messages. The R
    /// instance is created empty and is returned without this class setting any of its fields.
    /// </summary>
    public class MoMoPayTransferSettelment<T, R> : PBLOperationBase<T, R>
        where T : MoMoPayTransferSettelmentReq, new()
        where R : MoMoPayTransferSettelmentRes, new()
    {
        /// <summary>
        /// Receives the id of the most recently saved communication log. Each save overwrites it,
        /// and this class never reads it.
        /// </summary>
        private long currCommunicationLogId = 0;

        /// <summary>
        /// Returns the empty response on every path that does not throw; the real effect is the
        /// database and pending-map changes. Any exception is logged and then rethrown.
        /// </summary>
        public override R ExecuteOperation(T requestParameter)
        {
            R response = new R();
            try
            {
                // Set logging Properties
                InternalRequest = JsonConvert.SerializeObject(requestParameter);

                // The callback record is looked up by ReferenceId. If there is none, control skips
                // to the common logging block at the end and returns.
                var callbackrequest = MomoPayCallBackRequestDBHelper.GetMomoPayCallBackRequest(requestParameter.ReferenceId);

                if (callbackrequest != null)
                {
                    // Only a settlement-type callback still in Pending is handled. Any other type
                    // or status, such as one already Succeed or Failed, falls through to the final
                    // log and return, so a rerun for a resolved reference changes nothing.
                    if (callbackrequest.CallBackType == (int)MOMOPayCallbackRequestType.TransferSettelmentReq && callbackrequest.CallBackStatus == (int)MOMOPayCallBackStatus.Pending)
                    {
                        // The host comes from the request's HostId. A null host also falls through
                        // without touching the callback record.
                        var momoPayHost = MWServer.Instance.HostsFactory.GetHost(requestParameter.HostId);
                        if (momoPayHost != null)
                        {
                            // Set Hosts Communicator properties
                            MessageFormatId = (int)momoPayHost.MessageType;
                            // The status query reuses the request's ReferenceId as its reference,
                            // tying it to the transfer that was started under that id.
                            var momoPayConfigurations = new MOMOPayConfigurations
                            {
                                TransactionType = MOMOPayTransactionType.GetTransferStatus,
                                RequestReferenceId = requestParameter.ReferenceId.ToString(),
                            };

                            ExternalRequest = JsonConvert.SerializeObject(momoPayConfigurations);
                            
                            // No message body is passed; the query is described only by the
                            // configurations object.
                            var responseFromHost = momoPayHost.SendMessage(null, momoPayConfigurations);
                            ExternalResponse = JsonConvert.SerializeObject(responseFromHost);
                            
                            MOMOPayExternalRes transferStatusExternalRes = null;
                            GetTransferStatusRes transferStatusRes = null;
                            if (responseFromHost !=null)
                            {
                                // This is a direct cast, so a host response of another type throws
                                // InvalidCastException and goes to the catch block.
                                transferStatusExternalRes = (MOMOPayExternalRes)responseFromHost;
              
                                if (transferStatusExternalRes != null && !string.IsNullOrWhiteSpace(transferStatusExternalRes.ResponseStr))
                                {
                                    // The body is parsed only when it is not blank. Invalid JSON
                                    // throws and ends in the catch block, which logs and rethrows.
                                    transferStatusRes = JsonConvert.DeserializeObject<GetTransferStatusRes>(transferStatusExternalRes.ResponseStr);

                                }

                            }
                            
                            // Success needs HTTP 200 and a status exactly equal to "SUCCESSFUL",
                            // compared case-sensitively. For example, a 200 with status "PENDING"
                            // goes to the else branch, matches neither failure case there, and
                            // stays Pending for a rerun.
                            if (responseFromHost != null && transferStatusExternalRes != null && transferStatusExternalRes.ResponseStr != null && transferStatusExternalRes.ResponseCode == System.Net.HttpStatusCode.OK
                                && transferStatusRes != null && transferStatusRes.status == "SUCCESSFUL")
                            {
                                // The callback is saved as Succeed before the lookups below run,
                                // so it stays Succeed even if one of those later steps throws.
                                callbackrequest.CallBackStatus = (int)MOMOPayCallBackStatus.Succeed;
                                callbackrequest.ResponseStr = transferStatusExternalRes?.ResponseStr;
                                MomoPayCallBackRequestDBHelper.SaveMomoPayCallBackRequest(callbackrequest);
                                // Follows the chain from transaction to merchant, to the
                                // commission merchant of that merchant's bank, to that merchant's
                                // MoMo Pay account. A null id is passed on as 0 by
                                // GetValueOrDefault.
                                var transaction = TransactionDBHelper.GetTransaction(requestParameter.TransactionId);
                                var merchant = MerchantDBHelper.GetMerchant(transaction.MerchantRefId.GetValueOrDefault(), false);
                                var commissionMerchant = MerchantDBHelper.GetBankCommissionMerchant(merchant.BankId.GetValueOrDefault());
                                var commissionMerchantMomoPayAccount = MomoPayAccountDbHelper.GetMomoPayAccount(commissionMerchant.MomoPayAccountId.GetValueOrDefault());

                                // Set logging Properties
                                InternalResponse = JsonConvert.SerializeObject(response);

                                // fill comm log Object
                                var successLogObj = FillCommunicationLogObj(requestParameter);
                                // save comm log
                                SaveCommunicationLogsAndExceptionLogs(successLogObj, out currCommunicationLogId);

                                // In the commission branch the only step is the enqueue; the
                                // settled flags, the withdrawal entry and the removal from
                                // PendingRequests below are not done there.
                                if (commissionMerchantMomoPayAccount.AllowTransferCommissionAmount)
                                {
                                    // Hangfire stores the method and serialized arguments and
                                    // later invokes it on a newly activated instance, so the
                                    // logging properties set in this run are not carried into the
                                    // job.
                                    BackgroundJob.Enqueue(() => TransferAutoSettlementCommissionAmount(transaction, commissionMerchant, commissionMerchantMomoPayAccount));
                                }
                                else
                                {
                                    // Takes the first auto-settlement record due as of now for
                                    // this transaction and marks it settled.
                                    var autoSettelmentTransaction = MomoPayAutoSettelmentTransactionsDbHelper.GetDueDateTransactions(DateTime.Now, requestParameter.TransactionId).FirstOrDefault();
                                    autoSettelmentTransaction.IsSettled = true;
                                    MomoPayAutoSettelmentTransactionsDbHelper.SaveAutoSettelmentTransactions(autoSettelmentTransaction);

                                    // The AMS row for the transaction is marked settled. A new
                                    // withdrawal row then negates its Amount and NetAmount, so for
                                    // example 5000 becomes -5000, and stores the host's
                                    // financialTransactionId as ExternalReferenceId.
                                    var amsTransaction = AMSTransactionsDBHelper.GetAMSTransactionByTxnId(requestParameter.TransactionId);
                                    amsTransaction.IsSettled = true;
                                    AMSTransactionsDBHelper.SaveAMSTransaction(amsTransaction);

                                    // Record the settlement as a withdrawal
                                    AMSTransactionsDBHelper.SaveAMSTransaction(new AMSTransactions
                                    {
                                        TxnId = amsTransaction.TxnId,
                                        TransactionTypeId = 999,
                                        Amount = amsTransaction.Amount * -1,
                                        CRDRType = 0,
                                        MDRCalcValue = 0,
                                        ConvFees = 0,
                                        Tips = 0,
                                        AcqFees = 0,
                                        NetAmount = amsTransaction.NetAmount * -1,
                                        CreateDateTime = DateTime.Now,
                                        UpdateDateTime = DateTime.Now,
                                        ConsumerAmount = 0,
                                        MerchantRefID = amsTransaction.MerchantRefID,
                                        IsSettled = true,
                                        IsWithdrawal = true,
                                        IsSuspect = false,
                                        ExternalReferenceId = transferStatusRes?.financialTransactionId
                                    });

                                    // The callback is saved a second time, now carrying the
                                    // TransactionId and with IsProcessing cleared.
                                    callbackrequest.CallBackStatus = (int)MOMOPayCallBackStatus.Succeed;
                                    callbackrequest.ResponseStr = transferStatusExternalRes?.ResponseStr;
                                    callbackrequest.TransactionId = requestParameter.TransactionId;
                                    callbackrequest.IsProcessing = false;
                                    MomoPayCallBackRequestDBHelper.SaveMomoPayCallBackRequest(callbackrequest);
                                    PendingRequest TryPendingResult;
                                    // In this branch the reference leaves the pending set only
                                    // after the settlement rows have been written.
                                    MoMoPayCallBackManager.PendingRequests.TryRemove(requestParameter.ReferenceId, out TryPendingResult);

                                    // Set logging Properties
                                    InternalResponse = JsonConvert.SerializeObject(response);

                                    // fill comm log Object
                                    var settelmentLogObj = FillCommunicationLogObj(requestParameter);
                                    // save comm log
                                    SaveCommunicationLogsAndExceptionLogs(settelmentLogObj, out currCommunicationLogId);
                                }

                            }

                            else
                            {
                                // IsProcessing is cleared on both the failure path and the retry
                                // path.
                                callbackrequest.IsProcessing = false;
                                // Failed covers HTTP 500, 400 or 404, or HTTP 200 with status
                                // FAILED or REJECTED. A null response, any other code such as 401
                                // or 202, or any other status on a 200 goes to the retry branch.
                                if ((transferStatusExternalRes != null && (transferStatusExternalRes.ResponseCode == HttpStatusCode.InternalServerError || transferStatusExternalRes.ResponseCode == HttpStatusCode.BadRequest || transferStatusExternalRes.ResponseCode == HttpStatusCode.NotFound))
                                    || (transferStatusExternalRes != null && transferStatusExternalRes.ResponseCode == HttpStatusCode.OK && transferStatusRes != null && (transferStatusRes.status == "FAILED" || transferStatusRes.status == "REJECTED")))
                                {
                                    // A failed reference is removed from the pending set before
                                    // the record is saved, so it is not queued again.
                                    callbackrequest.CallBackStatus = (int)MOMOPayCallBackStatus.Failed;
                                    callbackrequest.ResponseStr = transferStatusExternalRes?.ResponseStr;
                                    PendingRequest TryPendingResult;
                                    MoMoPayCallBackManager.PendingRequests.TryRemove(requestParameter.ReferenceId, out TryPendingResult);
                                    MomoPayCallBackRequestDBHelper.SaveMomoPayCallBackRequest(callbackrequest);
                                }
                                else
                                {
                                    // The record is kept Pending, and the reference is handed back
                                    // to MoMoPayCallBackManager through ToReRunAgain with the
                                    // argument 10.
                                    callbackrequest.CallBackStatus = (int)MOMOPayCallBackStatus.Pending;
                                    callbackrequest.ResponseStr = transferStatusExternalRes?.ResponseStr;
                                    MomoPayCallBackRequestDBHelper.SaveMomoPayCallBackRequest(callbackrequest);
                                    MoMoPayCallBackManager.ToReRunAgain(requestParameter.ReferenceId, 10);
                                }

                                // Set logging Properties
                                InternalResponse = JsonConvert.SerializeObject(response);

                                // fill comm log Object
                                var comLogObj = FillCommunicationLogObj(requestParameter);
                                // save comm log
                                SaveCommunicationLogsAndExceptionLogs(comLogObj, out currCommunicationLogId);
                                // Returning here skips the common log block below, so this path
                                // saves exactly one log.
                                return response;
                            }


                        }
                    }
                }

                // Set logging Properties
                InternalResponse = JsonConvert.SerializeObject(response);

                // fill comm log Object
                var commLogObj = FillCommunicationLogObj(requestParameter);
                // save comm log
                SaveCommunicationLogsAndExceptionLogs(commLogObj, out currCommunicationLogId);
                // Reached when the callback is missing or not a pending settlement, when the host
                // is null, or after a success branch finishes. Success branches therefore add this
                // log to the ones they already saved.
                return response;
            }
            catch (Exception exceptionObj)
            {
                // The exception is added to the base class's ListExceptionDetails so it is saved
                // with the log. The bare throw then rethrows it with its original stack.
                ListExceptionDetails.Add(new ExceptionDetails(exceptionObj));

                // Set logging Properties
                InternalResponse = JsonConvert.SerializeObject(response);

                // fill comm log Object
                var comLogObj = FillCommunicationLogObj(requestParameter);
                // save comm log
                SaveCommunicationLogsAndExceptionLogs(comLogObj, out currCommunicationLogId);

                throw;
            }
        }

        /// <summary>
        /// Reads the transaction again by TransactionId on every call and stamps RequestDateTime
        /// with the current local time as a string.
        /// </summary>
        public override Common.DbPropertyLayer.CommunicationLog FillCommunicationLogObj(T request)
        {

            var transactionData = TransactionDBHelper.GetTransaction(request.TransactionId);

            var comlogobj = new Common.DbPropertyLayer.CommunicationLog
            {
                MerchantRefId = transactionData.MerchantRefId,
                TerminalNodeId = transactionData.TerminalNodeId,
                RequestDateTime = DateTime.Now.ToString(),
                TransactionLogId = transactionData.ID
            };

            return comlogobj;
        }

        /// <summary>
        /// Runs as the Hangfire job. It sends the commission transfer and registers it as a new
        /// pending TransferReq callback. Exceptions are logged and not rethrown, so Hangfire sees
        /// the job as completed.
        /// </summary>
        public void TransferAutoSettlementCommissionAmount(Transaction transaction, Merchant commissionMerchant, MomoPayAccount commissionMerchantMomoPayAccount)
        {
            try
            {
                MomoPayTransactionCommission momoPayTransactionCommission = MomoPayTransactionCommissionDbHelper.GetMomoPayTransactionCommissionByTxnId(transaction.ID);
                // When the transaction has no commission row, the method returns without saving
                // any log.
                if (momoPayTransactionCommission == null)
                {
                    return;
                }


                InternalRequest = JsonConvert.SerializeObject(momoPayTransactionCommission);

                var currency = CacheManager.Instance.CurrencyList.FirstOrDefault(x => x.Id == transaction.CurrencyId);


                decimal amount = 0;
                // Decimal places come from the cached currency matching transaction.CurrencyId, or
                // 0 when no currency matches.
                amount = AmountConverter.ConvertFromPiaster(momoPayTransactionCommission.CommissionAmount, currency?.DecimalPlace ?? default(int));

                // The payee is identified by the commission account's mobile number as an MSISDN,
                // and externalId carries the transaction id.
                var externalRequest = new TransferReq
                {
                    amount = amount.ToString(),
                    currency = currency?.Describtion,
                    externalId = transaction.ID.ToString(),
                    payee = new Payer()
                    {
                        partyId = commissionMerchantMomoPayAccount.MomoPayMobileNumber,
                        partyIdType = "MSISDN"
                    },
                    payeeNote = "Transfer from MoMo Market",
                    payerMessage = string.Format("Transfer for transaction id {0} with total amount {1}, refund amount {2} net amount {3}", transaction.ID,
                                                                                                                   amount,
                                                                                                                   amount,
                                                                                                                   amount.ToString()),
                };


                // Overwrites the fixed note, so payeeNote and payerMessage carry the same text.
                externalRequest.payeeNote = externalRequest.payerMessage;

                ExternalRequest = JsonConvert.SerializeObject(externalRequest);

                // Set Hosts Communicator properties
                var host = MWServer.Instance?.HostsFactory?.HostsList?.Where(s =>
                                    s.MessageFormat == MessageFormat.MOMOPay &&
                                    s.BankId == commissionMerchant?.BankId)?.FirstOrDefault();

                if (host == null)
                {
                    throw new PBLBusinessException(MwServerConstants.HostError);
                }
                MessageFormatId = (int)host.MessageFormat;
                MessageFormatId = (int)host.MessageType;
                // This new Guid is the transfer's reference. It is used as RequestReferenceId, as
                // the callback IdGuid and as the PendingRequests key, so later status checks find
                // this transfer.
                var referenceId = Guid.NewGuid();

                var configurations = new MOMOPayConfigurations
                {
                    TransactionType = MOMOPayTransactionType.Transfer,
                    RequestReferenceId = referenceId.ToString(),
                };

                var externalResponse = host.SendMessage(externalRequest, configurations);
                ExternalResponse = JsonConvert.SerializeObject(externalResponse);
                var externalResultReturned = (MOMOPayExternalRes)externalResponse;




                // Only HTTP 202 Accepted counts as sent. Any other result, including a null
                // response, throws, is caught below, and no callback record is saved.
                if (externalResultReturned?.ResponseCode != HttpStatusCode.Accepted)
                {
                    throw new PBLBusinessException(MwServerConstants.HostError);
                }
                // Stored as a Pending TransferReq. The long cast drops any fractional part of
                // CommissionAmount.
                var callbackrequest = new MomoPayCallBackRequest
                {
                    IdGuid = referenceId,
                    CallBackType = (int)MOMOPayCallbackRequestType.TransferReq,
                    CallBackStatus = (int)MOMOPayCallBackStatus.Pending,
                    MerchantRefId = commissionMerchant.MerchantRefId,
                    TerminalNodeId = transaction.TerminalNodeId,
                    MobileNumber = commissionMerchantMomoPayAccount.MomoPayMobileNumber,
                    TransactionId = transaction.ID,
                    HostRefId = host.HostRefId,
                    TransactionAmount = (long)momoPayTransactionCommission.CommissionAmount
                };

                MomoPayCallBackRequestDBHelper.SaveMomoPayCallBackRequest(callbackrequest);

                // Registers the new reference in the in-memory map with a RunTime five minutes
                // from now.
                MoMoPayCallBackManager.PendingRequests.TryAdd(referenceId, new PendingRequest
                {
                    RunTime = DateTime.Now.AddMinutes(5),
                    CallBackType = (int)MOMOPayCallbackRequestType.TransferReq,
                    CallBackStatus = (int)MOMOPayCallBackStatus.Pending,
                    MerchantRefId = commissionMerchant.MerchantRefId,
                    TerminalNodeId = transaction.TerminalNodeId,
                    MobileNumber = commissionMerchantMomoPayAccount.MomoPayMobileNumber,
                    TransactionId = transaction.ID,
                    HostId = host.HostID,
                    TransactionAmount = (long)momoPayTransactionCommission.CommissionAmount
                });

                // Save logs in DB
                var momoPayCommissionLog = FillCommunicationLogCommissionObj(commissionMerchant, transaction);

                // Saves one log on the success path; the catch block below saves one on failure.
                SaveCommunicationLogsAndExceptionLogs(momoPayCommissionLog, out currCommunicationLogId);
            }
            catch (Exception exceptionObj)
            {

                ListExceptionDetails.Add(new ExceptionDetails(exceptionObj));

                // Save logs in DB
                var momoPayCommissionLog = FillCommunicationLogCommissionObj(commissionMerchant, transaction);

                SaveCommunicationLogsAndExceptionLogs(momoPayCommissionLog, out currCommunicationLogId);

            }
        }
        /// <summary>
        /// Unlike FillCommunicationLogObj, this uses the commission merchant's MerchantRefId and
        /// the transaction passed in, with no database read.
        /// </summary>
        private CommunicationLog FillCommunicationLogCommissionObj(Merchant commissionMerchant, Transaction transaction)
        {
            return new Common.DbPropertyLayer.CommunicationLog
            {
                RequestDateTime = DateTime.Now.ToString(),
                MerchantRefId = commissionMerchant.MerchantRefId,
                TerminalNodeId = transaction.TerminalNodeId,
                TransactionLogId = transaction.ID
            };
        }
    }
}
