/*
 * Confirms with a host whether a delivery-amount transfer for a pending callback succeeded and, on
 * success, settles the delivery records and ledger rows. The non-generic class fixes the request
 * and response types. The generic ExecuteOperation loads the callback, queries the host whose
 * HostRefId matches with a GetTransferStatus request, and sorts the reply into final failure,
 * retry or success. On success it settles the delivery row, the linked sub-merchant transfer and
 * the transaction's ledger row, adding a negated settlement entry sized from
 * TransactionDeliveryAmount. It settles the master transaction once its counted sub-merchant rows
 * are all settled. The overridden FillCommunicationLogObj builds the log record used on each
 * logging path.
 */
namespace Framework.Core
{
    using Common.DbPropertyLayer;
    using Common.Message.MoMoPayManagement;
    using Newtonsoft.Json;
    using PBL.DBHelper;
    using PBL.EntityDBHelper;
    using PBL.HostsCommunicatorEngine;
    using PBL.Utilities;
    using System;
    using System.Linq;
    using System.Net;
    using MOMOPay = Common.Message.IntegrationMessages.MOMOPay;

    /// <summary>
    /// Binds the generic operation to the delivery-amount status request and response types, adding
    /// no members of its own.
    /// </summary>
    public class ChkTransferDeliveryAmountStatus : ChkTransferDeliveryAmountStatus<MomoPayCheckTransferDeliveryAmountStatusReq, MomoPayCheckTransferDeliveryAmountStatusRes>
    {
    }

