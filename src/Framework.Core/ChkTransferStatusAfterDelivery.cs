/*
 * Checks with the MoMo Pay host whether a transfer that settles a transaction after delivery has
 * completed, and on success settles the ledger and starts follow-on transfers. ExecuteOperation
 * loads the stored callback request for the ReferenceId and acts only on a ChkTransferStatus
 * request still in RequestSend. It then queries the host and does one of three things: marks the
 * callback failed, leaves it pending for a rerun, or settles the child settlement row, the AMS
 * transaction, the callback and the transfer status. On success it enqueues Hangfire jobs for
 * TransferDeliveryAmount, TransferLogisticFees and TransferCommissionAmount. Each job may send a
 * TransferMoney request for one linked settlement row, save a new RequestSend callback row and
 * register it in MoMoPayCallBackManager.PendingRequests for a later status check. Request and
 * response text is kept in inherited properties and written out through
 * SaveCommunicationLogsAndExceptionLogs.
 */
using Common.Constants;
using Common.DbPropertyLayer;
using Common.Exceptions;
using Common.Message.IntegrationMessages;
using Common.Message.IntegrationMessages.MOMOPay;
using Common.Message.MoMoPayManagement;
using Framework.Manager;
using Hangfire;
using Newtonsoft.Json;
using PBL.DBHelper;
using PBL.HostsCommunicatorEngine;
using PBL.Utilities;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;

