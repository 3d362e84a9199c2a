/*
 * Polls the MoMo payment host for the status of a pending refund callback and records the outcome
 * in the database and the in-memory pending queue. ExecuteOperation loads the stored callback by
 * reference id, continues only for a pending refund, finds the host by the callback's HostRefId,
 * sends a GetRefundStatus request and parses the JSON body. A failed or unfinished answer either
 * marks the callback failed and drops it from the pending queue, or leaves it pending and
 * schedules a rerun. A SUCCESSFUL answer stores a new sales transaction with its shadow-balance
 * postings, refund settlement rows and a refund detail row, may re-post the master transaction,
 * and then marks the callback succeeded. The base-class request and response fields are written as
 * a communication log on every exit except when the callback is missing or is not a pending
 * refund.
 */
using Common.Constants;
using Common.DbPropertyLayer;
using Common.Message;
using Common.Message.BalanceManagement;
using Common.Message.IntegrationMessages.MOMOPay;
using Common.Message.Issuer_Management;
using Common.Message.MoMoPayManagement;
using Common.Message.WebMessages.Output;
using Framework.Manager;
using Newtonsoft.Json;
using PBL.DBHelper;
using PBL.HostsCommunicatorEngine;
using System;
using System.Linq;
using System.Net;

namespace Framework.Core
{
    public class MomoPayCheckRefundStatusService : MomoPayCheckRefundStatusService<MomoPayCheckRefundStatusReq, MomoPayCheckRefundStatusRes>
    {
    }
    public class MomoPayCheckRefundStatusService<T, R> : PBLOperationBase<T, R>
        where T : MomoPayCheckRefundStatusReq, new()
        where R : MomoPayCheckRefundStatusRes, new()
    {
        /// <summary>
        /// Receives the id from SaveCommunicationLogsAndExceptionLogs; it is an instance field, so
        /// each save on the same instance overwrites it.
        /// </summary>
        long currCommunicationLogId = 0;
        /// <summary>
        /// Every path returns an empty R or rethrows, so callers learn the outcome only through the
        /// database rows and the PendingRequests map that this method changes.
        /// </summary>
        public override R ExecuteOperation(T requestParameter)
        {
            R OUTParameter = new R();
            // Serialized before the try block so the catch handler can log the request too.
            InternalRequest = JsonConvert.SerializeObject(requestParameter);
            try
            {
                var requestCallBack = MomoPayCallBackRequestDBHelper.GetMomoPayCallBackRequest(requestParameter.ReferenceId);
                // A missing callback, a callback of another type, or one that is no longer PENDING
                // falls through to the bare return at the end without writing any log. A replayed
                // reference id whose refund has already finished therefore does nothing.
                if (requestCallBack != null && requestCallBack.CallBackType == (int)MOMOPayConstants.MOMOPayTransactionType.Refund && requestCallBack.CallBackStatus == (int)MOMOPayConstants.MOMOPayCallBackStatus.PENDING)
                {
                    // If no host matches, nothing is sent and the callback is left as it was, but
                    // a communication log is still written after this block.
                    var host = MWServer.Instance.HostsFactory.HostsList.FirstOrDefault(x => x.HostRefId == requestCallBack.HostRefId);
                    if (host != null)
                    {
                        // Set before any logging so the communication log carries this host's
                        // format and type.
                        MessageFormatId = (int)host.MessageFormat;
                        MessageTypeId = host.MessageType;
                        var requestPara = new MOMOPayConfigurations()
                        {
                            TransactionType = MOMOPayConstants.MOMOPayTransactionType.GetRefundStatus,
                            RequestReferenceId = requestParameter.ReferenceId.ToString(),
                            BaseURL = requestParameter.BaseURL
                        };
                        ExternalRequest = JsonConvert.SerializeObject(requestPara);
                        // The reply is cast directly to MOMOPayExternalRes below, so a non-null
                        // reply of another type throws there and is logged and rethrown by the
                        // catch.
                        var response = host.SendMessage(null, requestPara);
                        ExternalResponse = JsonConvert.SerializeObject(response);
                        MOMOPayExternalRes externalResponse = null;
                        MomoPayRefundStatusRes responseBody = null;

                        if (response != null)
                        {
                            externalResponse = (MOMOPayExternalRes)response;
                            if (externalResponse != null && !string.IsNullOrWhiteSpace(externalResponse.ResponseStr))
                            {
                                // A blank or whitespace-only ResponseStr leaves responseBody null,
                                // which sends the call into the failure handling below.
                                responseBody = JsonConvert.DeserializeObject<MomoPayRefundStatusRes>(externalResponse.ResponseStr);
                            }
                        }
                        // Success needs all of these: a reply, a non-null ResponseStr, HTTP 200, a
                        // parsed body and a Status of exactly "SUCCESSFUL" under case-sensitive
                        // comparison. Anything else runs the failure handling and returns early.
                        if (response == null || externalResponse == null || externalResponse.ResponseStr == null || (externalResponse.ResponseCode != HttpStatusCode.OK) || responseBody == null || responseBody.Status != "SUCCESSFUL")
                        {
                            // HTTP 500, 400 and 404 are treated as final. The callback becomes
                            // FAILED, leaves the pending map, and a refund detail row is written
                            // with Stage 3 and Status 0. Other codes, and HTTP 200 with any other
                            // status, go to the else branch.
                            if ((externalResponse != null) && (externalResponse.ResponseCode == HttpStatusCode.InternalServerError || externalResponse.ResponseCode == HttpStatusCode.BadRequest || externalResponse.ResponseCode == HttpStatusCode.NotFound))
                            {
                                requestCallBack.ResponseStr = externalResponse?.ResponseStr;
                                requestCallBack.IsProcessing = false;
                                requestCallBack.CallBackStatus = (int)MOMOPayConstants.MOMOPayCallBackStatus.FAILED;
                                MomoPayCallBackRequestDBHelper.SaveMomoPayCallBackRequest(requestCallBack);
                                // Removing a key that is not in the map does nothing.
                                MoMoPayCallBackManager.PendingRequests.TryRemove(requestParameter.ReferenceId, out PendingRequest pendingRequest);
                                MomoPayRefundTxnDetailsDbHelper.SaveMomoPayRefundTxnDetails(new MomoPayRefundTxnDetails
                                {
                                    MasterTransactionId = requestParameter.TransactionId,
                                    TransactionId = requestParameter.TransactionId,
                                    MerchantRefId = requestParameter.MerchantRefId,
                                    TerminalNodeId = requestParameter.TerminalNodeId,
                                    Stage = 3,
                                    Status = 0,
                                    Reason = response == null ? "Empty response for get refund status" : externalResponse.ResponseStr,
                                    DateTime = DateTime.Now,
                                    TransactionAmount = requestParameter.TransactionAmount,
                                    TransactionDeliveryAmount = requestParameter.TransactionDeliveryAmount,
                                    TransactionLogisticFees = requestParameter.TransactionLogisticFees
                                });
                            }
                            else
                            {
                                requestCallBack.ResponseStr = externalResponse?.ResponseStr;
                                requestCallBack.IsProcessing = false;
                                // A null body (for example HTTP 503 or an unreadable reply) or a
                                // status such as "PENDING" compares unequal to "FAILED". The
                                // callback then stays PENDING and is queued again with 1 when the
                                // host has ManualCheckStatus and with 10 otherwise.
                                if (responseBody?.Status != "FAILED")
                                {
                                    requestCallBack.CallBackStatus = (int)MOMOPayConstants.MOMOPayCallBackStatus.PENDING;
                                    MoMoPayCallBackManager.ToReRunAgain(requestParameter.ReferenceId, host.ManualCheckStatus ? 1 : 10);
                                }
                                else
                                {
                                    // Only a body whose Status is exactly "FAILED" ends the refund
                                    // here. Unlike the other branch, the pending-map removal below
                                    // is keyed by the callback's IdGuid.
                                    MomoPayRefundTxnDetailsDbHelper.SaveMomoPayRefundTxnDetails(new MomoPayRefundTxnDetails
                                    {
                                        MasterTransactionId = requestParameter.TransactionId,
                                        TransactionId = requestParameter.TransactionId,
                                        MerchantRefId = requestParameter.MerchantRefId,
                                        TerminalNodeId = requestParameter.TerminalNodeId,
                                        Stage = 3,
                                        Status = 0,
                                        Reason = response == null ? "Empty response for get refund status" : externalResponse.ResponseStr,
                                        DateTime = DateTime.Now,
                                        TransactionAmount = requestParameter.TransactionAmount,
                                        TransactionDeliveryAmount = requestParameter.TransactionDeliveryAmount,
                                        TransactionLogisticFees = requestParameter.TransactionLogisticFees
                                    });
                                    requestCallBack.CallBackStatus = (int)MOMOPayConstants.MOMOPayCallBackStatus.FAILED;
                                    MoMoPayCallBackManager.PendingRequests.TryRemove(requestCallBack.IdGuid, out PendingRequest pendingRequest1);
                                }
                            }
                            // Persists whatever status the branch above set, before logging and
                            // returning the empty result.
                            MomoPayCallBackRequestDBHelper.SaveMomoPayCallBackRequest(requestCallBack);
                            InternalResponse = JsonConvert.SerializeObject(OUTParameter);
                            var commObj1 = FillCommunicationLogObj(requestParameter);
                            SaveCommunicationLogsAndExceptionLogs(commObj1, out currCommunicationLogId);
                            return OUTParameter;
                        }
                        // Reached only on a SUCCESSFUL refund status.
                        var merchant = MerchantDBHelper.GetMerchant(requestParameter.MerchantRefId);
                        long terminalNodeId = requestParameter.TerminalNodeId;
                        // The long node id goes through a string into int.Parse, so a value
                        // outside the int range throws OverflowException and reaches the catch.
                        var terminal = TerminalDBHelper.GetTerminal(int.Parse(terminalNodeId.ToString()));
                        // The transaction being refunded supplies the currency and URN for the new
                        // transaction.
                        var currTxn = TransactionDBHelper.GetTransaction(requestParameter.TransactionId);

                        // The new transaction's amount is the refund plus delivery, with null
                        // delivery counted as 0. For example, 100 + 15 gives 115, and 100 with no
                        // delivery gives 100.
                        var txnId = StoreTransaction(merchant, terminal, requestParameter.TransactionAmount + (requestParameter.TransactionDeliveryAmount ?? 0), host, currTxn.CurrencyId ?? 0, currTxn.URN);
                        var txn = TransactionDBHelper.GetTransaction(txnId);

                        // The gross amount includes delivery, but the net amount is the refund
                        // amount alone. With the numbers above, amount is 115 and net is 100.
                        StoreAMSTransaction(merchant, terminal, txn, requestParameter.TransactionAmount + (requestParameter.TransactionDeliveryAmount ?? 0), requestParameter.TransactionAmount);
                        // Looked up by the refunded TransactionId alone. When no settlement
                        // exists, no refund settlement rows are written.
                        var settlement = MomoPaySettelmentAfterDeliveryDbHelper.GetByTxnIdAndMerchantRefId(requestParameter.TransactionId);
                        if (settlement != null)
                        {
                            // Both rows link the new transaction to the original settlement. The
                            // first row carries the refund amount and logistic fees; the second
                            // carries only the delivery amount. For example, refund 100, delivery
                            // 15 and fees 5 give rows (100, fees 5) and (0, delivery 15).
                            var deliverySettBeforeRefund = new MomoPaySettelmentAfterDelivery()
                            {
                                MerchantRefId = requestParameter.MerchantRefId,
                                TerminalNodeId = terminalNodeId,
                                TransactionId = txnId,
                                IsRefund = true,
                                OriginalId = settlement.Id,
                                MasterTransactionId = settlement.MasterTransactionId,
                                Amount = requestParameter.TransactionAmount,
                                LogisticFeesAmount = requestParameter.TransactionLogisticFees

                            };
                            var amsSettBeforeRefund = new MomoPaySettelmentAfterDelivery()
                            {
                                MerchantRefId = requestParameter.MerchantRefId,
                                TerminalNodeId = terminalNodeId,
                                TransactionId = txnId,
                                IsRefund = true,
                                OriginalId = settlement.Id,
                                MasterTransactionId = settlement.MasterTransactionId,
                                Amount = 0,
                                DeliveryAmount = requestParameter.TransactionDeliveryAmount ?? 0

                            };
                            MomoPaySettelmentAfterDeliveryDbHelper.SaveMomoPaySettelmentAfterDelivery(deliverySettBeforeRefund);
                            MomoPaySettelmentAfterDeliveryDbHelper.SaveMomoPaySettelmentAfterDelivery(amsSettBeforeRefund);


                        }
                        // Status 1 here is the counterpart of the Status 0 rows written on
                        // failure. Unlike those rows, MasterTransactionId is taken from the
                        // request's MasterTransactionId.
                        MomoPayRefundTxnDetailsDbHelper.SaveMomoPayRefundTxnDetails(new MomoPayRefundTxnDetails
                        {
                            MasterTransactionId = requestParameter.MasterTransactionId,
                            TransactionId = requestParameter.TransactionId,
                            MerchantRefId = requestParameter.MerchantRefId,
                            TerminalNodeId = requestParameter.TerminalNodeId,
                            Stage = 3,
                            Status = 1,
                            DateTime = DateTime.Now,
                            TransactionAmount = requestParameter.TransactionAmount,
                            TransactionDeliveryAmount = requestParameter.TransactionDeliveryAmount,
                            TransactionLogisticFees = requestParameter.TransactionLogisticFees
                        });
                        // A null MasterTransactionId is passed as 0.
                        var merchantLinkedSubMerchantsWallets = MomoPaySettelmentAfterDeliveryDbHelper.GetAllMasterTransactionSubMerchantsData(requestParameter.MasterTransactionId ?? 0);
                        // A null or empty result skips the re-post.
                        if (merchantLinkedSubMerchantsWallets?.Any() == true)
                        {
                            var deliveries = merchantLinkedSubMerchantsWallets.Where(x => x.DeliveryOriginalId != null).ToList();
                            var settlements = merchantLinkedSubMerchantsWallets.Where(x => x.OriginalId != null).ToList();
                            // Delivery rows are those with DeliveryOriginalId set and settlement
                            // rows those with OriginalId set, so a row with both counts in both
                            // sums. For example, deliveries of 60 and 40 against settlements of
                            // 100 are equal, so the master transaction is re-posted. If no row has
                            // either id set, both sums are 0 and the re-post still runs.
                            if (deliveries.Sum(x => x.Amount) == settlements.Sum(x => x.Amount))
                            {
                                var originalTxn = TransactionDBHelper.GetTransaction(requestParameter.MasterTransactionId ?? 0);
                                var originalAMSTxn = AMSTransactionsDBHelper.GetAMSTransactionByTxnId(requestParameter.MasterTransactionId ?? 0);
                                var currMerchant = MerchantDBHelper.GetMerchant(originalTxn.MerchantRefId ?? 0);
                                var currTerminal = TerminalDBHelper.GetTerminal(originalTxn.TerminalNodeId ?? 0);
                                // Re-posts the master transaction's full amount (null as 0) with
                                // its merchant, terminal, currency and URN, using the net amount
                                // from the master's AMS record.
                                var txnIdLinked = StoreTransaction(currMerchant, currTerminal, originalTxn.Amount ?? 0, host, originalTxn.CurrencyId ?? 0, originalTxn.URN);
                                var txnLinked = TransactionDBHelper.GetTransaction(txnIdLinked);
                                StoreAMSTransaction(currMerchant, currTerminal, txnLinked, originalTxn.Amount ?? 0, originalAMSTxn.NetAmount);
                            }
                        }
                        // The callback is marked Succeed only after all postings. An exception
                        // earlier leaves the stored callback unsaved, so it stays PENDING in the
                        // database.
                        requestCallBack.ResponseStr = externalResponse.ResponseStr;
                        requestCallBack.IsProcessing = false;
                        requestCallBack.CallBackStatus = (int)MOMOPayConstants.MOMOPayCallBackStatus.Succeed;
                        MomoPayCallBackRequestDBHelper.SaveMomoPayCallBackRequest(requestCallBack);
                        MoMoPayCallBackManager.PendingRequests.TryRemove(requestParameter.ReferenceId, out PendingRequest successPendingRequest);

                    }


                    // Reached after the success path or when no host was found.
                    InternalResponse = JsonConvert.SerializeObject(OUTParameter);
                    var commObj = FillCommunicationLogObj(requestParameter);
                    SaveCommunicationLogsAndExceptionLogs(commObj, out currCommunicationLogId);
                    return OUTParameter;

                }

                return OUTParameter;


            }
            catch (Exception ex)
            {
                // Logs the exception together with the empty result, then rethrows with its
                // original stack trace.
                InternalResponse = JsonConvert.SerializeObject(OUTParameter);
                ListExceptionDetails.Add(new ExceptionDetails(ex));
                var commObj = FillCommunicationLogObj(requestParameter);
                SaveCommunicationLogsAndExceptionLogs(commObj, out currCommunicationLogId);
                throw;
            }
        }
        /// <summary>
        /// Builds a Sales transaction with the success response code and returns the id from
        /// SaveTransaction. It is used both for the refund transaction and for the master re-post.
        /// The currency id is narrowed to short.
        /// </summary>
        private long StoreTransaction(Merchant merchant, Terminal terminal, decimal amountTxn, HostsCommunicator host, int currencyId, string urn)
        {
            var trxn = new Transaction();
            trxn.Date = DateTime.Now;
            trxn.Amount = amountTxn;
            trxn.MerchantId = merchant.MerchantId;
            trxn.MerchantRefId = merchant.MerchantRefId;
            trxn.TerminalId = terminal.TerminalId;
            trxn.TerminalNodeId = terminal.NodeId;
            trxn.CurrencyId = (short)currencyId;
            trxn.ResponseCode = Convert.ToInt32(MiGSConstants.SuccessActionCode);
            trxn.TxnTypeId = TransactionType.Sales;
            trxn.MerchantName = merchant.MerchantName;
            trxn.AggregatorId = merchant.AggregatorId;
            trxn.HostRefId = host.HostRefId;
            trxn.URN = urn;
            return TransactionDBHelper.SaveTransaction(trxn);
        }
        /// <summary>
        /// Neither caller passes mdrValue, so it stays 0. The two shadow-balance calls receive
        /// identical requests, with the amount passed as a string.
        /// </summary>
        private void StoreAMSTransaction(Merchant merchant, Terminal terminal, Transaction transaction,
            decimal amount, decimal netAmount, decimal mdrValue = 0)
        {
            // Net amount is floored only when this bank's NotAllowedForPts value parses as true,
            // for example 99.75 becomes 99. A missing or unparseable value parses as false and
            // leaves the amount unchanged.
            bool.TryParse(SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.NotAllowedForPts, merchant.BankId), out var allowedForPts);
            if (allowedForPts)
            {
                netAmount = Math.Floor(netAmount);
            }
            var shadowBalance = new ValidateShadowBalance();
            // The limit check returns nothing that this method reads, so ShadowBalanceSuccess runs
            // next unless the check throws.
            shadowBalance.ShadowBalanceCheckLimit(new ValidateShadowBalanceReq
            {
                CurrencyId = transaction.CurrencyId,
                CurrentMerchant = merchant,
                MDRValue = mdrValue,
                TxnAmount = amount.ToString(),
                NetAmount = netAmount,
                TerminalId = terminal.TerminalId.ToString(),
                Transaction = transaction,
                TrxnId = transaction.ID,
                TxnTypeId = TransactionType.Sales
            });

            shadowBalance.ShadowBalanceSuccess(new ValidateShadowBalanceReq
            {
                CurrencyId = transaction.CurrencyId,
                CurrentMerchant = merchant,
                MDRValue = mdrValue,
                TxnAmount = amount.ToString(),
                NetAmount = netAmount,
                TerminalId = terminal.TerminalId.ToString(),
                Transaction = transaction,
                TrxnId = transaction.ID,
                TxnTypeId = TransactionType.Sales
            });
        }
        /// <summary>
        /// The log points at the master transaction when IsMaster is set, and otherwise at the
        /// request's TransactionId. RequestDateTime is the time the log is built, as a
        /// current-culture string. The node id is cast from long to int.
        /// </summary>
        public override CommunicationLog FillCommunicationLogObj(T request)
        {
            CommunicationLog communicationLog = new CommunicationLog();
            communicationLog.RequestDateTime = DateTime.Now.ToString();
            communicationLog.TransactionLogId = request.IsMaster ? request.MasterTransactionId : request.TransactionId;
            communicationLog.MerchantRefId = request.MerchantRefId;
            communicationLog.TerminalNodeId = (int)request.TerminalNodeId;
            return communicationLog;
        }


    }
}