    public class ChkTransferDeliveryAmountStatus<T, R> : PBLOperationBase<T, R>
        where T : MomoPayCheckTransferDeliveryAmountStatusReq, new()
        where R : MomoPayCheckTransferDeliveryAmountStatusRes, new()
    {
        /// <summary>
        /// Receives the id written by each SaveCommunicationLogsAndExceptionLogs call below.
        /// </summary>
        public long currCommunicationLogId = 0;
        public override R ExecuteOperation(T requestParameter)
        {
            var response = new R();
            try
            {
                // Only a Pending callback of the delivery-amount type is processed. Otherwise
                // execution falls through to the final return with the empty response and writes
                // no communication log.
                var callBackRequest = MomoPayCallBackRequestDBHelper.GetMomoPayCallBackRequest(requestParameter.ReferenceId);
                if (callBackRequest != null && callBackRequest.CallBackType == (int)MomoPayCallBackTypes.TransferDeliveryAmountStatus && callBackRequest.CallBackStatus == (int)MomoPayCallbackStatues.Pending)
                {
                    // Serialized only after the callback qualifies, so InternalRequest stays unset
                    // for callbacks that are skipped.
                    InternalRequest = JsonConvert.SerializeObject(requestParameter);
                    // Takes the first registered host whose HostRefId matches the callback's.
                    // Without one, nothing is sent and the empty response is returned.
                    var hostCommunicator = MWServer.Instance.HostsFactory.HostsList.FirstOrDefault(x => x.HostRefId == callBackRequest.HostRefId);
                    if (hostCommunicator != null)
                    {
                        MOMOPayConfigurations additionalProperties = new MOMOPayConfigurations
                        {
                            TransactionType = Common.Constants.MOMOPayConstants.MOMOPayTransactionType.GetTransferStatus,
                            RequestReferenceId = requestParameter.ReferenceId.ToString()
                        };
                        // SendMessage receives null as its message and this configuration as its
                        // extra properties, so the configuration is recorded as the external
                        // request.
                        this.ExternalRequest = JsonConvert.SerializeObject(additionalProperties);
                        // The explicit cast throws InvalidCastException for any other returned
                        // type, and the catch block logs and rethrows it.
                        var transferStatusExternalRes = (MOMOPay.MOMOPayExternalRes)hostCommunicator.SendMessage(null, additionalProperties);

                        MOMOPay.GetTransferStatusRes transferStatusRes = null;
                        if (transferStatusExternalRes != null)
                        {
                            transferStatusRes = null;
                            if (transferStatusExternalRes != null && !string.IsNullOrWhiteSpace(transferStatusExternalRes.ResponseStr))
                            {
                                // Parsing is skipped for a blank body. Malformed JSON throws into
                                // the catch block.
                                transferStatusRes = JsonConvert.DeserializeObject<MOMOPay.GetTransferStatusRes>(transferStatusExternalRes.ResponseStr);
                            }
                        }
                        this.ExternalResponse = JsonConvert.SerializeObject(transferStatusRes);
                        // Anything other than HTTP 200 with a parsed body whose status is
                        // SUCCESSFUL is handled here. For example, a 200 reply with status PENDING
                        // lands in this branch.
                        if (transferStatusExternalRes == null || transferStatusExternalRes.ResponseStr == null || transferStatusExternalRes.ResponseCode != HttpStatusCode.OK || transferStatusRes == null || transferStatusRes.status != "SUCCESSFUL")
                        {
                            callBackRequest.IsProcessing = false;
                            callBackRequest.ResponseStr = transferStatusExternalRes?.ResponseStr;
                            // Status 500, 400 or 404, or a parsed status of FAILED or REJECTED,
                            // ends the callback. A null reply, any other code, or an in-progress
                            // status leads to a retry.
                            if (transferStatusExternalRes != null && (transferStatusExternalRes.ResponseCode == HttpStatusCode.InternalServerError
                                || transferStatusExternalRes.ResponseCode == HttpStatusCode.BadRequest
                                || transferStatusExternalRes.ResponseCode == HttpStatusCode.NotFound
                                || transferStatusRes?.status == "FAILED" || transferStatusRes?.status == "REJECTED"))
                            {
                                // The callback is saved as Failed and dropped from PendingRequests
                                // so it is not polled again.
                                callBackRequest.CallBackStatus = (int)MomoPayCallbackStatues.Failed;
                                MomoPayCallBackRequestDBHelper.SaveMomoPayCallBackRequest(callBackRequest);
                                MoMoPayCallBackManager.PendingRequests.TryRemove(requestParameter.ReferenceId, out PendingRequest removed);
                            }
                            else
                            {
                                // The callback stays Pending in the database and is queued again
                                // through ToReRunAgain with its ReferenceId.
                                callBackRequest.CallBackStatus = (int)MomoPayCallbackStatues.Pending;
                                MomoPayCallBackRequestDBHelper.SaveMomoPayCallBackRequest(callBackRequest);
                                MoMoPayCallBackManager.ToReRunAgain(requestParameter.ReferenceId, (int)MomoPayCallBackTypes.TransferCommissionAmountStatus);
                            }
                            InternalResponse = JsonConvert.SerializeObject(response);
                            this.SaveCommunicationLogsAndExceptionLogs(this.FillCommunicationLogObj(requestParameter), out this.currCommunicationLogId);
                            return response;
                        }
                        // Success path: the delivery row for this transaction and merchant is
                        // marked settled first.
                        var deliveryRecord = MomoPaySettelmentAfterDeliveryDbHelper.GetByTxnIdAndMerchantRefId(requestParameter.TransactionId, requestParameter.MerchantRefId);
                        deliveryRecord.IsSettled = true;
                        MomoPaySettelmentAfterDeliveryDbHelper.SaveMomoPaySettelmentAfterDelivery(deliveryRecord);
                        // The delivery record's Id is passed as the first argument. Here the
                        // linked row's transfer-status record is marked settled whenever the row
                        // exists, whatever that row's own IsSettled value is.
                        var linkedTransaction = MomoPaySettelmentAfterDeliveryDbHelper.GetSubMerchantDataByDeliveryOriginalId(deliveryRecord.Id, null, null);
                        if (linkedTransaction != null)
                        {
                            var linkedTransferStatus = MomoPayTransferAfterDeliveryStatusDbHelper.GetByTxnId(linkedTransaction.TransactionId);
                            linkedTransferStatus.IsSettled = true;
                            MomoPayTransferAfterDeliveryStatusDbHelper.SaveMomoPayTransfetAfterDeliveryStatus(linkedTransferStatus);
                        }
                        

                        // A null TransactionId falls back to 0 for the ledger lookup.
                        var amsDetails = AMSTransactionsDBHelper.GetAMSTransactionByTxnId(deliveryRecord.TransactionId ?? 0);
                        
                        // An already settled ledger row means the settlement entry was posted
                        // before. The callback is completed, removed, logged and returned without
                        // writing another entry.
                        if (amsDetails.IsSettled)
                        {
                            callBackRequest.CallBackStatus = (int)MomoPayCallbackStatues.Completed;
                            callBackRequest.ResponseStr = transferStatusExternalRes.ResponseStr;
                            callBackRequest.TransactionId = requestParameter.TransactionId;
                            callBackRequest.IsProcessing = false;
                            MomoPayCallBackRequestDBHelper.SaveMomoPayCallBackRequest(callBackRequest);
                            MoMoPayCallBackManager.PendingRequests.TryRemove(requestParameter.ReferenceId, out PendingRequest removedSettled);
                            InternalResponse = JsonConvert.SerializeObject(response);
                            this.SaveCommunicationLogsAndExceptionLogs(this.FillCommunicationLogObj(requestParameter), out currCommunicationLogId);
                            return response;
                        }
                        // After the original row is flagged settled, the new entry's Amount and
                        // NetAmount come from the request's TransactionDeliveryAmount, not from
                        // the ledger row. A missing value becomes 0. The value is converted to
                        // decimal through its string form and negated, so 250.5 yields -250.5.
                        amsDetails.IsSettled = true;
                        AMSTransactionsDBHelper.SaveAMSTransaction(amsDetails);
                        var paymentSettelmentAmsLogId = AMSTransactionsDBHelper.SaveAMSTransaction(new AMSTransactions
                        {
                            TxnId = amsDetails.TxnId,
                            TransactionTypeId = (int)HostTransactionTypes.TransferDeliveryAmount_Settlement,
                            Amount = decimal.Parse(requestParameter.TransactionDeliveryAmount.GetValueOrDefault().ToString()) * -1,
                            CRDRType = 0,
                            MDRCalcValue = 0,
                            ConvFees = 0,
                            Tips = 0,
                            AcqFees = 0,
                            NetAmount = decimal.Parse(requestParameter.TransactionDeliveryAmount.GetValueOrDefault().ToString()) * -1,
                            CreateDateTime = DateTime.Now,
                            UpdateDateTime = DateTime.Now,
                            ConsumerAmount = 0,
                            MerchantRefID = amsDetails.MerchantRefID,
                            IsSettled = true,
                            IsWithdrawal = true,
                            IsSuspect = false,
                            ExternalReferenceId = transferStatusRes?.financialTransactionId

                        });
                        
                        // Only non-refund sub-merchant rows of the master transaction are
                        // considered.
                        var allMasterTransactionSubMerchants = MomoPaySettelmentAfterDeliveryDbHelper.GetAllMasterTransactionSubMerchantsData(deliveryRecord.MasterTransactionId).Where(x => x.IsRefund == false);

                        // Finds a row of this master transaction that carries a
                        // CommissionOriginalId. If the bank's commission account does not allow
                        // commission transfers, the row that id points to is dropped. As a result,
                        // its unsettled state cannot hold back the master's completion.
                        var momoPaySettelmentAfterDeliveryMasterTxn = allMasterTransactionSubMerchants.FirstOrDefault(x => x.CommissionOriginalId != null && x.MasterTransactionId == deliveryRecord.MasterTransactionId);
                        if (momoPaySettelmentAfterDeliveryMasterTxn != null)
                        {
                            // A null BankId or MomoPayAccountId falls back to 0 for these lookups.
                            var bankCommission = MerchantDBHelper.GetBankCommissionMerchant(hostCommunicator.BankId ?? 0);
                            var momoPayAccount = MomoPayAccountDbHelper.GetMomoPayAccount(bankCommission.MomoPayAccountId ?? 0);
                            if (!momoPayAccount.AllowTransferCommissionAmount)
                            {
                                allMasterTransactionSubMerchants = allMasterTransactionSubMerchants.Where(x => x.Id != momoPaySettelmentAfterDeliveryMasterTxn.CommissionOriginalId);
                            }
                        }
                        // The master counts as complete when no remaining row is unsettled, which
                        // is also true when no rows remain.
                        var isMasterTxnNeedToBeCompleted = !allMasterTransactionSubMerchants.Any(x => x.IsSettled == false);
                        var amsMasterTxnDetail = AMSTransactionsDBHelper.GetAMSTransactionByTxnId(deliveryRecord.MasterTransactionId);
                        // The master ledger row is settled and given one negated settlement entry,
                        // guarded by its IsSettled flag so a later run does not repeat it.
                        if (isMasterTxnNeedToBeCompleted && amsMasterTxnDetail.IsSettled == false)
                        {
                            amsMasterTxnDetail.IsSettled = true;
                            AMSTransactionsDBHelper.SaveAMSTransaction(amsMasterTxnDetail);
                            var amsLogId = AMSTransactionsDBHelper.SaveAMSTransaction(new AMSTransactions
                            {
                                TxnId = deliveryRecord.MasterTransactionId,
                                TransactionTypeId = (int)HostTransactionTypes.TransferDeliveryAmount_Settlement,
                                Amount = amsMasterTxnDetail.Amount * -1,
                                CRDRType = 0,
                                MDRCalcValue = 0,
                                ConvFees = 0,
                                Tips = 0,
                                AcqFees = 0,
                                NetAmount = amsMasterTxnDetail.NetAmount * -1,
                                CreateDateTime = DateTime.Now,
                                UpdateDateTime = DateTime.Now,
                                ConsumerAmount = 0,
                                MerchantRefID = amsMasterTxnDetail?.MerchantRefID,
                                IsSettled = true,
                                IsWithdrawal = true,
                                IsSuspect = false
                            });
                        }

                        // The callback is saved as Completed with the host body and transaction
                        // id, then removed from PendingRequests.
                        callBackRequest.CallBackStatus = (int)MomoPayCallbackStatues.Completed;
                        callBackRequest.ResponseStr = transferStatusExternalRes.ResponseStr;
                        callBackRequest.TransactionId = requestParameter.TransactionId;
                        callBackRequest.IsProcessing = false;
                        MomoPayCallBackRequestDBHelper.SaveMomoPayCallBackRequest(callBackRequest);
                        MoMoPayCallBackManager.PendingRequests.TryRemove(requestParameter.ReferenceId, out PendingRequest removed2);
                        
                        // The success path logs inside the host block. The return below serves
                        // every path that did not return earlier.
                        InternalResponse = JsonConvert.SerializeObject(response);
                        this.SaveCommunicationLogsAndExceptionLogs(this.FillCommunicationLogObj(requestParameter), out currCommunicationLogId);

                    }
                }
                return response;
            }
            catch (Exception e)
            {
                // Here the exception itself, not the response, is serialized into InternalResponse
                // before it is logged and rethrown.
                InternalResponse = JsonConvert.SerializeObject(e);
                this.ListExceptionDetails.Add(new ExceptionDetails(e));
                this.SaveCommunicationLogsAndExceptionLogs(this.FillCommunicationLogObj(requestParameter), out currCommunicationLogId);
                throw;
            }
        }

        /// <summary>
        /// Builds the log record from the request: its transaction and merchant ids, the node of
        /// the merchant's default terminal (null when none is found), and the current local time as
        /// text.
        /// </summary>
        public override CommunicationLog FillCommunicationLogObj(T request)
        {
            var terminalByMerchantRefId = TerminalDBHelper.GetOneDefaultTerminalByMerchantRefId((decimal)request.MerchantRefId);
            return new CommunicationLog()
            {
                TransactionLogId = request.TransactionId,
                MerchantRefId = request.MerchantRefId,
                TerminalNodeId = terminalByMerchantRefId?.NodeId,
                RequestDateTime = DateTime.Now.ToString()
            };
        }
    }
}