namespace Framework.Core
{
    /// <summary>
    /// The generic parameters are constrained to the after-delivery check-and-settle request and
    /// response types, with new() so the operation can build an empty response itself.
    /// InternalRequest, ExternalRequest, MessageFormatId and ListExceptionDetails are inherited
    /// from PBLOperationBase and are filled here so the logging call can record them.
    /// </summary>
    public class ChkTransferStatusAfterDelivery<T, R> : PBLOperationBase<T, R>
        where T : MoMoPayCheckTransferStatusAndSettleTransactionAfterDeliveryReq, new()
        where R : MoMoPayCheckTransferStatusAndSettleTransactionAfterDeliveryRes, new()
    {
        #region Propertites

        /// <summary>
        /// Both overrides only forward to the base property, so reads and writes behave exactly as
        /// in PBLOperationBase.
        /// </summary>
        protected override string AdditionalExternalRequest { get => base.AdditionalExternalRequest; set => base.AdditionalExternalRequest = value; }
        protected override string AdditionalExternalResponse { get => base.AdditionalExternalResponse; set => base.AdditionalExternalResponse = value; }

        #endregion

        #region Operations

        /// <summary>
        /// Receives the out value of every SaveCommunicationLogsAndExceptionLogs call on this
        /// instance, so each log write overwrites the previous value.
        /// </summary>
        private long currCommunicationLog = 0;

        /// <summary>
        /// Returns a freshly built R on every path and never sets its fields; the outcome is held
        /// only in the database rows and the pending-request map. Exceptions are logged and then
        /// rethrown to the caller.
        /// </summary>
        public override R ExecuteOperation(T requestParameter)
        {
            // Kept empty; it is serialized into InternalResponse so each log entry has a response
            // body.
            R response = new R();

            try
            {
                // The request is serialized before any lookup, so a log written on a later failure
                // still holds the input.
                InternalRequest = JsonConvert.SerializeObject(requestParameter);
                // The callback row is found by ReferenceId, which is also the key removed from
                // PendingRequests further down.
                var callBackRequest = MomoPayCallBackRequestDBHelper.GetMomoPayCallBackRequest(requestParameter.ReferenceId);
                // A row that is missing, of another callback type, or no longer in RequestSend is
                // skipped and an empty response returns without a log. This makes a repeated run
                // for a reference that is already Failed or Successed a no-op.
                if (callBackRequest != null && callBackRequest.CallBackType == (int)MomoPayCallBackRequestEnum.ChkTransferStatus && callBackRequest.CallBackStatus == (int)MomoPayRequestStatus.RequestSend)
                {
                    // The host is matched by the HostRefId stored on the callback row. If no
                    // loaded host matches, nothing is sent and the method falls through to the
                    // final return.
                    var host = MWServer.Instance.HostsFactory.HostsList.FirstOrDefault(x => x.HostRefId == callBackRequest.HostRefId);

                    if (host != null)
                    {
                        // The host's message format and type are recorded so the communication log
                        // states which channel was used.
                        MessageFormatId = (int)host.MessageFormat;
                        MessageTypeId = host.MessageType;

                        // The status query is keyed by the callback's ReferenceId and uses the API
                        // user and password stored on that callback row, not values from the
                        // request.
                        MOMOPayConfigurations mOMOPayConfigurations = new MOMOPayConfigurations
                        {
                            TransactionType = MOMOPayConstants.MOMOPayTransactionType.ChkTransferStatus,
                            RequestReferenceId = requestParameter.ReferenceId.ToString(),
                            MomoPayApiUser = callBackRequest.MomoPayApiUser,
                            MomoPayApiPassword = callBackRequest.MomoPayApiPassword
                        };
                        // ExternalRequest for this call is the serialized configuration, because
                        // SendMessage receives no request body here.
                        ExternalRequest = JsonConvert.SerializeObject(mOMOPayConfigurations);

                        // The transfer status row is loaded before the host call, so the failure,
                        // retry and success branches can all update it.
                        var transfer = MomoPayTransferAfterDeliveryStatusDbHelper.GetByTxnId(requestParameter.TransactionId);

                        //External Request
                        var result = host.SendMessage(null, mOMOPayConfigurations);
                        // The response is serialized even when null, so the log shows that no
                        // answer came back.
                        ExternalResponse = JsonConvert.SerializeObject(result);
                        // These stay null when the host returns nothing or an empty or whitespace
                        // body. The condition below relies on that to choose between the failure
                        // and retry branches.
                        MOMOPayExternalRes transferStatusExternalRes = null;

                        GetTransferStatusRes getTransferStatusRes = null;
                        if (result != null)
                        {
                            // A result of any other type would raise InvalidCastException here,
                            // which the outer catch logs and rethrows.
                            transferStatusExternalRes = ((MOMOPayExternalRes)result);
                            if (transferStatusExternalRes != null && !string.IsNullOrWhiteSpace(transferStatusExternalRes.ResponseStr))
                            {
                                // The body is parsed only when it has text; a whitespace-only body
                                // leaves getTransferStatusRes null.
                                getTransferStatusRes = JsonConvert.DeserializeObject<GetTransferStatusRes>(transferStatusExternalRes.ResponseStr);
                            }
                        }

                        // Anything other than an HTTP 200 with a parsed body whose status is
                        // exactly "SUCCESSFUL" goes here. For example, a 200 with status "PENDING"
                        // enters this branch and then reaches the retry path, because neither the
                        // error codes nor FAILED/REJECTED match.
                        if (result == null || (transferStatusExternalRes != null && transferStatusExternalRes.ResponseStr == null) || (transferStatusExternalRes != null && (transferStatusExternalRes.ResponseCode != HttpStatusCode.OK || getTransferStatusRes is null || getTransferStatusRes.status != "SUCCESSFUL")))
                        {
                            // Cleared on both the failure and retry paths so the callback row is
                            // no longer marked as being processed.
                            callBackRequest.IsProcessing = false;

                            // Terminal failures are HTTP 400, 404 or 500, or a body status of
                            // FAILED or REJECTED. A null result leaves transferStatusExternalRes
                            // null and falls to the retry path instead.
                            if (transferStatusExternalRes is not null &&
                                (transferStatusExternalRes.ResponseCode == HttpStatusCode.BadRequest
                                || transferStatusExternalRes.ResponseCode == HttpStatusCode.NotFound
                                || transferStatusExternalRes.ResponseCode == HttpStatusCode.InternalServerError
                                || getTransferStatusRes?.status == "FAILED" || getTransferStatusRes?.status == "REJECTED"))
                            {
                                // The callback is closed as Failed and keeps the provider's body,
                                // which may be null.
                                callBackRequest.CallBackStatus = (int)MomoPayRequestStatus.Failed;
                                callBackRequest.ResponseStr = transferStatusExternalRes?.ResponseStr;
                                // The transfer starts as Faild here; the reason check below can
                                // move it back to Pending before it is saved.
                                transfer.Status = MomoPayTransferAfterDeliveryStatusEum.Faild;

                                // Removing the entry stops the callback manager from running this
                                // reference again; the removed value is not used.
                                MoMoPayCallBackManager.PendingRequests.TryRemove(requestParameter.ReferenceId, out PendingRequest d);

                                // The callback row is saved as Failed before the transfer status
                                // is decided, so it stays Failed even when the transfer is reset
                                // to Pending.
                                MomoPayCallBackRequestDBHelper.SaveMomoPayCallBackRequest(callBackRequest);
                                // HTTP 500 or status FAILED, combined with reason
                                // INTERNAL_PROCESSING_ERROR or NOT_ENOUGH_FUNDS, puts the transfer
                                // back to Pending. For example, FAILED with NOT_ENOUGH_FUNDS gives
                                // Pending, but REJECTED with NOT_ENOUGH_FUNDS stays Faild because
                                // REJECTED does not meet the first clause.
                                if ((transferStatusExternalRes.ResponseCode == HttpStatusCode.InternalServerError || getTransferStatusRes?.status == "FAILED") && (getTransferStatusRes?.reason == "INTERNAL_PROCESSING_ERROR" || getTransferStatusRes?.reason == "NOT_ENOUGH_FUNDS"))
                                {
                                    transfer.Status = MomoPayTransferAfterDeliveryStatusEum.Pending;
                                }
                                // Saves the transfer with whichever status the reason check left.
                                MomoPayTransferAfterDeliveryStatusDbHelper.SaveMomoPayTransfetAfterDeliveryStatus(transfer);
                            }
                            else
                            {
                                // On the retry path the callback stays in RequestSend with the
                                // latest body, so it still meets the guard at the top on the next
                                // run.
                                callBackRequest.CallBackStatus = (int)MomoPayRequestStatus.RequestSend;
                                callBackRequest.ResponseStr = transferStatusExternalRes?.ResponseStr;
                                MomoPayCallBackRequestDBHelper.SaveMomoPayCallBackRequest(callBackRequest);
                                // The reference is handed back to the callback manager with 1 for
                                // hosts flagged ManualCheckStatus and 10 otherwise.
                                MoMoPayCallBackManager.ToReRunAgain(requestParameter.ReferenceId, host.ManualCheckStatus ? 1 : 10);
                            }

                            // Both the failure and retry paths end here, with an empty response
                            // and one communication log.
                            InternalResponse = JsonConvert.SerializeObject(response);
                            SaveCommunicationLogsAndExceptionLogs(FillCommunicationLogObj(requestParameter), out currCommunicationLog);
                            return response;
                        }
                        // The success path first marks the child settlement row for this
                        // transaction and merchant as settled. This happens even when the AMS
                        // transaction below turns out to be settled already.
                        var childMerchantReq = MomoPaySettelmentAfterDeliveryDbHelper.GetByTxnIdAndMerchantRefId(requestParameter.TransactionId, requestParameter.MerchantRefId);
                        childMerchantReq.IsSettled = true;
                        MomoPaySettelmentAfterDeliveryDbHelper.SaveMomoPaySettelmentAfterDelivery(childMerchantReq);
                        // IsSettled on the AMS transaction is the guard that stops a second
                        // withdrawal entry from being written for the same transaction.
                        var amsTransaction = AMSTransactionsDBHelper.GetAMSTransactionByTxnId(requestParameter.TransactionId);
                        // When the AMS transaction is already settled, only the callback is closed
                        // and removed. The transfer status row is not updated and no follow-on
                        // jobs are enqueued.
                        if (amsTransaction.IsSettled)
                        {
                            callBackRequest.CallBackStatus = (int)MomoPayRequestStatus.Successed;
                            // The raw provider body is stored on the callback together with the
                            // transaction id it settled.
                            callBackRequest.ResponseStr = transferStatusExternalRes.ResponseStr;
                            callBackRequest.TransactionId = requestParameter.TransactionId;
                            callBackRequest.IsProcessing = false;
                            MomoPayCallBackRequestDBHelper.SaveMomoPayCallBackRequest(callBackRequest);
                            MoMoPayCallBackManager.PendingRequests.TryRemove(requestParameter.ReferenceId, out PendingRequest settled);
                            InternalResponse = JsonConvert.SerializeObject(response);
                            SaveCommunicationLogsAndExceptionLogs(FillCommunicationLogObj(requestParameter), out currCommunicationLog);
                            return response;
                        }
                        // The AMS transaction is marked settled and saved before the withdrawal
                        // entry is inserted, so a later run takes the already-settled path above.
                        amsTransaction.IsSettled = true;
                        AMSTransactionsDBHelper.SaveAMSTransaction(amsTransaction);

                        // The withdrawal entry negates both Amount and NetAmount of the settled
                        // transaction, zeroes the fee fields and links to the provider's
                        // financialTransactionId. For example, Amount 15000 and NetAmount 14500
                        // give entries of -15000 and -14500.
                        var AMSTransactions = new Common.DbPropertyLayer.AMSTransactions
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
                            MerchantRefID = amsTransaction?.MerchantRefID,
                            IsSettled = true,
                            IsWithdrawal = true,
                            IsSuspect = false,
                            ExternalReferenceId = getTransferStatusRes?.financialTransactionId
                        };

                        var AMSTransactionID = AMSTransactionsDBHelper.SaveAMSTransaction(AMSTransactions);

                        // The callback is closed as Successed with IsProcessing cleared, matching
                        // the already-settled path above.
                        callBackRequest.CallBackStatus = (int)MomoPayRequestStatus.Successed;
                        callBackRequest.ResponseStr = transferStatusExternalRes.ResponseStr;
                        callBackRequest.TransactionId = requestParameter.TransactionId;
                        callBackRequest.IsProcessing = false;

                        MomoPayCallBackRequestDBHelper.SaveMomoPayCallBackRequest(callBackRequest);

                        // The reference leaves the pending map so the manager stops checking it.
                        MoMoPayCallBackManager.PendingRequests.TryRemove(requestParameter.ReferenceId, out PendingRequest d2);

                        // A redirect is tried only when the request carries a callback URL that
                        // exactly equals the one stored on the callback row.
                        if (!string.IsNullOrWhiteSpace(requestParameter.CallBackURL) && requestParameter.CallBackURL == callBackRequest.CallBackURL)
                        {
                            try
                            {
                                // Any exception from the redirect, including one raised when there
                                // is no current HTTP context, is caught below and does not stop
                                // the settlement steps that follow.
                                System.Web.HttpContext.Current.Response.Redirect(requestParameter.CallBackURL);
                            }
                            catch (Exception ex)
                            {
                                // The redirect failure is logged at once. The normal log further
                                // down is also written, so this path produces two log entries.
                                ListExceptionDetails.Add(new ExceptionDetails(ex, null));
                                InternalResponse = JsonConvert.SerializeObject(response);
                                SaveCommunicationLogsAndExceptionLogs(FillCommunicationLogObj(requestParameter), out currCommunicationLog);
                            }
                        }

                        // The transfer is marked Successed only after the ledger and callback rows
                        // are saved.
                        transfer.Status = MomoPayTransferAfterDeliveryStatusEum.Successed;
                        MomoPayTransferAfterDeliveryStatusDbHelper.SaveMomoPayTransfetAfterDeliveryStatus(transfer);

                        // Captures the empty response for the success log written just below.
                        InternalResponse = JsonConvert.SerializeObject(response);
                        InternalResponse = JsonConvert.SerializeObject(response);
                        // The success log is written before the jobs are enqueued, so a failure
                        // while enqueuing adds a second log in the catch below.
                        SaveCommunicationLogsAndExceptionLogs(FillCommunicationLogObj(requestParameter), out currCommunicationLog);

                        try
                        {
                            // Hangfire stores the method and its argument values. The job
                            // therefore receives childMerchantReq as it is now, with IsSettled
                            // set, plus the host id and request amount, and it runs later on an
                            // instance Hangfire creates, not on this one.
                            BackgroundJob.Enqueue(() =>
                            TransferDeliveryAmount(childMerchantReq, host.HostID, requestParameter.TransactionAmount));

                            // The logistic fees job is queued only for a positive fee amount; zero
                            // or a negative amount skips it.
                            if (childMerchantReq.LogisticFeesAmount > 0)
                            {
                                BackgroundJob.Enqueue(() =>
                                TransferLogisticFees(childMerchantReq, host.HostID));
                            }

                            // The commission job depends on the bank commission merchant for the
                            // host's BankId (0 when BankId is null) and that merchant's MoMo Pay
                            // account.
                            var merchant = MerchantDBHelper.GetBankCommissionMerchant(host.BankId ?? 0);
                            var momoPayAccount = MomoPayAccountDbHelper.GetMomoPayAccount(merchant.MomoPayAccountId ?? 0);

                            // Only an account with AllowTransferCommissionAmount gets the
                            // commission job; the delivery job is already queued whatever this
                            // flag is.
                            if (momoPayAccount.AllowTransferCommissionAmount)
                            {
                                BackgroundJob.Enqueue(() =>
                                TransferCommissionAmount(childMerchantReq, host.HostID));
                            }
                        }
                        catch (Exception ex)
                        {
                            // Errors from enqueuing or from the merchant and account lookups are
                            // logged here and rethrown. The outer catch then logs again.
                            ListExceptionDetails.Add(new ExceptionDetails(ex, null));
                            InternalResponse = JsonConvert.SerializeObject(response);
                            SaveCommunicationLogsAndExceptionLogs(FillCommunicationLogObj(requestParameter), out currCommunicationLog);
                            throw;
                        }

                    }
                }
                // Reached when the callback row does not qualify or no host matches; the empty
                // response returns without a log.
                return response;
            }
            catch (Exception ex)
            {
                // Any exception in the operation is added to the exception list, written with a
                // communication log and rethrown to the caller.
                ListExceptionDetails.Add(new ExceptionDetails(ex, null));
                InternalResponse = JsonConvert.SerializeObject(response);
                SaveCommunicationLogsAndExceptionLogs(FillCommunicationLogObj(requestParameter), out currCommunicationLog);
                throw;
            }
        }


