/*
 * Checks whether a MoMo request-to-pay refund collection has finished and, once it has, pays the
 * refund to the customer's mobile wallet. The work is gated by a pending R2P callback record,
 * looked up by the request's ReferenceId. The host is first asked for the R2P status. A
 * non-success answer either marks the record failed and notifies the merchant, or leaves it
 * pending and schedules another check. A successful status triggers a transfer to the payer's
 * MSISDN; the R2P record is then marked Success, a refund transaction is stored, and a new pending
 * Transfer callback record is saved and queued in MoMoPayCallBackManager.PendingRequests.
 */
using Common.Constants;
using Common.DbPropertyLayer;
using Common.Exceptions;
using Common.Message.IntegrationMessages;
using Common.Message.IntegrationMessages.MOMOPay;
using Common.Message.MoMoPayManagement;
using Common.Message.Util.Util;
using Framework.Definitions;
using Framework.Manager;
using Newtonsoft.Json;
using PBL.DBHelper;
using PBL.HostsCommunicatorEngine;
using PBL.Security;
using PBL.Utilities;
using System;
using System.Linq;
using System.Net;
using Common.Message.Framework.core;
using Common.Framework;

namespace Framework.Core
{
    /// <summary>
    /// The new() constraint on R lets ExecuteOperation build its empty result before any check
    /// runs.
    /// </summary>
    public class CheckRefundUsingR2pService<T, R> : PBLOperationBase<T, R>
      where T : CheckRefundUsingR2pReq, new()
      where R : CheckRefundUsingR2pRes, new()
    {
        /// <summary>
        /// Receives the id written by SaveCommunicationLogsAndExceptionLogs; as an instance field
        /// it is overwritten by each execution that reaches the logging calls.
        /// </summary>
        long currCommunicationLogId = 0;

        public override R ExecuteOperation(T requestParameter)
        {
            // Starts with default values; the early returns below hand it back unchanged, so no
            // Success value is set when the record is missing or not pending, or when the host is
            // unknown.
            R response = new R();
            try
            {
                // Captured before any lookup so the communication log written at the end, or in
                // the catch block, carries the incoming request.
                InternalRequest = JsonConvert.SerializeObject(requestParameter);

                MomoPayCallBackRequest momoPayCallBackRequest = MomoPayCallBackRequestDBHelper.GetMomoPayCallBackRequest(requestParameter.ReferenceId);
                // Only an R2P callback still in Pending status is processed; a succeeded, failed
                // or Transfer record returns at once, and because success later sets status
                // Success, a repeated check cannot send a second transfer.
                if (momoPayCallBackRequest is null || momoPayCallBackRequest.CallBackType != (int)MomoPayCallBackType.R2PCallBack || momoPayCallBackRequest.CallBackStatus != (int)MomoPayCallBackStatus.Pending)
                    return response;

                // The host is resolved from the request's HostId, not from the callback record's
                // HostRefId.
                HostsCommunicatorWithVariables Host = MWServer.Instance.HostsFactory.GetHost(requestParameter.HostId);
                if (Host is null)
                    return response;

                MOMOPayConfigurations momoPayConfigurations = new MOMOPayConfigurations
                {
                    TransactionType = MOMOPayConstants.MOMOPayTransactionType.CheckR2Prefund,
                    RequestReferenceId = requestParameter.ReferenceId.ToString()
                };

                ExternalRequest = JsonConvert.SerializeObject(momoPayConfigurations);

                // The status query carries no body, because the reference id travels in
                // RequestReferenceId; a null reply, or one that is not an ExternalResponseBase,
                // becomes null through the as cast.
                ExternalResponseBase responseBase = Host.SendMessage(null, momoPayConfigurations) as ExternalResponseBase;
                ExternalResponse = JsonConvert.SerializeObject(responseBase);

                MOMOPayExternalRes momoPayExternalRes = null;
                GetR2PStatusRes r2PStatusRes = null;
                if (!(responseBase is null))
                {
                    // This is a hard cast: an ExternalResponseBase of another subtype throws
                    // InvalidCastException here, which the outer catch records while the response
                    // still has no Success value.
                    momoPayExternalRes = (MOMOPayExternalRes)responseBase;
                    if (!(momoPayExternalRes is null) && !String.IsNullOrWhiteSpace(momoPayExternalRes.ResponseStr))
                    {
                        // Malformed JSON in ResponseStr throws here and also lands in the outer
                        // catch.
                        r2PStatusRes = JsonConvert.DeserializeObject<GetR2PStatusRes>(momoPayExternalRes.ResponseStr);
                    }
                }

                // A missing link in the chain, a non-200 code, or any status other than the exact
                // string SUCCESSFUL enters this branch; for example, a 200 reply with status
                // PENDING reaches it with r2PStatusRes set.
                if (responseBase is null || momoPayExternalRes is null || momoPayExternalRes.ResponseStr is null || momoPayExternalRes.ResponseCode != HttpStatusCode.OK || r2PStatusRes is null || r2PStatusRes.status != "SUCCESSFUL")
                {
                    // IsProcessing is cleared on both outcomes of this branch; the host's raw
                    // reply, or null when none came back, is stored on the record.
                    momoPayCallBackRequest.ResponseStr = momoPayExternalRes?.ResponseStr;
                    momoPayCallBackRequest.IsProcessing = false;
                    // A definitive failure needs an actual host reply: HTTP 500, 400 or 404, or a
                    // FAILED or REJECTED status. With no reply at all, or a 200 carrying PENDING,
                    // the else branch retries instead.
                    if (!(momoPayExternalRes is null) && (momoPayExternalRes.ResponseCode == HttpStatusCode.InternalServerError || momoPayExternalRes.ResponseCode == HttpStatusCode.BadRequest || momoPayExternalRes.ResponseCode == HttpStatusCode.NotFound || r2PStatusRes?.status == "FAILED" || r2PStatusRes?.status == "REJECTED"))
                    {
                        // LogicFail is persisted before the in-memory entry is removed, so the
                        // saved state keeps the failure even if a later notification step throws.
                        momoPayCallBackRequest.CallBackStatus = (int)MomoPayCallBackStatus.LogicFail;
                        MomoPayCallBackRequestDBHelper.SaveMomoPayCallBackRequest(momoPayCallBackRequest);

                        PendingRequest pendingRequest;
                        // TryRemove returns false without throwing when the reference is not
                        // queued, and its result is not checked.
                        MoMoPayCallBackManager.PendingRequests.TryRemove(requestParameter.ReferenceId, out pendingRequest);

                        // The failed transaction is loaded by the request's MasterTransactionId;
                        // if none is found, the failure stays recorded but no merchant is
                        // notified.
                        TransactionData failedTransaction = TransactionDBHelper.GetTransaction(requestParameter.MasterTransactionId);
                        if (!(failedTransaction is null))
                        {
                            FetchMerchantChannel fetchMerchant = new FetchMerchantChannel();
                            FetchMerchantChannelRes fetchMerchantResponse = fetchMerchant.ExecuteOperation(new FetchMerchantChannelReq
                            {
                                MerchantRefId = failedTransaction.MerchantRefId
                            });

                            // A notification goes out only when the merchant channel has a notify
                            // URL. The signing key is the channel's RC4-encrypted secret,
                            // decrypted, or MwServerConstants.TerminalSecretKey when the channel
                            // has none.
                            if (!String.IsNullOrWhiteSpace(fetchMerchantResponse.NotifyURL))
                            {
                                string notifySecretKey = !String.IsNullOrWhiteSpace(fetchMerchantResponse.NotifySecretKey) ? RC4DataEncryption.DecryptData(fetchMerchantResponse.NotifySecretKey) : MwServerConstants.TerminalSecretKey;
                                // Sub-merchant and sub-terminal come from the request, not from
                                // the failed transaction; when either lookup yields null, the
                                // matching field in the notification stays null.
                                Merchant subMerchant = MerchantDBHelper.GetMerchant(requestParameter.MerchantRefId, false);
                                Terminal subTerminal = TerminalDBHelper.GetTerminal((int)requestParameter.TerminalNodeId);

                                // Both timestamps are the local time of this check, not the
                                // transaction's time, and Message and Status both carry the text
                                // LogicFail; Math.Floor with ToString gives integer strings, so a
                                // null MerchantId becomes "0".
                                NotifyPaymentReq notifyPaymentReq = new NotifyPaymentReq
                                {
                                    MerchantId = Math.Floor(failedTransaction.MerchantId.GetValueOrDefault()).ToString(),
                                    TerminalId = Math.Floor(failedTransaction.TerminalId).ToString(),
                                    DateTimeLocalTrxn = DateTime.Now.ToString("yyyyMMddHHmmss"),
                                    AuthorizationDateTime = DateTime.Now.ToString("yyyyMMddHHmmss"),
                                    Message = MomoPayCallBackStatus.LogicFail.ToString(),
                                    PaidThrough = TransactionChannel.MOMOPay.ToString(),
                                    SystemReference = failedTransaction.ID.ToString(),
                                    NetworkReference = failedTransaction.ExternalReceiptNo,
                                    MerchantReference = failedTransaction.URN,
                                    Amount = failedTransaction.Amount.GetValueOrDefault().ToString(),
                                    Tip = failedTransaction.TipAmount.GetValueOrDefault().ToString(),
                                    Currency = failedTransaction.Currency.ToString(),
                                    PayerAccount = failedTransaction.Mobile,
                                    Status = MomoPayCallBackStatus.LogicFail.ToString(),
                                    TxnType = TransactionTypeLookup.Refund,
                                    SubMerchantId = subMerchant != null ? subMerchant.MerchantId.ToString("0") : null,
                                    SubTerminalId = subTerminal != null ? subTerminal.TerminalId.ToString("0") : null
                                };

                                // Delivery to the merchant URL is handed to NotifiyWithTrails,
                                // using the failed transaction's merchant and terminal node ids;
                                // this is the last step of the failure path.
                                SendNotificationToMerchant.NotifiyWithTrails(
                                    notifyPaymentReq,
                                    fetchMerchantResponse.NotifyURL,
                                    notifySecretKey,
                                    failedTransaction.MerchantRefId.GetValueOrDefault(),
                                    failedTransaction.TerminalNodeId,
                                    true);

                            }
                        }
                    }
                    else
                    {
                        // The status stays Pending and is re-saved with IsProcessing cleared and
                        // the latest reply. The reference is scheduled again with an argument of
                        // 10, so an unanswered or undecided status query is retried rather than
                        // failed.
                        momoPayCallBackRequest.CallBackStatus = (int)MomoPayCallBackStatus.Pending;
                        MomoPayCallBackRequestDBHelper.SaveMomoPayCallBackRequest(momoPayCallBackRequest);
                        MoMoPayCallBackManager.ToReRunAgain(requestParameter.ReferenceId, 10);
                    }

                    // Both branches report Processing to the caller, the LogicFail case included,
                    // and this return skips the communication log written at the end of the try
                    // block.
                    response.Success = SuccessEnum.Processing;
                    InternalResponse = JsonConvert.SerializeObject(response);
                    return response;
                }

                // These three feed only the refund transaction row, the transfer note and BankId;
                // they are declared here so a failed lookup leaves them null instead of aborting
                // the refund.
                TransactionData refundedTransaction = null;
                Merchant merchant = null;
                Terminal terminal = null;
                // Exceptions from these lookups are discarded. A resulting null skips
                // StoreRefundTransaction and leaves the receipt number and URN empty in
                // payerMessage.
                try
                {
                    merchant = MerchantDBHelper.GetMerchant(momoPayCallBackRequest.MerchantRefId.GetValueOrDefault(), false);
                    terminal = TerminalDBHelper.GetTerminal((int)momoPayCallBackRequest.TerminalNodeId.GetValueOrDefault());
                    refundedTransaction = TransactionDBHelper.GetTransaction(momoPayCallBackRequest.MasterTransactionId.GetValueOrDefault());
                }
                catch (Exception)
                {

                }

                // A fresh Guid identifies the transfer to the host and becomes the key of both the
                // new Transfer callback record and its PendingRequests entry.
                Guid TransferReferenceId = Guid.NewGuid();
                momoPayConfigurations = new MOMOPayConfigurations
                {
                    TransactionType = MOMOPayConstants.MOMOPayTransactionType.Transfer,
                    RequestReferenceId = TransferReferenceId.ToString()
                };

                TransactionData masterTransaction = TransactionDBHelper.GetTransaction(requestParameter.MasterTransactionId);

                Currency currency = CacheManager.Instance.CurrencyList.FirstOrDefault(x => x.Id == masterTransaction.CurrencyId);

                // The request amount is converted using the currency's DecimalPlace; the transfer
                // amount and notes use this converted value, while the stored refund amounts below
                // use unconverted figures.
                decimal totalAmount = AmountConverter.ConvertFromPiaster((decimal)requestParameter.TransactionAmount, currency.DecimalPlace);

                // Fill TransferRequest obj.
                TransferReq transfer = new TransferReq
                {
                    amount = AmountConverter.ToString(totalAmount),
                    currency = currency?.Describtion,
                    externalId = masterTransaction.ID.ToString(),
                    payee = new Payer()
                    {
                        partyId = masterTransaction.Mobile,    // MSISDN
                        partyIdType = "MSISDN"
                    },
                    payeeNote = totalAmount.ToString(),
                    payerMessage = $"Transfer for transaction id {masterTransaction.ID} with total amount {totalAmount} and net amount {totalAmount.ToString() }  original trx ID {refundedTransaction?.ExternalReceiptNo}  URN {refundedTransaction?.URN}",
                };

                // payeeNote was first set to the bare amount and is overwritten here, so both
                // notes the host receives carry the same text.
                transfer.payeeNote = transfer.payerMessage;
                AdditionalExternalRequest = JsonConvert.SerializeObject(transfer);
                // The transfer body travels separately from the configuration that holds the new
                // reference id, and the pair is logged as the additional external request and
                // response.
                ExternalResponseBase responseBase2 = Host.SendMessage(transfer, momoPayConfigurations);
                AdditionalExternalResponse = JsonConvert.SerializeObject(responseBase2);

                MOMOPayExternalRes externalRes = (MOMOPayExternalRes)responseBase2;

                // An accepted transfer is acknowledged with HTTP 202; any other code, or no reply,
                // reschedules the R2P reference and throws, so the caller gets Processing. The R2P
                // record is not re-saved on this path and stays Pending, so the next run can reach
                // the transfer again.
                if (externalRes is null || externalRes.ResponseCode != HttpStatusCode.Accepted)
                {
                    MoMoPayCallBackManager.ToReRunAgain(requestParameter.ReferenceId, 10);
                    response.Success = SuccessEnum.Processing;
                    throw new PBLException(MwServerConstants.ErrorInReadingMessageFromServer);
                }
                // Marking the R2P record Success is what stops later runs, given the Pending check
                // at the top; its ResponseStr gets the status-query reply, not the transfer reply.
                momoPayCallBackRequest.CallBackStatus = (int)MomoPayCallBackStatus.Success;
                momoPayCallBackRequest.ResponseStr = momoPayExternalRes?.ResponseStr;
                MomoPayCallBackRequestDBHelper.SaveMomoPayCallBackRequest(momoPayCallBackRequest);
                // The refund row is written only when all three earlier lookups succeeded, and any
                // failure while saving it is discarded so the transfer bookkeeping below still
                // runs.
                try
                {
                    if (merchant != null && terminal != null && refundedTransaction != null)
                        StoreRefundTransaction(merchant, terminal, (decimal)momoPayCallBackRequest.TransactionAmount, momoPayCallBackRequest.HostRefId, refundedTransaction.CurrencyId.GetValueOrDefault(), refundedTransaction.URN);
                }
                catch (Exception)
                {

                }

                // A new Transfer callback record, keyed by the transfer Guid, copies the master
                // transaction's merchant, terminal and mobile plus the request amount and merchant
                // reference, persisting the payout as its own pending item.
                MomoPayCallBackRequest toggleMomoPayRequest = new MomoPayCallBackRequest
                {
                    IdGuid = TransferReferenceId,
                    CallBackType = (int)MomoPayCallBackType.Transfer,
                    CallBackStatus = (int)MomoPayCallBackStatus.Pending,
                    MerchantRefId = masterTransaction.MerchantRefId,
                    TerminalNodeId = masterTransaction.TerminalNodeId,
                    MobileNumber = masterTransaction.Mobile,
                    TransactionId = requestParameter.TransactionId,
                    HostRefId = Host.HostRefId,
                    TransactionAmount = requestParameter.TransactionAmount,
                    MasterTransactionId = masterTransaction.ID,
                    MerchantReference = momoPayCallBackRequest.MerchantReference
                };

                MomoPayCallBackRequestDBHelper.SaveMomoPayCallBackRequest(toggleMomoPayRequest);

                // The matching in-memory entry is due ten minutes from now and stores the host's
                // HostID, whereas the database record above stores HostRefId; TryAdd does nothing
                // if the key already exists.
                MoMoPayCallBackManager.PendingRequests.TryAdd(TransferReferenceId, new PendingRequest
                {
                    RunTime = DateTime.Now.AddMinutes(10),
                    CallBackType = (int)MomoPayCallBackType.Transfer,
                    CallBackStatus = (int)MomoPayCallBackStatus.Pending,
                    MerchantRefId = masterTransaction.MerchantRefId,
                    TerminalNodeId = masterTransaction.TerminalNodeId,
                    MobileNumber = masterTransaction.Mobile,
                    TransactionId = requestParameter.TransactionId,
                    HostId = Host.HostID,
                    TransactionAmount = requestParameter.TransactionAmount,
                    MasterTransactionId = masterTransaction.ID,
                    MerchantReference = momoPayCallBackRequest.MerchantReference
                });

                // The transfer is recorded as settled and Transfered; RefundAmount is the raw
                // request TransactionAmount, not the converted totalAmount, and BankId falls back
                // to 0 when the merchant lookup failed.
                MomoPayTransferAfterDeliveryStatus momoPayTransferAfterDeliveryStatus = new MomoPayTransferAfterDeliveryStatus
                {
                    CurrencyId = currency.Id,
                    IsSettled = true,
                    MerchantRefId = requestParameter.MerchantRefId,
                    TransactionId = requestParameter.TransactionId,
                    Status = MomoPayTransferAfterDeliveryStatusEum.Transfered,
                    TransferDateTime = DateTime.Now,
                    RefundAmount = (decimal)(requestParameter.TransactionAmount),
                    BankId = merchant?.BankId ?? 0
                };

                MomoPayTransferAfterDeliveryStatusDbHelper.SaveMomoPayTransfetAfterDeliveryStatus(momoPayTransferAfterDeliveryStatus);


                //Fill response
                response.Success = SuccessEnum.Success;

                // The success path logs only here; the early returns above write no communication
                // log.
                InternalResponse = JsonConvert.SerializeObject(response);
                CommunicationLog CommunicationLogObj = FillCommunicationLogObj(requestParameter);
                SaveCommunicationLogsAndExceptionLogs(CommunicationLogObj, out currCommunicationLogId);
            }
            catch (Exception ex)
            {
                // Any exception is recorded and logged, including the deliberate one after a
                // rejected transfer. The returned response keeps whatever Success value was set
                // before the throw, which is Processing in that case.
                ListExceptionDetails.Add(new ExceptionDetails(ex));
                InternalResponse = JsonConvert.SerializeObject(response);
                CommunicationLog CommunicationLogObj = FillCommunicationLogObj(requestParameter);
                SaveCommunicationLogsAndExceptionLogs(CommunicationLogObj, out currCommunicationLogId);
            }
            return response;
        }

        /// <summary>
        /// Builds a refund transaction row stamped with the current time and the success action
        /// code. Merchant and terminal ids come from the lookups, and amount, host, currency and
        /// URN from the callback record and the refunded transaction. It returns the saved id,
        /// which the caller ignores.
        /// </summary>
        private long StoreRefundTransaction(Merchant merchant, Terminal terminal, decimal amountTxn, int? hostRefId, int currencyId, string urn)
        {
            Transaction transactionData = new Transaction();
            transactionData.Date = DateTime.Now;
            transactionData.Amount = amountTxn;
            transactionData.MerchantId = merchant.MerchantId;
            transactionData.MerchantRefId = merchant.MerchantRefId;
            transactionData.TerminalId = terminal.TerminalId;
            transactionData.TerminalNodeId = terminal.NodeId;
            transactionData.CurrencyId = (short)currencyId;
            // The success action code constant is parsed as an int; a parse failure would throw
            // into the caller's discarding catch.
            transactionData.ResponseCode = Convert.ToInt32(MiGSConstants.SuccessActionCode);
            transactionData.TxnTypeId = (byte)TransactionTypeLookup.Refund;
            transactionData.MerchantName = merchant.MerchantName;
            transactionData.AggregatorId = merchant.AggregatorId;
            transactionData.HostRefId = hostRefId;
            transactionData.URN = urn;

            return TransactionDBHelper.SaveTransaction(transactionData);
        }
    }
}
