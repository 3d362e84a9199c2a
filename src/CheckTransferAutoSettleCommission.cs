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
    public class CheckTransferAutoSettleCommission : CheckTransferAutoSettleCommission<CheckTransferAutoSettlementCommissionStatusReq, CheckTransferAutoSettlementCommissionStatusRes>
    {
        public CheckTransferAutoSettleCommission()
        { }
    }

    public class CheckTransferAutoSettleCommission<T, R> : PBLOperationBase<T, R> where T : CheckTransferAutoSettlementCommissionStatusReq, new()
                                                      where R : CheckTransferAutoSettlementCommissionStatusRes, new()
    {
        long currCommunicationLogId = 0;
        public CheckTransferAutoSettleCommission()
        { }
        public override R ExecuteOperation(T requestParameter)
        {
            var res = new R();
            try
            {
                InternalRequest = JsonConvert.SerializeObject(requestParameter);
                var getCallbackRequestQ = MomoPayCallBackRequestDBHelper.GetMomoPayCallBackRequest(requestParameter.ReferenceId);
                if(getCallbackRequestQ != null && getCallbackRequestQ.CallBackType==(int)MomoPayCallBackRequestTypes.TransferToBankCommission && getCallbackRequestQ.CallBackStatus== (int)MomoPayCallBackRequestStatuses.WaitingResponse)
                {
                    var hc = MWServer.Instance.HostsFactory.HostsList.FirstOrDefault(x => x.HostRefId == getCallbackRequestQ.HostRefId);
                    if (hc!=null)
                    {
                        MessageFormatId = (int)hc.MessageFormat;
                        MessageTypeId = (int)hc.MessageType;
                        MOMOPayConfigurations momoAdditionalConfig = new MOMOPayConfigurations() { TransactionType = Common.Constants.MOMOPayConstants.MOMOPayTransactionType.CheckTransferToBankStatusRequest, RequestReferenceId = requestParameter.ReferenceId.ToString() };
                        ExternalRequest = JsonConvert.SerializeObject(momoAdditionalConfig);
                        var hostResponseObj = hc.SendMessage(null, momoAdditionalConfig);

                        MOMOPayExternalRes momoPayExtRes = null;
                        GetTransferStatusRes getTransferStatusRes = null;
                        if (hostResponseObj != null)
                        {
                            momoPayExtRes = (MOMOPayExternalRes)hostResponseObj;
                            if (momoPayExtRes != null && !String.IsNullOrWhiteSpace(momoPayExtRes.ResponseStr))
                            {
                                getTransferStatusRes = JsonConvert.DeserializeObject<GetTransferStatusRes>(momoPayExtRes.ResponseStr);
                            }
                        }
                        ExternalResponse = JsonConvert.SerializeObject(getTransferStatusRes);
                        if (hostResponseObj == null || momoPayExtRes == null || momoPayExtRes.ResponseStr == null || momoPayExtRes.ResponseCode != System.Net.HttpStatusCode.OK || getTransferStatusRes == null || getTransferStatusRes.status != "SUCCESSFUL")
                        {
                            getCallbackRequestQ.ResponseStr = momoPayExtRes?.ResponseStr;
                            getCallbackRequestQ.IsProcessing = false;
                            if ((momoPayExtRes != null && (momoPayExtRes.ResponseCode == System.Net.HttpStatusCode.InternalServerError || momoPayExtRes.ResponseCode == System.Net.HttpStatusCode.BadRequest || momoPayExtRes.ResponseCode == System.Net.HttpStatusCode.NotFound)) || (getTransferStatusRes != null && (getTransferStatusRes.status == "FAILED" || getTransferStatusRes.status == "REJECTED")))
                            {
                                getCallbackRequestQ.CallBackStatus = (int)MomoPayCallBackRequestStatuses.Failed;
                                MomoPayCallBackRequestDBHelper.SaveMomoPayCallBackRequest(getCallbackRequestQ);
                                MoMoPayCallBackManager.PendingRequests.TryRemove(requestParameter.ReferenceId, out PendingRequest p);
                            }
                            else
                            {
                                getCallbackRequestQ.CallBackStatus = (int)MomoPayCallBackRequestStatuses.WaitingResponse;
                                MomoPayCallBackRequestDBHelper.SaveMomoPayCallBackRequest(getCallbackRequestQ);

                                MoMoPayCallBackManager.ToReRunAgain(requestParameter.ReferenceId, (int)MOMOPayConstants.MOMOPayTransactionType.CheckTransferToBankStatusRequest);
                            }

                            InternalResponse = JsonConvert.SerializeObject(res);
                            SaveCommunicationLogsAndExceptionLogs(FillCommunicationLogObj(requestParameter), out currCommunicationLogId);
                            return res;
                        }
                        else
                        {
                            var autoSettleQueueQ = MomoPayAutoSettelmentTransactionsDbHelper.GetDueDateTransactions(DateTime.Now, requestParameter.TransactionId).FirstOrDefault();
                            autoSettleQueueQ.IsSettled = true;
                            MomoPayAutoSettelmentTransactionsDbHelper.SaveAutoSettelmentTransactions(autoSettleQueueQ);

                            var orgTransQ = AMSTransactionsDBHelper.GetAMSTransactionByTxnId(requestParameter.TransactionId);
                            orgTransQ.IsSettled = true;
                            AMSTransactionsDBHelper.SaveAMSTransaction(orgTransQ);

                            var settleTransObj = AMSTransactionsDBHelper.SaveAMSTransaction(new AMSTransactions { TxnId = orgTransQ.TxnId, TransactionTypeId = (int)MOMOPayConstants.MOMOPayCallBackMethods.TransferToBankCommission, Amount = orgTransQ.Amount * -1, CRDRType = 0, MDRCalcValue = 0, ConvFees = 0, Tips = 0, AcqFees = 0, NetAmount = orgTransQ.NetAmount * -1, CreateDateTime = DateTime.Now, UpdateDateTime = DateTime.Now, ConsumerAmount = 0, MerchantRefID = orgTransQ.MerchantRefID, IsSettled = true, IsWithdrawal = true, IsSuspect = false, ExternalReferenceId = getTransferStatusRes?.financialTransactionId });
                            getCallbackRequestQ.CallBackStatus = (int)MomoPayCallBackRequestStatuses.Successful;
                            getCallbackRequestQ.ResponseStr = momoPayExtRes?.ResponseStr;
                            getCallbackRequestQ.TransactionId =(long?) requestParameter.TransactionId;
                            getCallbackRequestQ.IsProcessing = false;
                            MomoPayCallBackRequestDBHelper.SaveMomoPayCallBackRequest(getCallbackRequestQ);
                            MoMoPayCallBackManager.PendingRequests.TryRemove(requestParameter.ReferenceId, out PendingRequest p);
                        }
                    }
                }
                InternalResponse = JsonConvert.SerializeObject(res);
                SaveCommunicationLogsAndExceptionLogs(FillCommunicationLogObj(requestParameter), out currCommunicationLogId);
                return res;
            }
            catch (Exception ex)
            {
                InternalResponse = JsonConvert.SerializeObject(res);
                ListExceptionDetails.Add(new ExceptionDetails(ex));
                SaveCommunicationLogsAndExceptionLogs(FillCommunicationLogObj(requestParameter), out currCommunicationLogId);
                throw;
            }
        }
    }
}
