/*
 * Checks with the MoMo Pay host whether a pending manual refund for a merchant transfer succeeded,
 * and books the outcome in the database. ExecuteOperation loads the callback record, asks the host
 * for the transfer status and sorts the answer into success, final failure or retry. On failure it
 * updates the callback record and tells the merchant. On success, StoreTransaction writes a refund
 * transaction, StoreAMSTransaction moves the shadow balance for it, and FillRefundRequest adds a
 * refund settlement row. The method then compares delivery and settlement totals for the master
 * transaction and, when they match, books the original amount the same way.
 */
using Common.Constants;
using Common.Constants.Resources;
using Common.DbPropertyLayer;
using Common.Message.BalanceManagement;
using Common.Message.Framework.core;
using Common.Message.IntegrationMessages;
using Common.Message.IntegrationMessages.MOMOPay;
using Common.Message.MoMoPayManagement;
using Framework.Definitions;
using Framework.Manager;
using Newtonsoft.Json;
using PBL.DBHelper;
using PBL.HostsCommunicatorEngine;
using PBL.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Transactions;
using Transaction = Common.DbPropertyLayer.Transaction;

namespace Framework.Core
{
    /// <summary>
    /// Operation for the check-transfer-from-merchant step of a MoMo Pay manual refund, built on
    /// PBLOperationBase, whose logging properties and log methods it fills in along the way.
    /// </summary>
    public class ChkTransferFromMerchantService<T, R> : PBLOperationBase<T, R>
           where T : ChkTransferFromMerchantReq, new()
           where R : ChkTransferFromMerchantRes, new()
    {
        #region member
        /// <summary>
        /// Host chosen in ExecuteOperation by the callback's HostRefId. It is used for the status
        /// request, and StoreTransaction copies its HostRefId onto each refund transaction it
        /// writes.
        /// </summary>
        public HostsCommunicator host { get; set; }

        /// <summary>
        /// Id returned by SaveCommunicationLogsAndExceptionLogs through its out parameter. Each
        /// save overwrites it.
        /// </summary>
        private long currCommunicationLog = 0;
        #endregion

        #region Methods
        /// <summary>
        /// Work is done only when the callback for ReferenceId is a ManualRefund still in Pending
        /// state. For any other callback, the new response is returned unchanged and nothing is
        /// logged. Every path that works on the callback writes a communication log before it
        /// returns. An exception is logged the same way and then rethrown.
        /// </summary>
        public override R ExecuteOperation(T requestParameter)
        {
            R response = new R();
            try
            {
                // The incoming request is kept as JSON so that the communication log built later
                // holds it.
                InternalRequest = JsonConvert.SerializeObject(requestParameter);

                MomoPayCallBackRequest callBackRequest = MomoPayCallBackRequestDBHelper.GetMomoPayCallBackRequest(requestParameter.ReferenceId);
                // This gate lets a callback be handled only while it is Pending. On a retry the
                // status stays Pending, so the same record can pass here again.
                if (callBackRequest != null && callBackRequest.CallBackType == (int)MOMOPayConstants.MOMOPayCallBackType.ManualRefund && callBackRequest.CallBackStatus==(int)Constants.CallBackRequestStatus.Pending)
                {
                    // When no host has a matching HostRefId, the status check and the refund
                    // booking are skipped. The settlement check below also skips, because it needs
                    // a host too, but the log is still written.
                    host = MWServer.Instance.HostsFactory.HostsList.FirstOrDefault(x => x.HostRefId == callBackRequest.HostRefId);
                    if (host != null)
                    {
                        // The message format and type come from the host and are set before any
                        // log is filled, so the logs carry the host's values.
                        this.MessageFormatId = ((int)this.host.MessageFormat);
                        this.MessageTypeId = this.host.MessageType;

                        // The request carries no message of its own. The host is told which call
                        // to make through TransactionType, and the callback's ReferenceId says
                        // which transfer to ask about.
                        MOMOPayConfigurations addtionalConfigurations = new MOMOPayConfigurations()
                        {
                            TransactionType = MOMOPayConstants.MOMOPayTransactionType.CheckTransferFromMerchant,
                            RequestReferenceId = requestParameter.ReferenceId.ToString()
                        };
                        ExternalRequest = JsonConvert.SerializeObject(addtionalConfigurations);

                        // This status record is read before the host call but is changed only on a
                        // final failure, where it is set to Failed.
                        var  transferAfterDeliveryStatus = MomoPayTransferAfterDeliveryStatusDbHelper.GetByTxnId(requestParameter.TransactionId);

                        // The raw result is serialized at once, so the communication log holds it
                        // even when the parsing below fails.
                        var ExternalResponseMessage = host.SendMessage(null, addtionalConfigurations);
                        ExternalResponse = JsonConvert.SerializeObject(ExternalResponseMessage);

                        MOMOPayExternalRes mOMOPayExternalRes = null;
                        GetTransferStatusRes getTransferStatusRes = null;
                        if (ExternalResponseMessage != null)
                        {
                            // This is a hard cast. A result of any other type throws, and the
                            // catch block then logs the error and rethrows it.
                            mOMOPayExternalRes = (MOMOPayExternalRes)ExternalResponseMessage;
                            if (mOMOPayExternalRes != null && !string.IsNullOrWhiteSpace(mOMOPayExternalRes.ResponseStr))
                            {
                                // The JSON body is parsed only when it has text. Otherwise
                                // getTransferStatusRes stays null, and the request counts as
                                // unsuccessful below.
                                getTransferStatusRes =
                                    JsonConvert.DeserializeObject<GetTransferStatusRes>(mOMOPayExternalRes.ResponseStr);
                            }
                        }
                        // The refund detail is built before the outcome is known. Its Status is
                        // set, and the row saved, only on the success path further down.
                        MomoPayRefundTxnDetails momoPayRefundTxnDetails = new MomoPayRefundTxnDetails()
                        {
                            DateTime = DateTime.Now,
                            MasterTransactionId = callBackRequest.MasterTransactionId,
                            MerchantRefId= callBackRequest.MerchantRefId==null ? 0 : callBackRequest.MerchantRefId.GetValueOrDefault(),
                            TerminalNodeId = callBackRequest.TerminalNodeId == null ? 0 : callBackRequest.TerminalNodeId.GetValueOrDefault(),
                            Stage= (int)Constants.MOMOPayConstants.OperationStage.ManualRefund,
                            TransactionAmount = callBackRequest.TransactionAmount,
                            TransactionDeliveryAmount = callBackRequest.TransactionDeliveryAmount,
                            TransactionLogisticFees = callBackRequest.TransactionLogisticFees,
                            TransactionId = callBackRequest.TransactionId
                        };
                        // Merchant, terminal and transaction are all loaded from ids on the
                        // callback. The null checks further down look only at their fields, so
                        // these lookups are expected to find rows.
                        var merchant = MerchantDBHelper.GetMerchant(callBackRequest.MerchantRefId.GetValueOrDefault());
                        var terminal = TerminalDBHelper.GetTerminal(Convert.ToInt32( callBackRequest.TerminalNodeId.GetValueOrDefault()));
                        var transaction = TransactionDBHelper.GetTransaction(callBackRequest.TransactionId.GetValueOrDefault());

                        // The currency is taken from the cached list by the transaction's
                        // CurrencyId. Its description is what the merchant notifications send as
                        // Currency.
                        var currency = CacheManager.Instance.CurrencyList.FirstOrDefault(
                                s => s.Id == transaction.CurrencyId);
                        
                        // Only merchants with a NotifyURL get a notification and a new Reported
                        // value on the transaction.
                        bool isMerchantNotify = !string.IsNullOrWhiteSpace(merchant.NotifyURL);
                        // The terminal flag is never raised in this method, so in the max taken
                        // before each save the merchant's notify result decides Reported.
                        int reportedMerchant = (int)NotifyStatus.NotNotified;
                        int reportedTerminal = (int)NotifyStatus.NotNotified;
                        // Success needs all of these: a response, a non-null body, HTTP 200 and
                        // status "SUCCESSFUL". Anything else goes to the failure handling below.
                        if (!(ExternalResponseMessage != null && mOMOPayExternalRes != null && mOMOPayExternalRes.ResponseStr != null && mOMOPayExternalRes.ResponseCode == HttpStatusCode.OK && getTransferStatusRes != null && getTransferStatusRes.status == "SUCCESSFUL"))
                        {
                            momoPayRefundTxnDetails.Status = (int)MomoPayConstants.MomoPayRefundTxnStatus.Failed;
                            // The host's raw body, or null when there was none, is kept on the
                            // callback for later inspection. IsProcessing is cleared so the record
                            // can be picked up again.
                            callBackRequest.ResponseStr = mOMOPayExternalRes?.ResponseStr;
                            callBackRequest.IsProcessing = false;
                            // A final failure is a host reply of 500, 400 or 404, or a parsed
                            // status of FAILED or REJECTED. Example: HTTP 200 with status
                            // "PENDING" is neither a success nor a final failure, so it goes to
                            // the retry branch. When there is no response at all, isFinalFailure
                            // is false.
                            bool isFinalFailure = mOMOPayExternalRes != null
                                && (mOMOPayExternalRes.ResponseCode == HttpStatusCode.InternalServerError
                                    || mOMOPayExternalRes.ResponseCode == HttpStatusCode.BadRequest
                                    || mOMOPayExternalRes.ResponseCode == HttpStatusCode.NotFound
                                    || getTransferStatusRes?.status == "FAILED" || getTransferStatusRes?.status == "REJECTED");
                            if (isFinalFailure)
                            {
                                // On a final failure the callback is closed as Failed and dropped
                                // from the pending map, so the callback manager no longer tracks
                                // this ReferenceId.
                                callBackRequest.CallBackStatus = (int)Constants.CallBackRequestStatus.Failed;
                                MomoPayCallBackRequestDBHelper.SaveMomoPayCallBackRequest(callBackRequest);
                                MoMoPayCallBackManager.PendingRequests.TryRemove(requestParameter.ReferenceId, out PendingRequest pendingRequest);
                                // The after-delivery transfer status fetched earlier is marked
                                // Failed as well, so both records agree.
                                transferAfterDeliveryStatus.Status = MomoPayTransferAfterDeliveryStatusEum.Failed;
                                MomoPayTransferAfterDeliveryStatusDbHelper.SaveMomoPayTransfetAfterDeliveryStatus(transferAfterDeliveryStatus);

                                if (isMerchantNotify)
                                {
                                    if (!string.IsNullOrWhiteSpace(merchant.NotifyURL))
                                    {
                                        // Success is set first, but Notifiy's return value
                                        // replaces it on the line that sends the notice.
                                        reportedMerchant = (int)NotifyStatus.Success;
                                        // The merchant's stored secret key is decrypted when
                                        // present. Otherwise the server-wide TerminalSecretKey is
                                        // used to sign the notification.
                                        string notifyMerchantSecretKey = !string.IsNullOrWhiteSpace(merchant.NotifySecretKey) ? RC4DataEncryption.DecryptData(merchant.NotifySecretKey) : MwServerConstants.TerminalSecretKey;

                                        NotifyPaymentReq _notifyRequest = new NotifyPaymentReq()
                                        {
                                            MerchantId = Math.Floor(merchant.MerchantId).ToString(),
                                            TerminalId = Math.Floor(terminal.TerminalId).ToString(),
                                            DateTimeLocalTrxn = DateTime.Now.ToString("yyyyMMddHHmmss"),
                                            AuthorizationDateTime = transaction.Date.GetValueOrDefault().ToString("yyyyMMddHHmmss"),
                                            Message = "Failed",
                                            PaidThrough = TransactionChannel.MOMOPay.ToString(),
                                            SystemReference = transaction.ID.ToString(),
                                            Amount = (callBackRequest.TransactionAmount + callBackRequest.TransactionDeliveryAmount + callBackRequest.TransactionLogisticFees).ToString(),
                                            Tip = (transaction.TipAmount.GetValueOrDefault().ToString()),
                                            Currency = currency.Describtion.ToString(),
                                            Status = "Failed",
                                            ActionCode = getTransferStatusRes?.status,
                                            ReferenceId = requestParameter.ReferenceId.ToString(),
                                            MomoRefundStatus = MOMOPayConstants.MomoRefundStatus.ManualRefundFailed
                                        };

                                        reportedMerchant = SendNotificationToMerchant.Notifiy(_notifyRequest, merchant.NotifyURL, notifyMerchantSecretKey, merchant.MerchantRefId, terminal.NodeId);
                                    }
                                    // Reported takes the larger of the merchant and terminal
                                    // notify results before the transaction is saved.
                                    transaction.Reported = reportedMerchant >= reportedTerminal ? reportedMerchant : reportedTerminal;
                                    TransactionDBHelper.SaveTransaction(transaction);
                                }
                            }
                            else
                            {
                                // On a failure that is not final, the callback stays Pending and
                                // is handed back to the callback manager to run the same check
                                // again.
                                callBackRequest.CallBackStatus = (int)Constants.CallBackRequestStatus.Pending;
                                MomoPayCallBackRequestDBHelper.SaveMomoPayCallBackRequest(callBackRequest);
                                MoMoPayCallBackManager.ToReRunAgain(requestParameter.ReferenceId, (int)MOMOPayConstants.MOMOPayTransactionType.CheckTransferFromMerchant);

                                if (isMerchantNotify)
                                {
                                    if (!string.IsNullOrWhiteSpace(merchant.NotifyURL))
                                    {
                                        reportedMerchant = (int)NotifyStatus.Success;
                                        string notifyMerchantSecretKey = !string.IsNullOrWhiteSpace(merchant.NotifySecretKey) ? RC4DataEncryption.DecryptData(merchant.NotifySecretKey) : MwServerConstants.TerminalSecretKey;

                                        NotifyPaymentReq _notifyRequest = new NotifyPaymentReq()
                                        {
                                            MerchantId = Math.Floor(merchant.MerchantId).ToString(),
                                            TerminalId = Math.Floor(terminal.TerminalId).ToString(),
                                            DateTimeLocalTrxn = DateTime.Now.ToString("yyyyMMddHHmmss"),
                                            AuthorizationDateTime = transaction.Date.GetValueOrDefault().ToString("yyyyMMddHHmmss"),
                                            Message = "Failed",
                                            PaidThrough = TransactionChannel.MOMOPay.ToString(),
                                            SystemReference = transaction.ID.ToString(),
                                            Amount = (callBackRequest.TransactionAmount + callBackRequest.TransactionDeliveryAmount + callBackRequest.TransactionLogisticFees).ToString(),
                                            Tip = (transaction.TipAmount.GetValueOrDefault().ToString()),
                                            Currency = currency.Describtion.ToString(),
                                            Status = "Failed",
                                            ActionCode = getTransferStatusRes?.status,
                                            ReferenceId = requestParameter.ReferenceId.ToString(),
                                            MomoRefundStatus = MOMOPayConstants.MomoRefundStatus.ManualRefundPending
                                        };

                                        reportedMerchant = SendNotificationToMerchant.Notifiy(_notifyRequest, merchant.NotifyURL, notifyMerchantSecretKey, merchant.MerchantRefId, terminal.NodeId);
                                    }
                                    transaction.Reported = reportedMerchant >= reportedTerminal ? reportedMerchant : reportedTerminal;
                                    TransactionDBHelper.SaveTransaction(transaction);
                                }
                            }
                            // Both failure branches still answer with Success. The refund outcome
                            // is carried by the saved callback status and the merchant
                            // notification. The early return skips the booking and the settlement
                            // check below.
                            response.Success = SuccessEnum.Success;
                            InternalResponse = JsonConvert.SerializeObject(response);
                            CommunicationLog _commLog = FillCommunicationLogObj(requestParameter);
                            SaveCommunicationLogsAndExceptionLogs(_commLog, out currCommunicationLog);
                            return response;
                        }

                        // From here on the host confirmed the transfer. The refund detail and the
                        // callback are saved as Success, along with the host's body.
                        momoPayRefundTxnDetails.Status = (int)MomoPayConstants.MomoPayRefundTxnStatus.Success;
                        MomoPayRefundTxnDetailsDbHelper.SaveMomoPayRefundTxnDetails(momoPayRefundTxnDetails);
                        response.Success = SuccessEnum.Success;
                        callBackRequest.CallBackStatus = (int)Constants.CallBackRequestStatus.Success;
                        callBackRequest.ResponseStr = mOMOPayExternalRes.ResponseStr;
                        MomoPayCallBackRequestDBHelper.SaveMomoPayCallBackRequest(callBackRequest);

                        // The order matters. StoreTransaction creates the refund transaction and
                        // its ID, StoreAMSTransaction uses that ID for the balance change, and
                        // FillRefundRequest links the settlement row to it. The amount booked is
                        // the transaction amount plus delivery, without logistic fees. Example:
                        // 100 + 20 gives 120.
                        Transaction refundTransaction = StoreTransaction(merchant, terminal, callBackRequest.TransactionAmount + callBackRequest.TransactionDeliveryAmount.GetValueOrDefault(), transaction.CurrencyId.GetValueOrDefault(), callBackRequest.MerchantReference, host);
                        StoreAMSTransaction(merchant, terminal, refundTransaction, Convert.ToInt64(refundTransaction.Amount.GetValueOrDefault()), refundTransaction.Amount.GetValueOrDefault());
                        FillRefundRequest(callBackRequest, refundTransaction);

                        if (isMerchantNotify)
                        {
                            // This is the same notification as in the failure branches, but it
                            // reports Approved, the MiGS success action code and a
                            // ManualRefundApprouved refund status.
                            if (!string.IsNullOrWhiteSpace(merchant.NotifyURL))
                            {
                                reportedMerchant = (int)NotifyStatus.Success;
                                string notifyMerchantSecretKey = !string.IsNullOrWhiteSpace(merchant.NotifySecretKey) ? RC4DataEncryption.DecryptData(merchant.NotifySecretKey) : MwServerConstants.TerminalSecretKey;

                                NotifyPaymentReq _notifyRequest = new NotifyPaymentReq()
                                {
                                    MerchantId = Math.Floor(merchant.MerchantId).ToString(),
                                    TerminalId = Math.Floor(terminal.TerminalId).ToString(),
                                    DateTimeLocalTrxn = DateTime.Now.ToString("yyyyMMddHHmmss"),
                                    AuthorizationDateTime = transaction.Date.GetValueOrDefault().ToString("yyyyMMddHHmmss"),
                                    Message = "Approved",
                                    PaidThrough = TransactionChannel.MOMOPay.ToString(),
                                    SystemReference = transaction.ID.ToString(),
                                    Amount = (callBackRequest.TransactionAmount + callBackRequest.TransactionDeliveryAmount + callBackRequest.TransactionLogisticFees).ToString(),
                                    Tip = (transaction.TipAmount.GetValueOrDefault().ToString()),
                                    Currency = currency.Describtion.ToString(),
                                    Status = "Success",
                                    ActionCode = MiGSConstants.SuccessActionCode,
                                    ReferenceId = requestParameter.ReferenceId.ToString(),
                                    MomoRefundStatus = MOMOPayConstants.MomoRefundStatus.ManualRefundApprouved
                                };

                                reportedMerchant = SendNotificationToMerchant.Notifiy(_notifyRequest, merchant.NotifyURL, notifyMerchantSecretKey, merchant.MerchantRefId, terminal.NodeId);
                            }
                            transaction.Reported = reportedMerchant >= reportedTerminal ? reportedMerchant : reportedTerminal;
                            TransactionDBHelper.SaveTransaction(transaction);
                        }
                    }
                    // All settlement rows of the master transaction are loaded, including the
                    // refund row FillRefundRequest may just have added. This query also runs when
                    // no host was found, but its result is then ignored.
                    List <MomoPaySettelmentAfterDelivery >momoPaySettelmentAfterDeliveries = MomoPaySettelmentAfterDeliveryDbHelper
                     .GetAllMasterTransactionSubMerchantsData(callBackRequest.MasterTransactionId.GetValueOrDefault());
                    if (host != null && momoPaySettelmentAfterDeliveries?.Any() == true)
                    {
                        // Delivery rows are those with a DeliveryOriginalId, and settlement rows
                        // are those with an OriginalId. One row can be in both lists.
                        var deliveries = momoPaySettelmentAfterDeliveries.Where(x => x.DeliveryOriginalId.HasValue).ToList();
                        var settlements = momoPaySettelmentAfterDeliveries.Where(x => x.OriginalId.HasValue).ToList();
                        // When the totals match, the original transaction's full amount is booked
                        // again for its own merchant and terminal. Example: deliveries 80 + 40 and
                        // settlements 120 pass the check. If rows exist but none has either id,
                        // both sums are 0 and the check also passes.
                        if (deliveries.Sum(x=>x.Amount)== settlements.Sum(x => x.Amount))
                        {
                            // Merchant and terminal here come from the master transaction, not
                            // from the callback, so they can differ from those used for the refund
                            // above.
                            var orignalTransaction = TransactionDBHelper.GetTransaction(callBackRequest.MasterTransactionId.GetValueOrDefault());
                            var merchant = MerchantDBHelper.GetMerchant(orignalTransaction.MerchantRefId.GetValueOrDefault());
                            var terminal = TerminalDBHelper.GetTerminal(orignalTransaction.TerminalNodeId.GetValueOrDefault());
                            Transaction _amsTransaction = StoreTransaction(merchant, terminal, Convert.ToInt64(orignalTransaction.Amount.GetValueOrDefault()), orignalTransaction.CurrencyId.GetValueOrDefault(), orignalTransaction.URN,host);
                            StoreAMSTransaction(merchant, terminal, _amsTransaction, Convert.ToInt64(_amsTransaction.Amount.GetValueOrDefault()), orignalTransaction.Amount.GetValueOrDefault());
                        }
                    }
                    InternalResponse = JsonConvert.SerializeObject(response);
                    CommunicationLog _commLog1 = FillCommunicationLogObj(requestParameter);
                    SaveCommunicationLogsAndExceptionLogs(_commLog1, out currCommunicationLog);
                }
                
                return response;
            }
            catch (Exception e)
            {
                // The error is queued for SaveCommunicationLogsAndExceptionLogs, which writes it
                // together with the communication log. The rethrow keeps the failure visible to
                // the caller.
                ListExceptionDetails.Add(new ExceptionDetails(e,null));
                InternalResponse = JsonConvert.SerializeObject(response);
                CommunicationLog _commLog = FillCommunicationLogObj(requestParameter);
                SaveCommunicationLogsAndExceptionLogs(_commLog, out currCommunicationLog);
                throw;
            }

        }

        /// <summary>
        /// Copies the after-delivery settlement row of the callback's transaction into a new refund
        /// row. The new row points back through OriginalId and is tied to the refund transaction's
        /// ID. When no row is found, nothing is written. Because the new row has an OriginalId, it
        /// counts in the settlement total of the later check.
        /// </summary>
        private void FillRefundRequest(MomoPayCallBackRequest callBackRequest,Transaction refundTransaction)
        {
            // The lookup uses only the callback's TransactionId. A missing id becomes 0 through
            // GetValueOrDefault.
            MomoPaySettelmentAfterDelivery momoPaySettelmentAfterDelivery= MomoPaySettelmentAfterDeliveryDbHelper.GetByTxnIdAndMerchantRefId(callBackRequest.TransactionId.GetValueOrDefault());
            if (momoPaySettelmentAfterDelivery != null)
            {
                MomoPaySettelmentAfterDelivery momoPaySettelmentAfterDelivery1 = new MomoPaySettelmentAfterDelivery()
                {
                    MerchantRefId = momoPaySettelmentAfterDelivery.MerchantRefId,
                    TerminalNodeId = momoPaySettelmentAfterDelivery.TerminalNodeId,
                    TransactionId = refundTransaction.ID,
                    MasterTransactionId = momoPaySettelmentAfterDelivery.MasterTransactionId,
                    DeliveryOriginalId = momoPaySettelmentAfterDelivery.DeliveryOriginalId,
                    LogisticFeesOriginalId= momoPaySettelmentAfterDelivery.LogisticFeesOriginalId,
                    CommissionOriginalId= momoPaySettelmentAfterDelivery.CommissionOriginalId,
                    IsRefund=true,
                    OriginalId = momoPaySettelmentAfterDelivery.Id,
                    Amount = callBackRequest.TransactionAmount,
                    DeliveryAmount = callBackRequest.TransactionDeliveryAmount.GetValueOrDefault(),
                    LogisticFeesAmount = callBackRequest.TransactionLogisticFees.GetValueOrDefault()
                };
                MomoPaySettelmentAfterDeliveryDbHelper.SaveMomoPaySettelmentAfterDelivery(momoPaySettelmentAfterDelivery1);
            }
        }

        /// <summary>
        /// Writes an approved refund transaction with type id 2 and notifies the merchant and
        /// aggregator URLs. It returns the saved entity with its ID set. The database work runs
        /// inside one ReadCommitted TransactionScope, which commits only when scope.Complete is
        /// reached. An exception before that point lets the scope roll back whatever enlisted in
        /// it.
        /// </summary>
        private Transaction StoreTransaction(Merchant merchant, Terminal terminal, long amountTxn, int currencyCode,string merchantReference,HostsCommunicator host)
        {
            DateTime currentDateTime;
            // Outside the AMS environment the local server time is used. In AMS the time comes
            // from the base class's GetDateTimeZone for the merchant's bank.
            if (EnvironmentName.AMSEnvironment.ToString() != PBL_App_GlobalResources.EnvironmentName)
            {
                currentDateTime = DateTime.Now;
            }
            else
            {
                currentDateTime = GetDateTimeZone(null, merchant.BankId);
            }
            long txnId = 0;
            Transaction _tran = null;

            using (var scope = new TransactionScope(TransactionScopeOption.Required, new TransactionOptions { IsolationLevel = IsolationLevel.ReadCommitted }))
            {
                _tran = new Transaction();
                _tran.Date = currentDateTime;
                _tran.Amount = Convert.ToDecimal(amountTxn);
                _tran.MerchantId = merchant.MerchantId;
                _tran.MerchantRefId = merchant.MerchantRefId;
                _tran.TerminalId = terminal.TerminalId;
                _tran.TerminalNodeId = terminal.NodeId;
                _tran.CurrencyId = (short)currencyCode;
                // The MiGS success action code is stored as a numeric response code, so the refund
                // is recorded as approved.
                _tran.ResponseCode = Convert.ToInt32(MiGSConstants.SuccessActionCode);
                _tran.TxnTypeId = (2);
                _tran.MerchantName = merchant.MerchantName;
                _tran.AggregatorId = merchant.AggregatorId;
                _tran.IsRefund = true;
                _tran.HostRefId = host.HostRefId;
                _tran.URN = merchantReference;

                // The first save creates the row and returns its id. The notifications use that id
                // as SystemReference, and the second save below updates the same row.
                txnId = TransactionDBHelper.SaveTransaction(_tran);
                _tran.ID = txnId;


                // CardNo is the merchant's MoMo Pay mobile number, or null when no account is
                // found. The returned object carries it, and the database gets it through the save
                // inside the notify branch.
                _tran.CardNo= MomoPayAccountDbHelper.GetMomoPayAccount(merchant.MomoPayAccountId.GetValueOrDefault())?.MomoPayMobileNumber;

                FetchMerchantChannel fetchMerchantChannel = new FetchMerchantChannel();
                // The merchant's channel settings supply both the merchant and the aggregator
                // notify URLs and keys. A notification goes out when either URL is set.
                FetchMerchantChannelRes fetchMerchantChannelRes = fetchMerchantChannel.ExecuteOperation(new FetchMerchantChannelReq() { Merchant = merchant });
                bool isMerchantNotify = !string.IsNullOrWhiteSpace(fetchMerchantChannelRes.NotifyURL) || !string.IsNullOrWhiteSpace(fetchMerchantChannelRes.AggNotifyURL);
                int reportedMerchant = (int)NotifyStatus.NotNotified;
                int reportedTerminal = (int)NotifyStatus.NotNotified;

                if (isMerchantNotify)
                {
                    if (!string.IsNullOrWhiteSpace(fetchMerchantChannelRes.NotifyURL))
                    {
                        reportedMerchant = (int)NotifyStatus.Success;

                        //prepare and send notification about approved transaction
                        string notifyMerchantSecretKey = !string.IsNullOrWhiteSpace(fetchMerchantChannelRes.NotifySecretKey) ? RC4DataEncryption.DecryptData(fetchMerchantChannelRes.NotifySecretKey) : MwServerConstants.TerminalSecretKey;

                        NotifyPaymentReq _notifyRequest = new NotifyPaymentReq()
                        {
                            MerchantId = Math.Floor(merchant.MerchantId).ToString(),
                            TerminalId = Math.Floor(terminal.TerminalId).ToString(),
                            DateTimeLocalTrxn = DateTime.Now.ToString("yyyyMMddHHmmss"),
                            AuthorizationDateTime = _tran.Date.GetValueOrDefault().ToString("yyyyMMddHHmmss"),
                            Message = "Approved",
                            PaidThrough = TransactionChannel.AMS.ToString(),
                            SystemReference = txnId.ToString(),
                            Amount = amountTxn.ToString(),
                            Tip = (_tran.TipAmount.GetValueOrDefault().ToString()),
                            Currency = currencyCode.ToString(),
                            Status = "Success",
                            ActionCode = MiGSConstants.SuccessActionCode
                        };

                        reportedMerchant = SendNotificationToMerchant.Notifiy(_notifyRequest, merchant.NotifyURL, notifyMerchantSecretKey, merchant.MerchantRefId, terminal.NodeId);
                    }

                    if (!string.IsNullOrWhiteSpace(fetchMerchantChannelRes.AggNotifyURL))
                    {
                        reportedTerminal = (int)NotifyStatus.Success;

                        //prepare and send notification about approved transaction
                        fetchMerchantChannelRes.NotifyURL = fetchMerchantChannelRes.AggNotifyURL;
                        fetchMerchantChannelRes.NotifySecretKey = fetchMerchantChannelRes.AggNotifySecretKey;

                        string notifyMerchantSecretKey = !string.IsNullOrWhiteSpace(fetchMerchantChannelRes.NotifySecretKey) ? RC4DataEncryption.DecryptData(fetchMerchantChannelRes.NotifySecretKey) : MwServerConstants.TerminalSecretKey;
                        NotifyPaymentReq _notifyRequest = new NotifyPaymentReq()
                        {
                            MerchantId = Math.Floor(merchant.MerchantId).ToString(),
                            TerminalId = Math.Floor(terminal.TerminalId).ToString(),
                            DateTimeLocalTrxn = DateTime.Now.ToString("yyyyMMddHHmmss"),
                            AuthorizationDateTime = _tran.Date.GetValueOrDefault().ToString("yyyyMMddHHmmss"),
                            Message = "Approved",
                            PaidThrough = TransactionChannel.AMS.ToString(),
                            SystemReference = txnId.ToString(),
                            Amount = amountTxn.ToString(),
                            Tip = (_tran.TipAmount.GetValueOrDefault().ToString()),
                            Currency = currencyCode.ToString(),
                            Status = "Success",
                            ActionCode = MiGSConstants.SuccessActionCode
                        };
                        // The aggregator result is kept in reportedTerminal, so Reported below
                        // becomes the larger of the merchant and aggregator results.
                        reportedTerminal = SendNotificationToMerchant.Notifiy(_notifyRequest, fetchMerchantChannelRes.NotifyURL, notifyMerchantSecretKey, merchant.MerchantRefId, terminal.NodeId);
                    }

                    _tran.Reported = reportedMerchant >= reportedTerminal ? reportedMerchant : reportedTerminal;
                    // ID is set again before the second save so that it updates the row written
                    // earlier instead of adding another.
                    _tran.ID = txnId;
                    TransactionDBHelper.SaveTransaction(_tran);
                }

                scope.Complete();
            }

            return _tran;
        }

        /// <summary>
        /// Applies a refund to the merchant's shadow balance in two steps: a limit check, then a
        /// success update. Both get the same transaction, currency, terminal and amounts, with MDR
        /// 0 and type id 2.
        /// </summary>
        private void StoreAMSTransaction(Merchant merchant, Terminal terminal, Transaction transaction, long amount,decimal netAmount)
        {
            // When the bank's NotAllowedForPts setting parses as true, the net amount is rounded
            // down. Example: 12.75 becomes 12. A missing or unparsable value counts as false and
            // leaves the amount as it is.
            bool.TryParse(SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.NotAllowedForPts, merchant.BankId), out bool notAllowedForPts);
            if (notAllowedForPts)
            {
                netAmount = Math.Floor(netAmount);
            }

            // adjust shadow balance
            var shadow = new ValidateShadowBalance();
            // The limit check runs first. The success call that follows adds IsSetNetAmount, so
            // the net amount passed in is the one applied.
            shadow.ShadowBalanceCheckLimit(new ValidateShadowBalanceReq()
            {
                CurrencyId = (int?)transaction.CurrencyId,
                CurrentMerchant = merchant,
                MDRValue = 0,
                TxnAmount = amount.ToString(),
                NetAmount= netAmount,
                TerminalId = terminal.TerminalId.ToString(),
                Transaction = transaction,
                TrxnId = transaction.ID,
                TxnTypeId = 2
            }, false);


            shadow.ShadowBalanceSuccess(new ValidateShadowBalanceReq()
            {
                CurrencyId = (int?)transaction.CurrencyId,
                CurrentMerchant = merchant,
                MDRValue = 0,
                TxnAmount = amount.ToString(),
                NetAmount = netAmount,
                TerminalId = terminal.TerminalId.ToString(),
                Transaction = transaction,
                TrxnId = transaction.ID,
                TxnTypeId = 2,
                IsSetNetAmount = true
            }, false);
        }

        #endregion

    }
}