        /// <summary>
        /// Pays logistic fees for the settlement row referenced by LogisticFeesOriginalId. A
        /// zero-amount row is only marked settled and may close the master transaction in the
        /// ledger. A non-zero row that is neither settled nor refunded is paid as a TransferMoney
        /// of the linked transaction's full Amount and tracked with a Dispense callback. Exceptions
        /// are logged and not rethrown, so the Hangfire job completes without error either way.
        /// </summary>
        public void TransferLogisticFees(MomoPaySettelmentAfterDelivery childMerchantReq, int hostID)
        {
            // This placeholder gives the log a ServiceName when no row is loaded. Once the row is
            // read from the database, the log takes MerchantRefId, TransactionId and ServiceName
            // from that row instead.
            var subMerchantReq = new MomoPaySettelmentAfterDelivery
            {
                ServiceName = "TransferLogisticFees"
            };
            try
            {
                // With no LogisticFeesOriginalId nothing is sent, but the log after this block is
                // still written.
                if (childMerchantReq.LogisticFeesOriginalId != null)
                {
                    subMerchantReq = MomoPaySettelmentAfterDeliveryDbHelper.GetById((long)childMerchantReq.LogisticFeesOriginalId);
                    // The loaded settlement row becomes the request text for this job's log.
                    InternalRequest = JsonConvert.SerializeObject(subMerchantReq);
                    // A zero-amount row needs no money movement, so it is settled directly.
                    if (subMerchantReq?.Amount == 0)
                    {
                        subMerchantReq.IsSettled = true;
                        MomoPaySettelmentAfterDeliveryDbHelper.SaveMomoPaySettelmentAfterDelivery(subMerchantReq);

                        // True when no row for the master transaction, apart from refunded ones,
                        // is still unsettled. An empty list also gives true. For example, one
                        // settled row plus one unsettled refund row gives true.
                        var IsAllSubAndChildsTxnsAreSettle = !MomoPaySettelmentAfterDeliveryDbHelper.GetAllMasterTransactionSubMerchantsData(subMerchantReq.MasterTransactionId).Where(x => !x.IsRefund).Any(x => x.IsSettled == false);

                        if (IsAllSubAndChildsTxnsAreSettle)
                        {
                            var amsTransaction = AMSTransactionsDBHelper.GetAMSTransactionByTxnId(subMerchantReq.MasterTransactionId);
                            // The IsSettled guard stops a second withdrawal entry when another job
                            // closed the master transaction first.
                            if (!amsTransaction.IsSettled)
                            {
                                amsTransaction.IsSettled = true;
                                AMSTransactionsDBHelper.SaveAMSTransaction(amsTransaction);
                                // A settled withdrawal entry for the master transaction with zero
                                // fees and NetAmount negated; unlike ExecuteOperation it sets no
                                // ExternalReferenceId.
                                var braritoTransfer = new Common.DbPropertyLayer.AMSTransactions
                                {
                                    TxnId = amsTransaction.TxnId,
                                    TransactionTypeId = 999,
                                    Amount = amsTransaction.Amount,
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
                                    IsSuspect = false
                                };

                                var braritowithdrawalTransaction = AMSTransactionsDBHelper.SaveAMSTransaction(braritoTransfer);
                            }
                        }
                    }
                    else
                    {
                        // The two business exceptions below are caught by this method's own catch,
                        // so they appear only in the exception log and stop the transfer.
                        if (subMerchantReq.IsSettled == true)
                        {
                            throw new PBLBusinessException(MwServerConstants.TransactionAlreadySetteled);
                        }

                        if (subMerchantReq.IsRefund == true)
                        {
                            throw new PBLBusinessException(MwServerConstants.TransactionAlreadyRefunded);
                        }

                        // The host is matched by the HostID captured when the job was queued. If
                        // none is loaded, nothing is sent and only the log is written.
                        var host = MWServer.Instance
                                         ?.HostsFactory
                                         ?.HostsList
                                         ?.FirstOrDefault(x => x.HostID == hostID);
                        if (host != null)
                        {
                            // Payment requires a MoMo Pay merchant with a linked MoMo Pay account;
                            // otherwise the method skips to the log.
                            var existedMerchant = MerchantDBHelper.GetMerchant(subMerchantReq.MerchantRefId);
                            if (existedMerchant is not null && existedMerchant!.IsMoMoPay && existedMerchant.MomoPayAccountId is not null)
                            {
                                var existedMomoAccount = MomoPayAccountDbHelper.GetMomoPayAccount(existedMerchant.MomoPayAccountId.GetValueOrDefault());
                                // The account must allow logistic fees, and the settlement row
                                // must point to its own transaction, which is the one paid.
                                if (existedMomoAccount.IsLogisticFees && subMerchantReq.TransactionId is not null)
                                {
                                    // The paid amount comes from the row's own transaction, while
                                    // currency and reference details come from the master
                                    // transaction.
                                    var transaction = TransactionDBHelper.GetTransaction(subMerchantReq.TransactionId.GetValueOrDefault());

                                    var masterTransaction = TransactionDBHelper.GetTransaction(subMerchantReq.MasterTransactionId);
                                    // The decimal fraction comes from the master transaction's
                                    // currency; a null currency passes null.
                                    int decimalFraction = CurrencyManagement.GetDecimalFraction(masterTransaction.CurrencyId == null ? null : (int)masterTransaction.CurrencyId);
                                    // The transaction's stored Amount is converted with that
                                    // fraction into the value sent as the transfer amount.
                                    decimal afterConvertAmount = AmountConverter.ConvertFromPiaster(transaction.Amount, decimalFraction);
                                    // One new Guid serves as the provider reference, the callback
                                    // IdGuid and the pending-map key, which ties the later status
                                    // check to this transfer.
                                    var requestIdGuid = Guid.NewGuid();
                                    MOMOPayConfigurations mOMOPayConfigurations = new MOMOPayConfigurations
                                    {
                                        TransactionType = MOMOPayConstants.MOMOPayTransactionType.TransferMoney,
                                        RequestReferenceId = requestIdGuid.ToString()
                                    };
                                    // The payee is the account's mobile number as an MSISDN,
                                    // externalId is the transaction's ID, and the currency code is
                                    // the cached description for the master currency.
                                    var req = new TransferReq
                                    {
                                        amount = AmountConverter.ToString(afterConvertAmount),
                                        currency = CacheManager.Instance.CurrencyList.FirstOrDefault(s => s.Id == masterTransaction.CurrencyId)?.Describtion,
                                        externalId = transaction.ID.ToString(),
                                        payee = new Payer
                                        {
                                            partyId = existedMomoAccount.MomoPayMobileNumber,
                                            partyIdType = "MSISDN"
                                        },
                                        payeeNote = afterConvertAmount.ToString(),
                                        payerMessage = $"Transfer for transaction id {transaction.ID} with total amount {AmountConverter.ConvertFromPiaster(transaction.Amount, decimalFraction)} and net amount {afterConvertAmount.ToString()}  original trx ID {masterTransaction.ExternalReceiptNo}  URN {masterTransaction.URN}"
                                    };

                                    // payeeNote is replaced by payerMessage, so the converted
                                    // amount set above is not the note that is sent.
                                    req.payeeNote = req.payerMessage;
                                    // The transfer request is serialized for the log before
                                    // sending, so a failed send still records what was attempted.
                                    ExternalRequest = JsonConvert.SerializeObject(req);

                                    //External Request
                                    var result = host.SendMessage(req, mOMOPayConfigurations);
                                    ExternalResponse = JsonConvert.SerializeObject(result);
                                    // A result of any other type throws here and lands in this
                                    // method's catch.
                                    var transferExternalRes = (MOMOPayExternalRes)result;
                                    // Only 202 Accepted counts as accepted. Any other outcome
                                    // throws before a callback row or pending entry exists, so no
                                    // status check is scheduled.
                                    if (transferExternalRes is null ||
                                        (transferExternalRes is not null && transferExternalRes.ResponseCode != HttpStatusCode.Accepted))
                                    {
                                        throw new PBLBusinessException(MwServerConstants.ErrorResponseCode);
                                    }

                                    // The callback row starts in RequestSend as a Dispense
                                    // callback and records the full transaction amount and the
                                    // master transaction.
                                    var callbackrequest = new MomoPayCallBackRequest
                                    {
                                        IdGuid = requestIdGuid,
                                        CallBackType = (int)MomoPayCallBackRequestEnum.Dispense,
                                        CallBackStatus = (int)MomoPayRequestStatus.RequestSend,
                                        MerchantRefId = subMerchantReq.MerchantRefId,
                                        TerminalNodeId = transaction.TerminalNodeId == null ? null : (long?)transaction.TerminalNodeId,
                                        MobileNumber = existedMomoAccount.MomoPayMobileNumber,
                                        TransactionId = subMerchantReq.TransactionId,
                                        HostRefId = host.HostRefId,
                                        TransactionAmount = (long)transaction.Amount,
                                        MasterTransactionId = masterTransaction.ID
                                    };

                                    // The row is saved before the pending entry is added, so the
                                    // manager finds it when the entry comes due.
                                    MomoPayCallBackRequestDBHelper.SaveMomoPayCallBackRequest(callbackrequest);

                                    // The entry is due five minutes from now and is keyed by the
                                    // same Guid saved on the callback row.
                                    MoMoPayCallBackManager.PendingRequests.TryAdd(requestIdGuid, new Framework.Core.PendingRequest
                                    {
                                        RunTime = DateTime.Now.AddMinutes(5),
                                        CallBackType = (int)MomoPayCallBackRequestEnum.Dispense,
                                        MobileNumber = existedMomoAccount.MomoPayMobileNumber,
                                        HostId = host.HostID,
                                        TransactionId = transaction.ID,
                                        MerchantRefId = subMerchantReq.MerchantRefId,
                                        TransactionAmount = (long)transaction.Amount,
                                        MasterTransactionId = masterTransaction.ID
                                    });
                                }
                            }
                        }
                    }
                }
                // Written on every path that does not throw, including when nothing was loaded or
                // sent.
                var communicationlog = FillDeliveryOrCommissionCommunicationLogObj(subMerchantReq);
                SaveCommunicationLogsAndExceptionLogs(communicationlog, out currCommunicationLog);
            }
            catch (Exception ex)
            {
                // Exceptions, including the business exceptions above, are logged here and not
                // rethrown.
                ListExceptionDetails.Add(new ExceptionDetails(ex, null));
                var communicationlog = FillDeliveryOrCommissionCommunicationLogObj(subMerchantReq);
                SaveCommunicationLogsAndExceptionLogs(communicationlog, out currCommunicationLog);
            }
        }

