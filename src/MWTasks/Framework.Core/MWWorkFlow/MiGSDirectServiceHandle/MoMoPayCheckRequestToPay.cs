/*
 * Polls the payment host for the status of a stored request-to-pay callback record and, once the
 * host reports success, turns it into a stored sale. ExecuteOperation loads the record by Id and
 * acts only on an Active R2P record. It sends a status query through the configured host. A
 * non-success reply either re-queues the record through MoMoPayCallBackManager.ToReRunAgain or
 * ends it as failed. A successful reply goes through StoreTransaction, which saves and notifies
 * inside one TransactionScope, then through fee and shadow-balance updates and an optional
 * sub-merchant split. The base-class request and response strings gathered along the way are
 * encrypted and logged at the end, or saved as a communication log on the non-success path.
 */
using Common.Constants;
using Common.DbPropertyLayer;
using Common.Exceptions;
using Common.Message.BalanceManagement;
using Common.Message.CubeMessages;
using Common.Message.IntegrationMessages;
using Common.Message.IntegrationMessages.MOMOPay;
using Common.Message.IntegrationMessages.PayInterface;
using Common.Message.MoMoPayManagement;
using Framework.Manager;
using Hangfire;
using Newtonsoft.Json;
using PBL.Adapters;
using PBL.DBHelper;
using PBL.HostsCommunicatorEngine;
using PBL.Security;
using PBL.Utilities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Transactions;
using Transaction = Common.DbPropertyLayer.Transaction;

