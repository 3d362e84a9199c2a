/*
 * Checks the status of a pending commission transfer-to-bank with the external host and records
 * the outcome. The callback request is loaded by reference id. Only a TransferToBankCommission
 * request that is still WaitingResponse goes on to host lookup and a status-check call. A
 * SUCCESSFUL status settles the auto-settlement and AMS transactions, adds a negated withdrawal
 * entry, marks the callback Successful and removes it from the pending map. Definite failures mark
 * it Failed and remove it, while other outcomes keep it waiting and schedule a rerun. Every exit
 * writes communication logs first.
 */
using System;
using System.Linq;
using Common.Constants;
using Common.DbPropertyLayer;
using Common.Exceptions;
using Common.Message.Framework.core;
using Common.Message.MoMoPayManagement;
using Framework.Definitions;
using Framework.Manager;
using Newtonsoft.Json;
using PBL.HostsCommunicatorEngine;
using PBL.Utilities;
using Common.Message.IntegrationMessages.MOMOPay;
using System.Net;
using Common.Message.IntegrationMessages;
using Framework.Core;
using PBL.DBHelper;
namespace Framework.core
{
    /// <summary>
    /// Non-generic entry point that fixes the operation to the auto-settlement commission status
    /// request and response types.
    /// </summary>
    public class CheckTransferAutoSettleCommission : CheckTransferAutoSettleCommission<CheckTransferAutoSettlementCommissionStatusReq, CheckTransferAutoSettlementCommissionStatusRes>
    {
        public CheckTransferAutoSettleCommission()
        { }
    }

