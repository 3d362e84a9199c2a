/*
 * Runs a two-step MoMo Pay refund against an external host: it first fetches an OAuth access
 * token, then posts a refund using that token. It only starts when the stored callback record for
 * the request Id is marked Success, and a token success flips that record to Expired. When the
 * host accepts the refund, the code saves a new Sent callback record, queues a pending status
 * check keyed by a fresh GUID, and writes a Sent refund-detail row. A failure at either stage
 * writes a Failed row with the host's response text, and a refund failure also throws. Serialized
 * requests and responses go into base-class properties and are written to a communication log on
 * both normal and exceptional exits.
 */
using Common.Constants;
using Common.DbPropertyLayer;
using Common.Exceptions;
using Common.Message.IntegrationMessages.MOMOPay;
using Common.Message.MoMoPayManagement;
using Framework.Manager;
using Newtonsoft.Json;
using PBL.DBHelper;
using PBL.HostsCommunicatorEngine;
using PBL.Utilities;
using System;
using System.Linq;
using System.Net;

namespace Framework.Core
{
    /// <summary>
    /// Non-generic entry point that binds the service to the base MoMo Pay token-and-refund request
    /// and response messages.
    /// </summary>
    public class MomoPayGetTokenAndRefundService : MomoPayGetTokenAndRefundService<MomoPayGetTokenAndRefundReq, MomoPayGetTokenAndRefundRes>
    {
    }

