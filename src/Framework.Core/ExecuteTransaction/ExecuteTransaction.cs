/*
 * Runs one payment transaction request end to end. It validates the request, picks a host and
 * calls it, then handles the result according to the message type. A host is chosen in one of
 * three ways: a pass-through for the Benefit host with no host call, an explicit host that can
 * fall back to MiGS, or routing driven by bank configuration. After the call, settlements are
 * queued for storage or batch upload, 0400/0800 responses are only serialized, and other messages
 * are stored, adjusted against the shadow balance, notified and optionally tokenized. Inherited
 * fields such as currCommunicationLog, transactionMerchant, braroNiaRefNo and isShadowUpdated
 * carry state between steps and into the catch block. The catch block settles the shadow balance,
 * saves logs and records business exceptions as declined transactions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Constants;
using Common.Message.Framework.core;
using Framework.Definitions;
using Framework.Interfaces;
using PBL.HostsCommunicatorEngine;
using Common.Message.CubeMessages;
using Common.Message.Core;
using Framework.Manager;
using KellermanSoftware.CompareNetObjects;
using PBL.Adapters.EntityAdapters;
using PBL.DBHelper;
using Common.Exceptions;
using PBL.Utilities;
using Common.Message.HOST;
using System.ServiceModel.Web;
using BraroNia_Api.Controllers;
using RestSharp;
using PBL.Security;
using Common.DbPropertyLayer;
using PBL.ISOEngine;
using Newtonsoft.Json;
using System.Transactions;
using Framework.Core.Helpers.Tazweed;
using Hangfire;
using Common.Message.Cyber;
using Framework.BraroNiaHelper;

namespace Framework.Core
{
    public partial class ExecuteTransaction<T, R> : CubeOperationBase<T, R>
        where T : ExecuteTransactionReq, new()
        where R : ExecuteTransactionRes, new()
    {
        /// <summary>
        /// Fills responseParameter in place. A challenge returns early from any of the routing
        /// branches, which skips the storage, notification and communication-log steps further
        /// down.
        /// </summary>
        protected override void Execute(T requestParameter, R responseParameter)
        {
            try
            {
                // isRequestValid is a field set before Execute runs. An invalid request throws
                // straight into the catch block below.
                if (!isRequestValid)
                    ThrowExceptionForInvalidRequest();
                // Amount validation happens before any host call. If it throws, the catch block
                // calls ShadowBalanceFail whenever transactionMerchant is already set.
                ValidateTransactionAmount(requestParameter);

                #region Batch Handling

                if (isAutoBatch)
                    CheckTransactionBatch(requestParameter, responseParameter);

                #endregion

                #region Tokenization 

                // The tokenization account is only looked up for anonymous web requests that ask
                // to save the card. It is checked again after approval, where TokenizationAccount
                // must be non-null for tokenization to run.
                if (requestParameter.IsSaveCard && AllowAnonymous && requestParameter.IsWebRequest)
                    SetTokenizationAccount();


                #endregion

                #region M237 General Updates
                // receiptToken stays empty on the Benefit path and whenever no host call happens,
                // and that empty value is what gets passed to StoreTransactionInDB.
                var receiptToken = string.Empty;
                #endregion
                CheckStatusForOrderOrInvoiceStatus(requestParameter);
                // int.Parse throws on a non-numeric message type or processing code, which ends in
                // the catch block. A null isOfflinePinValid is treated as false. The resulting
                // TxnTypeId is later passed to Notify.
                TxnTypeId = CacheManager.Instance.WrapTransactionLookup(int.Parse(requestParameter.MessageTypeID), int.Parse(requestParameter.ProcessingCode), requestParameter.isOfflinePinValid ?? false);
                // The Benefit host makes no host call; the response is copied from the request.
                // Setting isShadowUpdated lets the catch block call ShadowBalanceSuccess when the
                // action code is already the success code.
                if (requestParameter.HostID == Common.Constants.BenefitConstants.BenefitHostId)//Handle UBPS
                {
                    responseParameter.HostID = requestParameter.HostID;
                    responseParameter.ActionCode = requestParameter.ActionCode;
                    responseParameter.TransactionNo = requestParameter.BenefitPaymentId;
                    ExtraInformation = requestParameter.ExtraInformation;
                    invoiceReference3 = requestParameter.BenefitPaymentId;
                    isShadowUpdated = true;
                }
                else
                {
                    // A positive HostID means the caller chose the host, so bank routing is
                    // skipped.
                    if (requestParameter.HostID > 0)
                    {
                        receiptToken = HostCallExecute(requestParameter, responseParameter, currCommunicationLog, bankId);
                        // When a challenge is needed, the action code is forced to "00" and
                        // ShadowBalanceFail is called. The method then returns, so nothing is
                        // stored and no communication log is saved here.
                        if (responseParameter.ChallengeRequired)
                        {
                            responseParameter.ActionCode = "00";
                            ShadowBalanceFail(requestParameter, transactionMerchant.MerchantRefId);
                            return;
                        }
                        else
                        {
                            // Temporary resolution: in case the requested host is not available, reroute the transaction to MiGS if enabled
                            if (responseParameter.RoutingResult == Common.Constants.RoutingResult.HostNotAvailible)
                            {
                                var host = MWServer.Instance.HostsFactory.GetHost(requestParameter.HostID);
                                // Rerouting to MiGS only applies to a 0200 message with processing
                                // code 000000, and only when the unavailable host has MiGS
                                // enabled.
                                if (host.IsMiGSEnabled && requestParameter.MessageTypeID == MessageTypeConstants.MT0200 && requestParameter.ProcessingCode == ProcessingCodeConstants.PC000000)
                                {
                                    requestParameter.HostID = MWServer.Instance.MiGSHostId;
                                    // Resetting RoutingResult means the HostNotAvailible check
                                    // after routing looks only at the MiGS attempt, not the first
                                    // one.
                                    responseParameter.RoutingResult = RoutingResult.None;
                                    // A fresh communication log is written for the rerouted
                                    // request, and it replaces currCommunicationLog for the second
                                    // host call.
                                    LogInternalRequest(requestParameter, out currCommunicationLog);
                                    receiptToken = HostCallExecute(requestParameter, responseParameter, currCommunicationLog, bankId);
                                    if (responseParameter.ChallengeRequired)
                                    {
                                        responseParameter.ActionCode = "00";
                                        ShadowBalanceFail(requestParameter, transactionMerchant.MerchantRefId);
                                        return;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // bankConfg, from BankFactory, supplies the host order lists.
                        // bankConfiguration, from the cache, supplies the routing flags.
                        var bankConfg = MWServer.Instance.BankFactory.GetBank(bankId);
                        var successHostFound = false;
                        // A null bankId becomes 0 through GetValueOrDefault.
                        var bankConfiguration = CacheManager.Instance.GetBankConfiguration(bankId.GetValueOrDefault());
                        if (bankConfiguration != null)
                        {
                            // This may assign HostID, which is why HostID is tested for 0 straight
                            // afterwards before any routing rules run.
                            UpdateHostIdByOriginalTrxn(requestParameter, bankConfiguration);
                            if (requestParameter.HostID == 0)
                            {
                                // Domestic routing needs both the bank flag and the merchant
                                // channel flag. In the Libya environment the NPG host is used,
                                // otherwise NPS. If the factory has no such host, HostID stays 0
                                // and the ICS branch below is tried instead.
                                if (bankConfiguration.DomesticRoute && merchantChannel.IsDomesticRoute)
                                {
                                    if (Common.Constants.Resources.PBL_App_GlobalResources.EnvironmentName == EnvironmentName.Libya.ToString() && (Common.Constants.Resources.PBL_App_GlobalResources.IsLibya.ToLower() == "true"))
                                    {
                                        var host = MWServer.Instance.HostsFactory.GetHost(NPGConstants.NPGHostId);
                                        if (host != null)
                                            requestParameter.HostID = NPGConstants.NPGHostId;
                                    }
                                    else
                                    {
                                        var host = MWServer.Instance.HostsFactory.GetHost(NPSConstants.NPSHostId);
                                        if (host != null)
                                            requestParameter.HostID = NPSConstants.NPSHostId;
                                    }
                                    
                                }
                                else
                                {
                                    // Without domestic routing, the route rules may set HostID. If
                                    // they leave it at 0, the host-order branch is used.
                                    CheckTransactionRoutsWithUpdateHostId(requestParameter, merchantChannel.MerchantRefIdForSupportServices);
                                }
                            }

                            if (requestParameter.HostID > 0)
                            {
                                // A host that fails bank validation raises a business exception.
                                // The catch block then stores it as a declined transaction with
                                // code "100".
                                if (!ValidateHostWithBankConfg(requestParameter.HostID, requestParameter.IsWebRequest, bankConfiguration, transactionMerchant, false))
                                    throw new PBLBusinessException(MwServerConstants.HostNotEnabledBankError);
                                
                                responseParameter.RoutingResult = RoutingResult.None;
                                receiptToken = HostCallExecute(requestParameter, responseParameter, currCommunicationLog, bankId);
                                if (responseParameter.ChallengeRequired)
                                {
                                    responseParameter.ActionCode = "00";
                                    ShadowBalanceFail(requestParameter, transactionMerchant.MerchantRefId);
                                    return;
                                }
                            }
                            else if ((bankConfiguration.IsEcommerce_ICS && requestParameter.IsWebRequest) || (bankConfiguration.IsPos_ICS && !requestParameter.IsWebRequest))
                            {
                                // Non-web requests use the POS host order and web requests use the
                                // ecommerce order.
                                var hostsOrders = (!requestParameter.IsWebRequest) ? bankConfg.HostsOrderPOS : bankConfg.HostsOrderEcommerce;
                                
                                if (hostsOrders != null && hostsOrders.Any())
                                {
                                    // Hosts are tried in their configured order. Hosts failing
                                    // validation are skipped, and the loop stops at the first host
                                    // whose result is not HostNotAvailible. For example, with
                                    // order [5,7,9], where 5 fails validation, 7 is unavailable
                                    // and 9 answers, HostID ends as 9. If 9 were also unavailable,
                                    // the check after routing throws a connection error.
                                    foreach (var hostId in hostsOrders)
                                    {
                                        requestParameter.HostID = hostId;
                                        if (!ValidateHostWithBankConfg(requestParameter.HostID, requestParameter.IsWebRequest, bankConfiguration, transactionMerchant, false))
                                            continue;
                                        successHostFound = true;
                                        responseParameter.RoutingResult = RoutingResult.None;
                                        receiptToken = HostCallExecute(requestParameter, responseParameter, currCommunicationLog, bankId);
                                        if (responseParameter.ChallengeRequired)
                                        {
                                            responseParameter.ActionCode = "00";
                                            ShadowBalanceFail(requestParameter, transactionMerchant.MerchantRefId);
                                            return;
                                        }
                                        if (responseParameter.RoutingResult != RoutingResult.HostNotAvailible)
                                            break;
                                    }
                                    // successHostFound only records that some host passed
                                    // validation, not that any host answered.
                                    if (!successHostFound)
                                        throw new PBLBusinessException(MwServerConstants.HostNotEnabledBankError);
                                }
                                else
                                    throw new PBLBusinessException(MwServerConstants.HostOrderError);
                            }
                            else
                                throw new PBLBusinessException(MwServerConstants.HostOrderError);
                        }
                        else
                            throw new PBLSystemException(MwServerConstants.RequestError);
                    }
                }
                // Whatever route was taken, a final HostNotAvailible becomes a server-connection
                // business error.
                if (responseParameter.RoutingResult == RoutingResult.HostNotAvailible)
                        throw new PBLBusinessException(MwServerConstants.ServerConnectionError);
                // host1 is null when HostID matches no configured host, so every later use is
                // guarded by a null check.
                var host1 = MWServer.Instance.HostsFactory.HostsList.FirstOrDefault(h => h.HostId == requestParameter.HostID);
                // 0400 and 0800 messages skip storage and shadow-balance handling here; the
                // response is only serialized into InternalResponse.
                if (requestParameter.MessageTypeID == MessageTypeConstants.MT0400 || requestParameter.MessageTypeID == MessageTypeConstants.MT0800)
                    InternalResponse = JsonConvert.SerializeObject(responseParameter);
                else
                    if (requestParameter.MessageTypeID == MessageTypeConstants.MT0500)
                {
                    // perform settlement only if the previous auth was approved
                    if (responseParameter.ActionCode == MiGSConstants.SuccessActionCode)
                    {
                        // Convert to background job async
                        BackgroundJob.Enqueue(() =>
                            StoreSettlementInDB(requestParameter, transactionMerchant, transactionTerminal));
                    }
                    else
                        if (host1 != null && host1.MessageFormat == MessageFormat.ISO && responseParameter.ActionCode != MiGSConstants.SuccessActionCode && isAutoBatch)
                    {
                        // A settlement that was not approved, on an ISO host in auto-batch mode,
                        // fills the response for that case and triggers an automatic batch upload.
                        FillResponseIfSettlementNotSucess(responseParameter);
                        UploadBatchAutomaticWithSettlementAsync(requestParameter, responseParameter);
                    }
                    if (isAutoBatch && transactionBatch != null)
                    {
                        // The terminal batch is closed on an approved settlement, or on any known
                        // non-ISO host whatever the action code.
                        if (responseParameter.ActionCode == MiGSConstants.SuccessActionCode || (host1 != null && host1.MessageFormat != MessageFormat.ISO))
                        {
                            CloseTerminalBatch(responseParameter);
                        }
                    }
                }
                else
                {
                    // When IsLogTransaction says no, nothing is stored. The response is then
                    // rebuilt from currentTransaction instead.
                    var canLog = IsLogTransaction(requestParameter, host1);
                    if (canLog)
                    {
                        var transactionStatus = TxnNotificationStatus.None;
                        var transactionDateTime = new DateTime?();
                        decimal? commissionAmount;
                        string merchantAccountNo;
                        // PayPal hosts, and a host1 that is null, skip the whole storage,
                        // shadow-balance and notification block.
                        if (host1 != null && host1.MessageFormat != MessageFormat.PayPal)
                        {
                            // StoreTransactionInDB returns the system reference. It also yields
                            // transactionDateTime, which is later handed to Notify.
                            braroNiaRefNo = StoreTransactionInDB(requestParameter, responseParameter, receiptToken, (int)transactionStatus, out transactionDateTime, out commissionAmount,
                                out merchantAccountNo);

                            if (host1 != null && host1.MessageFormat == MessageFormat.MPGS)
                                StoreMPGSTransaction(requestParameter);

                            responseParameter.SystemReference = braroNiaRefNo;
                            // For non-web Falcon requests, TransactionNo is replaced by the stored
                            // system reference.
                            if (!requestParameter.IsWebRequest && host1 != null && host1.MessageFormat == MessageFormat.FalconBraroNia)
                                responseParameter.TransactionNo = braroNiaRefNo.ToString();
                            UpdateStanFormatForResponse(requestParameter, responseParameter);


                            //M2MPGS Change
                            if (!string.IsNullOrWhiteSpace(responseParameter.ActionCode) && responseParameter.ActionCode.Equals(MiGSConstants.SuccessActionCode))
                            {
                                // For an anonymous, non-refund MoMoPay merchant with an account
                                // whose account is not master, sub-merchant delivery amounts are
                                // added onto the order total in minor units. For example,
                                // deliveries of 2.5 and 1.25 add 250 + 125 = 375 to whatever the
                                // total already held.
                                if ((AllowAnonymous && transactionMerchant.IsMoMoPay) && transactionMerchant.MomoPayAccountId != null && !IsRefund)
                                {
                                    var merchantMomoAcc = MomoPayAccountDbHelper.GetMomoPayAccount(transactionMerchant.MomoPayAccountId.Value);
                                    if (!merchantMomoAcc.IsMaster &&
                                        requestParameter.MomoPaySubMerchantsData?.SubMerchantsData?.Any() == true)
                                    {
                                        // Calculate the total delivery amount
                                        foreach (var subMerchant in requestParameter.MomoPaySubMerchantsData.SubMerchantsData)
                                        {
                                            //because deliveryAmount is decimal receive it as a MajorUnit then convert it into a MinorUnit
                                            requestParameter.MomoPayOrderTotalDeliveryAmount += subMerchant.DeliveryAmount * 100;
                                        }
                                    }
                                }

                                // Only the exact success action code calls ShadowBalanceSuccess. A
                                // blank or any other code calls ShadowBalanceFail.
                                ShadowBalanceSuccess(requestParameter, responseParameter, braroNiaRefNo, transactionMerchant.MerchantRefId);
                            }
                            else
                                ShadowBalanceFail(requestParameter, transactionMerchant.MerchantRefId);

                            // Invoice payment notification is limited to approved 0200/000000
                            // messages flagged IsICNotify.
                            if (responseParameter.ActionCode == MiGSConstants.SuccessActionCode && requestParameter.IsICNotify && requestParameter.MessageTypeID == MessageTypeConstants.MT0200 && requestParameter.ProcessingCode == ProcessingCodeConstants.PC000000)
                                NotifyInvoicePayment(responseParameter, requestParameter, braroNiaRefNo);

                            if (requestParameter.IsSaveCard && responseParameter.ActionCode == MiGSConstants.SuccessActionCode && this.TokenizationAccount != null)
                            {
                                // Only the Phoenix tokenization type is handled. A customer is
                                // created along with the card when no TokenCustomerId was given.
                                // Failures are logged and do not change the approved response.
                                if (this.TokenizationAccount.TokenizationType == (long)AccountType.Phoenix)
                                {
                                    try
                                    {
                                        if (string.IsNullOrWhiteSpace(requestParameter.TokenCustomerId))
                                            CallBraroNiaTokenCreateCustomerWithCard(requestParameter, responseParameter);
                                        else
                                            CallBraroNiaTokenCreateCard(requestParameter, responseParameter);
                                    }
                                    catch (Exception ex)
                                    {
                                        LogManager.LogException(ex, currCommunicationLog);
                                    }
                                }
                            }

                            // Convert to background job async
                            requestParameter.cvv2 = null;
                            // cvv2 is cleared just before this, so the queued job arguments do not
                            // carry it. Notify runs later in the background with the merchant
                            // channel and aggregator notify URLs and secret keys.
                            BackgroundJob.Enqueue(() => Notify(requestParameter, responseParameter, braroNiaRefNo, transactionDateTime, TxnTypeId, maskedCardNo,
                                transactionMerchant, transactionTerminal, merchantChannel.NotifyURL, merchantChannel.NotifySecretKey,
                                merchantChannel.AggNotifyURL, merchantChannel.AggNotifySecretKey, null));
                        }
                    }
                    else
                    {
                        // Without currentTransaction, the response is left as the host call
                        // produced it and InternalResponse is not set.
                        if (currentTransaction != null)
                        {
                            // An existing retrieval reference number is kept; the stored receipt
                            // number only fills an empty one.
                            if (string.IsNullOrEmpty(responseParameter.RetrievalRefNr))
                                responseParameter.RetrievalRefNr = currentTransaction.ExternalReceiptNo;
                            responseParameter.SystemTraceNr = currentTransaction.STAN;

                            if (currentTransaction.ResponseCode != null)
                            {
                                // The stored response code becomes the action code and is looked
                                // up in the cached response-code list to get its description.
                                responseParameter.ActionCode = currentTransaction.ResponseCode.ToString();
                                responseParameter.SystemReference = currentTransaction.ID;
                                #region M237GA Support Services
                                #region Declaration
                                TransactionResponseCode responseCode = null;
                                responseCode = CacheManager.Instance.TransactionResponseList.FirstOrDefault(r => r.TranResponseCode == responseParameter.ActionCode);
                                if (responseCode != null)
                                    responseParameter.Message = responseCode.Description;
                                #endregion
                                #endregion

                            }
                            #region M237 GA Changes

                            // Any non-blank message, including a description just looked up, is
                            // replaced by "Transaction Declined". A blank message stays blank.
                            if (!string.IsNullOrWhiteSpace(responseParameter.Message))
                            {
                                #region Display a Message in the screen when the transaction is dropped because of unsupported card
                                responseParameter.Message = "Transaction Declined";
                                #endregion

                            }

                            #endregion
                            InternalResponse = JsonConvert.SerializeObject(responseParameter);
                        }
                    }
                }
                // The communication log is saved only on paths that reach here; the challenge
                // returns skip it.
                var requestLog = FillCommunicationLogObj(requestParameter);
                SaveCommunicationLogsAndExceptionLogs(requestLog, out currCommunicationLog);
            }
            catch (Exception ex)
            {
                // A fresh response is created so the steps below can always write to it.
                if (responseParameter == null)
                    responseParameter = new R();
                // With a known merchant and no success code, ShadowBalanceFail is called.
                // Otherwise ShadowBalanceSuccess is called, but only if isShadowUpdated was set
                // and the code is success.
                if (transactionMerchant != null && (string.IsNullOrWhiteSpace(responseParameter.ActionCode) || !responseParameter.ActionCode.Equals(MiGSConstants.SuccessActionCode)))
                {
                    ShadowBalanceFail(requestParameter, transactionMerchant.MerchantRefId);
                }
                else if (isShadowUpdated && !string.IsNullOrWhiteSpace(responseParameter.ActionCode) && responseParameter.ActionCode.Equals(MiGSConstants.SuccessActionCode))
                {
                    ShadowBalanceSuccess(requestParameter, responseParameter, braroNiaRefNo, transactionMerchant.MerchantRefId);
                }

                // The communication log is saved before LogException so the exception record can
                // be linked to currCommunicationLog.
                if (requestParameter != null)
                {
                    var requestLog = FillCommunicationLogObj(requestParameter);
                    SaveCommunicationLogsAndExceptionLogs(requestLog, out currCommunicationLog);
                }
                var refferenceId = LogManager.LogException(ex, currCommunicationLog);
                // A positive reference id from LogException is used to build the error message
                // returned in MWMessage.
                if (refferenceId > 0)
                {
                    responseParameter.MWMessage = FillErrorMessage(requestParameter, responseParameter, ex, refferenceId);

                    #region Log Communication Message
                    // The error response is RC5-encrypted and logged against the current
                    // communication log, with a message length of 0.
                    if (currCommunicationLog > 0)
                    {
                        InternalResponse = JsonConvert.SerializeObject(responseParameter);
                        var responseEncrypted = RC5DataEncryption.EncryptData(JsonConvert.SerializeObject(responseParameter));
                        long messageLength = 0;
                        LogManager.LogCommunicationMessageAsync(MessageTypeCode: null, MessagePayload: responseEncrypted, Currency: null, ProtocolType: null, MessageLength: messageLength, MessageTypeID: null, RoutingNetworkID: null, HostProtocolID: null, MerchantIndicator: null, IsOfflineProcessing: 0X0, MessageFormat: null, CommunicationLogID: currCommunicationLog, CommunicationMessageID: null);
                    }
                    #endregion
                }

                // This compares the runtime type name case-insensitively, so only an exact
                // PBLBusinessException matches and a subclass name would not.
                if (ex.GetType().Name.ToLower() == "PBLBusinessException".ToLower())
                {
                    #region M237 GA Changes
                    // Business failures get TxnResponseCode "100". The exception message is put
                    // into invoiceReference1 before the declined transaction is stored.
                    responseParameter.TxnResponseCode = "100";
                    responseParameter.AmountTrxn = requestParameter.AmountTrxn;
                    invoiceReference1 = ex.Message;
                    #endregion


                    var transactionStatus = TxnNotificationStatus.None;
                    // The store uses an empty receipt token and discards all out values; only the
                    // returned system reference is kept in the response.
                    responseParameter.SystemReference = StoreTransactionInDB(requestParameter, responseParameter, string.Empty, (int)transactionStatus, out _, out _,
                            out _);
                }
            }
        }
    }
}
