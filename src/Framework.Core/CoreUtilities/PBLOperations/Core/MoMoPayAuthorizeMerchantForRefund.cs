/*
 * Starts a MOMOPay refund authorization for one transaction and registers it for later callback
 * handling. ExecuteOperation validates the merchant's MomoPay data, the transaction, its AMS
 * record and the account mobile number. It then picks the MOMOPay host for the request's bank and
 * sends a CompleteRefund message tagged with a new GUID. The host's adapter converts the reply: a
 * non-success action code stores a failed refund detail and throws, while success stores a
 * callback record, queues a pending request in MoMoPayCallBackManager.PendingRequests and stores a
 * pending refund detail. Both paths write a communication log through FillCommunicationLogObj.
 */
using Common.Constants;
using Common.DbPropertyLayer;
using Common.Exceptions;
using Common.Message.CubeMessages;
using Common.Message.MoMoPayManagement;
using Common.Message.IntegrationMessages.MOMOPay;
using PBL.Adapters;
using PBL.DBHelper;
using PBL.HostsCommunicatorEngine;
using System;
using System.Linq;
using PBL.Utilities;
using System.Collections.Concurrent;
using Newtonsoft.Json;
using MOMOPayTransactionType = Common.Constants.MOMOPayConstants.MOMOPayTransactionType;

namespace Framework.Core
{
    /// <summary>
    /// Closes the generic refund authorization operation over its request and response types.
    /// </summary>
    public class MoMoPayAuthorizeMerchantForRefund : MoMoPayAuthorizeMerchantForRefund<MoMoPayAuthorizeMerchantForRefundReq, MoMoPayAuthorizeMerchantForRefundRes>
    {
    }