    /// <summary>
    /// The generic form lets derived request and response types reuse the flow, as long as each has
    /// a parameterless constructor.
    /// </summary>
    public class MomoPayGetTokenAndRefundService<T, R> : PBLOperationBase<T, R>
      where T : MomoPayGetTokenAndRefundReq, new()
      where R : MomoPayGetTokenAndRefundRes, new()
    {
        /// <summary>
        /// Overwritten by the out parameter of SaveCommunicationLogsAndExceptionLogs on every call,
        /// whether the call succeeds or throws.
        /// </summary>
        private long currCommunicationLogId = 0;
        public override R ExecuteOperation(T requestParameter)
        {
            // This response is never populated below, so callers always get a default-constructed
            // R, even after a successful refund.
            R result = new R();

            try
            {
                // Captured before any lookups so the communication log still holds the request if
                // a later step throws.
                InternalRequest = JsonConvert.SerializeObject(requestParameter);

                var requestCB = MomoPayCallBackRequestDBHelper.GetMomoPayCallBackRequest(requestParameter.Id);
                // Guard: a missing callback record, or one in any status other than Success, skips
                // all host calls, and the method only logs and returns.
                if (requestCB != null && requestCB.CallBackStatus == (short)MoMoPayCallBackStatus.Success)
                {
                    // An unknown HostId gives null here, and the flow then falls through to
                    // logging with nothing sent and no detail row written.
                    var host = MWServer.Instance.HostsFactory.GetHost(requestParameter.HostId);
                    if (host != null)
                    {
                        // Format and type ids are stored on the base operation for the
                        // communication log.
                        MessageFormatId = host.MessageFormat.GetHashCode();
                        MessageTypeId = host.MessageType;

                        var additionalConfigurationsReqGetToken = new MOMOPayConfigurations
                        {
                            TransactionType = MOMOPayConstants.MOMOPayTransactionType.GetToken,
                            MerchantLoginValue = requestParameter.MobileNumber,
                            BcAuthRefId = requestParameter.AuthReqId,
                            BaseURL = requestParameter.BaseURL
                        };
                        ExternalRequest = JsonConvert.SerializeObject(additionalConfigurationsReqGetToken);

                        // The token call sends no message body; the configuration's GetToken
                        // transaction type, merchant login and auth reference drive the request.
                        var getTokenResponse = host.SendMessage(null, additionalConfigurationsReqGetToken);
                        ExternalResponse = JsonConvert.SerializeObject(getTokenResponse);

                        // Stays false unless a non-empty access_token is parsed, so every
                        // token-stage failure path ends in the single Failed row written below.
                        var tokenObtained = false;
                        if (getTokenResponse != null)
                        {
                            // Explicit cast: a host result of another type throws
                            // InvalidCastException, which reaches the catch block and is logged
                            // and rethrown.
                            var resGetToken = (MOMOPayExternalRes)getTokenResponse;
                            // A missing MasterTransactionId becomes 0 through GetValueOrDefault.
                            // The loaded transaction supplies the currency and payee mobile for
                            // the refund.
                            var masterTransaction = TransactionDBHelper.GetTransaction(requestParameter.MasterTransactionId.GetValueOrDefault());
                            // Only HTTP 200 with a non-blank body counts as a token response; any
                            // other status goes to the GetToken failure row.
                            if (resGetToken != null && resGetToken.ResponseCode == HttpStatusCode.OK && !string.IsNullOrWhiteSpace(resGetToken.ResponseStr))
                            {
                                var getTokenRes = JsonConvert.DeserializeObject<oAuthTokenRes>(resGetToken.ResponseStr);
                                if (getTokenRes != null && !string.IsNullOrWhiteSpace(getTokenRes.access_token))
                                {
                                    tokenObtained = true;
                                    // Expiring the Success record before the refund is sent means
                                    // a repeat call with the same Id fails the guard above, even
                                    // if the refund later fails.
                                    requestCB.CallBackStatus = (short)MoMoPayCallBackStatus.Expired;
                                    MomoPayCallBackRequestDBHelper.SaveMomoPayCallBackRequest(requestCB);
                                    // This one GUID becomes the refund's RequestReferenceId, the
                                    // new callback record's IdGuid and the pending-request key,
                                    // which ties all three together.
                                    var requestId = Guid.NewGuid();
                                    var merchant = MerchantDBHelper.GetMerchant(requestParameter.MerchantRefId.GetValueOrDefault(), false);

                                    var additionalConfigurationsReqRefund = new MOMOPayConfigurations
                                    {
                                        TransactionType = MOMOPayConstants.MOMOPayTransactionType.Refund,
                                        RequestReferenceId = requestId.ToString(),
                                        MerchantToken = getTokenRes?.access_token,
                                        MerchantRefId = merchant.MerchantRefId.ToString(),
                                        BaseURL = requestParameter.BaseURL
                                    };

                                    // Passes the master transaction's currency id through
                                    // unchanged, or null when none is set.
                                    var currencyId = masterTransaction.CurrencyId == null ? (int?)null : masterTransaction.CurrencyId.GetValueOrDefault();
                                    var decimalFraction = CurrencyManagement.GetDecimalFraction(currencyId);
                                    // Refund total = amount + delivery + logistic fees, with null
                                    // optionals counted as 0, e.g. 10000 + null + 250 = 10250
                                    // before conversion.
                                    var refundAmount = (requestParameter.TransactionAmount + requestParameter.TransactionDeliveryAmount.GetValueOrDefault())
                                        + requestParameter.TransactionLogisticFees.GetValueOrDefault();
                                    // Converts the summed piaster amount using the currency's
                                    // decimal fraction. The result is used for the amount string,
                                    // the payee note and the payer message.
                                    decimal convertedAmount = AmountConverter.ConvertFromPiaster(refundAmount, decimalFraction);
                                    // The currency field takes the description of the cached
                                    // currency whose Id matches, and is null when none matches.
                                    // The payee is the master transaction's mobile, typed as
                                    // MSISDN.
                                    var refundReq = new MomoPayRefundReq
                                    {
                                        amount = AmountConverter.ToString(convertedAmount),
                                        currency = CacheManager.Instance.CurrencyList.FirstOrDefault(s => s.Id == (masterTransaction.CurrencyId == null ? (int?)null : masterTransaction.CurrencyId.GetValueOrDefault()))?.Describtion,
                                        payee = new Payer
                                        {
                                            partyId = masterTransaction.Mobile,
                                            partyIdType = "MSISDN"
                                        },
                                        externalId = requestParameter.TransactionId.ToString(),
                                        payeeNote = convertedAmount.ToString(),
                                        payerMessage = string.Format("Refund for transaction id {0} with amount {1} ", requestParameter.TransactionId, convertedAmount.ToString())
                                    };

                                    AdditionalExternalRequest = JsonConvert.SerializeObject(refundReq);
                                    // The refund call carries the body, plus configuration holding
                                    // the bearer token and the merchant's reference id.
                                    var refundResponse = host.SendMessage(refundReq, additionalConfigurationsReqRefund);
                                    AdditionalExternalResponse = JsonConvert.SerializeObject(refundResponse);

                                    // Only HTTP 202 Accepted counts as success, so any other
                                    // status, including 200, is recorded as a refund failure.
                                    if (refundResponse == null || ((MOMOPayExternalRes)refundResponse).ResponseCode != HttpStatusCode.Accepted)
                                    {
                                        var requestRefundTxnDetail = new MomoPayRefundTxnDetails
                                        {
                                            MasterTransactionId = requestParameter.MasterTransactionId,
                                            TransactionId = requestParameter.TransactionId,
                                            MerchantRefId = requestParameter.MerchantRefId.GetValueOrDefault(),
                                            TerminalNodeId = requestParameter.TerminalNodeId,
                                            Stage = (short)MoMoRefundTxnDetailsStage.Refund,
                                            Status = (short)MoMoRefundTxnDetailsStatus.Failed,
                                            Reason = (refundResponse == null) ? "Empty response for refund" : ((MOMOPayExternalRes)refundResponse).ResponseStr,
                                            DateTime = DateTime.Now,
                                            TransactionAmount = requestParameter.TransactionAmount,
                                            TransactionDeliveryAmount = requestParameter.TransactionDeliveryAmount,
                                            TransactionLogisticFees = requestParameter.TransactionLogisticFees
                                        };
                                        MomoPayRefundTxnDetailsDbHelper.SaveMomoPayRefundTxnDetails(requestRefundTxnDetail);

                                        // Thrown after the Failed row is saved. The catch block
                                        // logs and rethrows it, and no callback record or pending
                                        // request is created.
                                        throw new PBLSystemException(string.Format(MwServerConstants.MomoPayRefundError));
                                    }

                                    resGetToken = (MOMOPayExternalRes)refundResponse;
                                    // Records the outgoing refund as a Sent MoMoRefund callback,
                                    // carrying host credentials and amounts so the later status
                                    // check can rebuild the call.
                                    var requestCBGetToken = new MomoPayCallBackRequest
                                    {
                                        IdGuid = requestId,
                                        CallBackType = MoMoPayCallBacKRequestType.MoMoRefund.GetHashCode(),
                                        CallBackStatus = (short)MoMoPayCallBackStatus.Sent,
                                        MerchantRefId = requestParameter.MerchantRefId,
                                        TerminalNodeId = requestParameter.TerminalNodeId,
                                        MobileNumber = masterTransaction.Mobile,
                                        TransactionId = requestParameter.TransactionId,
                                        HostRefId = host.HostRefId,
                                        TransactionAmount = requestParameter.TransactionAmount,
                                        MasterTransactionId = requestParameter.MasterTransactionId,
                                        TransactionDeliveryAmount = requestParameter.TransactionDeliveryAmount,
                                        BaseURL = requestParameter.BaseURL,
                                        MomoPayApiUser = host.APIUserId,
                                        MomoPayApiPassword = host.APIUserPassword,
                                        TransactionLogisticFees = requestParameter.TransactionLogisticFees
                                    };

                                    MomoPayCallBackRequestDBHelper.SaveMomoPayCallBackRequest(requestCBGetToken);
                                    // The status check is scheduled 1 minute ahead when the host
                                    // uses ManualCheckStatus, otherwise 5 minutes ahead.
                                    var neededRequest = new PendingRequest
                                    {
                                        RunTime = host.ManualCheckStatus ? DateTime.Now.AddMinutes(1.0) : DateTime.Now.AddMinutes(5.0),
                                        CallBackType = MoMoPayCallBacKRequestType.MoMoRefund.GetHashCode(),
                                        MobileNumber = masterTransaction.Mobile,
                                        HostId = host.HostID,
                                        TransactionId = requestParameter.TransactionId,
                                        MerchantRefId = requestParameter.MerchantRefId,
                                        TerminalNodeId = requestParameter.TerminalNodeId,
                                        TransactionAmount = requestParameter.TransactionAmount,
                                        CallBackStatus = requestCBGetToken.CallBackStatus,
                                        MasterTransactionId = requestParameter.MasterTransactionId,
                                        TransactionDeliveryAmount = requestParameter.TransactionDeliveryAmount,
                                        BaseURL = requestParameter.BaseURL,
                                        MomoPayApiUser = host.APIUserId,
                                        MomoPayApiPassword = host.APIUserPassword,
                                        TransactionLogisticFees = requestParameter.TransactionLogisticFees
                                    };

                                    // Adds to the shared in-memory pending map. Because requestId
                                    // is a fresh GUID, the add is not expected to collide with an
                                    // existing key.
                                    MoMoPayCallBackManager.PendingRequests.TryAdd(requestId, neededRequest);

                                    // Sent row for the Refund stage. Its status is expected to be
                                    // resolved later through the callback or pending check rather
                                    // than here.
                                    var requestRTxnDetail = new MomoPayRefundTxnDetails
                                    {
                                        MasterTransactionId = requestParameter.MasterTransactionId,
                                        TransactionId = requestParameter.TransactionId,
                                        MerchantRefId = requestParameter.MerchantRefId.GetValueOrDefault(),
                                        TerminalNodeId = requestParameter.TerminalNodeId,
                                        Stage = (short)MoMoRefundTxnDetailsStage.Refund,
                                        Status = (short)MoMoRefundTxnDetailsStatus.Sent,
                                        DateTime = DateTime.Now,
                                        TransactionAmount = requestParameter.TransactionAmount,
                                        TransactionDeliveryAmount = requestParameter.TransactionDeliveryAmount,
                                        TransactionLogisticFees = requestParameter.TransactionLogisticFees
                                    };
                                    MomoPayRefundTxnDetailsDbHelper.SaveMomoPayRefundTxnDetails(requestRTxnDetail);
                                }
                            }
                        }
                        // Reached only when no token was parsed. If the token succeeds but the
                        // refund fails, the throw above skips this block.
                        if (!tokenObtained)
                        {
                            // Reason holds the raw host body when a response exists, or a fixed
                            // text when the host returned null.
                            var requestRTxnDetail = new MomoPayRefundTxnDetails
                            {
                                MasterTransactionId = requestParameter.MasterTransactionId,
                                TransactionId = requestParameter.TransactionId,
                                MerchantRefId = requestParameter.MerchantRefId.GetValueOrDefault(),
                                TerminalNodeId = requestParameter.TerminalNodeId,
                                Stage = (short)MoMoRefundTxnDetailsStage.GetToken,
                                Status = (short)MoMoRefundTxnDetailsStatus.Failed,
                                Reason = (getTokenResponse == null) ? "Empty response for get token" : ((MOMOPayExternalRes)getTokenResponse).ResponseStr,
                                DateTime = DateTime.Now,
                                TransactionAmount = requestParameter.TransactionAmount,
                                TransactionLogisticFees = requestParameter.TransactionLogisticFees,
                                TransactionDeliveryAmount = requestParameter.TransactionDeliveryAmount
                            };
                            MomoPayRefundTxnDetailsDbHelper.SaveMomoPayRefundTxnDetails(requestRTxnDetail);
                        }
                    }
                }
                // Normal exit: the log is saved once, including on the early-skip paths where no
                // host call was made.
                InternalResponse = JsonConvert.SerializeObject(result);
                var communicationLog = FillCommunicationLogObj(requestParameter);
                SaveCommunicationLogsAndExceptionLogs(communicationLog, out currCommunicationLogId);

            }
            catch (Exception ex)
            {
                // The error path serializes the same unpopulated result and attaches the exception
                // before saving the log.
                InternalResponse = JsonConvert.SerializeObject(result);
                ListExceptionDetails.Add(new ExceptionDetails(ex));

                var communicationLog = FillCommunicationLogObj(requestParameter);
                SaveCommunicationLogsAndExceptionLogs(communicationLog, out currCommunicationLogId);

                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
            return result;
        }
        /// <summary>
        /// Builds the log header with merchant and terminal ids read back from the database, and
        /// null ids when either lookup finds nothing.
        /// </summary>
        public override CommunicationLog FillCommunicationLogObj(T request)
        {
            var merchant = MerchantDBHelper.GetMerchant(request.MerchantRefId.GetValueOrDefault(), false);
            // TerminalNodeId is converted through its string form, so its text must parse as an
            // int for the log to be built.
            var terminal = TerminalDBHelper.GetTerminal(int.Parse(request.TerminalNodeId.ToString())); ;
            var communicationLog = new CommunicationLog
            {
                RequestDateTime = DateTime.Now.ToString(),
                MerchantRefId = merchant?.MerchantRefId,
                TerminalNodeId = terminal?.NodeId,
                TransactionLogId = request.MasterTransactionId,
            };

            return communicationLog;
        }
    }
}
