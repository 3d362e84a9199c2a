/*
 * Sends a request-to-pay to a customer's mobile number by one of two routes. Before either route,
 * the amount is normalised from minor units, SystemReference is mapped onto TxnId, and
 * non-positive amounts are rejected. A MoMoPay request with an account id checks sub-merchant data
 * and shadow balance, then sends an R2P call through the bank's Evvezo-integration host. It
 * records the request for callback follow-up both in the database and in
 * MoMoPayCallBackManager.PendingRequests, and logs the encrypted exchange. Every other request
 * reuses or creates a QR order and sends a hash-signed SendRequestToPay to PWMS, using that
 * order's PWMS transaction id.
 */
using Common.Constants;
using Common.DbPropertyLayer;
using Common.Exceptions;
using Common.Message.CubeMessages;
using Common.Message.IntegrationMessages.MOMOPay;
using Common.Message.IntegrationMessages.PWMS;
using Framework.Manager;
using Newtonsoft.Json;
using PBL.DBHelper;
using PBL.HostsCommunicatorEngine;
using PBL.Security;
using PBL.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Message.CubeMessages.PayLink;
using Common.Message.BalanceManagement;
using Common.Message.Framework.Merchant;
using System.Globalization;

namespace Framework.Core
{
    public class R2P<T, R> : PBLOperationBase<T, R>
            where T : R2PReq, new()
            where R : R2PRes, new()
    {
        /// <summary>
        /// Passed to LogCommunicationMessage as the communication log id; nothing in this class
        /// changes it from 0.
        /// </summary>
        private long comLogId = 0;

        public override R ExecuteOperation(T requestParameter)
        {
            R response = new R();
            // A positive minor-unit amount overrides Amount, converted with the currency's decimal
            // fraction, so callers may send either form.
            if (requestParameter.AmountTrxn > 0)
            {
                int decimalFraction = CurrencyManagement.GetDecimalFraction(requestParameter.Currency);
                requestParameter.Amount = AmountConverter.ConvertFromPiaster(requestParameter.AmountTrxn, decimalFraction);
            }

            // A system reference replaces TxnId, which later sends the non-MoMoPay route to the
            // existing QR order instead of generating one.
            if (requestParameter.SystemReference > 0)
            {
                requestParameter.TxnId = (long)requestParameter.SystemReference;
            }

            // This runs after the conversion above, so a request carrying only AmountTrxn passes.
            if (requestParameter.Amount <= 0)
            {
                throw new PBLSystemException(MwServerConstants.InvalidAmount);
            }
            // Both conditions are required; an IsMoMoPay request with no account id falls through
            // to the QR/PWMS route.
            if (requestParameter.IsMoMoPay && requestParameter.MomoPayAccountId != null)
            {
                // Captures the request after the amount and TxnId normalisation but before
                // AmountTrxn is recomputed below; this copy is what gets logged.
                string serializeRqst = JsonConvert.SerializeObject(requestParameter);
                #region Check Sub Merchants Data
                if (!string.IsNullOrWhiteSpace(requestParameter.MomoPaySubMerchantsDataStr))
                {
                    List<MomoPaySubMerchantData> momoPaySubMerchantsData = JsonConvert.DeserializeObject<List<MomoPaySubMerchantData>>(requestParameter.MomoPaySubMerchantsDataStr);
                    // Sub-merchant entries must not repeat a MerchantId: ids 101, 101, 102 give 2
                    // distinct against 3 entries and are rejected.
                    int countDistinctMerchants = momoPaySubMerchantsData.Select(x => x.MerchantId).Distinct().Count();
                    if (countDistinctMerchants != momoPaySubMerchantsData.Count)
                    {
                        throw new PBLBusinessException(MwServerConstants.RepeatedMerchants);
                    }
                    MomoPayAccount momoPayAccount = MomoPayAccountDbHelper.GetMomoPayAccount((int)requestParameter.MomoPayAccountId);
                    // Sub-merchant splitting is refused for accounts flagged for delivery,
                    // commission or logistic fees.
                    if (momoPayAccount.IsDelivery || momoPayAccount.IsCommission || momoPayAccount.IsLogisticFees)
                    {
                        throw new PBLBusinessException(MwServerConstants.InvalidMomoPayData);
                    }
                    foreach (MomoPaySubMerchantData subMerchantData in momoPaySubMerchantsData)
                    {
                        // Ids are parsed with long.Parse, so non-numeric ids throw; a missing bank
                        // id is checked as 0.
                        if (!TerminalMerchantDBHelper.MomoPayValidateMerchantWithMasterMerchant(long.Parse(subMerchantData.MerchantId), long.Parse(subMerchantData.TerminalId)
                                , requestParameter.CurrentUserBankId.GetValueOrDefault()))
                        {
                            throw new PBLBusinessException(MwServerConstants.InvalidMomoPayData);
                        }
                    }
                }
                #endregion

                int fraction = CurrencyManagement.GetDecimalFraction(requestParameter.Currency);
                // AmountTrxn is rebuilt from the validated decimal Amount, so the shadow balance
                // check below sees the same figure that is sent.
                requestParameter.AmountTrxn = (int)AmountConverter.ConvertToPiaster(requestParameter.Amount, fraction);
                // Loaded again, because the load above runs only when sub-merchant data is
                // present; this copy supplies API credentials and may be null.
                MomoPayAccount momoPayAccountCom = MomoPayAccountDbHelper.GetMomoPayAccount((int)requestParameter.MomoPayAccountId);
                // Takes the first Evvezo-integration host of the caller's bank; with none, the
                // method returns CommunicationFailed instead of throwing.
                var host = MWServer.Instance.HostsFactory.HostsList.Where(s => s.MessageFormat == MessageFormat.EvvezoIntegration).Where(s => s.BankId == requestParameter.CurrentUserBankId).FirstOrDefault();
                if (host == null)
                {
                    response.Success = Framework.Definitions.SuccessEnum.CommunicationFailed;
                    response.Message = GetErrorMessage(ErrorMessagesEnum.CommunicationError, CUBELang.E);
                    return response;
                }
                var merchant = MerchantDBHelper.GetMerchant(requestParameter.MerchantRefId, false);
                var validateShadowBalance = new ValidateShadowBalance();
                // The amount is checked as a Sale against the merchant's shadow balance; on
                // failure, the checker's message is kept as the inner exception.
                var validateTxnAmount = validateShadowBalance.ShadowBalanceCheckLimit(new ValidateShadowBalanceReq
                {
                    CurrentMerchant = merchant,
                    TxnAmount = requestParameter.AmountTrxn.ToString(),
                    TerminalId = requestParameter.TerminalId,
                    TxnTypeId = (int)Constants.TransactionType.Sale,
                    CurrencyId = requestParameter.Currency
                }, false, true);
                if (!validateTxnAmount.Success)
                {
                    throw new PBLBusinessException(GetErrorMessage(ErrorMessagesEnum.NotEnoughShadowBalance, CUBELang.E),
                    new PBLBusinessException(validateTxnAmount.ErrorMessage));
                }
                // This one GUID is the provider's externalId and request reference, the key of the
                // callback record and pending entry, and the MoMoPayR2PRef returned, which ties
                // the later callback back to this request.
                Guid requestMomoPayReferenceId = Guid.NewGuid();
                MOMOPayConfigurations momoPayConfigurations = new MOMOPayConfigurations
                {
                    TransactionType = MOMOPayConstants.MOMOPayTransactionType.R2P,
                    RequestReferenceId = requestMomoPayReferenceId.ToString()
                };
                // Account-level credentials are used only when both user and password are present;
                // otherwise they stay null, and the host's credentials are stored below.
                if (!string.IsNullOrEmpty(momoPayAccountCom?.APIUserId) && !string.IsNullOrEmpty(momoPayAccountCom?.APIUserPassword))
                {
                    momoPayConfigurations.MomoPayApiUser = momoPayAccountCom.APIUserId;
                    momoPayConfigurations.MomoPayApiPassword = momoPayAccountCom.APIUserPassword;
                }
                // The currency is sent as the description of the cached currency whose Id matches;
                // it is null if none matches.
                SendR2PReq sendR2PReq = new SendR2PReq
                {
                    amount = AmountConverter.ToString(requestParameter.Amount),
                    currency = CacheManager.Instance.CurrencyList
                                     .FirstOrDefault(s => s.Id == requestParameter.Currency)?.Describtion,
                    externalId = requestMomoPayReferenceId.ToString(),
                    payer = new Payer
                    {
                        partyIdType = "MSISDN",
                        partyId = requestParameter.MobileNumber
                    },
                    payerMessage = requestParameter.PayerMessage ?? string.Empty,
                    payeeNote = requestParameter.PayeeNote
                };
                // Request and response are kept on the operation instance, and the communication
                // log below reads them back from there.
                this.ExternalRequest = JsonConvert.SerializeObject(sendR2PReq);
                var momoPayResBase = host.SendMessage(sendR2PReq, momoPayConfigurations);
                this.ExternalResponse = JsonConvert.SerializeObject(momoPayResBase);
                MOMOPayExternalRes momoPayExternalRes = null;
                // The host result is cast directly, so a result of another type throws
                // InvalidCastException.
                if (momoPayResBase != null)
                    momoPayExternalRes = (MOMOPayExternalRes)momoPayResBase;
                if (momoPayExternalRes == null)
                {
                    response.Success = Framework.Definitions.SuccessEnum.ProcessingFailed;
                    response.Message = GetErrorMessage(ErrorMessagesEnum.CommunicationError, CUBELang.E);
                    return response;
                }
                // Only HTTP 202 Accepted counts as acceptance; every other status is handled as a
                // provider error.
                if (momoPayExternalRes.ResponseCode != System.Net.HttpStatusCode.Accepted)
                {
                    ErrorResponseRes errorResponseRes = JsonConvert.DeserializeObject<ErrorResponseRes>
                                                                            (momoPayExternalRes.ResponseStr);
                    if (errorResponseRes != null)
                    {
                        switch (errorResponseRes.code)
                        {
                            case "INTERNAL_PROCESSING_ERROR":
                                response.Message = GetErrorMessage(ErrorMessagesEnum.MomoPayInternalProcessingError, CUBELang.E);
                                break;
                            case "COULD_NOT_PERFORM_TRANSACTION":
                                response.Message = GetErrorMessage(ErrorMessagesEnum.MomoPayCouldNotPerformTrasaction, CUBELang.E);
                                break;
                            case "PAYER_NOT_FOUND":
                                response.Message = GetErrorMessage(ErrorMessagesEnum.MomoPayCouldNotFindPayer, CUBELang.E);
                                break;
                            case "PAYER_LIMIT_REACHED":
                                response.Message = GetErrorMessage(ErrorMessagesEnum.MomoPayPayerLimitReached, CUBELang.E);
                                break;
                            default:
                                response.Message = GetErrorMessage(ErrorMessagesEnum.CommunicationError, CUBELang.E);
                                break;
                        }
                    }
                    else
                    {
                        response.Message = GetErrorMessage(ErrorMessagesEnum.CommunicationError, CUBELang.E);
                    }
                    response.Success = Framework.Definitions.SuccessEnum.ProcessingFailed;
                    // The message returned is the provider's own error message when it is
                    // non-blank, otherwise the localised communication error text.
                    response.Message = !(errorResponseRes == null || string.IsNullOrWhiteSpace(errorResponseRes.message))
                       ? errorResponseRes.message : GetErrorMessage(ErrorMessagesEnum.CommunicationError, CUBELang.E);
                    return response;
                }
                // Persists the pending R2P as an active callback record so the callback can be
                // matched by IdGuid.
                MomoPayCallBackRequestDBHelper.SaveMomoPayCallBackRequest(new MomoPayCallBackRequest
                {
                    IdGuid = requestMomoPayReferenceId,
                    CallBackType = (int)Constants.MOMOPayCallBackType.R2PTransaction,
                    CallBackStatus = (int)Constants.MOMOPayCallBackStatus.Active,
                    MerchantRefId = requestParameter.MerchantRefId,
                    TerminalNodeId = requestParameter.TerminalNodeId,
                    MobileNumber = requestParameter.MobileNumber,
                    MomoPaySubMerchantsData = requestParameter.MomoPaySubMerchantsDataStr,
                    HostRefId = host.HostRefId,
                    MerchantReference = requestParameter.MerchantReference,
                    MomoPayApiUser = momoPayConfigurations.MomoPayApiUser ?? host.APIUserId,
                    MomoPayApiPassword = momoPayConfigurations.MomoPayApiPassword ?? host.APIUserPassword
                });
                // RunTime is one minute ahead when the host uses manual status checks, otherwise
                // eight minutes; the entry is keyed by the same GUID as the database record.
                MoMoPayCallBackManager.PendingRequests.TryAdd(requestMomoPayReferenceId,
                       new PendingRequest
                       {
                           RunTime = host.ManualCheckStatus ? DateTime.Now.AddMinutes(1) : DateTime.Now.AddMinutes(8),
                           CallBackType = (int)Constants.MOMOPayCallBackType.R2PTransaction,
                           MobileNumber = requestParameter.MobileNumber,
                           HostId = host.HostID,
                           MomoPaySubMerchantsDataStr = requestParameter.MomoPaySubMerchantsDataStr,
                           MerchantReference = requestParameter.MerchantReference,
                           MomoPayApiUser = momoPayConfigurations.MomoPayApiUser ?? host.APIUserId,
                           MomoPayApiPassword = momoPayConfigurations.MomoPayApiPassword ?? host.APIUserPassword
                       });

                // Completed here only reflects the provider accepting the request; the payer's
                // answer is tracked through the records above.
                response.Success = Framework.Definitions.SuccessEnum.Completed;
                // Local time as a 14-digit year-to-second string.
                response.TxnDate = DateTime.Now.ToString("yyyyMMddHHmmss");
                response.ReceiverAccountNumber = requestParameter.MobileNumber;
                response.MerchantReference = requestParameter.MerchantReference;
                response.MoMoPayR2PRef = requestMomoPayReferenceId.ToString();
                // Serialised after every field is set, so the log holds the final response.
                string serializeResponse = JsonConvert.SerializeObject(response);

                #region Save Communication Log
                // All four payloads, internal and external, are encrypted with RC5DataEncryption
                // before reaching the log.
                string encrptedRqst = RC5DataEncryption.EncryptData(serializeRqst);
                string encrptedResponse = RC5DataEncryption.EncryptData(serializeResponse);
                string encrpted_com_Rqst = RC5DataEncryption.EncryptData(this.ExternalRequest);
                string encrpted_com_Response = RC5DataEncryption.EncryptData(this.ExternalResponse);

                long hustId = 0;
                int? transactionAccountId = null, transactionTerminalId = null,
                cmLogId = null, cmHostId = null;
                int logSuccess = 0;
                long loggerComLogId = this.comLogId;
                // This route logs with a host id of 0, null account, terminal, log and host ids,
                // and a success flag of 0.
                LogManager.LogCommunicationMessage(encrptedRqst, encrptedResponse, encrpted_com_Rqst,
                        encrpted_com_Response, hustId, transactionAccountId, transactionTerminalId,
                        cmLogId, cmHostId, logSuccess, null, loggerComLogId, null);
                return response;
                #endregion
            }
            QROrder qrDetails = null;
            // An existing order must exist and already carry a PWMS transaction id, because that
            // id identifies the payment to PWMS below.
            if (requestParameter.TxnId > 0)
            {
                qrDetails = QROrderDBHelper.GetQROrder(requestParameter.TxnId);
                if (qrDetails == null || qrDetails.PWMSTxnId == null)
                {
                    throw new PBLBusinessException(MwServerConstants.InvalidTxnId);
                }
                // The caller's ISOQR is echoed back and is also the one sent to PWMS.
                response.ISOQR = requestParameter.ISOQR;
                response.SystemReference = response.TxnId = requestParameter.TxnId;
            }
            else
            {
                var requestAmount = requestParameter.Amount;
                if (requestAmount <= 0)
                {
                    throw new PBLBusinessException(MwServerConstants.InvalidAmount);
                }
                // The QR service is invoked in-process through ExecuteOperation, with
                // AllowAnonymous set.
                var generateQRService = new GenerateQRService
                {
                    AllowAnonymous = true
                };
                var generateQRRes = generateQRService.ExecuteOperation(new GenerateQRReq
                {
                    Amount = requestAmount,
                    MerchantId = requestParameter.MerchantId,
                    TerminalId = requestParameter.TerminalId,
                    Validity = requestParameter.Validity,
                    MerchantReference = requestParameter.MerchantReference,
                    DateTimeLocalTrxn = DateTime.Now.ToString("yyyyMMddHHmmssffffff") + RandomNumber(),
                    mVisaQR = false,
                    TahweelQR = true,
                    LoyaltyNumber = requestParameter.LoyaltyNumber,
                    CustomerLabel = requestParameter.CustomerLabel,
                    PurposeOfTransaction = requestParameter.PurposeOfTransaction,
                    BillNumber = requestParameter.BillNumber,
                    Tip = requestParameter.Tip,
                    ConvenienceFeeFixed = requestParameter.ConvenienceFeeFixed,
                    ConvenienceFeePercentage = requestParameter.ConvenienceFeePercentage,
                    ConsumerMobileNumber = requestParameter.ConsumerMobileNumber,
                    TransactionReference = requestParameter.TransactionReference,
                    Currency = requestParameter.Currency.ToString()
                });

                if (!generateQRRes.Success)
                {
                    response.Success = Framework.Definitions.SuccessEnum.ProcessingFailed;
                    response.Message = generateQRRes.Message;
                    return response;
                }

                // The new order is re-read by the returned TxnId to obtain its PWMS transaction
                // id.
                qrDetails = QROrderDBHelper.GetQROrder(generateQRRes.TxnId);
                if (qrDetails == null || qrDetails.PWMSTxnId == null)
                {
                    throw new PBLBusinessException(MwServerConstants.InvalidTxnId);
                }
                // Copied into the request so that SendRequestToPayReq below carries the newly
                // generated QR.
                requestParameter.ISOQR = generateQRRes.ISOQR;

                response.ISOQR = generateQRRes.ISOQR;
                response.MName = generateQRRes.MName;
                response.SystemReference = response.TxnId = generateQRRes.TxnId;
            }

            // The cast is reached only after both branches have rejected orders whose PWMSTxnId is
            // null.
            SendRequestToPayReq sendRequestToPayReq = new SendRequestToPayReq
            {
                MobileTransactionId = (long)qrDetails.PWMSTxnId,
                To = requestParameter.MobileNumber,
                ISOQR = requestParameter.ISOQR,
                ChannelId = CubePwmsChannelId,
                MerchantId = requestParameter.MerchantId
                , ReceiverType = requestParameter.ReceiverType
            };

            // The hash covers only the mobile number, PWMS transaction id and channel id, composed
            // by SecureHashGenerator and keyed with CubePwmsSecretKey.
            Dictionary<string, string> SecureHashParameters = new Dictionary<string, string>();
            SecureHashParameters.Add(SecureHashKeys.MobileNumber.ToString(), sendRequestToPayReq.To);
            SecureHashParameters.Add(SecureHashKeys.InitiatedTransactionId.ToString(), sendRequestToPayReq.MobileTransactionId.ToString());
            SecureHashParameters.Add(SecureHashKeys.ChannelId.ToString(), sendRequestToPayReq.ChannelId.ToString());
            string concatenatedData = SecureHashGenerator.ComposeData(SecureHashParameters);
            sendRequestToPayReq.SecureHash = SecureHash.GenerateSecureHash(concatenatedData, CubePwmsSecretKey);

            // On this route the external request and response go onto the response object rather
            // than the operation instance.
            response.ExternalRequest = JsonConvert.SerializeObject(sendRequestToPayReq);

            var sendRequestToPayRes = PWMSCommunicator.Instance.SendRequest<SendRequestToPayRes>
                (sendRequestToPayReq, PWMSCommunicatorActions.SendRequestToPay, requestParameter.RequestLanguage);
            // No reply at all is a system exception; a reply with Success false becomes a
            // ProcessingFailed response below.
            if (sendRequestToPayRes == null)
            {
                throw new PBLSystemException(MwServerConstants.ServerConnectionError);
            }

            response.ExternalResponse = JsonConvert.SerializeObject(sendRequestToPayRes);

            if (!sendRequestToPayRes.Success)
            {
                response.Success = Framework.Definitions.SuccessEnum.ProcessingFailed;
                response.Message = sendRequestToPayRes.Message;
                return response;
            }
            // The PWMS message is passed through on success as well as on failure.
            response.Message = sendRequestToPayRes.Message;
            response.Success = Framework.Definitions.SuccessEnum.Completed;
            response.ReceiverAccountNumber = requestParameter.MobileNumber;
            response.ReceiverName = sendRequestToPayRes.ReceiverName;
            response.ReceiverScheme = sendRequestToPayRes.ReceiverScheme;
            response.TxnDate = DateTime.Now.ToString("yyyyMMddHHmmss");
            response.MerchantReference = requestParameter.MerchantReference;
            response.Validity = requestParameter.Validity;
            return response;
        }

        /// <summary>
        /// Returns a non-negative int as decimal digits, used as the suffix of DateTimeLocalTrxn.
        /// </summary>
        public string RandomNumber()
        {
            Random random = new Random();
            return random.Next().ToString();
        }
        /// <summary>
        /// Looks up the resource named after the enum member in the culture from GetCulture; a
        /// missing or blank entry returns the member name itself, so MomoPayPayerLimitReached
        /// without a resource yields "MomoPayPayerLimitReached".
        /// </summary>
        private string GetErrorMessage(Common.Constants.ErrorMessagesEnum messageKey, Common.Constants.CUBELang lang)
        {
            CultureInfo culture = GetCulture(lang);
            var result = Common.Constants.Resources.ErrorMessages.ResourceManager.GetObject(messageKey.ToString(), culture);
            if (result != null && !string.IsNullOrWhiteSpace(result.ToString()))
            {
                return result.ToString();
            }
            else
                return messageKey.ToString();
        }
    }
}