namespace Framework.Core
{
    public class MoMoPayCheckRequestToPay<T, R> : PBLOperationBase<T, R> where T : Common.Message.Framework.core.MoMoPayCheckRequestToPayReq, new()
        where R : Common.Message.Framework.core.MoMoPayCheckRequestToPayRes, new()
    {
        /// <summary>
        /// Starts at 0 and is assigned only by SaveCommunicationLogsAndExceptionLogs on the
        /// non-success path; the final LogCommunicationMessage call receives it.
        /// </summary>
        private long currCommunicationLog = 0;

        /// <summary>
        /// The returned response is the freshly constructed R; no member of it is set here, so
        /// results are carried by the saved callback record, the stored transaction and the logs.
        /// </summary>
        public override R ExecuteOperation(T requestParameter)
        {
            R response = new R();

            MomoPayCallBackRequest momoPayCallBackRequest = PBL.DBHelper.MomoPayCallBackRequestDBHelper.GetMomoPayCallBackRequest(requestParameter.Id);
            // Serialized before the null check, so a missing record is logged as the JSON text for
            // null.
            InternalRequest = JsonConvert.SerializeObject(momoPayCallBackRequest);
            if (momoPayCallBackRequest != null)
            {
                // Any other callback type or status skips all host work and falls through to the
                // encrypted logging below.
                if (momoPayCallBackRequest.CallBackType == (int)Constants.MOMOPayCallBackType.R2PTransaction && momoPayCallBackRequest.CallBackStatus == (int)Constants.MOMOPayCallBackStatus.Active)
                {
                    HostsCommunicatorWithVariables momoPayCommunicator = MWServer.Instance.HostsFactory.GetHost(requestParameter.HostId);
                    if (momoPayCommunicator != null)
                    {
                        MOMOPayConfigurations momoPayConfigurations = new MOMOPayConfigurations();
                        momoPayConfigurations.TransactionType = Common.Constants.MOMOPayConstants.MOMOPayTransactionType.R2PTransactionStatus;
                        // The host is queried by the callback record's own Id, so the same Id
                        // later keys the pending dictionary, the retry and the CheckStatus
                        // request.
                        momoPayConfigurations.RequestReferenceId = requestParameter.Id.ToString();
                        momoPayConfigurations.MomoPayApiUser = requestParameter.MomoPayApiUser;
                        momoPayConfigurations.MomoPayApiPassword = requestParameter.MomoPayApiPassword;


                        ExternalRequest = JsonConvert.SerializeObject(momoPayConfigurations);
                        ExternalResponseBase externalResponse = momoPayCommunicator.SendMessage(null, momoPayConfigurations);
                        ExternalResponse = JsonConvert.SerializeObject(externalResponse);

                        MOMOPayExternalRes extRes = null;
                        GetR2PStatusRes r2PStatusRes = null;
                        // The body is parsed only when the reply is a MOMOPayExternalRes with a
                        // non-blank ResponseStr; body text that is not valid JSON makes
                        // DeserializeObject throw out of this method.
                        if (externalResponse != null)
                        {
                            extRes = externalResponse as MOMOPayExternalRes;
                            if (extRes != null && !string.IsNullOrWhiteSpace(extRes.ResponseStr))
                            {
                                r2PStatusRes = JsonConvert.DeserializeObject<GetR2PStatusRes>(extRes.ResponseStr);
                            }
                        }

                        // Success needs every condition at once: a typed reply, HTTP 200, a parsed
                        // body and a status exactly equal to "SUCCESSFUL" (case-sensitive).
                        if (externalResponse == null || extRes == null || extRes.ResponseStr == null || extRes.ResponseCode != HttpStatusCode.OK || r2PStatusRes == null || r2PStatusRes.status != "SUCCESSFUL")
                        {
                            momoPayCallBackRequest.IsProcessing = false;
                            // Replies of 400, 404 or 500 end the record as failed and remove its
                            // Id from the pending dictionary, with no retry.
                            if (extRes != null && (extRes.ResponseCode == HttpStatusCode.BadRequest ||
                                extRes.ResponseCode == HttpStatusCode.NotFound ||
                                extRes.ResponseCode == HttpStatusCode.InternalServerError))
                            {
                                momoPayCallBackRequest.CallBackStatus = (int)Constants.MOMOPayCallBackStatus.TerminatedAndFailed;
                                momoPayCallBackRequest.ResponseStr = extRes?.ResponseStr;
                                PendingRequest momoRequest;
                                MoMoPayCallBackManager.PendingRequests.TryRemove(requestParameter.Id, out momoRequest);
                                PBL.DBHelper.MomoPayCallBackRequestDBHelper.SaveMomoPayCallBackRequest(momoPayCallBackRequest);
                            }
                            else
                            {
                                momoPayCallBackRequest.ResponseStr = extRes?.ResponseStr;

                                momoPayCallBackRequest.IsProcessing = false;
                                // Worked cases: HTTP 200 with status "PENDING" keeps the record
                                // Active and calls ToReRunAgain(Id, 1). A 503 or a missing body
                                // leaves r2PStatusRes null, and null != "FAILED" is true, so it is
                                // retried too. Only an explicit "FAILED" ends the record here.
                                if (r2PStatusRes?.status != "FAILED")
                                {
                                    momoPayCallBackRequest.CallBackStatus = (int)Constants.MOMOPayCallBackStatus.Active;
                                    MoMoPayCallBackManager.ToReRunAgain(requestParameter.Id, 1);
                                }
                                else
                                {
                                    momoPayCallBackRequest.CallBackStatus = (int)Constants.MOMOPayCallBackStatus.TerminatedAndFailed;
                                    PendingRequest momoRequest;
                                    MoMoPayCallBackManager.PendingRequests.TryRemove(requestParameter.Id, out momoRequest);
                                }
                                PBL.DBHelper.MomoPayCallBackRequestDBHelper.SaveMomoPayCallBackRequest(momoPayCallBackRequest);
                            }

                            // This early return skips the encrypted LogCommunicationMessage call
                            // at the end; this path records through
                            // SaveCommunicationLogsAndExceptionLogs instead.
                            CommunicationLog currCommunicationObj = FillCommunicationLogObj(requestParameter);
                            SaveCommunicationLogsAndExceptionLogs(currCommunicationObj, out currCommunicationLog);

                            return response;

                        }

                        // A null id becomes 0 through GetValueOrDefault. Both results are
                        // dereferenced without checks, so the record must point at an existing
                        // merchant and terminal.
                        Merchant merchant = PBL.DBHelper.MerchantDBHelper.GetMerchant((long)momoPayCallBackRequest.MerchantRefId.GetValueOrDefault(), false);
                        Terminal terminalRespone = PBL.DBHelper.TerminalDBHelper.GetTerminal((int)momoPayCallBackRequest.TerminalNodeId.GetValueOrDefault());

                        // Copied onto the request so that FillCommunicationLogObj, which reads
                        // these two fields, can use the master merchant and terminal.
                        requestParameter.MasterMerchantRefId = merchant.MerchantRefId;
                        requestParameter.MasterTerminalNodeId = terminalRespone.NodeId;

                        // The adapter maps the host reply into ExecuteTransactionRes.
                        // StoreTransaction takes the amount, currency code and retrieval reference
                        // from it.
                        MessagesAdapter msgAdapter = MessagesAdapter.CreateAdapter(momoPayCommunicator.MessageType, momoPayCommunicator.MessageFormat);
                        ExecuteTransactionRes executeTransactionRes = new ExecuteTransactionRes();
                        msgAdapter.ConvertFromExternalResponse(externalResponse, executeTransactionRes);

                        bool notAllowedForPts;
                        // A missing or non-boolean setting leaves the flag false, so the net
                        // amount is not rounded up below.
                        bool.TryParse(SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.NotAllowedForPts, merchant.BankId), out notAllowedForPts);

                        string extRefNo;

                        // Argument order matters: the callback Id fills StoreTransaction's
                        // merchantReference parameter, and the request's MerchantReference fills
                        // its urn parameter. That parameter becomes the stored URN and the
                        // notification's MerchantReference.
                        long storedTrxId = StoreTransaction(executeTransactionRes, merchant, terminalRespone, momoPayCommunicator.HostRefId, momoPayCallBackRequest.Id.ToString(), requestParameter.MerchantReference, (requestParameter.MobileNumber), out extRefNo);

                        // The record is marked successful and linked to the new transaction only
                        // after StoreTransaction has committed.
                        momoPayCallBackRequest.CallBackStatus = (int)Constants.MOMOPayCallBackStatus.TerminatedAndSuccessful;

                        momoPayCallBackRequest.ResponseStr = extRes?.ResponseStr;
                        momoPayCallBackRequest.TransactionId = storedTrxId;
                        PBL.DBHelper.MomoPayCallBackRequestDBHelper.SaveMomoPayCallBackRequest(momoPayCallBackRequest);

                        PendingRequest momoPayCallBackRequest1;
                        // Removing the Id from the pending dictionary matches what every ending
                        // branch above does.
                        MoMoPayCallBackManager.PendingRequests.TryRemove(requestParameter.Id, out momoPayCallBackRequest1);
                        bool signalRClientCheck = false;
                        // Hangfire serializes this call and its arguments and runs it later on a
                        // worker, so CheckTxnStatus must not depend on this instance's state. A
                        // missing setting leaves the flag false.
                        bool.TryParse(SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.IsUseSignalR), out signalRClientCheck);
                        if (signalRClientCheck)
                        {
                            BackgroundJob.Enqueue(() => CheckTxnStatus(requestParameter, merchant.MomoPayAccountId));
                        }

                        AMSService amsService = new AMSService();

                        // The saved row is read back so the fee and balance calls use the stored
                        // amount, type and currency.
                        Transaction transaction = TransactionDBHelper.GetTransaction(storedTrxId);
                        decimal acquirerAmt = 0;
                        decimal acquirerFeesVatAcpt = 0;
                        decimal MDRFeesVatAcpt = 0;

                        #region Calculate Fees

                        decimal? acquirerFees = amsService.GetAcquirerFees(Convert.ToDecimal(transaction.Amount), merchant.MerchantRefId, merchant.BankId, transaction.TxnTypeId, transaction.CurrencyId == null ? (int?)null : (int)transaction.CurrencyId);
                        decimal? mdrFees = amsService.GetMDRValue(transaction.ID);

                        // acquirerAmt stays 0 when the host gives no amount. Otherwise the text is
                        // parsed with decimal.Parse, which throws on non-numeric text, and
                        // converted using the currency's decimal fraction.
                        if (!string.IsNullOrWhiteSpace(r2PStatusRes?.amount))
                        {
                            int decimalFraction = CurrencyManagement.GetDecimalFraction(transaction.CurrencyId == null ? (int?)null : (int)transaction.CurrencyId);
                            acquirerAmt = AmountConverter.ConvertToPiaster((decimal.Parse(r2PStatusRes?.amount)), decimalFraction);
                        }




                        ValidateShadowBalance validateShadowBalanceObj = new ValidateShadowBalance();
                        ValidateShadowBalanceReq validateShadowBalanceReqFirst = new ValidateShadowBalanceReq();

                        validateShadowBalanceReqFirst.CurrentMerchant = merchant;
                        validateShadowBalanceReqFirst.TxnAmount = acquirerAmt.ToString();
                        // The "0" format writes the terminal id as an integer string, e.g. 123.00
                        // becomes "123". The second request below uses plain ToString().
                        validateShadowBalanceReqFirst.TerminalId = terminalRespone.TerminalId.ToString("0");
                        validateShadowBalanceReqFirst.TxnTypeId = (int)Constants.TransactionType.Sale;
                        validateShadowBalanceReqFirst.CurrencyId = transaction.CurrencyId == null ? (int?)null : (int)transaction.CurrencyId;
                        validateShadowBalanceReqFirst.MDRValue = mdrFees;
                        validateShadowBalanceReqFirst.Transaction = transaction;
                        ValidateShadowBalanceRes validateShadowBalanceResFirst = validateShadowBalanceObj.ShadowBalanceCheckLimit(validateShadowBalanceReqFirst);
                        #endregion


                        // Both VAT-acceptance arguments are passed as the zeros declared above;
                        // the fee values come from the AMS calls.
                        decimal? netAmount = Framework.Manager.TransactionManager.CalcNetSettlement(transaction.TxnTypeId, System.Convert.ToDecimal(transaction.Amount), acquirerFeesVatAcpt, MDRFeesVatAcpt, acquirerFees, mdrFees, merchant.BankId.GetValueOrDefault());


                        if (notAllowedForPts)
                        {
                            // A null net amount becomes 0. Otherwise it is rounded up, e.g. 97.25
                            // becomes 98.
                            netAmount = Math.Ceiling(netAmount.GetValueOrDefault());
                        }


                        ValidateShadowBalanceReq validateShadowBalanceReqSecond = new ValidateShadowBalanceReq();


                        validateShadowBalanceReqSecond.CurrentMerchant = merchant;
                        validateShadowBalanceReqSecond.TxnAmount = acquirerAmt.ToString();
                        validateShadowBalanceReqSecond.TrxnId = storedTrxId;
                        validateShadowBalanceReqSecond.TerminalId = terminalRespone.TerminalId.ToString();
                        validateShadowBalanceReqSecond.TxnTypeId = (int)Constants.TransactionType.Sale;
                        validateShadowBalanceReqSecond.NetAmount = netAmount;
                        validateShadowBalanceReqSecond.Transaction = transaction;
                        // The second balance call carries the stored transaction id and the net
                        // amount that the first call did not have.
                        ValidateShadowBalanceRes validateShadowBalanceResSecond = validateShadowBalanceObj.ShadowBalanceSuccess(validateShadowBalanceReqSecond);

                        // The sub-merchant split runs only when the request carries a JSON list
                        // with at least one entry. An empty list or JSON "null" skips it.
                        if (!string.IsNullOrWhiteSpace(requestParameter.MomoPaySubMerchantsDataStr))
                        {
                            var momoPaySubMerchantsData = Newtonsoft.Json.JsonConvert.DeserializeObject<System.Collections.Generic.List<Common.Message.CubeMessages.MomoPaySubMerchantData>>(requestParameter.MomoPaySubMerchantsDataStr);
                            if(momoPaySubMerchantsData?.Any() == true)
                            {
                                AddMomoPayMasterTransactions addMomoPayMasterTransObj = new AddMomoPayMasterTransactions();
                                // The split is tied to the master transaction through its id and
                                // the external receipt number returned by StoreTransaction.
                                addMomoPayMasterTransObj.ExecuteOperation(new Common.Message.Framework.core.AddMomoPayMasterTransactionsServiceReq
                                {
                                    CurrencyCodeId = (int)transaction.CurrencyId.GetValueOrDefault(),
                                    MasterMerchantMomoPayAccountId= merchant.MomoPayAccountId.GetValueOrDefault(),
                                    MasterTransactionId=storedTrxId,
                                    MomoPaySubMerchantsData=new Common.Message.CubeMessages.MomoPaySubMerchantsData
                                    {
                                        SubMerchantsData = momoPaySubMerchantsData
                                    },
                                    BankId = merchant.BankId.GetValueOrDefault()
                                    , MerchantReference= requestParameter.MerchantReference
                                    , MasterTransactionExternalReceiptNo = extRefNo
                                });
                            }
                        }
                    }

                }
            }

