/*
 * Asks an external MoMoPay host whether a logistics transfer tied to a pending callback has
 * finished, then records the settlement. ExecuteOperation loads the callback by ReferenceId and
 * acts only on a pending CheckLogisticsTransaction callback. It sends a status query through the
 * host whose HostRefId matches the callback. A reply that is not successful either marks the
 * callback failed or keeps it pending and requeues it with MoMoPayCallBackManager. A SUCCESSFUL
 * reply marks the delivery and linked records settled, writes a negative refund AMS row for the
 * sub-merchant and, once every counted record in the group is settled, one for the master
 * transaction. Every path that reaches a host writes a communication log through
 * FillCommunicationLogObj.
 */
using Common.Message.MoMoPayManagement;
using Common.Message.IntegrationMessages;
using Common.Message.IntegrationMessages.MOMOPay;
using Common.DbPropertyLayer;
using PBL.DBHelper;
using Common.Constants;
using Common.Exceptions;
using MeezaDigitalIntegrationAdapter.QRParser;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using PBL.Security;
using PBL.HostsCommunicatorEngine;
using Common.Framework;

namespace Framework.Core
{
    public class CheckTransferLogisticStatus<T, R> : PBLOperationBase<T, R>
        where T : CheckTransferLogisticReq, new()
        where R : CheckTransferLogisticRes, new()
    {
        /// <summary>
        /// Receives the id of the communication log written by
        /// SaveCommunicationLogsAndExceptionLogs, and is overwritten on each save.
        /// </summary>
        public long currCommunicationLogId = 0;
        public override R ExecuteOperation(T requestParameter)
        {
            R response = new R();
            try
            {
                // The callback record drives everything here; when none exists, or it is not a
                // pending logistics check, a new, unfilled response is returned and nothing is
                // logged.
                var callbackInProgress = MomoPayCallBackRequestDBHelper.GetMomoPayCallBackRequest(requestParameter.ReferenceId);
                if (callbackInProgress != null && callbackInProgress.CallBackType == (int)MomoPayCallBackType.CheckLogisticsTransaction && callbackInProgress.CallBackStatus == (int)MomoPayCallBackStatus.Pending)
                {
                    InternalRequest = JsonConvert.SerializeObject(requestParameter);

                    // The host is chosen by the callback's HostRefId; when no host matches,
                    // nothing is sent and the unfilled response is returned without a log.
                    HostsCommunicator host = MWServer.Instance.HostsFactory.HostsList.FirstOrDefault(x => x.HostRefId == callbackInProgress.HostRefId);
                    if (host != null)
                    {
                        //send request to third party
                        MOMOPayConfigurations addintionalConfigs = new MOMOPayConfigurations()
                        {
                            TransactionType = MOMOPayConstants.MOMOPayTransactionType.CheckTransferLogisticStatus,
                            RequestReferenceId = requestParameter.ReferenceId.ToString(),
                        };
                        ExternalRequest = JsonConvert.SerializeObject(addintionalConfigs);

                        var externalResponse = host.SendMessage(null, addintionalConfigs);

                        MOMOPayExternalRes transferStatusExternalRes = null;
                        GetTransferStatusRes transferStatusRes = null;

                        if (externalResponse != null)
                        {
                            transferStatusExternalRes = (MOMOPayExternalRes)externalResponse;

                            if (transferStatusExternalRes != null && !string.IsNullOrWhiteSpace(transferStatusExternalRes.ResponseStr))
                            {
                                // ResponseStr is parsed only when it is not blank; a blank body
                                // leaves transferStatusRes null, which the check below treats as
                                // not settled.
                                transferStatusRes = JsonConvert.DeserializeObject<GetTransferStatusRes>(transferStatusExternalRes.ResponseStr);
                            }
                        }

                        // Logged even when transferStatusRes is null, so the log then holds
                        // "null".
                        ExternalResponse = JsonConvert.SerializeObject(transferStatusRes);

                        //transaction not settled yet, let's wait for the next retry
                        if (externalResponse == null || transferStatusExternalRes == null || transferStatusExternalRes.ResponseStr == null || transferStatusExternalRes.ResponseCode != HttpStatusCode.OK || transferStatusRes == null || transferStatusRes.status != "SUCCESSFUL")
                        {
                            // IsProcessing is cleared on both outcomes below; ResponseStr keeps
                            // the raw body, or null when no reply object came back.
                            callbackInProgress.IsProcessing = false;
                            callbackInProgress.ResponseStr = transferStatusExternalRes?.ResponseStr;

                            // An HTTP 500, 400 or 404, or a parsed status of FAILED or REJECTED,
                            // ends the callback as failed; any other case, such as a null reply or
                            // a 200 with some other status, stays pending for another retry.
                            if (transferStatusExternalRes != null && (transferStatusExternalRes.ResponseCode == HttpStatusCode.InternalServerError || transferStatusExternalRes.ResponseCode == HttpStatusCode.BadRequest || transferStatusExternalRes.ResponseCode == HttpStatusCode.NotFound || transferStatusRes?.status == "FAILED" || transferStatusRes?.status == "REJECTED"))
                            {

                                callbackInProgress.CallBackStatus = (int)MomoPayCallBackStatus.Failed;
                                MomoPayCallBackRequestDBHelper.SaveMomoPayCallBackRequest(callbackInProgress);
                                // Removing the reference from PendingRequests drops it from
                                // in-memory tracking, so it is not retried.
                                MoMoPayCallBackManager.PendingRequests.TryRemove(requestParameter.ReferenceId, out _);
                            }
                            else
                            {
                                callbackInProgress.CallBackStatus = (int)MomoPayCallBackStatus.Pending;
                                MomoPayCallBackRequestDBHelper.SaveMomoPayCallBackRequest(callbackInProgress);

                                // Requeues the same reference with the CheckTransferLogisticStatus
                                // call type so this operation runs again later.
                                MoMoPayCallBackManager.ToReRunAgain(requestParameter.ReferenceId, (int)PBL.Flows.ProcessingFlows.CalllTypesENUM.CheckTransferLogisticStatus);
                            }
                            InternalResponse = JsonConvert.SerializeObject(response);
                            SaveCommunicationLogsAndExceptionLogs(FillCommunicationLogObj(requestParameter), out currCommunicationLogId);
                            return response;
                        }

                        // From here the transfer was reported SUCCESSFUL; if this lookup returns
                        // null, the next line throws and the catch block logs and rethrows.
                        var logisticRecord = MomoPaySettelmentAfterDeliveryDbHelper.GetByTxnIdAndMerchantRefId(requestParameter.TransactionId, requestParameter.MerchantRefId);
                        logisticRecord.IsSettled = true;
                        MomoPaySettelmentAfterDeliveryDbHelper.SaveMomoPaySettelmentAfterDelivery(logisticRecord);

                        // A record linked to this delivery through its original id also gets its
                        // transfer-status row marked settled.
                        var linkedTransaction = MomoPaySettelmentAfterDeliveryDbHelper.GetSubMerchantDataByDeliveryOriginalId(null, null, logisticRecord.Id);
                        if (linkedTransaction != null)
                        {
                            var linkedTransferStatus = MomoPayTransferAfterDeliveryStatusDbHelper.GetByTxnId(linkedTransaction.TransactionId);
                            linkedTransferStatus.IsSettled = true;
                            MomoPayTransferAfterDeliveryStatusDbHelper.SaveMomoPayTransfetAfterDeliveryStatus(linkedTransferStatus);
                        }

                        //update AMS merchant txn
                        var amsTx = AMSTransactionsDBHelper.GetAMSTransactionByTxnId(logisticRecord.TransactionId.GetValueOrDefault());
                        // When the AMS row is already settled, the callback is completed without
                        // another refund row, so a repeated successful check does not post the
                        // refund twice.
                        if (amsTx.IsSettled)
                        {
                            callbackInProgress.CallBackStatus = (int)MomoPayCallBackStatus.Completed;
                            callbackInProgress.ResponseStr = transferStatusExternalRes.ResponseStr;
                            callbackInProgress.TransactionId = requestParameter.TransactionId;
                            callbackInProgress.IsProcessing = false;
                            MomoPayCallBackRequestDBHelper.SaveMomoPayCallBackRequest(callbackInProgress);
                            MoMoPayCallBackManager.PendingRequests.TryRemove(requestParameter.ReferenceId, out _);

                            InternalResponse = JsonConvert.SerializeObject(response);
                            SaveCommunicationLogsAndExceptionLogs(FillCommunicationLogObj(requestParameter), out currCommunicationLogId);
                            return response;
                        }

                        amsTx.IsSettled = true;
                        AMSTransactionsDBHelper.SaveAMSTransaction(amsTx);

                        //new AMS Transaction
                        AMSTransactions amsTransactions = new AMSTransactions();
                        amsTransactions.TxnId = amsTx.TxnId;
                        amsTransactions.TransactionTypeId = (int)TransactionPaymentType.Refund;
                        // The logistics amount is turned into a string, parsed back and negated;
                        // for example 150.5 becomes -150.5, and a null amount becomes 0.
                        amsTransactions.Amount = decimal.Parse(requestParameter.TransactionLogisticAmount.GetValueOrDefault().ToString()) * -1;
                        amsTransactions.CRDRType = decimal.Zero;
                        amsTransactions.MDRCalcValue = decimal.Zero;
                        amsTransactions.ConvFees = decimal.Zero;
                        amsTransactions.Tips = decimal.Zero;
                        amsTransactions.AcqFees = decimal.Zero;
                        amsTransactions.NetAmount = decimal.Parse(requestParameter.TransactionLogisticAmount.GetValueOrDefault().ToString()) * -1;
                        amsTransactions.CreateDateTime = DateTime.Now;
                        amsTransactions.UpdateDateTime = DateTime.Now;
                        amsTransactions.ConsumerAmount = decimal.Zero;
                        amsTransactions.MerchantRefID = amsTx.MerchantRefID;
                        amsTransactions.IsSettled = true;
                        amsTransactions.IsWithdrawal = true;
                        amsTransactions.IsSuspect = false;
                        // The financial transaction id from the successful reply becomes the
                        // refund row's external reference.
                        amsTransactions.ExternalReferenceId = transferStatusRes?.financialTransactionId;

                        var amtTxnId = AMSTransactionsDBHelper.SaveAMSTransaction(amsTransactions);

                        //check if all submerchants transactions in this multi submerchants txn are already settled
                        var allMasterTxnSubMerchantsTxns = MomoPaySettelmentAfterDeliveryDbHelper.GetAllMasterTransactionSubMerchantsData(logisticRecord.MasterTransactionId)
                                                                      .Where(x => !x.IsRefund);

                        // The master-level record is the one in the same master transaction that
                        // carries a CommissionOriginalId.
                        var momoPaySettelmentAfterDeliveryMasterTxn = allMasterTxnSubMerchantsTxns.FirstOrDefault(x => x.CommissionOriginalId.HasValue && x.MasterTransactionId == logisticRecord.MasterTransactionId);

                        if (momoPaySettelmentAfterDeliveryMasterTxn != null)
                        {
                            var bankCommissionMerch = MerchantDBHelper.GetBankCommissionMerchant(host.BankId.GetValueOrDefault());
                            var trnsfrMomopayAcc = MomoPayAccountDbHelper.GetMomoPayAccount(bankCommissionMerch.MomoPayAccountId.GetValueOrDefault());
                            // When the bank commission merchant's MoMoPay account does not allow
                            // commission transfers, the commission record is dropped from the set,
                            // so its unsettled state cannot hold back the master settlement.
                            if (!trnsfrMomopayAcc.AllowTransferCommissionAmount)
                            {
                                allMasterTxnSubMerchantsTxns = allMasterTxnSubMerchantsTxns.Where(x => x.Id != (long)momoPaySettelmentAfterDeliveryMasterTxn.CommissionOriginalId);
                            }
                        }

                        // True when no remaining non-refund record is unsettled; an empty set also
                        // counts as settled.
                        var allMasterTxnSubMerchantsTxnsSettled = !allMasterTxnSubMerchantsTxns.Any(x => !x.IsSettled);

                        //update master amstransactions txn
                        var masterTxnAms = AMSTransactionsDBHelper.GetAMSTransactionByTxnId(logisticRecord.MasterTransactionId);
                        // The master refund is written once, only when all counted records are
                        // settled and the master AMS row is not yet settled.
                        if (allMasterTxnSubMerchantsTxnsSettled && !masterTxnAms.IsSettled)
                        {
                            masterTxnAms.IsSettled = true;
                            AMSTransactionsDBHelper.SaveAMSTransaction(masterTxnAms);

                            AMSTransactions amsMasterTransactions = new AMSTransactions();
                            amsMasterTransactions.TxnId = logisticRecord.MasterTransactionId;
                            amsMasterTransactions.TransactionTypeId = (int)TransactionPaymentType.Refund;
                            // Amount and NetAmount of the master row are both negated; for example
                            // 300 and 295 become -300 and -295.
                            amsMasterTransactions.Amount = masterTxnAms.Amount * -1;
                            amsMasterTransactions.CRDRType = decimal.Zero;
                            amsMasterTransactions.MDRCalcValue = decimal.Zero;
                            amsMasterTransactions.ConvFees = decimal.Zero;
                            amsMasterTransactions.Tips = decimal.Zero;
                            amsMasterTransactions.AcqFees = decimal.Zero;
                            amsMasterTransactions.NetAmount = masterTxnAms.NetAmount * -1;
                            amsMasterTransactions.CreateDateTime = DateTime.Now;
                            amsMasterTransactions.UpdateDateTime = DateTime.Now;
                            amsMasterTransactions.ConsumerAmount = decimal.Zero;
                            amsMasterTransactions.MerchantRefID = masterTxnAms?.MerchantRefID;
                            amsMasterTransactions.IsSettled = true;
                            amsMasterTransactions.IsWithdrawal = true;
                            amsMasterTransactions.IsSuspect = false;

                            var amsMasterTxnID = AMSTransactionsDBHelper.SaveAMSTransaction(amsMasterTransactions);
                        }



                        // Completing the callback and removing it from PendingRequests ends the
                        // retries for this reference.
                        callbackInProgress.CallBackStatus = (int)MomoPayCallBackStatus.Completed;
                        callbackInProgress.ResponseStr = transferStatusExternalRes.ResponseStr;
                        callbackInProgress.TransactionId = requestParameter.TransactionId;
                        callbackInProgress.IsProcessing = false;
                        MomoPayCallBackRequestDBHelper.SaveMomoPayCallBackRequest(callbackInProgress);
                        MoMoPayCallBackManager.PendingRequests.TryRemove(requestParameter.ReferenceId, out _);

                        InternalResponse = JsonConvert.SerializeObject(response);
                        SaveCommunicationLogsAndExceptionLogs(FillCommunicationLogObj(requestParameter), out currCommunicationLogId);
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception itself is serialized as the internal response and logged with its
                // details before being rethrown to the caller.
                InternalResponse = JsonConvert.SerializeObject(ex);
                ListExceptionDetails.Add(new ExceptionDetails(ex, null));
                SaveCommunicationLogsAndExceptionLogs(FillCommunicationLogObj(requestParameter), out currCommunicationLogId);
                throw;
            }

            // Reached with the unfilled response when the callback is not a pending logistics
            // check or no host matches.
            return response;
        }

        /// <summary>
        /// Builds the log entry from the request; the terminal is the merchant's default one, and
        /// TerminalNodeId is null when none is found.
        /// </summary>
        public override CommunicationLog FillCommunicationLogObj(T request)
        {
            Terminal terminal = TerminalDBHelper.GetOneDefaultTerminalByMerchantRefId(request.MerchantRefId);

            return new CommunicationLog()
            {
                TransactionLogId = request.TransactionId,
                TerminalNodeId = terminal?.NodeId,
                MerchantRefId = request.MerchantRefId,
                
                RequestDateTime = DateTime.Now.ToString(),
            };
        }
    }
}