    public class CheckTransferAutoSettleCommission<T, R> : PBLOperationBase<T, R> where T : CheckTransferAutoSettlementCommissionStatusReq, new()
                                                      where R : CheckTransferAutoSettlementCommissionStatusRes, new()
    {
        /// <summary>
        /// Receives the id returned each time the communication log is saved; this class writes it
        /// but never reads it.
        /// </summary>
        long currCommunicationLogId = 0;
        public CheckTransferAutoSettleCommission()
        { }
        public override R ExecuteOperation(T requestParameter)
        {
            // No fields of the response are set here, so callers get an empty R on every path. The
            // outcome shows only in the saved callback request and transactions.
            var res = new R();
            try
            {
                InternalRequest = JsonConvert.SerializeObject(requestParameter);
                // A missing record, another callback type or any other status skips all host work
                // and falls through to logging an empty response.
                var callBackRequest = MomoPayCallBackRequestDBHelper.GetMomoPayCallBackRequest(requestParameter.ReferenceId);
                if(callBackRequest != null && callBackRequest.CallBackType==(int)MomoPayCallBackRequestTypes.TransferToBankCommission && callBackRequest.CallBackStatus== (int)MomoPayCallBackRequestStatuses.WaitingResponse)
                {
                    // The host is matched on the HostRefId stored with the callback. With no match
                    // nothing is sent and the stored request is left unchanged.
                    var host = MWServer.Instance.HostsFactory.HostsList.FirstOrDefault(x => x.HostRefId == callBackRequest.HostRefId);
                    if (host!=null)
                    {
                        MessageFormatId = (int)host.MessageFormat;
                        MessageTypeId = host.MessageType;
                        // The message body passed to SendMessage is null. The status query is
                        // carried entirely by this configuration, which names the check-transfer
                        // transaction type and the reference id as a string.
                        MOMOPayConfigurations momoAdditionalConfig = new MOMOPayConfigurations() { TransactionType = Common.Constants.MOMOPayConstants.MOMOPayTransactionType.CheckTransferToBankStatusRequest, RequestReferenceId = requestParameter.ReferenceId.ToString() };
                        ExternalRequest = JsonConvert.SerializeObject(momoAdditionalConfig);
                        var externalResponse = host.SendMessage(null, momoAdditionalConfig);

                        MOMOPayExternalRes transferStatusExternalRes = null;
                        GetTransferStatusRes getTransferStatusRes = null;
                        if (externalResponse != null)
                        {
                            transferStatusExternalRes = (MOMOPayExternalRes)externalResponse;
                            if (transferStatusExternalRes != null && !String.IsNullOrWhiteSpace(transferStatusExternalRes.ResponseStr))
                            {
                                getTransferStatusRes = JsonConvert.DeserializeObject<GetTransferStatusRes>(transferStatusExternalRes.ResponseStr);
                            }
                        }
                        ExternalResponse = JsonConvert.SerializeObject(getTransferStatusRes);
                        // Success needs a response, HTTP 200, a body that parsed, and a status of
                        // exactly SUCCESSFUL. For example, HTTP 200 with status PENDING takes this
                        // non-success branch.
                        if (externalResponse == null || transferStatusExternalRes == null || transferStatusExternalRes.ResponseStr == null || transferStatusExternalRes.ResponseCode != System.Net.HttpStatusCode.OK || getTransferStatusRes == null || getTransferStatusRes.status != "SUCCESSFUL")
                        {
                            callBackRequest.ResponseStr = transferStatusExternalRes?.ResponseStr;
                            callBackRequest.IsProcessing = false;
                            // Treated as final: HTTP 500, 400 or 404, or a parsed status of FAILED
                            // or REJECTED. Anything else, such as a null response or HTTP 200 with
                            // PENDING, is retried.
                            if ((transferStatusExternalRes != null && (transferStatusExternalRes.ResponseCode == System.Net.HttpStatusCode.InternalServerError || transferStatusExternalRes.ResponseCode == System.Net.HttpStatusCode.BadRequest || transferStatusExternalRes.ResponseCode == System.Net.HttpStatusCode.NotFound)) || (getTransferStatusRes != null && (getTransferStatusRes.status == "FAILED" || getTransferStatusRes.status == "REJECTED")))
                            {
                                callBackRequest.CallBackStatus = (int)MomoPayCallBackRequestStatuses.Failed;
                                MomoPayCallBackRequestDBHelper.SaveMomoPayCallBackRequest(callBackRequest);
                                // Removing the reference id stops it being tracked as pending. The
                                // removed entry is discarded.
                                MoMoPayCallBackManager.PendingRequests.TryRemove(requestParameter.ReferenceId, out PendingRequest p);
                            }
                            else
                            {
                                callBackRequest.CallBackStatus = (int)MomoPayCallBackRequestStatuses.WaitingResponse;
                                MomoPayCallBackRequestDBHelper.SaveMomoPayCallBackRequest(callBackRequest);

                                // Status stays WaitingResponse, and the reference id is handed
                                // with the check-transfer type to ToReRunAgain for another
                                // attempt.
                                MoMoPayCallBackManager.ToReRunAgain(requestParameter.ReferenceId, (int)MOMOPayConstants.MOMOPayTransactionType.CheckTransferToBankStatusRequest);
                            }

                            // The failure and retry paths log and return here, so the success-path
                            // logging below is not repeated.
                            InternalResponse = JsonConvert.SerializeObject(res);
                            SaveCommunicationLogsAndExceptionLogs(FillCommunicationLogObj(requestParameter), out currCommunicationLogId);
                            return res;
                        }
                        else
                        {
                            // Takes the first auto-settlement row due at the current time for this
                            // transaction id.
                            var autoSettlementTransaction = MomoPayAutoSettelmentTransactionsDbHelper.GetDueDateTransactions(DateTime.Now, requestParameter.TransactionId).FirstOrDefault();
                            autoSettlementTransaction.IsSettled = true;
                            MomoPayAutoSettelmentTransactionsDbHelper.SaveAutoSettelmentTransactions(autoSettlementTransaction);

                            var amsTransaction = AMSTransactionsDBHelper.GetAMSTransactionByTxnId(requestParameter.TransactionId);
                            amsTransaction.IsSettled = true;
                            AMSTransactionsDBHelper.SaveAMSTransaction(amsTransaction);

                            // Adds a reversing AMS entry: amount and net amount are negated, so an
                            // original 500 becomes -500. Fees and consumer amount are zeroed, the
                            // entry is flagged settled and withdrawal, and the host's financial
                            // transaction id is stored as its external reference.
                            AMSTransactionsDBHelper.SaveAMSTransaction(new AMSTransactions { TxnId = amsTransaction.TxnId, TransactionTypeId = (int)MOMOPayConstants.MOMOPayCallBackMethods.TransferToBankCommission, Amount = amsTransaction.Amount * -1, CRDRType = 0, MDRCalcValue = 0, ConvFees = 0, Tips = 0, AcqFees = 0, NetAmount = amsTransaction.NetAmount * -1, CreateDateTime = DateTime.Now, UpdateDateTime = DateTime.Now, ConsumerAmount = 0, MerchantRefID = amsTransaction.MerchantRefID, IsSettled = true, IsWithdrawal = true, IsSuspect = false, ExternalReferenceId = getTransferStatusRes?.financialTransactionId });
                            callBackRequest.CallBackStatus = (int)MomoPayCallBackRequestStatuses.Successful;
                            callBackRequest.ResponseStr = transferStatusExternalRes?.ResponseStr;
                            // Links the callback record to the transaction id that was just
                            // settled.
                            callBackRequest.TransactionId = requestParameter.TransactionId;
                            callBackRequest.IsProcessing = false;
                            MomoPayCallBackRequestDBHelper.SaveMomoPayCallBackRequest(callBackRequest);
                            MoMoPayCallBackManager.PendingRequests.TryRemove(requestParameter.ReferenceId, out PendingRequest p);
                        }
                    }
                }
                // Reached after success, and when the type, status or host checks skipped the
                // work.
                InternalResponse = JsonConvert.SerializeObject(res);
                SaveCommunicationLogsAndExceptionLogs(FillCommunicationLogObj(requestParameter), out currCommunicationLogId);
                return res;
            }
            catch (Exception ex)
            {
                InternalResponse = JsonConvert.SerializeObject(res);
                // The exception is recorded so it is saved with the communication log, then
                // rethrown with its original stack.
                ListExceptionDetails.Add(new ExceptionDetails(ex));
                SaveCommunicationLogsAndExceptionLogs(FillCommunicationLogObj(requestParameter), out currCommunicationLogId);
                throw;
            }
        }
    }
}