            // All four strings are RC5-encrypted before logging. This is reached on success and on
            // the skip paths (no record, not Active R2P, no host).
            string MoMoPayCheckRequestToPayInReq = PBL.Security.RC5DataEncryption.EncryptData(InternalRequest);
            string MoMoPayCheckRequestToPayInRes = PBL.Security.RC5DataEncryption.EncryptData(InternalResponse);
            string MoMoPayCheckRequestToPayExReq = PBL.Security.RC5DataEncryption.EncryptData(ExternalRequest);
            string MoMoPayCheckRequestToPayExRes = PBL.Security.RC5DataEncryption.EncryptData(ExternalResponse);
            long callerId = 0;

            Framework.Manager.LogManager.LogCommunicationMessage(MoMoPayCheckRequestToPayInReq, MoMoPayCheckRequestToPayInRes, MoMoPayCheckRequestToPayExReq, MoMoPayCheckRequestToPayExRes, callerId, null, null, null, null, 0, null, currCommunicationLog);

            return response;
        }



        /// <summary>
        /// Runs as a Hangfire job. It sends a CheckStatus request keyed by the callback Id and
        /// discards the reply. The QR-generator flag stays false when no account id is given or the
        /// account is not found.
        /// </summary>
        public void CheckTxnStatus(T requestParameter, long? momoPayAccountId)
        {
            try
            {
                CheckStatusReq check_Status_Req = new CheckStatusReq() { OrderKey = requestParameter.Id.ToString() };



                bool enableMomoQRGenerator = false;
                if (momoPayAccountId.HasValue)
                {
                    MomoPayAccount momoPayAccount = MomoPayAccountDbHelper.GetMomoPayAccount((long)momoPayAccountId);
                    if (momoPayAccount != null)
                    {
                        enableMomoQRGenerator = momoPayAccount.EnableMomoQRGenerator;
                    }
                }

                PayInterfaceCommunicator.Instance.SendRequest<CheckStatusRes>(check_Status_Req, PayInterfaceCommunicatorServices.CheckStatus, CUBELang.EN, true, enableMomoQRGenerator);


            }
            catch (Exception e)
            {
                // The exception is logged and rethrown so that Hangfire records the job as failed.
                LogManager.LogException(e, 0);
                throw e;
            }
        }





        /// <summary>
        /// Saves the sale and notifies the merchant and aggregator inside one ReadCommitted
        /// TransactionScope; the saved row commits only when ts.Complete is reached. An exception
        /// outside the inner try, such as short.Parse of a non-numeric currency code or a failing
        /// channel lookup, disposes the scope uncompleted and rolls the save back.
        /// </summary>
        private long StoreTransaction(ExecuteTransactionRes response, Merchant merchantRespone, Terminal terminalRespone, int hostRefId, string merchantReference, string urn, string mobileNumber, out string externalReceiptNo)
        {

            long storedTrxId = 0;
            using (TransactionScope ts = new System.Transactions.TransactionScope(TransactionScopeOption.Required, new TransactionOptions { IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted }))
            {
                Transaction transaction = new Transaction();
                transaction.Date = DateTime.Now;
                transaction.Amount = Convert.ToDecimal(response.AmountTrxn);
                transaction.MerchantId = merchantRespone.MerchantId;
                transaction.MerchantRefId = merchantRespone.MerchantRefId;
                transaction.TerminalId = terminalRespone.TerminalId;
                transaction.TerminalNodeId = terminalRespone.NodeId;
                transaction.CurrencyId = short.Parse(response.CurrencyCode);
                transaction.ResponseCode = Convert.ToInt32(MiGSConstants.SuccessActionCode);
                transaction.TxnTypeId = (int)Constants.TransactionType.Sale;
                transaction.MerchantName = merchantRespone.MerchantName;
                // Assigns the out parameter together with the stored receipt number, before
                // anything can return, as C# requires for out parameters.
                transaction.ExternalReceiptNo = externalReceiptNo = (response.RetrievalRefNr);
                transaction.AggregatorId = merchantRespone.AggregatorId;
                transaction.HostRefId = hostRefId;
                transaction.URN = urn;
                transaction.Mobile = mobileNumber;

                // The id returned by the save is used as SystemReference in both notifications and
                // is also this method's result.
                storedTrxId = TransactionDBHelper.SaveTransaction(transaction);



                #region send notify
                /// send Notification to merchant and aggregator
                FetchMerchantChannel merchantChannelObj = new FetchMerchantChannel();
                Common.Message.Framework.core.FetchMerchantChannelRes merchantChannelData = merchantChannelObj.ExecuteOperation(new Common.Message.Framework.core.FetchMerchantChannelReq() { Merchant = merchantRespone });
                // Notification runs if either the merchant URL or the aggregator URL is non-blank.
                bool willNotify = (!string.IsNullOrWhiteSpace(merchantChannelData.NotifyURL) || !string.IsNullOrWhiteSpace(merchantChannelData.AggNotifyURL));
                // The empty catch below swallows notification failures, so the transaction still
                // commits when a notify call throws.
                try
                {
                    if (willNotify)
                    {
                        if (!string.IsNullOrWhiteSpace(merchantChannelData.NotifyURL))
                        {
                            // A configured secret is RC4-decrypted before use; otherwise
                            // MwServerConstants.TerminalSecretKey is used.
                            string notifySecretKey = !string.IsNullOrWhiteSpace(merchantChannelData.NotifySecretKey) ? RC4DataEncryption.DecryptData((merchantChannelData.NotifySecretKey)) : MwServerConstants.TerminalSecretKey;
                            // Ids are floored before formatting, e.g. 1234.0 becomes "1234". The
                            // "yyyyMMddHHmmss" format yields 14 digits with no separators.
                            SendNotificationToMerchant.NotifiyWithTrails(new NotifyPaymentReq() { MerchantId = (Math.Floor(merchantRespone.MerchantId).ToString()), TerminalId = (Math.Floor(terminalRespone.TerminalId).ToString()), DateTimeLocalTrxn = DateTime.Now.ToString("yyyyMMddHHmmss"), AuthorizationDateTime = transaction.Date.GetValueOrDefault().ToString("yyyyMMddHHmmss"), Message = "Approved", PaidThrough = TransactionChannel.MobileApp.ToString(), SystemReference = storedTrxId.ToString(), NetworkReference = response.RetrievalRefNr, MerchantReference = urn, Amount = response.AmountTrxn, Tip = transaction.TipAmount.GetValueOrDefault().ToString(), Currency = response.CurrencyCode, PayerAccount = mobileNumber, Status = "Success", ActionCode = Common.Constants.MiGSConstants.SuccessActionCode }, merchantRespone.NotifyURL, notifySecretKey, merchantRespone.MerchantRefId, terminalRespone.NodeId, false);
                        }


                        if (!string.IsNullOrWhiteSpace(merchantChannelData.AggNotifyURL))
                        {
                            // The aggregator URL and secret overwrite the channel fields so the
                            // same secret-key expression can be reused. The aggregator call uses
                            // Notifiy, not NotifiyWithTrails.
                            merchantChannelData.NotifyURL = merchantChannelData.AggNotifyURL;
                            merchantChannelData.NotifySecretKey = merchantChannelData.AggNotifySecretKey;
                            string notifySecretKey = !string.IsNullOrWhiteSpace(merchantChannelData.NotifySecretKey) ? RC4DataEncryption.DecryptData((merchantChannelData.NotifySecretKey)) : MwServerConstants.TerminalSecretKey;
                            SendNotificationToMerchant.Notifiy(new NotifyPaymentReq() { MerchantId = (Math.Floor(merchantRespone.MerchantId).ToString()), TerminalId = (Math.Floor(terminalRespone.TerminalId).ToString()), DateTimeLocalTrxn = DateTime.Now.ToString("yyyyMMddHHmmss"), AuthorizationDateTime = transaction.Date.GetValueOrDefault().ToString("yyyyMMddHHmmss"), Message = "Approved", PaidThrough = TransactionChannel.MobileApp.ToString(), SystemReference = storedTrxId.ToString(), NetworkReference = response.RetrievalRefNr, MerchantReference = urn, Amount = response.AmountTrxn, Tip = transaction.TipAmount.GetValueOrDefault().ToString(), Currency = response.CurrencyCode, Status = "Success", PayerAccount = mobileNumber, ActionCode = Common.Constants.MiGSConstants.SuccessActionCode }, merchantChannelData.NotifyURL, notifySecretKey, merchantRespone.MerchantRefId, terminalRespone.NodeId, false);
                        }
                    }
                }
                catch (Exception)
                { }

                #endregion

                // Reached only when no exception escaped, because failures inside the inner try
                // are caught; without this call, disposing the scope discards the save.
                ts.Complete();
            }

            return storedTrxId;

        }


        /// <summary>
        /// RequestDateTime uses DateTime.Now.ToString(), so its text depends on the current
        /// culture. The merchant and terminal ids are whatever the request carries when this is
        /// called.
        /// </summary>
        public override CommunicationLog FillCommunicationLogObj(T request)
        {
            return new CommunicationLog
            {
                RequestDateTime = DateTime.Now.ToString(),
                MerchantRefId = request.MasterMerchantRefId,
                TerminalNodeId = request.MasterTerminalNodeId
            };
        }
    }


}
