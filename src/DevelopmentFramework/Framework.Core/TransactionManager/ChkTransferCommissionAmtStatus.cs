/*
 * Asks a host for the status of a transfer tied to a pending callback request. When the host
 * reports success, it marks the related settlement records and ledger rows as settled.
 * ExecuteOperation loads the callback by ReferenceId, picks the registered host whose HostRefId
 * matches, sends a GetTransferStatus request and parses the reply. A reply that is not a success
 * either fails the callback for good or keeps it pending for a rerun. A success settles the
 * commission record, any linked unsettled sub-merchant transfer and the transaction's ledger row,
 * plus the master transaction's row once every non-refund sub-merchant row is settled. Each exit
 * writes a communication log, and exceptions are logged and then rethrown.
 */
namespace Framework.Core
{
    using Common.DbPropertyLayer;
    using Common.Message.MoMoPayManagement;
    using Newtonsoft.Json;
    using PBL.DBHelper;
    using PBL.HostsCommunicatorEngine;
    using PBL.Utilities;
    using System;
    using System.Linq;
    using System.Net;
    using MOMOPay = Common.Message.IntegrationMessages.MOMOPay;

    /// <summary>
    /// T and R must have parameterless constructors because the response is created with new R().
    /// </summary>
    public class ChkTransferCommissionAmtStatus<T, R> : PBLOperationBase<T, R>
        where T : MomoPayCheckTransferCommissionAmountStatusReq, new()
        where R : MomoPayCheckTransferCommissionAmountStatusRes, new()
    {
        /// <summary>
        /// Only ever used as the out target of SaveCommunicationLogsAndExceptionLogs, so it holds
        /// the id of the most recent log write.
        /// </summary>
        private long currCommunicationLogId = 0;
        
        public override R ExecuteOperation(T requestParameter)
        {
            // No member of this instance is set anywhere below, so every path serializes and
            // returns it as freshly constructed.
            var response = new R();
            try
            {
                // The request is serialized before any lookup, so it is recorded even when the
                // callback is missing or an exception is thrown.
                InternalRequest = JsonConvert.SerializeObject(requestParameter);
                // Work goes on only for a callback of the commission-status type that is still
                // Pending. A missing, completed, failed or differently typed callback skips to the
                // final logging and returns the empty response.
                var callBackRequest = MomoPayCallBackRequestDBHelper.GetMomoPayCallBackRequest(requestParameter.ReferenceId);
                if (callBackRequest != null 
                    && callBackRequest.CallBackType == (int)MomoPayCallBackTypes.TransferCommissionAmountStatus 
                    && callBackRequest.CallBackStatus == (int)MomoPayCallbackStatues.Pending)
                {
                    // Takes the first registered host whose HostRefId equals the one stored on the
                    // callback. With no match nothing is sent, and the method only logs and
                    // returns.
                    var hostCommunicator = MWServer.Instance.HostsFactory.HostsList.FirstOrDefault(x => x.HostRefId == callBackRequest.HostRefId);
                    if (hostCommunicator != null)
                    {
                        this.MessageFormatId = (int)hostCommunicator.MessageFormat;
                        this.MessageTypeId = hostCommunicator.MessageType;

                        var additionalProperties = new MOMOPayConfigurations
                        {
                            TransactionType = Common.Constants.MOMOPayConstants.MOMOPayTransactionType.GetTransferStatus,
                            RequestReferenceId = requestParameter.ReferenceId.ToString()
                        };
                        // SendMessage gets null as its message and this configuration object as
                        // its extra properties, so the configuration is what gets recorded as the
                        // external request.
                        this.ExternalRequest = JsonConvert.SerializeObject(additionalProperties);
                        // The explicit cast throws InvalidCastException if the host returns some
                        // other type, and the catch block logs and rethrows it.
                        var transferStatusExternalRes = (MOMOPay.MOMOPayExternalRes)hostCommunicator.SendMessage(null, additionalProperties);

                        MOMOPay.GetTransferStatusRes transferStatusRes = null;
                        if (transferStatusExternalRes != null)
                        {
                            if (transferStatusExternalRes != null && !string.IsNullOrWhiteSpace(transferStatusExternalRes.ResponseStr))
                            {
                                // Parsing happens only for a non-blank body. Malformed JSON throws
                                // from DeserializeObject into the catch block.
                                transferStatusRes = JsonConvert.DeserializeObject<MOMOPay.GetTransferStatusRes>(transferStatusExternalRes.ResponseStr);
                            }
                        }
                        // When no body was parsed, Json.NET serializes the null reference as the
                        // text null.
                        this.ExternalResponse = JsonConvert.SerializeObject(transferStatusRes);
                        // Anything short of HTTP 200 with a parsed body whose status is SUCCESSFUL
                        // takes this branch. For example, a 200 reply whose status is PENDING
                        // lands here.
                        if (transferStatusExternalRes == null || transferStatusExternalRes.ResponseStr == null || transferStatusExternalRes.ResponseCode != HttpStatusCode.OK || transferStatusRes == null || transferStatusRes.status != "SUCCESSFUL")
                        {
                            // IsProcessing is cleared and the raw body is kept (null when the host
                            // returned nothing) before the outcome is decided.
                            callBackRequest.IsProcessing = false;
                            callBackRequest.ResponseStr = transferStatusExternalRes?.ResponseStr;
                            // Status 500, 400 or 404, or a parsed status of FAILED or REJECTED, is
                            // treated as final. A null host reply, any other code such as 503, or
                            // a status such as PENDING goes to the retry branch.
                            if (transferStatusExternalRes != null && (transferStatusExternalRes.ResponseCode == HttpStatusCode.InternalServerError
                                || transferStatusExternalRes.ResponseCode == HttpStatusCode.BadRequest
                                || transferStatusExternalRes.ResponseCode == HttpStatusCode.NotFound
                                || transferStatusRes?.status == "FAILED" || transferStatusRes?.status == "REJECTED"))
                            {
                                // Final failure: the callback is saved as Failed and removed from
                                // the in-memory PendingRequests map, so it is not polled again.
                                callBackRequest.CallBackStatus = (int)MomoPayCallbackStatues.Failed;
                                MomoPayCallBackRequestDBHelper.SaveMomoPayCallBackRequest(callBackRequest);
                                MoMoPayCallBackManager.PendingRequests.TryRemove(requestParameter.ReferenceId, out PendingRequest removed);
                            }
                            else
                            {
                                // Retry: the callback stays Pending in the database and is handed
                                // to ToReRunAgain for another attempt.
                                callBackRequest.CallBackStatus = (int)MomoPayCallbackStatues.Pending;
                                MomoPayCallBackRequestDBHelper.SaveMomoPayCallBackRequest(callBackRequest);
                                MoMoPayCallBackManager.ToReRunAgain(requestParameter.ReferenceId, (int)MomoPayCallBackTypes.TransferCommissionAmountStatus);
                            }
                            InternalResponse = JsonConvert.SerializeObject(response);
                            this.SaveCommunicationLogsAndExceptionLogs(this.FillCommunicationLogObj(requestParameter), out this.currCommunicationLogId);
                            return response;
                        }

                        // Success path: the settlement row for this transaction and merchant is
                        // marked settled before any ledger work.
                        var commissionRecord = MomoPaySettelmentAfterDeliveryDbHelper.GetByTxnIdAndMerchantRefId(requestParameter.TransactionId, requestParameter.MerchantRefId);
                        commissionRecord.IsSettled = true;
                        MomoPaySettelmentAfterDeliveryDbHelper.SaveMomoPaySettelmentAfterDelivery(commissionRecord);
                        // The commission record's Id is passed as the second argument. The linked
                        // row's transfer-status record is marked settled only when that row exists
                        // and is not yet settled.
                        var linkedTransaction = MomoPaySettelmentAfterDeliveryDbHelper.GetSubMerchantDataByDeliveryOriginalId(null, commissionRecord.Id, null);
                        if (linkedTransaction != null && linkedTransaction.IsSettled == false)
                        {
                            var linkedTransferStatus = MomoPayTransferAfterDeliveryStatusDbHelper.GetByTxnId(linkedTransaction.TransactionId);
                            linkedTransferStatus.IsSettled = true;
                            MomoPayTransferAfterDeliveryStatusDbHelper.SaveMomoPayTransfetAfterDeliveryStatus(linkedTransferStatus);
                        }

                        // A null TransactionId falls back to 0 for the ledger lookup.
                        var amsDetails = AMSTransactionsDBHelper.GetAMSTransactionByTxnId(commissionRecord.TransactionId ?? 0);

                        // If the ledger row is already settled, no reversing entry is written. The
                        // callback is completed, removed from PendingRequests and logged, and the
                        // method returns, so a repeated success does not post a second settlement
                        // entry.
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
                        // The original ledger row is flagged settled first. A new settled
                        // withdrawal row of type TransferDeliveryAmount_Settlement is then
                        // inserted with the negated Amount and NetAmount (for example 150.00
                        // becomes -150.00), carrying the host's financialTransactionId as its
                        // external reference.
                        amsDetails.IsSettled = true;
                        AMSTransactionsDBHelper.SaveAMSTransaction(amsDetails);
                        var paymentSettelmentAmsLogId = AMSTransactionsDBHelper.SaveAMSTransaction(new AMSTransactions
                        {
                            TxnId = amsDetails.TxnId,
                            TransactionTypeId = (int)HostTransactionTypes.TransferDeliveryAmount_Settlement,
                            Amount = amsDetails.Amount * -1,
                            CRDRType = 0,
                            MDRCalcValue = 0,
                            ConvFees = 0,
                            Tips = 0,
                            AcqFees = 0,
                            NetAmount = amsDetails.NetAmount * -1,
                            CreateDateTime = DateTime.Now,
                            UpdateDateTime = DateTime.Now,
                            ConsumerAmount = 0,
                            MerchantRefID = amsDetails.MerchantRefID,
                            IsSettled = true,
                            IsWithdrawal = true,
                            IsSuspect = false,
                            ExternalReferenceId = transferStatusRes?.financialTransactionId

                        });
                        // Only non-refund sub-merchant rows of the master transaction count. The
                        // master is complete when none of them is unsettled, which also holds when
                        // there are none.
                        var allMasterTransactionSubMerchants = MomoPaySettelmentAfterDeliveryDbHelper.GetAllMasterTransactionSubMerchantsData(commissionRecord.MasterTransactionId).Where(x => x.IsRefund == false);
                        var isMasterTxnNeedToBeCompleted = !allMasterTransactionSubMerchants.Any(x => x.IsSettled == false);
                        // The master ledger row gets its own negated settlement entry at most
                        // once, guarded by its IsSettled flag. Unlike the per-transaction entry,
                        // this one carries no external reference.
                        var amsMasterTxnDetail = AMSTransactionsDBHelper.GetAMSTransactionByTxnId(commissionRecord.MasterTransactionId);
                        if (isMasterTxnNeedToBeCompleted && amsMasterTxnDetail.IsSettled == false)
                        {
                            amsMasterTxnDetail.IsSettled = true;
                            amsMasterTxnDetail.UpdateDateTime = DateTime.Now;
                            AMSTransactionsDBHelper.SaveAMSTransaction(amsMasterTxnDetail);
                            var amsLogId = AMSTransactionsDBHelper.SaveAMSTransaction(new AMSTransactions
                            {
                                TxnId = commissionRecord.MasterTransactionId,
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

                        // Normal completion: the callback is saved as Completed with the host body
                        // and transaction id, then removed from PendingRequests.
                        callBackRequest.CallBackStatus = (int)MomoPayCallbackStatues.Completed;
                        callBackRequest.ResponseStr = transferStatusExternalRes.ResponseStr;
                        callBackRequest.TransactionId = requestParameter.TransactionId;
                        callBackRequest.IsProcessing = false;
                        MomoPayCallBackRequestDBHelper.SaveMomoPayCallBackRequest(callBackRequest);
                        MoMoPayCallBackManager.PendingRequests.TryRemove(requestParameter.ReferenceId, out PendingRequest removed2);
                    }
                }
                // Reached after a completed success, or when the callback or host did not qualify.
                // It logs and returns the empty response.
                InternalResponse = JsonConvert.SerializeObject(response);
                this.SaveCommunicationLogsAndExceptionLogs(this.FillCommunicationLogObj(requestParameter), out currCommunicationLogId);
                return response;
            }
            catch (Exception e)
            {
                // On any exception, the details are added to the communication log before
                // rethrowing, so the caller still sees the failure.
                InternalResponse = JsonConvert.SerializeObject(response);
                this.ListExceptionDetails.Add(new ExceptionDetails(e));
                this.SaveCommunicationLogsAndExceptionLogs(this.FillCommunicationLogObj(requestParameter), out currCommunicationLogId);
                throw;
            }
        }
    }
}
