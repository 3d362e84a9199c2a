/*
 * Sends one transaction to the host configured for it and maps the host's reply into the response
 * object, returning an id generated for the call. HostCallExecute finds the host by HostID, builds
 * a message adapter from the host's message type and format, and then takes one of three paths:
 * batch upload, reversal check, or a general path. On the general path, per-format steps (NPS,
 * Mada, NPG, AFS, CyberSource, ADCB TouchPoint, EPG, MPGS) fill configuration objects before the
 * request is converted, logged in masked form and sent. Requests and replies are kept in instance
 * members such as ExternalRequest, ExternalResponse, InternalResponse and the Additional* pair,
 * which hold side calls. Several early returns skip the final PAN masking and SMS step.
 */
using Common.Constants;
using Common.DbPropertyLayer;
using Common.Exceptions;
using Common.Message.CubeMessages;
using Common.Message.IntegrationMessages;
using Common.Message.IntegrationMessages.ADCBTouchPoints;
using Common.Message.IntegrationMessages.CyberSource;
using Common.Message.IntegrationMessages.EPG;
using Common.Message.IntegrationMessages.MPGS;
using Framework.Manager;
using Hangfire;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PBL.Adapters;
using PBL.DBHelper;
using PBL.HostsCommunicatorEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Framework.Core
{
    public partial class ExecuteTransaction<T, R> : CubeOperationBase<T, R>
       where T : ExecuteTransactionReq, new()
       where R : ExecuteTransactionRes, new()
    {
        /// <summary>
        /// Returns the generated id, or on the NPS/NPG refund path the id returned by the refund
        /// helper. Errors surface as exceptions. A host that can't be routed is reported through
        /// txResponse.RoutingResult rather than by throwing.
        /// </summary>
        private string HostCallExecute(ExecuteTransactionReq transaction, ExecuteTransactionRes txResponse, long communicationLogId, long? bankId)
        {
            // The "N" format gives 32 hex digits with no hyphens. The same id is passed to
            // SendSMS, so the SMS is tied to this call.
            string txID = Guid.NewGuid().ToString("N");

            // For this message type and processing code, HostID is replaced before the host lookup
            // below, so the DCC host is the one resolved.
            if (transaction.MessageTypeID == MessageTypeConstants.MT0904 && transaction.ProcessingCode == ProcessingCodeConstants.PC970000)
            {
                UpdateHostIdFromDCCHostId(transaction, bankId);
            }

            HostsCommunicatorWithVariables host = MWServer.Instance.HostsFactory.GetHost(transaction.HostID);
            // An unknown HostID stops the call here, before any request is built.
            if (host == null) throw new PBLBusinessException(MwServerConstants.HostNotExist);

            // A null bankId becomes 0 here, so the configuration for bank 0 is looked up.
            BankConfiguration bankConfiguration = CacheManager.Instance.GetBankConfiguration(bankId.GetValueOrDefault());

            FillTxnTypeId(transaction, host);
            FillTxnEntryMode(transaction, host);
            CheckMerchantForMPGS(transaction, host);
            CheckMerchantForMIGS(transaction, host);

            txResponse.HostID = transaction.HostID;

            // These values are set on the host object that will send the message, before any send
            // happens.
            host.CommunicationLogId = communicationLogId;
            host.MerchantId = transaction.CardAcceptorIDcode;

            FillPlainCardNoAndMaskedCardNo(transaction);

            // The adapter is chosen by the host's message type and format. It converts requests
            // and replies for every branch below, so each host format gets its own message layout.
            MessagesAdapter adapter =
                MessagesAdapter.CreateAdapter(host.MessageType, host.MessageFormat);
            FillAdapterData(transaction, communicationLogId, adapter, host);
            adapter.CheckTerminalWithMerchant(transaction);

            // Compose the field 63 for settlement messages.
            if (transaction.MessageTypeID == MessageTypeConstants.MT0500 && isAutoBatch)
            {
                //isAutoBatch only whan the txn is (0500)
                ComposeField63ForSettlement(transaction);
            }


            // dtRes and message stay null unless a branch fills them. They are later passed to
            // GenerateSMSTemplate on every path that reaches the end.
            ExternalResponseBase dtRes = null;

            ExternalRequestBase message = null;

            SMSModel smsModel;

            // 0320 messages to auto-batch or POSOpay hosts are batch uploads. SendUploadBatch
            // alone produces the reply, and the general path below is skipped.
            if (transaction.MessageTypeID == MessageTypeConstants.MT0320 && ((host.MessageFormat == MessageFormat.AutoBatch_POS_Merchant
                || host.MessageFormat == MessageFormat.POSOpay || host.MessageFormat == MessageFormat.POSOpay_TCP) || host.MessageFormat == MessageFormat.AutoBatch_File))
            {
                dtRes = SendUploadBatch(transaction, txResponse, adapter, host);
            }
            else if (transaction.MessageTypeID == MessageTypeConstants.MT0400 && ((host.MessageFormat == MessageFormat.AutoBatch_POS_Merchant
               || host.MessageFormat == MessageFormat.POSOpay_TCP || host.MessageFormat == MessageFormat.POSOpay) || host.MessageFormat == MessageFormat.AutoBatch_File))
            {
                // For 0400 messages to the same host formats, the reply comes back through the ref
                // parameter, while the request message is the return value.
                message = CheckTransactionAndRevesal(transaction, txResponse, host, adapter, ref dtRes);
            }
            else
            {
                // The per-format fills run before the STAN check and the original-transaction
                // lookup that follow.
                if (host.MessageFormat == MessageFormat.NPS)
                {
                    CheckNPSConnectionStatus();
                    CheckMotoFlag(transaction);
                    FillDataForNPS(transaction, bankId);
                    FillEncryptedCardNo();
                }
                else if (host.MessageFormat == MessageFormat.Custom_Mada)
                {
                    FillDataForMada(transaction, bankId);
                }
                else if (host.MessageFormat == MessageFormat.NPG)
                {
                    FillDataForNPG(transaction, bankId);
                }
                else if (host.MessageFormat == MessageFormat.UBN_AFS)
                {
                    FillDataForAFS(transaction, bankId);
                }


                // These two steps run for every general-path format, after the format-specific
                // data fills above.
                CheckStanWithIncrement(transaction, host);
                FillDataFromOriginalTrxn(transaction, host, txResponse);
                AdditionalConfigurations configurations = null;
                // Only the CyberSource, ADCB TouchPoint and EPG branches set configurations. Other
                // formats send with a null configuration or, for MPGS, with their own object.
                if (host.MessageFormat == MessageFormat.CyberSource)
                {
                    CybersourceConfigurations cyberSourceConfigurations = null;
                    configurations = FillCyberSourceConfigurations(transaction, host, adapter, cyberSourceConfigurations);
                    if (configurations != null)
                    {
                        // The cast assumes FillCyberSourceConfigurations returns a
                        // CybersourceConfigurations object.
                        adapter.ThirdPartyCertificationNumber = ((CybersourceConfigurations)configurations)?.ThirdPartyCertificationNumber;
                    }

                    if (string.IsNullOrWhiteSpace(transaction.FingerPrintReference))
                    {
                        // If the reference is missing, it is built from a 14-digit local timestamp
                        // plus a random 6-digit number, zero-padded. For example, 20240101120000
                        // and 42 give a 20-character value ending in 000042.
                        transaction.FingerPrintReference = $"{System.DateTime.Now.ToString("yyyyMMddHHmmss")}{random.Next(0, 999999).ToString("D6")}";
                    }
                }
                else if (host.MessageFormat == MessageFormat.ADCBTouchPoint)
                {
                    // Sub-merchant id and name stay null when the merchant channel has no
                    // TouchPoint account or the account lookup returns null.
                    string subMerchantId = null;
                    string subMerchantName = null;
                    if (merchantChannel.TouchPointAccountId.HasValue)
                    {
                        TouchPointAccount tpAccount = TouchPointAccountDBHelper.GetTouchPointAccount(merchantChannel.TouchPointAccountId.Value);
                        subMerchantId = tpAccount?.SubMerchantId;
                        subMerchantName = tpAccount?.SubMerchantName;
                    }

                    // A TouchPointsRefund transaction maps to the Refund type. Every other type
                    // maps to Sale.
                    configurations = new ADCBTouchPointsConfigurations
                    {
                        ADCBTouchPointsTransactionType = TxnTypeId == TransactionType.TouchPointsRefund ?
                            ADCBTouchPointConstants.TrasnactionType.Refund : ADCBTouchPointConstants.TrasnactionType.Sale,
                        IsWebRequest = transaction.IsWebRequest,
                        SubMerchantId = subMerchantId,
                        SubMerchantName = subMerchantName
                    };
                    SharedReq subParamaterModel = new SharedReq
                    {
                        merchantId = host.TPMerchantId,
                        merchantName = host.TPMerchantName,
                        subMerchantId = subMerchantId,
                        subMerchantName = subMerchantName
                    };
                    // The adapter carries the host's merchant identity and the sub-merchant values
                    // into the request it builds. The host's TP encryption key is passed as the
                    // adapter's StoreId.
                    adapter.AdditionalData = subParamaterModel;
                    adapter.StoreId = host.TPEncryptionKey;
                    // Here too, a TouchPointsRefund transaction selects one value and every other
                    // type selects the other.
                    adapter.TransactionTypeId = TxnTypeId == TransactionType.TouchPointsRefund ? 4 : 0;
                }
                else if (host.MessageFormat == MessageFormat.EPG)
                {
                    // If there is no EPG account id, or the account lookup returns null,
                    // configurations stays null. Only a missing id is rejected later, before
                    // sending.
                    if (merchantChannel.EPGAccountId.HasValue)
                    {
                        EPGAccount epgAccount = EPGAccountDBHelper.GetEPGAccount(merchantChannel.EPGAccountId.Value);
                        if (epgAccount != null)
                        {
                            EPGConfigurations epgConfiguration = new EPGConfigurations()
                            {
                                SSLCertContent = epgAccount.SSLCertContent,
                                SSLCertPassword = epgAccount.SSLCertPassword,
                                Customer = epgAccount.Customer,
                                UserName = epgAccount.UserName,
                                Password = epgAccount.Password
                            };
                            // With PC200000, a session-creation request is sent right away. Its
                            // masked request and response go to the Additional* members, separate
                            // from the main request logged later.
                            if (transaction.ProcessingCode == ProcessingCodeConstants.PC200000)
                            {
                                epgConfiguration.EPGTransactionType = EPGConstants.TrasnactionType.SessionCreation;
                                adapter.EPGTxnTypeId = epgConfiguration.EPGTransactionType;
                                ExternalRequestBase externalRequest = adapter.ConvertToExternalRequest(transaction, host.MessageFormat);
                                if (externalRequest != null)
                                {
                                    AdditionalExternalRequest = MaskRequest(transaction, externalRequest.ToString(), host, epgConfiguration);
                                }
                                ExternalResponseBase sessionResponse = host.SendMessage(externalRequest, epgConfiguration);
                                if (sessionResponse != null)
                                {
                                    AdditionalExternalResponse = MaskRequest(transaction, sessionResponse.ToString(), host);
                                }
                                // After the session call, the type defaults to SessionResult. It
                                // becomes Void only when the session reply parses as a query
                                // result whose status identifier is "O".
                                epgConfiguration.EPGTransactionType = EPGConstants.TrasnactionType.SessionResult;
                                if (sessionResponse != null)
                                {
                                    // A direct cast, so this path expects the host to return an
                                    // EPGRes for EPG hosts.
                                    EPGRes epgRes = (EPGRes)sessionResponse;
                                    if (epgRes != null && !string.IsNullOrWhiteSpace(epgRes.Response))
                                    {
                                        QueryTransactionRes queryResult = JsonConvert.DeserializeObject<QueryTransactionRes>(epgRes.Response);
                                        if (queryResult != null && queryResult.Transaction != null && queryResult.Transaction.Status != null
                                            && !string.IsNullOrWhiteSpace(queryResult.Transaction.Status.Identifier) && queryResult.Transaction.Status.Identifier == "O")
                                        {
                                            epgConfiguration.EPGTransactionType = EPGConstants.TrasnactionType.Void;
                                        }
                                    }
                                }
                            }
                            // The assignments from here on run in order, and each later match
                            // overrides the earlier one. For example, with 3-D Secure not enforced
                            // and PC200200, the type is first set to SaleWithout3dSecure and then
                            // replaced by Refund.
                            if (!merchantChannel.Enforce3DSecure && transaction.ProcessingCode != ProcessingCodeConstants.PC200000)
                            {
                                epgConfiguration.EPGTransactionType = EPGConstants.TrasnactionType.SaleWithout3dSecure;
                            }
                            // A 3DS transaction id together with enforced 3-D Secure selects
                            // SaleWithResultIndicator. That choice takes precedence over the
                            // refund and void codes below.
                            if (!string.IsNullOrWhiteSpace(transaction.vpc_3DSXID) && merchantChannel.Enforce3DSecure)
                            {
                                epgConfiguration.EPGTransactionType = EPGConstants.TrasnactionType.SaleWithResultIndicator;
                            }
                            else if (transaction.ProcessingCode == ProcessingCodeConstants.PC200200)
                            {
                                epgConfiguration.EPGTransactionType = EPGConstants.TrasnactionType.Refund;
                            }
                            else if (transaction.ProcessingCode == ProcessingCodeConstants.PC200300)
                            {
                                epgConfiguration.EPGTransactionType = EPGConstants.TrasnactionType.Void;
                            }
                            configurations = epgConfiguration;
                            // The adapter gets the final EPG type so the converted request matches
                            // the configuration sent with it.
                            adapter.EPGTxnTypeId = epgConfiguration.EPGTransactionType;
                        }
                    }
                }
                // The card numbers are derived again, now after the format-specific fills and the
                // original-transaction lookup have run on the transaction.
                FillPlainCardNoAndMaskedCardNo(transaction);



                // Any NPS processing code other than PC000000 is handled by the refund helper, and
                // web requests are refused. The early return skips sending, response masking, PAN
                // masking and the SMS step.
                if (host.MessageFormat == MessageFormat.NPS && transaction.ProcessingCode != ProcessingCodeConstants.PC000000)
                {
                    if (transaction.IsWebRequest)
                    {
                        throw new PBLBusinessException(GetErrorMessage(ErrorMessagesEnum.RequestTypeNotAllow, RequestLanguage));
                    }
                    txID = CallRefundSaleForNPS(transaction, txID);
                    return txID;
                }
                // Same handling as NPS: a non-PC000000 NPG call is refused for web requests,
                // otherwise delegated, and returns early.
                if (host.MessageFormat == MessageFormat.NPG && transaction.ProcessingCode != ProcessingCodeConstants.PC000000)
                {
                    if (transaction.IsWebRequest)
                    {
                        throw new PBLBusinessException(GetErrorMessage(ErrorMessagesEnum.RequestTypeNotAllow, RequestLanguage));
                    }
                    txID = CallRefundSaleForNPG(transaction, txID);
                    return txID;
                }
                // The transaction type is derived again at this point. TxnTypeId is read below by
                // the CyberSource checks and by the ADCB branch above.
                FillTxnTypeId(transaction, host);
                MPGSConfigurations mPGSConfigurations = null;
                if (host.MessageFormat == MessageFormat.MPGS)
                {
                    // The MPGS configuration is built from the merchant's support-service
                    // reference, the bank and the host reference. It goes to the adapter before
                    // conversion so the request can use it.
                    mPGSConfigurations = ComposeMPGSConfg(transaction, merchantChannel.MerchantRefIdForSupportServices, bankId, host.HostRefId);
                    adapter.AdditionalData = mPGSConfigurations;
                    if (mPGSConfigurations != null && mPGSConfigurations.TrxnType == MPGSConstants.TransactionType.AuthorizeTransaction)
                    {
                        // For authorize transactions, the request is adjusted before conversion
                        // here and again just before sending.
                        UpdateReqIfTxnAuthrizationForMPGS(transaction);
                    }
                }
                if (host.MessageFormat == MessageFormat.NPS)
                {
                    // For NPS, the message reason code is "06" when the merchant channel is a
                    // Meeza pre-auth one, otherwise "00".
                    if (merchantChannel.IsMeezaPreAuth)
                    {
                        transaction.MsgReasonCode = "06";
                    }
                    else
                    {
                        transaction.MsgReasonCode = "00";
                    }
                }
                // The main host request is built here for every general-path format that reaches
                // this line.
                message = adapter.ConvertToExternalRequest(transaction, host.MessageFormat);
                if (host.MessageFormat == MessageFormat.CyberSource)
                {
                    // CyberSource needs at least one account id on the merchant channel, checked
                    // before any Decision Manager call.
                    if (!merchantChannel.CyberSourceAccountId.Any())
                    {
                        throw new PBLBusinessException(MwServerConstants.CyberSourceNotExist);
                    }
                    // Decision Manager runs for web Sale or Auth unless the bank ignores
                    // card-not-present checks, and for any card-present (non-web) type unless the
                    // bank ignores card-present checks. For example, a web Refund never triggers
                    // it, while a non-web Refund triggers it when IgnoreDMCardPresent is false.
                    if (((TxnTypeId == TransactionType.Sale || TxnTypeId == TransactionType.Auth) && transaction.IsWebRequest && !bankConfiguration.IgnoreDMCardNotPresent)
                        || (!transaction.IsWebRequest && !bankConfiguration.IgnoreDMCardPresent))
                    {
                        CybersourceConfigurations cyberSourceConfiguration = (CybersourceConfigurations)configurations;
                        ExternalRequestBase decisionmanagerMessage = adapter.ConvertToDCRequest(transaction, message);
                        if (decisionmanagerMessage != null)
                        {
                            AdditionalExternalRequest = MaskRequest(transaction, decisionmanagerMessage.ToString(), host);
                        }
                        // The configuration's type is switched to DecisionManager only for this
                        // call. It is restored after a passing result, so the main request goes
                        // out with its original type.
                        CyberSourceConstants.TrasnactionType previousTxn = cyberSourceConfiguration.TxnTypeId;
                        cyberSourceConfiguration.TxnTypeId = CyberSourceConstants.TrasnactionType.DecisionManager;

                        ExternalResponseBase responseDecisionManagerMessage = host.SendMessage(decisionmanagerMessage, cyberSourceConfiguration);
                        if (responseDecisionManagerMessage != null)
                        {
                            AdditionalExternalResponse = MaskRequest(transaction, responseDecisionManagerMessage.ToString(), host);
                        }
                        // An unroutable reply, or a response code other than the success code,
                        // rejects the transaction before the main request is sent.
                        if (responseDecisionManagerMessage.RoutingResult == RoutingResult.Incorrect)
                        {
                            throw new PBLBusinessException(MwServerConstants.CyberSourceInvalidDecisionManager);
                        }
                        ExecuteTransactionRes response = new ExecuteTransactionRes();
                        adapter.ConvertFromExternalResponse(responseDecisionManagerMessage, response);
                        if (string.IsNullOrWhiteSpace(response.TxnResponseCode) || response.TxnResponseCode != MiGSConstants.SuccessActionCode)
                        {
                            throw new PBLBusinessException(MwServerConstants.RefusedFromDecisionManager);
                        }
                        cyberSourceConfiguration.TxnTypeId = previousTxn;
                    }

                }
                // The shadow balance limit check runs for every format except PTI, after all side
                // calls and before the main send.
                if (host.MessageFormat != MessageFormat.PTI)
                {
                    ShadowBalanceCheckLimit(transaction);
                }

                try
                {
                    if (message != null)
                    {
                        // Only the masked form of the request is stored in ExternalRequest,
                        // together with the host's message type and format ids.
                        string externalRequest = MaskRequest(transaction, message.ToString(), host, configurations);
                        MessageTypeId = Convert.ToInt32(host.MessageType);
                        MessageFormatId = Convert.ToInt32(host.MessageFormat);
                        ExternalRequest = externalRequest;
                    }
                }
                catch (Exception ex)
                {
                    // Adapter and host exception details are collected before the exception is
                    // rethrown, so they are kept along with it.
                    FillListExceptionDetailsFromAdapterAndHostCommuicator(host, adapter);
                    ListExceptionDetails.Add(new ExceptionDetails(ex));
                    throw ex;
                }


                if (host.MessageFormat == MessageFormat.MPGS)
                {
                    try
                    {
                        // MPGS needs a non-empty account list on the merchant channel, checked
                        // before the request is sent.
                        if (merchantChannel.MPGSAccountId == null || !merchantChannel.MPGSAccountId.Any())
                        {
                            throw new PBLBusinessException(MwServerConstants.MPGSNotExist);
                        }
                        if (mPGSConfigurations != null && mPGSConfigurations.TrxnType == MPGSConstants.TransactionType.AuthorizeTransaction)
                        {
                            UpdateReqIfTxnAuthrizationForMPGS(transaction);
                        }

                        dtRes = host.SendMessage(message, mPGSConfigurations);
                        if (dtRes != null)
                        {
                            // On the success code, the authorization code from the MPGS reply is
                            // copied to the transaction when present, and the response parameters
                            // are cleaned.
                            adapter.ConvertFromExternalResponse(dtRes, txResponse);
                            FillMPGSOrderIdAndMPGSTrxnId(txResponse);
                            if (txResponse.TxnResponseCode == MiGSConstants.SuccessActionCode)
                            {
                                MPGSRes mpgsResponse = (MPGSRes)dtRes;
                                if (mpgsResponse.transaction != null && !string.IsNullOrWhiteSpace(mpgsResponse.transaction.authorizationCode))
                                {
                                    UpdateAuthCodeForMPGS(transaction, mpgsResponse);
                                }
                                ExecuteTransaction<T, R>.CleanParameterForMPGS(txResponse);
                            }
                        }
                        else
                        {
                            // A null MPGS reply is treated as a host error. It is raised inside
                            // the try, so the catch below also records details for it.
                            throw new PBLBusinessException(MwServerConstants.HostError);
                        }
                    }
                    catch (Exception)
                    {
                        FillListExceptionDetailsFromAdapterAndHostCommuicator(host, adapter);

                        // On any MPGS failure, the reply, if one arrived, is still kept in
                        // serialized form before the exception continues up.
                        if (dtRes != null)
                        {
                            ExternalResponse = JsonConvert.SerializeObject(dtRes);
                        }
                        throw;
                    }
                }
                else if (host.MessageFormat == MessageFormat.CyberSource)
                {
                    if (!merchantChannel.CyberSourceAccountId.Any())
                    {
                        throw new PBLBusinessException(MwServerConstants.CyberSourceNotExist);
                    }
                    dtRes = host.SendMessage(message, configurations);
                    if (dtRes != null)
                    {
                        ExternalResponse = JsonConvert.SerializeObject(dtRes);
                    }
                    // An empty CyberSource reply body starts a recovery path. Unless the
                    // transaction search below finds a match, the call ends with HostError.
                    CyberSourceRes cyberSourceResponse = (CyberSourceRes)dtRes;
                    if (cyberSourceResponse == null || string.IsNullOrWhiteSpace(cyberSourceResponse.Response))
                    {
                        bool IsEchecked = false;
                        if (!transaction.IsWebRequest)
                        {
                            // The first two digits of the POS entry mode, after left-padding it to
                            // 3 with zeros, pick the recovery action. For example, "51" becomes
                            // "051" and gives "05", while "071" gives "07".
                            string coreTransactionType = transaction.POSEntryMode?.PadLeft(3, '0').Substring(0, 2);
                            if (TxnTypeId == TransactionType.Sale || TxnTypeId == TransactionType.Refund || TxnTypeId == TransactionType.Auth)
                            {
                                // For Sale or Auth with entry codes 01, 07, 02 or 80, the
                                // transaction is searched for by its client reference code instead
                                // of being voided.
                                if ((TxnTypeId == TransactionType.Sale || TxnTypeId == TransactionType.Auth)
                                    && !string.IsNullOrWhiteSpace(coreTransactionType) && (coreTransactionType == "01"
                                    || coreTransactionType == "07"
                                    || coreTransactionType == "02"
                                    || coreTransactionType == "80"))
                                {
                                    CybersourceConfigurations cyberSourceSearchConfiguration = (CybersourceConfigurations)configurations;
                                    cyberSourceSearchConfiguration.TxnTypeId = CyberSourceConstants.TrasnactionType.payerAuthValidation;
                                    adapter.IsTransactionSearch = true;
                                    transaction.TransactionNo = cyberSourceResponse?.ClientReferenceCode;
                                    message = adapter.ConvertToExternalRequest(transaction, host.MessageFormat);
                                    AdditionalExternalRequest = message.ToString();
                                    dtRes = host.SendMessage(message, cyberSourceSearchConfiguration);
                                    if (dtRes != null)
                                    {
                                        AdditionalExternalResponse = dtRes.ToString();
                                        CyberSourceRes cyberSourceSearchRes = JsonConvert.DeserializeObject<CyberSourceRes>(dtRes.ToString());
                                        if (cyberSourceSearchRes != null && cyberSourceSearchRes.Response != null)
                                        {
                                            if (!string.IsNullOrWhiteSpace(cyberSourceSearchRes.Response))
                                            {
                                                ValidateAuthenticationRes transactionSearchRes = JsonConvert.DeserializeObject<ValidateAuthenticationRes>(cyberSourceSearchRes.Response);
                                                // The first summary with a non-empty id counts as
                                                // found. Its id is kept on the configuration, and
                                                // IsEchecked prevents the HostError below, so the
                                                // search reply is then processed as dtRes.
                                                if (transactionSearchRes != null && transactionSearchRes._embedded != null && transactionSearchRes._embedded.transactionSummaries != null)
                                                {
                                                    TransactionSummary transactionSummary = transactionSearchRes._embedded.transactionSummaries.FirstOrDefault((TransactionSummary i) => !string.IsNullOrWhiteSpace(i.id));
                                                    if (transactionSummary != null)
                                                    {
                                                        cyberSourceSearchConfiguration.TranactionNo = transactionSummary.id;
                                                        IsEchecked = true;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                else if (!string.IsNullOrWhiteSpace(coreTransactionType)
                                    && (TxnTypeId == TransactionType.Sale || TxnTypeId == TransactionType.Auth || TxnTypeId == TransactionType.Refund)
                                    && coreTransactionType == "05")
                                {
                                    // With entry code "05", Sale and Refund are voided and Auth
                                    // gets a time-out reversal. The flags tell the adapter which
                                    // request to build. IsEchecked stays false, so HostError is
                                    // still thrown after sending.
                                    CybersourceConfigurations cybersourceVoidConfiguration = (CybersourceConfigurations)configurations;
                                    if (TxnTypeId == TransactionType.Sale || TxnTypeId == TransactionType.Refund)
                                    {
                                        cybersourceVoidConfiguration.TxnTypeId = CyberSourceConstants.TrasnactionType.VoidSale;
                                        adapter.IsTimeOutVoid = true;
                                    }
                                    else
                                    {
                                        cybersourceVoidConfiguration.TxnTypeId = CyberSourceConstants.TrasnactionType.TimeOutReversel;
                                        adapter.IsTimeOutReversal = true;
                                    }
                                    // The reply's client reference transaction id is used when
                                    // present; otherwise the transaction number is taken from the
                                    // configuration.
                                    transaction.TransactionNo = cyberSourceResponse?.ClientReferenceTransactionId ?? cybersourceVoidConfiguration.TranactionNo;
                                    message = adapter.ConvertToExternalRequest(transaction, host.MessageFormat);
                                    AdditionalExternalRequest = message.ToString();
                                    dtRes = host.SendMessage(message, cybersourceVoidConfiguration);
                                    if (dtRes != null)
                                    {
                                        AdditionalExternalResponse = dtRes.ToString();
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (transaction.IsWebRequest && (TxnTypeId == TransactionType.Sale || TxnTypeId == TransactionType.Auth))
                            {
                                // For web Sale or Auth with an empty reply, Hangfire queues
                                // ReversalTransaction to run in the background with these
                                // arguments. The HostError below is still thrown.
                                Hangfire.BackgroundJob.Enqueue(() => this.ReversalTransaction(transaction, message, transactionMerchant, transactionTerminal));
                            }
                        }
                        if (!IsEchecked)
                        {
                            throw new PBLBusinessException(MwServerConstants.HostError);
                        }
                    }
                }//end of cybersource
                else if (host.MessageFormat == MessageFormat.EPG)
                {
                    // An EPG send requires an account id on the merchant channel. The
                    // configuration built above is used, which may be null if the account lookup
                    // returned nothing.
                    if (!merchantChannel.EPGAccountId.HasValue)
                    {
                        throw new PBLBusinessException(MwServerConstants.EPGNotExist);
                    }
                    dtRes = host.SendMessage(message, configurations);
                    if (dtRes != null)
                    {
                        ExternalResponse = JsonConvert.SerializeObject(dtRes);
                    }
                }
                else if (host.MessageFormat == MessageFormat.ADCBTouchPoint)
                {
                    dtRes = host.SendMessage(message, configurations);
                    if (dtRes != null)
                    {
                        ExternalResponse = JsonConvert.SerializeObject(dtRes);
                    }
                }
                else if (isAutoBatch && ((host.MessageFormat == MessageFormat.AutoBatch_POS_Merchant || host.MessageFormat == MessageFormat.POSOpay || host.MessageFormat == MessageFormat.POSOpay_TCP) || host.MessageFormat == MessageFormat.AutoBatch_File))
                {
                    try
                    {
                        // Auto-batch and POSOpay hosts send without a configuration object.
                        dtRes = host.SendMessage(message);
                    }
                    catch (Exception ex)
                    {
                        // When a 0200 send fails while reading the server reply, a reversal is
                        // sent before the exception is rethrown.
                        if (ex.InnerException != null && ex.InnerException.Message == MwServerConstants.ErrorInReadingMessageFromServer && transaction.MessageTypeID == MessageTypeConstants.MT0200)
                        {
                            SendRevesalTxn(transaction, txResponse, adapter, host);
                        }
                        FillListExceptionDetailsFromAdapterAndHostCommuicator(host, adapter);
                        throw;
                    }
                }
                else
                {
                    dtRes = host.SendMessage(message);
                }

                // A missing or unroutable reply is not thrown. The response is marked Incorrect
                // and the method returns, skipping reply conversion, masking and the SMS step.
                if (dtRes == null || dtRes.RoutingResult == RoutingResult.Incorrect)
                {
                    FillListExceptionDetailsFromAdapterAndHostCommuicator(host, adapter);
                    txResponse.RoutingResult = RoutingResult.Incorrect;
                    return txID;
                }


                adapter.ConvertFromExternalResponse(dtRes, txResponse);
                // Only response code "00" sets Success. Other codes leave it unchanged.
                if (txResponse.TxnResponseCode == "00")
                    txResponse.Success = true;

                //if challenge is required, end the operation here and return to the merchant
                if (txResponse.ChallengeRequired)
                    return txID;


                // The STAN update and exception detail collection run only once a reply has been
                // converted and no challenge is pending.
                UpdateStanForResponse(transaction, txResponse, host);

                FillListExceptionDetailsFromAdapterAndHostCommuicator(host, adapter);

                string internalResponse = JsonConvert.SerializeObject(txResponse); // since the transaction object has the masked card no.

                string externalResponse = dtRes.ToString();
                // Masking runs only when the transaction has a PAN. The masked number is derived
                // first if it is still empty. MaskResponse returns the masked internal text and
                // updates externalResponse through the ref parameter.
                if (!string.IsNullOrWhiteSpace(transaction.PAN))
                {
                    if (string.IsNullOrWhiteSpace(maskedCardNo))
                    {
                        FillPlainCardNoAndMaskedCardNo(transaction);
                    }
                    internalResponse = MaskResponse(transaction, internalResponse, ref externalResponse);
                }

                InternalResponse = internalResponse;
                ExternalResponse = externalResponse;
            }

            // The transaction's PAN is replaced by the masked number before the SMS template is
            // built. This shared step is reached by the batch-upload, reversal-check and completed
            // general paths.
            transaction.PAN = maskedCardNo;
            txResponse.SignatureRequired = transaction.SignatureRequired;

            // The SMS template may be null. A message is sent only when the template asks for it,
            // and it carries this call's id.
            smsModel = adapter.GenerateSMSTemplate(transaction, txResponse, message, dtRes, bankId);

            if (smsModel != null && smsModel.IsSendSMS)
            {
                SendSMS(bankId, smsModel, txID);
            }
            return txID;
        }
    }
}