    public class MoMoPayAuthorizeMerchantForRefund<T, R> : PBLOperationBase<T, R>
        where T : MoMoPayAuthorizeMerchantForRefundReq, new()
        where R : MoMoPayAuthorizeMerchantForRefundRes, new()
    {

        /// <summary>
        /// Receives the communication log id from SaveCommunicationLogsAndExceptionLogs; each
        /// execution overwrites it.
        /// </summary>
        private long currCommunicationlogId = 0;

        public override R ExecuteOperation(T requestParameter)
        {

            var response = new R();

            try
            {
                // The request is serialized before validation, so even rejected requests reach the
                // communication log.
                this.InternalRequest = JsonConvert.SerializeObject(requestParameter);

                if (requestParameter == null)
                {
                    throw new PBLSystemException(MwServerConstants.InvalidRequest);
                }

                // Only merchants flagged as MoMoPay and linked to a MomoPay account continue; the
                // account id is needed for the lookup below.
                if (!requestParameter.Merchant.IsMoMoPay || !requestParameter.Merchant.MomoPayAccountId.HasValue)
                {
                    throw new PBLSystemException(MwServerConstants.InvalidMomoPayData);
                }

                var momoPayAccount = MomoPayAccountDbHelper.GetMomoPayAccount(requestParameter.Merchant.MomoPayAccountId.Value);

                Transaction transaction = null;
                AMSTransactions amsTransaction = null;

                // Both the core transaction and its AMS record must exist for the same
                // TransactionId; if either is missing, the invalid transaction error is raised.
                transaction = TransactionDBHelper.GetTransaction(requestParameter.TransactionId);
                if (transaction == null)
                {
                    throw new PBLBusinessException(MwServerConstants.InvalidTransaction);
                }

                amsTransaction = AMSTransactionsDBHelper.GetAMSTransactionByTxnId(requestParameter.TransactionId);
                if (amsTransaction == null)
                {
                    throw new PBLBusinessException(MwServerConstants.InvalidTransaction);
                }

                // The account mobile number is the login value sent to the host and the identity
                // stored in the callback and pending records.
                if (string.IsNullOrWhiteSpace(momoPayAccount.MomoPayMobileNumber))
                {
                    throw new PBLSystemException(MwServerConstants.UserName);
                }

                // The first host that uses the MOMOPay integration format for the request's BankId
                // is used; if none matches, HostNotExist is raised.
                var host = MWServer.Instance.HostsFactory.HostsList.FirstOrDefault(s => s.MessageFormat == Common.Constants.MessageFormat.MOMOPayIntegration && s.BankId == requestParameter.BankId);
                if (host == null)
                {
                    throw new PBLException(MwServerConstants.HostNotExist);
                }

                // Format and type are stored on the operation for logging, and the same pair
                // selects the adapter that maps the raw reply into an ExecuteTransactionRes.
                this.MessageFormatId = (int)host.MessageFormat;
                this.MessageTypeId = host.MessageType;

                var adapter = MessagesAdapter.CreateAdapter(host.MessageType, host.MessageFormat);

                // This GUID links the outgoing message, the callback record, the pending entry and
                // the ReferenceId returned to the caller.
                var requestReferenceId = Guid.NewGuid();


                MOMOPayConfigurations configurations = new MOMOPayConfigurations()
                {
                    TransactionType = MOMOPayTransactionType.CompleteRefund,

                    RequestReferenceId = requestReferenceId.ToString(),
                    MerchantLoginValue = momoPayAccount.MomoPayMobileNumber,
                    BaseURL = requestParameter.BaseURL
                };

                var value = new Common.Message.CubeMessages.ExecuteTransactionRes();


                // The raw request and reply are kept in ExternalRequest and ExternalResponse for
                // the log before conversion.
                this.ExternalRequest = JsonConvert.SerializeObject(configurations);
                var externalResponse = host.SendMessage(null, configurations);
                this.ExternalResponse = JsonConvert.SerializeObject(externalResponse);
                adapter.ConvertFromExternalResponse(externalResponse, value);


                // Success means the converted ActionCode equals MiGSConstants.SuccessActionCode;
                // any other value, including one the adapter never set, is a failure.
                if (value?.ActionCode != MiGSConstants.SuccessActionCode)
                {
                    // The failure is recorded at the ConfirmAuthorization stage with the host
                    // message, or with a fixed text when there is no message.
                    MomoPayRefundTxnDetailsDbHelper.SaveMomoPayRefundTxnDetails(new MomoPayRefundTxnDetails()
                    {
                        MasterTransactionId = requestParameter.MasterTransactionId,
                        TransactionId = requestParameter.TransactionId,
                        MerchantRefId = requestParameter.Merchant.MerchantRefId,
                        TerminalNodeId = requestParameter.Terminal.NodeId,
                        Stage = RefundStage.ConfirmAuthorization,
                        Status = RefundStatus.Failed,
                        Reason = value.Message == null ? "Empty response for authorizing" : value.Message,
                        DateTime = DateTime.Now,
                        TransactionAmount = requestParameter.TransactionAmount,
                        TransactionDeliveryAmount = requestParameter.TransactionDeliveryAmount,
                        TransactionLogisticFees = requestParameter.TransactionLogisticFees
                    });

                    // A host message becomes a business exception; without one, a generic
                    // exception is raised. The catch below logs both.
                    if (value.Message != null) throw new PBLBusinessException(value.Message);
                    throw new PBLException("Error");
                }
                else
                {
                    // The callback record is saved with status Sent and with the host's
                    // UniqueReferenceNumber as AuthReqId, so the later callback can be matched to
                    // this refund.
                    MomoPayCallBackRequestDBHelper.SaveMomoPayCallBackRequest(new MomoPayCallBackRequest()
                    {
                        IdGuid = requestReferenceId,
                        CallBackType = (int)Common.Framework.MomoPayCallBackType.RefundRequest,
                        CallBackStatus = (int)MoMoPayCallBackStatus.Sent,
                        MobileNumber = momoPayAccount.MomoPayMobileNumber,
                        TransactionId = requestParameter.TransactionId,
                        TransactionAmount = requestParameter.TransactionAmount,
                        TransactionDeliveryAmount = requestParameter.TransactionDeliveryAmount,
                        TransactionLogisticFees = requestParameter.TransactionLogisticFees,
                        HostRefId = host.HostRefId,
                        MerchantRefId = requestParameter.Merchant.MerchantRefId,
                        AuthReqId = value.UniqueReferenceNumber,
                        TerminalNodeId = requestParameter.Terminal.NodeId,
                        MasterTransactionId = requestParameter.MasterTransactionId,
                        BaseURL = requestParameter.BaseURL
                    });

                    // The pending entry is due five minutes from now. TryAdd leaves any existing
                    // entry under the same key untouched, and its result is not checked.
                    MoMoPayCallBackManager.PendingRequests.TryAdd(requestReferenceId,
                        new PendingRequest()
                        {
                            RunTime = DateTime.Now.AddMinutes(5),
                            CallBackType = (int)Common.Framework.MomoPayCallBackType.RefundRequest,
                            AuthReqId = value.UniqueReferenceNumber,
                            MobileNumber = momoPayAccount.MomoPayMobileNumber,
                            HostId = host.HostID,
                            TransactionId = requestParameter.TransactionId,
                            TransactionAmount = requestParameter.TransactionAmount,
                            MerchantRefId = requestParameter.Merchant.MerchantRefId,
                            TerminalNodeId = requestParameter.Terminal.NodeId,
                            CallBackStatus = (int)MoMoPayCallBackStatus.Sent,
                            MasterTransactionId = requestParameter.MasterTransactionId,
                            TransactionDeliveryAmount = requestParameter.TransactionDeliveryAmount,
                            BaseURL = requestParameter.BaseURL,
                            TransactionLogisticFees = requestParameter.TransactionLogisticFees
                        });

                    // A pending refund detail at the ConfirmAuthorization stage mirrors the failed
                    // one above, without a reason.
                    MomoPayRefundTxnDetailsDbHelper.SaveMomoPayRefundTxnDetails(new MomoPayRefundTxnDetails()
                    {
                        MasterTransactionId = requestParameter.MasterTransactionId,
                        TransactionId = requestParameter.TransactionId,
                        MerchantRefId = requestParameter.Merchant.MerchantRefId,
                        TerminalNodeId = requestParameter.Terminal.NodeId,
                        Stage = RefundStage.ConfirmAuthorization,
                        Status = RefundStatus.Pending,
                        DateTime = DateTime.Now,
                        TransactionAmount = requestParameter.TransactionAmount,
                        TransactionDeliveryAmount = requestParameter.TransactionDeliveryAmount,
                        TransactionLogisticFees = requestParameter.TransactionLogisticFees
                    });

                    // Only this path sets Sucess and ReferenceId; the failure path throws instead.
                    response.Sucess = true;
                    response.ReferenceId = requestReferenceId.ToString();

                }
                this.InternalResponse = JsonConvert.SerializeObject(response);

                this.SaveCommunicationLogsAndExceptionLogs(this.FillCommunicationLogObj(requestParameter), out currCommunicationlogId);

                return response;
            }
            catch (Exception ex)
            {
                // The exception detail is added before the log is saved, so it is written with the
                // same communication log; a bare throw keeps the original stack trace.
                this.ListExceptionDetails.Add(new ExceptionDetails(ex));
                this.InternalResponse = JsonConvert.SerializeObject(response);

                this.SaveCommunicationLogsAndExceptionLogs(this.FillCommunicationLogObj(requestParameter), out currCommunicationlogId);

                throw;
            }
        }

        /// <summary>
        /// Copies merchant and terminal from the request itself, with no database lookup; a request
        /// lacking Merchant or Terminal leaves those fields null.
        /// </summary>
        public override CommunicationLog FillCommunicationLogObj(T request)
        {
            CommunicationLog commLogObj;
            commLogObj = new CommunicationLog()
            {
                MerchantRefId = request?.Merchant?.MerchantRefId,
                TerminalNodeId = request?.Terminal?.NodeId,
                RequestDateTime = System.DateTime.Now.ToString(),
                TransactionLogId = request.TransactionId
            };
            return commLogObj;
        }
    }
}