        /// <summary>
        /// Pays the delivery share for the settlement row referenced by DeliveryOriginalId, using
        /// the same settle-or-pay pattern as TransferLogisticFees. Here the amount sent is the
        /// settlement row's own Amount, the account must allow IsDelivery, and the callback type is
        /// PayDelivery. The transactionamount argument is stored as TransactionAmount alongside the
        /// row Amount as TransactionDeliveryAmount.
        /// </summary>
        public void TransferDeliveryAmount(MomoPaySettelmentAfterDelivery childMerchantReq, int hostId, long transactionamount)
        {
            // Placeholder that names the service in the log when the job fails before the
            // settlement row is loaded.
            var subMerchantReq = new MomoPaySettelmentAfterDelivery
            {
                ServiceName = "TransferDeliveryAmount"
            };
            try
            {
                // Unlike the other two transfer methods, the success log is inside this block, so
                // a null DeliveryOriginalId ends the job without writing a log.
                if (childMerchantReq.DeliveryOriginalId is not null)
                {
                    subMerchantReq = MomoPaySettelmentAfterDeliveryDbHelper.GetById((long)childMerchantReq.DeliveryOriginalId);
                    InternalRequest = JsonConvert.SerializeObject(subMerchantReq);
                    // A zero delivery amount needs no transfer, so the row is settled directly.
                    if (subMerchantReq?.Amount == 0)
                    {
                        subMerchantReq.IsSettled = true;
                        MomoPaySettelmentAfterDeliveryDbHelper.SaveMomoPaySettelmentAfterDelivery(subMerchantReq);

                        // True when every settlement row for the master transaction that is not a
                        // refund is settled; an empty list gives true.
                        var IsAllSubAndChildsTxnsAreSettle = !MomoPaySettelmentAfterDeliveryDbHelper.GetAllMasterTransactionSubMerchantsData(subMerchantReq.MasterTransactionId).Where(x => !x.IsRefund).Any(x => x.IsSettled == false);

                        if (IsAllSubAndChildsTxnsAreSettle)
                        {
                            var amsTransaction = AMSTransactionsDBHelper.GetAMSTransactionByTxnId(subMerchantReq.MasterTransactionId);
                            // Skipped when the master AMS transaction is already settled, so the
                            // withdrawal entry is written once.
                            if (!amsTransaction.IsSettled)
                            {
                                amsTransaction.IsSettled = true;
                                // This method alone also refreshes UpdateDateTime on the master
                                // AMS transaction before saving it.
                                amsTransaction.UpdateDateTime = DateTime.Now;
                                AMSTransactionsDBHelper.SaveAMSTransaction(amsTransaction);

                                // The entry's TxnId is taken from the settlement row's
                                // MasterTransactionId; the other transfer methods use the loaded
                                // AMS transaction's TxnId.
                                var braritoTransfer = new Common.DbPropertyLayer.AMSTransactions
                                {
                                    TxnId = subMerchantReq.MasterTransactionId,
                                    TransactionTypeId = 999,
                                    Amount = amsTransaction.Amount,
                                    CRDRType = 0,
                                    MDRCalcValue = 0,
                                    ConvFees = 0,
                                    Tips = 0,
                                    AcqFees = 0,
                                    NetAmount = amsTransaction.NetAmount * -1,
                                    CreateDateTime = DateTime.Now,
                                    UpdateDateTime = DateTime.Now,
                                    ConsumerAmount = 0,
                                    MerchantRefID = amsTransaction?.MerchantRefID,
                                    IsSettled = true,
                                    IsWithdrawal = true,
                                    IsSuspect = false
                                };

                                var braritowithdrawalTransaction = AMSTransactionsDBHelper.SaveAMSTransaction(braritoTransfer);
                            }
                        }
                    }
                    else
                    {
                        // A row that is already settled or refunded raises a business exception,
                        // which the catch below logs.
                        if (subMerchantReq.IsSettled == true)
                        {
                            throw new PBLBusinessException(MwServerConstants.TransactionAlreadySetteled);
                        }

                        if (subMerchantReq.IsRefund == true)
                        {
                            throw new PBLBusinessException(MwServerConstants.TransactionAlreadyRefunded);
                        }

                        // If no host with the captured HostID is loaded, nothing is sent.
                        var host = MWServer.Instance
                                       ?.HostsFactory
                                       ?.HostsList
                                       ?.FirstOrDefault(x => x.HostID == hostId);
                        if (host != null)
                        {
                            // Only this transfer method records the host's message format and type
                            // for its log.
                            MessageFormatId = (int)host.MessageFormat;
                            MessageTypeId = host.MessageType;

                            // The merchant reference is cast to long before the lookup.
                            var existedMerchant = MerchantDBHelper.GetMerchant((long)subMerchantReq.MerchantRefId);
                            if (existedMerchant is not null && existedMerchant!.IsMoMoPay && existedMerchant.MomoPayAccountId is not null)
                            {
                                var existedMomoAccount = MomoPayAccountDbHelper.GetMomoPayAccount(existedMerchant.MomoPayAccountId.GetValueOrDefault());
                                // Payment needs the account's IsDelivery flag and a transaction id
                                // on the settlement row.
                                if (existedMomoAccount.IsDelivery && subMerchantReq.TransactionId is not null)
                                {
                                    var transaction = TransactionDBHelper.GetTransaction(subMerchantReq.TransactionId.GetValueOrDefault());

                                    var masterTransaction = TransactionDBHelper.GetTransaction(subMerchantReq.MasterTransactionId);
                                    int decimalFraction = CurrencyManagement.GetDecimalFraction(masterTransaction.CurrencyId == null ? null : (int)masterTransaction.CurrencyId);
                                    // The delivery transfer sends the settlement row's Amount, not
                                    // the transaction's Amount as the logistic fee transfer does.
                                    decimal afterConvertAmount = AmountConverter.ConvertFromPiaster(subMerchantReq.Amount, decimalFraction);
                                    // The same Guid links the provider reference, the callback row
                                    // and the pending entry.
                                    var requestIdGuid = Guid.NewGuid();
                                    MOMOPayConfigurations mOMOPayConfigurations = new MOMOPayConfigurations
                                    {
                                        TransactionType = MOMOPayConstants.MOMOPayTransactionType.TransferMoney,
                                        RequestReferenceId = requestIdGuid.ToString()
                                    };
                                    // The payer message reports afterConvertAmount as both the
                                    // total and the net amount.
                                    var req = new TransferReq
                                    {
                                        amount = AmountConverter.ToString(afterConvertAmount),
                                        currency = CacheManager.Instance.CurrencyList.FirstOrDefault(s => s.Id == masterTransaction.CurrencyId)?.Describtion,
                                        externalId = transaction.ID.ToString(),
                                        payee = new Payer
                                        {
                                            partyId = existedMomoAccount.MomoPayMobileNumber,
                                            partyIdType = "MSISDN"
                                        },
                                        payeeNote = afterConvertAmount.ToString(),
                                        payerMessage = $"Transfer for transaction id {transaction.ID} with total amount {afterConvertAmount} and net amount {afterConvertAmount.ToString()}  original trx ID {masterTransaction.ExternalReceiptNo}  URN {masterTransaction.URN}"
                                    };
                                    // The note sent to the payee is the full payer message.
                                    req.payeeNote = req.payerMessage;
                                    ExternalRequest = JsonConvert.SerializeObject(req);

                                    //External Request
                                    var result = host.SendMessage(req, mOMOPayConfigurations);
                                    ExternalResponse = JsonConvert.SerializeObject(result);
                                    // A result of any other type throws and is logged by the catch
                                    // below.
                                    var transferExternalRes = (MOMOPayExternalRes)result;
                                    // Any response other than 202 Accepted throws before anything
                                    // is saved, so no follow-up check is scheduled for this
                                    // delivery.
                                    if (transferExternalRes is null || (transferExternalRes is not null &&
                                        transferExternalRes.ResponseCode != HttpStatusCode.Accepted))
                                    {
                                        throw new PBLBusinessException(MwServerConstants.ErrorResponseCode);
                                    }

                                    // Records both the delivery share (TransactionDeliveryAmount)
                                    // and the amount passed in by ExecuteOperation
                                    // (TransactionAmount), so the later callback processing has
                                    // both.
                                    var callbackrequest = new MomoPayCallBackRequest
                                    {
                                        IdGuid = requestIdGuid,
                                        CallBackType = (int)MomoPayCallBackRequestEnum.PayDelivery,
                                        CallBackStatus = (int)MomoPayRequestStatus.RequestSend,
                                        MerchantRefId = subMerchantReq.MerchantRefId,
                                        TerminalNodeId = transaction.TerminalNodeId == null ? null : (long?)transaction.TerminalNodeId,
                                        MobileNumber = existedMomoAccount.MomoPayMobileNumber,
                                        TransactionId = subMerchantReq.TransactionId,
                                        HostRefId = host.HostRefId,
                                        TransactionDeliveryAmount = subMerchantReq.Amount,
                                        TransactionAmount = transactionamount,
                                        MasterTransactionId = masterTransaction.ID
                                    };

                                    // The callback row is saved before the pending entry is added,
                                    // matching the order in the other transfer methods.
                                    MomoPayCallBackRequestDBHelper.SaveMomoPayCallBackRequest(callbackrequest);
                                    // The pending entry carries the same two amounts as the
                                    // callback row and is due five minutes later.
                                    MoMoPayCallBackManager.PendingRequests.TryAdd(requestIdGuid, new Framework.Core.PendingRequest
                                    {
                                        RunTime = DateTime.Now.AddMinutes(5),
                                        CallBackType = (int)MomoPayCallBackRequestEnum.PayDelivery,
                                        MobileNumber = existedMomoAccount.MomoPayMobileNumber,
                                        HostId = host.HostID,
                                        TransactionId = transaction.ID,
                                        MerchantRefId = subMerchantReq.MerchantRefId,
                                        TransactionDeliveryAmount = subMerchantReq.Amount,
                                        TransactionAmount = transactionamount,
                                        MasterTransactionId = masterTransaction.ID
                                    });
                                }
                            }
                        }
                    }
                    // Only reached when DeliveryOriginalId was set.
                    var communicationlog = FillDeliveryOrCommissionCommunicationLogObj(subMerchantReq);
                    SaveCommunicationLogsAndExceptionLogs(communicationlog, out currCommunicationLog);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed, so the Hangfire job does not fail.
                ListExceptionDetails.Add(new ExceptionDetails(ex, null));
                var communicationlog = FillDeliveryOrCommissionCommunicationLogObj(subMerchantReq);
                SaveCommunicationLogsAndExceptionLogs(communicationlog, out currCommunicationLog);
            }
        }

        /// <summary>
        /// Pays the commission for the settlement row referenced by CommissionOriginalId. A
        /// zero-amount row is settled directly. Otherwise, for an account with IsCommission, it
        /// sends the linked transaction's Amount minus the master AMS transaction's MDRCalcValue
        /// and tracks the transfer with a PayCommission callback.
        /// </summary>
        public void TransferCommissionAmount(MomoPaySettelmentAfterDelivery childMerchantReq, int hostId)
        {
            // Placeholder used for the log when the job fails before the settlement row is read.
            var subMerchantReq = new MomoPaySettelmentAfterDelivery
            {
                ServiceName = "TransferCommissionAmount"
            };
            try
            {
                // With no CommissionOriginalId nothing is sent, but the log after this block is
                // still written.
                if (childMerchantReq.CommissionOriginalId != null)
                {
                    subMerchantReq = MomoPaySettelmentAfterDeliveryDbHelper.GetById((long)childMerchantReq.CommissionOriginalId);
                    InternalRequest = JsonConvert.SerializeObject(subMerchantReq);
                    // A zero-amount row needs no transfer and is settled directly.
                    if (subMerchantReq?.Amount == 0)
                    {
                        subMerchantReq.IsSettled = true;
                        MomoPaySettelmentAfterDeliveryDbHelper.SaveMomoPaySettelmentAfterDelivery(subMerchantReq);

                        // True when no non-refund row for the master transaction is unsettled;
                        // with no rows at all it is also true.
                        var IsAllSubAndChildsTxnsAreSettle =
                            !MomoPaySettelmentAfterDeliveryDbHelper.GetAllMasterTransactionSubMerchantsData(subMerchantReq.MasterTransactionId)
                            .Where(x => !x.IsRefund ).Any(x => x.IsSettled == false);

                        if (IsAllSubAndChildsTxnsAreSettle)
                        {
                            var amsTransaction = AMSTransactionsDBHelper.GetAMSTransactionByTxnId(subMerchantReq.MasterTransactionId);
                            // Prevents a second withdrawal entry if the master transaction was
                            // closed by another path first.
                            if (!amsTransaction.IsSettled)
                            {
                                amsTransaction.IsSettled = true;
                                AMSTransactionsDBHelper.SaveAMSTransaction(amsTransaction);
                                var braritoTransfer = new Common.DbPropertyLayer.AMSTransactions
                                {
                                    TxnId = amsTransaction.TxnId,
                                    TransactionTypeId = 999,
                                    Amount = amsTransaction.Amount,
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
                                    IsSuspect = false
                                };

                                var braritowithdrawalTransaction = AMSTransactionsDBHelper.SaveAMSTransaction(braritoTransfer);
                            }
                        }
                    }
                    else
                    {
                        // A settled or refunded row raises a business exception that the catch
                        // below logs instead of paying twice.
                        if (subMerchantReq.IsSettled == true)
                        {
                            throw new PBLBusinessException(MwServerConstants.TransactionAlreadySetteled);
                        }

                        if (subMerchantReq.IsRefund == true)
                        {
                            throw new PBLBusinessException(MwServerConstants.TransactionAlreadyRefunded);
                        }

                        // Nothing is sent when the captured HostID matches no loaded host.
                        var host = MWServer.Instance
                                       ?.HostsFactory
                                       ?.HostsList
                                       ?.FirstOrDefault(x => x.HostID == hostId);
                        if (host != null)
                        {
                            // A MoMo Pay merchant with a linked account is required before any
                            // payment.
                            var existedMerchant = MerchantDBHelper.GetMerchant(subMerchantReq.MerchantRefId);
                            if (existedMerchant is not null && existedMerchant!.IsMoMoPay && existedMerchant.MomoPayAccountId is not null)
                            {
                                var existedMomoAccount = MomoPayAccountDbHelper.GetMomoPayAccount(existedMerchant.MomoPayAccountId.GetValueOrDefault());
                                // Payment needs the account's IsCommission flag and a transaction
                                // id on the settlement row.
                                if (existedMomoAccount.IsCommission && subMerchantReq.TransactionId is not null)
                                {
                                    var transaction = TransactionDBHelper.GetTransaction(subMerchantReq.TransactionId.GetValueOrDefault());

                                    var masterTransaction = TransactionDBHelper.GetTransaction(subMerchantReq.MasterTransactionId);
                                    // The master AMS transaction supplies MDRCalcValue, which is
                                    // deducted from the transfer.
                                    var masterAMSTransaction = AMSTransactionsDBHelper.GetAMSTransactionByTxnId(subMerchantReq.MasterTransactionId);
                                    int decimalFraction = CurrencyManagement.GetDecimalFraction(masterTransaction.CurrencyId == null ? null : (int)masterTransaction.CurrencyId);
                                    // For example, a transaction Amount of 10000 and an
                                    // MDRCalcValue of 250 give 9750 before conversion. The payer
                                    // message still shows the converted full Amount as the total.
                                    decimal afterConvertAmount = AmountConverter.ConvertFromPiaster(transaction.Amount - masterAMSTransaction.MDRCalcValue, decimalFraction);
                                    // The new Guid links the provider reference, the callback row
                                    // and the pending entry.
                                    var requestIdGuid = Guid.NewGuid();
                                    MOMOPayConfigurations mOMOPayConfigurations = new MOMOPayConfigurations
                                    {
                                        TransactionType = MOMOPayConstants.MOMOPayTransactionType.TransferMoney,
                                        RequestReferenceId = requestIdGuid.ToString()
                                    };
                                    var req = new TransferReq
                                    {
                                        amount = AmountConverter.ToString(afterConvertAmount),
                                        currency = CacheManager.Instance.CurrencyList.FirstOrDefault(s => s.Id == masterTransaction.CurrencyId)?.Describtion,
                                        externalId = transaction.ID.ToString(),
                                        payee = new Payer
                                        {
                                            partyId = existedMomoAccount.MomoPayMobileNumber,
                                            partyIdType = "MSISDN"
                                        },
                                        payeeNote = afterConvertAmount.ToString(),
                                        payerMessage = $"Transfer for transaction id {transaction.ID} with total amount {AmountConverter.ConvertFromPiaster(transaction.Amount, decimalFraction)} and net amount {afterConvertAmount.ToString()}  original trx ID {masterTransaction.ExternalReceiptNo}  URN {masterTransaction.URN}"
                                    };

                                    // The payee note is replaced by the full payer message before
                                    // sending.
                                    req.payeeNote = req.payerMessage;
                                    ExternalRequest = JsonConvert.SerializeObject(req);

                                    //External Request
                                    var result = host.SendMessage(req, mOMOPayConfigurations);
                                    ExternalResponse = JsonConvert.SerializeObject(result);
                                    // A result of any other type throws and is logged by the catch
                                    // below.
                                    var transferExternalRes = (MOMOPayExternalRes)result;
                                    // Anything other than 202 Accepted throws before a callback
                                    // row or pending entry is created.
                                    if (transferExternalRes is null || (transferExternalRes is not null &&
                                        transferExternalRes.ResponseCode != HttpStatusCode.Accepted))
                                    {
                                        throw new PBLBusinessException(MwServerConstants.ErrorResponseCode);
                                    }

                                    // The callback row stores the amount after the MDR deduction,
                                    // cast to long so any fractional part is dropped.
                                    var callbackrequest = new MomoPayCallBackRequest
                                    {
                                        IdGuid = requestIdGuid,
                                        CallBackType = (int)MomoPayCallBackRequestEnum.PayCommission,
                                        CallBackStatus = (int)MomoPayRequestStatus.RequestSend,
                                        MerchantRefId = subMerchantReq.MerchantRefId,
                                        TerminalNodeId = transaction.TerminalNodeId == null ? null : (long?)transaction.TerminalNodeId,
                                        MobileNumber = existedMomoAccount.MomoPayMobileNumber,
                                        TransactionId = subMerchantReq.TransactionId,
                                        HostRefId = host.HostRefId,
                                        TransactionAmount = (long)(transaction.Amount - masterAMSTransaction.MDRCalcValue),
                                        MasterTransactionId = masterTransaction.ID
                                    };

                                    // The row is saved before the pending entry, so the later
                                    // status check can load it by the Guid.
                                    MomoPayCallBackRequestDBHelper.SaveMomoPayCallBackRequest(callbackrequest);

                                    // Due five minutes later, with the same deducted amount as the
                                    // callback row.
                                    MoMoPayCallBackManager.PendingRequests.TryAdd(requestIdGuid, new Framework.Core.PendingRequest
                                    {
                                        RunTime = DateTime.Now.AddMinutes(5),
                                        CallBackType = (int)MomoPayCallBackRequestEnum.PayCommission,
                                        MobileNumber = existedMomoAccount.MomoPayMobileNumber,
                                        HostId = host.HostID,
                                        TransactionId = transaction.ID,
                                        MerchantRefId = subMerchantReq.MerchantRefId,
                                        TransactionAmount = (long)(transaction.Amount - masterAMSTransaction.MDRCalcValue),
                                        MasterTransactionId = masterTransaction.ID
                                    });
                                }
                            }
                        }
                    }
                }
                // Written whenever the job does not throw, whether or not a transfer was sent.
                var communicationlog = FillDeliveryOrCommissionCommunicationLogObj(subMerchantReq);
                SaveCommunicationLogsAndExceptionLogs(communicationlog, out currCommunicationLog);
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown, so the background job does not fail.
                ListExceptionDetails.Add(new ExceptionDetails(ex, null));
                var communicationlog = FillDeliveryOrCommissionCommunicationLogObj(subMerchantReq);
                SaveCommunicationLogsAndExceptionLogs(communicationlog, out currCommunicationLog);
            }
        }


        #endregion

        #region Support Functions

        /// <summary>
        /// Builds the log header for ExecuteOperation from the request. The merchant comes from the
        /// cached merchant list and the terminal is that merchant's default one.
        /// </summary>
        public override CommunicationLog FillCommunicationLogObj(T request)
        {
            var transaction = TransactionDBHelper.GetTransaction(request.TransactionId);

            // The merchant is matched by MerchantRefId in the cache, not read from the database.
            var merchant = CacheManager.Instance.MerchantList.FirstOrDefault(x => x.MerchantRefId == request.MerchantRefId);
            var terminal = TerminalDBHelper.GetOneDefaultTerminalByMerchantRefId(merchant.MerchantRefId);

            // TransactionLogId is the request's TransactionId and RequestDateTime is the local
            // time as text.
            var CommunicationLog = new CommunicationLog
            {
                RequestDateTime = DateTime.Now.ToString(),
                MerchantRefId = merchant?.MerchantRefId,
                TerminalNodeId = terminal?.NodeId,
                TransactionLogId = request.TransactionId
            };
            return CommunicationLog;
        }

        /// <summary>
        /// Builds the log header for the three transfer jobs from a settlement row. A merchant that
        /// is not found leaves both the merchant and terminal fields null.
        /// </summary>
        private CommunicationLog FillDeliveryOrCommissionCommunicationLogObj(MomoPaySettelmentAfterDelivery subMerchantReq)
        {
            var merchant = MerchantDBHelper.GetMerchant(subMerchantReq.MerchantRefId);
            var terminal = merchant == null ? null : TerminalDBHelper.GetOneDefaultTerminalByMerchantRefId(merchant.MerchantRefId);

            // ServiceName comes from the row passed in: the placeholder's fixed name before
            // loading, or the value stored on the loaded row.
            var CommunicationLog = new CommunicationLog
            {
                RequestDateTime = DateTime.Now.ToString(),
                MerchantRefId = merchant?.MerchantRefId,
                TerminalNodeId = terminal?.NodeId,
                TransactionLogId = subMerchantReq.TransactionId,
                ServiceName = subMerchantReq.ServiceName
            };
            return CommunicationLog;
        }
        #endregion
    }
}
