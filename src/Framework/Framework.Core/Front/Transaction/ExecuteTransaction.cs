/*
 * Partial class holding the helpers that the transaction pipeline calls around a card transaction.
 * The helpers register cards with the BraroNia tokenization service and send an XML notification
 * to a bank's host. They fill acquirer fields for the AFS, NPG and Mada hosts, run NPG refunds,
 * and map the transaction type and processing code to a CyberSource operation with its decrypted
 * account credentials. Every helper reads shared instance state: transactionMerchant,
 * transactionTerminal, merchantChannel, originalTrxn, TxnTypeId and the card number fields. That
 * state must be populated before any helper runs. Some helpers write back into that state, for
 * example currentTransaction and the request's ProcessingCode.
 */
using Common.Constants;
using Common.Exceptions;
using Common.DatabaseObjects;
using Common.DatabaseObjects.InitialObjects;
using Common.DatabaseObjects.SPObjects;
using Common.DbPropertyLayer;
using Common.DbPropertyLayer.Responses;
using Common.DTO;
using Common.DTO.MerchantEndProvider;
using Common.DTO.Transaction;
using Common.DTO.TransactionPayment;
using Common.Enums;
using Common.Message;
using Common.Message.CubeMessages;
using Common.Message.DbMessages;
using Common.Message.DbMessages.CustomizedMessages;
using Common.Message.Framework.core;
using Common.Message.IntegrationMessages;
using Common.Message.IntegrationMessages.BankNotificationManagement;
using Common.Message.IntegrationMessages.Tokenization;
using Common.Message.NPGMessages;
using Common.Message.NPGMessages.RequestObjects;
using Common.Message.IntegrationMessages.BraroniaTokenization;
using Common.Message.TendersMessages;
using Common.Services.Cube;
using Framework.Core;
using Framework.Definitions;
using Framework.Definitions.Transform;
using Framework.Interface.Cube;
using Framework.Interface.IntegrationProcessor;
using Framework.Interface.Payment;
using Framework.Interfaces;
using Framework.Library.CommonLibrary;
using Framework.Library.BraroNiaTransaction;
using Framework.Manager;
using HtmlSanitizationLibrary;
using PBL.AdapterSDKVX;
using PBL.Adapters;
using PBL.DBHelper;
using PBL.EntityDBHelper;
using PBL.HostsCommunicatorEngine;
using PBL.ISOEngine;
using PBL.Security;
using PBL.Settlements;
using PBL.Utilities;
using QRcode.Tag91;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Common.Message.Wallet;
using Common.Constants.Wallet;
using Framework.Manager.MerchantEndProviderManager;
using Common.DbPropertyLayer.Custom;
using Newtonsoft.Json;
using System.Runtime.CompilerServices;
using Common.DTO.SmartCode;
using Framework.Manager.SmartCode;
using Common.DTO.Authentication;
using Common.DTO.Responses;
using System.Security.Cryptography;
using Microsoft.Win32;
using PBL.Library.CommonLibrary.SmartCode.Constants;

namespace Framework.Core
{
    public partial class ExecuteTransaction<T, R> : CubeOperationBase<T, R>
        where T : ExecuteTransactionReq, new()
        where R : ExecuteTransactionRes, new()
    {
        /// <summary>
        /// Number of decimal places for the transaction currency; CallRefundSaleForNPG passes it to
        /// AmountConverter.ConvertFromPiaster to turn the minor-unit request amount into a decimal
        /// amount.
        /// </summary>
        private int decimalFraction;
        private long? bankId;
        private SettlementTotals settlementTotals;
        private bool isShadowUpdated;
        /// <summary>
        /// Transaction type as an int, compared against TransactionTypeEnum values; a null value
        /// makes FillCyberSourceConfigurations skip CyberSource mapping entirely.
        /// </summary>
        private int? TxnTypeId;
        private EntryMode? TxnEntryMode;
        private string MPGSOrderId;
        private string MPGSTrxnId;

        private void SetTokenizationAccount()
        {
           
            // Both conditions are required: a merchant flagged as tokenized but with no account id
            // leaves TokenizationAccount as it was, so the tokenization calls that read
            // TokenizationAccount.ApiKey depend on this having found an account first.
            if (transactionMerchant.IsTokenized && transactionMerchant.TokenizationAccountId != null)
            {
                TokenizationAccount = TokenizationAccountDBHelper.GetTokenizationAccount((long)transactionMerchant.TokenizationAccountId);
            }
        }
        private void CallBraroNiaTokenCreateCustomerWithCard(T requestParameter, R responseParameter)
        {
            // Registers a new token customer and its first card in one call; the customer name
            // reuses the card holder name, and the card is always sent as the default Visa card
            // with verification off, whatever the actual card scheme.
            RegisterCustomerWithCardTokenReq tokenizationRequest = new RegisterCustomerWithCardTokenReq()
            {
                CardHolderName = requestParameter.CardHolderName,
                CardNumber = plainCardNo,
                CustomerEmail = requestParameter.email,
                CustomerName = requestParameter.CardHolderName,
                CVC = requestParameter.cvv2,
                ExpDate = requestParameter.DateExpiration,
                IsDefault = true,
                PaymentMethod = BraroNiaTokenPaymentMethod.Visa,
                Verify = false,
                CardAliasName = requestParameter.TokenCardAliasName
            };
            RegisterCustomerWithCardTokenRes tokenizationResponse = BraroniaTokenizationCommunicator.Instance.SendRequest<RegisterCustomerWithCardTokenRes>(tokenizationRequest, BraroniaTokenizationCommunicatorControllers.BraroNiaTokenization, BraroniaTokenizationCommunicatorActions.TokenizeCustomer, RequestLanguage, TokenizationAccount.ApiKey);
            // A null response and a response whose Success is false or null both fall to the else
            // branch, so the caller either gets both token fields set or an exception.
            if (tokenizationResponse?.Success==true)
            {
                responseParameter.TokenCustomerId = tokenizationResponse.CustomerId;
                responseParameter.TokenCard = tokenizationResponse.Token;
            }
            else
            {
                // Uses the service's own message when there is one, otherwise a generic
                // server-read error text.
                throw new PBLException(tokenizationResponse?.Message ?? MwServerConstants.ErrorInReadingMessageFromServer);
            }
        }

        /// <summary>
        /// Adds a card to an existing token customer, unlike
        /// CallBraroNiaTokenCreateCustomerWithCard which creates the customer; it goes to the
        /// NonePciTokenization controller and needs requestParameter.TokenCustomerId to be set.
        /// </summary>
        private void CallBraroNiaTokenCreateCard(T requestParameter, R responseParameter)
        {
            CreateTokenReq tokenizationRequest = new CreateTokenReq()
            {
                CustomerId = requestParameter.TokenCustomerId,
                CardHolderName = requestParameter.CardHolderName,
                CardNumber = plainCardNo,
                CVC = requestParameter.cvv2,
                ExpDate = requestParameter.DateExpiration,
                IsDefault = true,
                PaymentMethod = BraroNiaTokenPaymentMethod.Visa,
                Verify = false,
                CardAliasName = requestParameter.TokenCardAliasName
            };
            CreateTokenRes tokenizationResponse =
            BraroniaTokenizationCommunicator.Instance.SendRequest<CreateTokenRes>(tokenizationRequest,BraroniaTokenizationCommunicatorControllers.NonePciTokenization,
                BraroniaTokenizationCommunicatorActions.CreateToken,RequestLanguage, TokenizationAccount.ApiKey);
            if (tokenizationResponse?.Success == true)
            {
                // The customer id is echoed from the request because this call only returns the
                // new card token.
                responseParameter.TokenCustomerId = requestParameter.TokenCustomerId;
                responseParameter.TokenCard = tokenizationResponse.Token;
            }
            else
            {
                throw new PBLException(tokenizationResponse?.Message ?? MwServerConstants.ErrorInReadingMessageFromServer);
            }
        }
        /// <summary>
        /// Sends nothing unless the bank's configuration names a notification host
        /// (HostRefIdForNotification above zero) and that host is in the host list with XML message
        /// format; otherwise the method returns without effect. A null bankId is looked up as 0.
        /// </summary>
        private void SendTransactionBankNotification(Transaction transaction, long? bankId, DateTime? transactionDateTime, long braroNiaRefNo)
        {

                var bankConfig = CacheManager.Instance.GetBankConfiguration(bankId.GetValueOrDefault());
                if (bankConfig != null && bankConfig.HostRefIdForNotification > 0)
                {
                    var host = MWServer.Instance.HostsFactory.HostsList
                        .FirstOrDefault(s => s.HostRefId == bankConfig.HostRefIdForNotification);


                    if (host != null && host.MessageFormat == MessageFormat.XML)
                    {

                        SharedReq request = new SharedReq
                        {
                            TranCode = 28.ToString(),

                            TransactionAmount = (transaction.Amount.GetValueOrDefault() + transaction.FeeAmount.GetValueOrDefault() + transaction.TipAmount.GetValueOrDefault()).ToString("0"),
                            MerchantName = transactionMerchant.MerchantName,
                            MerchantId = transactionMerchant.MerchantId.ToString("0"),
                            TerminalId = transactionTerminal.TerminalId.ToString("0"),
                            Action = TransactionTypeUtility.MapToBankNotificationTransactionType(TxnTypeId),
                            ExternalReceiptNo = transaction.ExternalReceiptNo,
                            CardHolderName = transaction.CardHolderName,
                            MaskCard = maskedCardNo,
                            TransactionId = braroNiaRefNo.ToString(),
                            TransactionDateTime = transactionDateTime != null ? transactionDateTime.GetValueOrDefault().ToString("dd-MM-yyyy HH:mm:ss") : null
                        };

                        // The notification fields travel through AdditionalData; the
                        // ExecuteTransactionReq passed to ConvertToExternalRequest is a new, empty
                        // request.
                        MessagesAdapter adapter = MessagesAdapter.CreateAdapter(host.MessageType, host.MessageFormat);
                        adapter.AdditionalData = request;
                        ExternalRequestBase externalReq = adapter.ConvertToExternalRequest(new ExecuteTransactionReq(), host.MessageFormat);
                        // Merchant and terminal references are passed to the host as configuration
                        // alongside the message; the null-conditional operators give null strings
                        // when either object is missing.
                        HBLConfigurations adds = new HBLConfigurations
                        {
                            MerchantRefId = transactionMerchant?.MerchantRefId.ToString(),
                            TerminalNodeId = transactionTerminal?.NodeId.ToString()
                        };
                        ExternalResponseBase externalRes = host.SendMessage(externalReq, adds);
                    }
                }
          
        }
        /// <summary>
        /// Fill data needed for AFS
        /// </summary>
        /// <param name="transaction"></param>
        /// <param name="bankId"></param>
        private void FillDataForAFS(ExecuteTransactionReq transaction, long? bankId)
        {
            // A PC020000 request becomes an MT1400 message and keeps whatever SystemTraceNr it
            // already has; every other processing code becomes MT1200 with a fresh trace number.
            if (transaction.ProcessingCode == ProcessingCodeConstants.PC020000)
                transaction.MessageTypeID = MessageTypeConstants.MT1400.ToString();
            else
            {
                transaction.MessageTypeID = MessageTypeConstants.MT1200.ToString();
                // Random value from 0 to 999999, zero-padded to six digits, so 42 becomes
                // "000042".
                transaction.SystemTraceNr = random.Next(0, 1000000).ToString("D6");
            }
            // Falls back to the internal terminal id when the terminal has no acquirer terminal id
            // or only whitespace.
            transaction.AcquirerTerminalId = !string.IsNullOrWhiteSpace(transactionTerminal.AcquirerTerminalId) ? transactionTerminal.AcquirerTerminalId : transactionTerminal.TerminalId.ToString("0");
            // Left null when the merchant has no category code, whereas MerchantType below gets
            // "0" in that case because it uses GetValueOrDefault.
            transaction.CardAcceptorBusinessCode = transactionMerchant.CategoryCodeId != null ? transactionMerchant.CategoryCodeId.GetValueOrDefault().ToString() : null;
            // State and country stay empty strings when the merchant has no id set or the id is
            // not in the cached lists, so the padded name still gets its state and country
            // segments.
            string state = string.Empty,
                    country = string.Empty;
            if (transactionMerchant.StateId != null)
            {
                State st = CacheManager.Instance.StateList.FirstOrDefault(s => s.Id == (transactionMerchant.StateId.GetValueOrDefault()));
                if (st != null)
                {
                    state = st.Name;
                }
            }

            if (transactionMerchant.CountryId != null)
            {
                Country cn = CacheManager.Instance.CountryList.FirstOrDefault(s => s.Id == (transactionMerchant.CountryId.GetValueOrDefault()));
                if (cn != null)
                {
                    country = cn.Iso;
                }
            }
            // Builds the card-acceptor name from fixed-width segments of 22, 13, 3 and 2
            // characters, 40 in total, with the country taken as its ISO code and a three-space
            // gap before it.
            string merchantName = string.Format("{0}{1}{2}{3}", Convert.ToString(transactionMerchant.MerchantName).PadRightExact(22, ' '),
                                                                Convert.ToString(state).PadRightExact(13, ' '),
                                                                string.Empty.PadRightExact(3, ' '),
                                                                Convert.ToString(country).PadRightExact(2, ' '));
            transaction.MerchantName = merchantName;
            transaction.AcquiringInstID = transactionMerchant.AcquirerId;
            transaction.MerchantType = transactionMerchant.CategoryCodeId.GetValueOrDefault().ToString();
            // A merchant without a bank id is sent as "0".
            transaction.BankId = transactionMerchant.BankId.GetValueOrDefault().ToString();

        }

        /// <summary>
        /// Call NPG in case of void/refund
        /// </summary>
        /// <param name="transaction"></param>
        /// <param name="receiptToken"></param>
        private string CallRefundSaleForNPG(ExecuteTransactionReq transaction, string receiptToken)
        {

            // decimal.Parse throws if AmountTrxn is null or not numeric, before any call to NPG is
            // made.
            RefundSaleNPGReq req = new RefundSaleNPGReq
            {
                Amount = AmountConverter.ConvertFromPiaster(decimal.Parse(transaction.AmountTrxn), decimalFraction),
                CVV = transaction.cvv2,
                DateExpiration = transaction.DateExpiration,
                ICCardSystemRelatedData = transaction.ICCardSystemRelatedData,
                PinBlock = transaction.PinBlock,
                Track2Data = transaction.Track2Data,
                PAN = transaction.PAN,
                Transaction = originalTrxn,
                RefundTransactionDetails = new RefundTransactionDetails()
                {
                    RefundReason = transaction.RefundReason,
                    RefundSource = 3
                },
                CurrentCommunicationLog = currCommunicationLog
            };
            RefundSaleNPG serverBase = new RefundSaleNPG();
            // Marks the nested operation as not requiring its own authentication, since it runs
            // inside this already-processed request.
            serverBase.AllowAnonymous = true;
            RefundSaleNPGRes response = serverBase.ExecuteOperation(req);
            // A null response is reported as a connection error; a response that is not Success
            // raises its first error text, which is null when the error list is empty.
            if (response == null)
            {
                throw new PBLBusinessException(MwServerConstants.ServerConnectionError);
            }
            if (response.Success != SuccessEnum.Success)
            {
                throw new PBLBusinessException(response.Errors.FirstOrDefault());
            }
            // When NPG returns the refund transaction, its receipt token replaces the one passed
            // in and it becomes currentTransaction; otherwise the caller's token is returned
            // unchanged.
            if (response.Transaction != null)
            {
                receiptToken = response.Transaction.ReceiptToken;
                currentTransaction = response.Transaction;
            }
            return receiptToken;
        }
        /// <summary>
        /// Unlike FillDataForAFS, every processing code gets MT1200 and a new random six-digit
        /// trace number here.
        /// </summary>
        private void FillDataForNPG(ExecuteTransactionReq transaction, long? bankId)
        {
            transaction.MessageTypeID = MessageTypeConstants.MT1200.ToString();
            transaction.AcquirerTerminalId = !string.IsNullOrWhiteSpace(transactionTerminal.AcquirerTerminalId) ? transactionTerminal.AcquirerTerminalId : transactionTerminal.TerminalId.ToString("0");
            transaction.CardAcceptorBusinessCode = transactionMerchant.CategoryCodeId != null ? transactionMerchant.CategoryCodeId.GetValueOrDefault().ToString() : null;
            transaction.SystemTraceNr = random.Next(0, 1000000).ToString("D6");

            string state = string.Empty,
                    country = string.Empty;
            if (transactionMerchant.StateId != null)
            {
                State st = CacheManager.Instance.StateList.FirstOrDefault(s => s.Id == (transactionMerchant.StateId.GetValueOrDefault()));
                if (st != null)
                {
                    state = st.Name;
                }
            }

            if (transactionMerchant.CountryId != null)
            {
                Country cn = CacheManager.Instance.CountryList.FirstOrDefault(s => s.Id == (transactionMerchant.CountryId.GetValueOrDefault()));
                if (cn != null)
                {
                    country = cn.Iso;
                }
            }
            // The NPG name layout has 25 characters of merchant name, 13 of state and 2 of
            // country, 40 in all, with no gap segment between state and country.
            string merchantName = string.Format("{0}{1}{2}", Convert.ToString(transactionMerchant.MerchantName).PadRightExact(25, ' '),
                                                                Convert.ToString(state).PadRightExact(13, ' '),
                                                                Convert.ToString(country).PadRightExact(2, ' '));
            transaction.MerchantName = merchantName;
            transaction.AcquiringInstID = transactionMerchant.AcquirerId;
            transaction.MerchantType = transactionMerchant.CategoryCodeId.GetValueOrDefault().ToString();
            transaction.BankId = transactionMerchant.BankId.GetValueOrDefault().ToString();

            // The NPG acquirer code comes from the bank configuration for the bankId argument,
            // with null looked up as 0, and is left unset when no configuration is found.
            BankConfiguration bankConfig = CacheManager.Instance.GetBankConfiguration(bankId.GetValueOrDefault());
            if (bankConfig != null)
            {
                transaction.NPGAcquirerCode = bankConfig.NPGECommerceAcquirerCode;
            }
        }
        public CybersourceConfigurations GetCyberSourceObj(ExecuteTransactionReq request, CyberSourceConstants.TrasnactionType TxnTypeId, string tranactionNo, int hostRefId)
        {
            CybersourceConfigurations additionalConfigurations = new CybersourceConfigurations();
            // Credentials are only filled when the channel has CyberSource accounts; a channel
            // with none still gets a configuration carrying the request flags but no merchant id
            // or keys.
            if (merchantChannel.CyberSourceAccountId.Any())
            {
                // The account is chosen by host reference id; when the channel has accounts but
                // none for this host, the host is treated as not enabled and the method throws.
                Common.DbPropertyLayer.CyberSourceAccountVM cyberSourceAccount = merchantChannel.CyberSourceAccountId.FirstOrDefault(s => s.HostRefId == hostRefId);
                if (cyberSourceAccount != null)
                {

                    // Stored merchant id, key id and secret key are decrypted with
                    // RC4DataEncryption before being handed to the host configuration.
                    additionalConfigurations.CyberMerchantId = RC4DataEncryption.DecryptData(cyberSourceAccount.MerchantId);
                    additionalConfigurations.CyberSourceKeyId = RC4DataEncryption.DecryptData(cyberSourceAccount.KeyId);
                    additionalConfigurations.CyberSourceSecretKey = RC4DataEncryption.DecryptData(cyberSourceAccount.SecretKey);
                    additionalConfigurations.ThirdPartyCertificationNumber = cyberSourceAccount.ThirdPartyCertificationNumber;
                }
                else
                {
                    throw new PBLBusinessException(MwServerConstants.HostNotEnabledBankError);
                }
            }

            additionalConfigurations.IsWebRequest = request.IsWebRequest;
            additionalConfigurations.POSEntryMode = request.POSEntryMode;
            additionalConfigurations.TxnTypeId = TxnTypeId;
            additionalConfigurations.TranactionNo = tranactionNo;
            return additionalConfigurations;
        }
        /// <summary>
        /// The checks run in a fixed order: the current transaction type decides first, so a Sale
        /// or PreAuthorization is always an Authorization and a Void is always a Void, whatever the
        /// processing code. Only other types fall through to the original transaction and
        /// processing code. Unmatched combinations return the value passed in unchanged.
        /// </summary>
        public CyberSourceConstants.TrasnactionType? FillCyberSourceTxnId(ExecuteTransactionReq transaction, CyberSourceConstants.TrasnactionType? CyberSourceTxnId)
        {
            if (TxnTypeId == (int)TransactionTypeEnum.PreAuthorization || TxnTypeId== (int)TransactionTypeEnum.Sale)
            {
                CyberSourceTxnId = CyberSourceConstants.TrasnactionType.Authorization;
                return CyberSourceTxnId;
            }
            if (TxnTypeId == (int)TransactionTypeEnum.Void)
            {
                CyberSourceTxnId = CyberSourceConstants.TrasnactionType.Void;
                return CyberSourceTxnId;
            }
            // Follow-up operations need originalTrxn; without it the method returns the incoming
            // value, which is null when called from FillCyberSourceConfigurations.
            if (originalTrxn != null)
            {
                if (transaction.ProcessingCode == ProcessingCodeConstants.PC200000)
                {
                    if (originalTrxn.TxnTypeId == (int)TransactionTypeEnum.Void)
                    {
                        CyberSourceTxnId = CyberSourceConstants.TrasnactionType.RefundVoid;
                    }
                    else if (originalTrxn.TxnTypeId == (int)TransactionTypeEnum.Sale)
                    {
                        CyberSourceTxnId = CyberSourceConstants.TrasnactionType.RefundSale;
                    }
                }
                else if (transaction.ProcessingCode == ProcessingCodeConstants.PC020000)
                {
                    if (originalTrxn.TxnTypeId == (int)TransactionTypeEnum.PreAuthorization)
                    {
                        // Side effect: a PC020000 follow-up on a pre-authorization rewrites the
                        // request's processing code to PC200300 as well as selecting a capture, so
                        // later code sees PC200300.
                        transaction.ProcessingCode = ProcessingCodeConstants.PC200300;
                        CyberSourceTxnId = CyberSourceConstants.TrasnactionType.CaptureAuthorization;
                    }
                    else if (originalTrxn.TxnTypeId == (int)TransactionTypeEnum.Void)
                    {
                        CyberSourceTxnId = CyberSourceConstants.TrasnactionType.VoidVoid;
                    }
                    else if (originalTrxn.TxnTypeId == (int)TransactionTypeEnum.Sale)
                    {
                        // A PC020000 follow-up on an original Sale is also mapped to a capture,
                        // the same operation as on a pre-authorization, but without the processing
                        // code being rewritten.
                        CyberSourceTxnId = CyberSourceConstants.TrasnactionType.CaptureAuthorization;
                    }
                }
                else if (transaction.ProcessingCode == ProcessingCodeConstants.PC220000)
                {
                    // PC220000 maps only when the original is an Authorization; any other original
                    // type leaves the value as passed in.
                    if (originalTrxn.TxnTypeId == (int)TransactionTypeEnum.Authorization)
                    {
                        CyberSourceTxnId = CyberSourceConstants.TrasnactionType.FullReversalVoidAuthorization;
                    }
                }
                else if (transaction.ProcessingCode == ProcessingCodeConstants.PC200300)
                {
                    CyberSourceTxnId = CyberSourceConstants.TrasnactionType.CaptureAuthorization;
                }
            }
            return CyberSourceTxnId;
        }
        /// <summary>
        /// Returns the cybersourceConfigurations argument untouched when TxnTypeId is null or no
        /// CyberSource operation maps from the request; otherwise it replaces it with a newly built
        /// configuration.
        /// </summary>
        public CybersourceConfigurations FillCyberSourceConfigurations(ExecuteTransactionReq transaction, HostsCommunicatorWithVariables dstHost, MessagesAdapter adapt, CybersourceConfigurations cybersourceConfigurations)
        {
            CyberSourceConstants.TrasnactionType? CyberSourceTxnId = null;
            if (TxnTypeId != null)
            {
                CyberSourceTxnId = FillCyberSourceTxnId(transaction, CyberSourceTxnId);
            }
            if (CyberSourceTxnId != null)
            {
                string tranactionNo = null;
                // The adapter is told the CyberSource operation before the configuration is built,
                // and both must agree on the same type.
                adapt.CyberSourceTxnTypeId = CyberSourceTxnId.Value;
                if (originalTrxn != null)
                {
                    // For follow-ups, the original's external receipt number becomes the
                    // CyberSource transaction number and its URN is copied onto the request.
                    tranactionNo = originalTrxn.ExternalReceiptNo;
                    transaction.UniqueReferenceNumber = originalTrxn.URN;
                }
                cybersourceConfigurations = GetCyberSourceObj(transaction, CyberSourceTxnId.Value, tranactionNo, dstHost.HostRefId);
            }

            return cybersourceConfigurations;
        }

        /// <summary>
        /// Fill required fields for mada
        /// </summary>
        /// <param name="transaction"></param>
        /// <param name="bankId"></param>
        private void FillDataForMada(ExecuteTransactionReq transaction, long? bankId)
        {
            // Only PC020000 (MT1220) and PC000000 (MT1100) set a message type; any other
            // processing code keeps the MessageTypeID already on the request. This method does not
            // set a trace number or CardAcceptorBusinessCode.
            if (transaction.ProcessingCode == ProcessingCodeConstants.PC020000)
            {
                transaction.MessageTypeID = MessageTypeConstants.MT1220.ToString();
            }
            else if (transaction.ProcessingCode == ProcessingCodeConstants.PC000000)
            {
                transaction.MessageTypeID = MessageTypeConstants.MT1100.ToString();
            }
            transaction.AcquirerTerminalId = !string.IsNullOrWhiteSpace(transactionTerminal.AcquirerTerminalId) ? transactionTerminal.AcquirerTerminalId : transactionTerminal.TerminalId.ToString("0");
            string state = string.Empty,
            country = string.Empty;
            if (transactionMerchant.StateId != null)
            {
                State st = CacheManager.Instance.StateList.FirstOrDefault(s => s.Id == (transactionMerchant.StateId.GetValueOrDefault()));
                if (st != null)
                {
                    state = st.Name;
                }
            }

            if (transactionMerchant.CountryId != null)
            {
                Country cn = CacheManager.Instance.CountryList.FirstOrDefault(s => s.Id == (transactionMerchant.CountryId.GetValueOrDefault()));
                if (cn != null)
                {
                    country = cn.Iso;
                }
            }
            // Same 22, 13, 3 and 2 character layout as the AFS name, 40 characters in all.
            string merchantName = string.Format("{0}{1}{2}{3}", Convert.ToString(transactionMerchant.MerchantName).PadRightExact(22, ' '),
                                                                Convert.ToString(state).PadRightExact(13, ' '),
                                                                string.Empty.PadRightExact(3, ' '),
                                                                Convert.ToString(country).PadRightExact(2, ' '));
            transaction.MerchantName = merchantName;
            transaction.AcquiringInstID = transactionMerchant.AcquirerId;
            transaction.MerchantType = transactionMerchant.CategoryCodeId.GetValueOrDefault().ToString();
            transaction.BankId = transactionMerchant.BankId.GetValueOrDefault().ToString();
        }
        /// <summary>
        /// Checks for AuthCapture and Enforce3DSecure
        /// </summary>
        /// <param name="transaction"></param>
        /// <param name="dstHost"></param>

        private void CheckMerchantForMIGS(ExecuteTransactionReq transaction, HostsCommunicator dstHost)
        {
            // All six conditions must hold to reject: a MIGS-format host, a web request, a sale,
            // and a channel with both auth-capture and enforced 3-D Secure enabled. A null host
            // never rejects.
            if (dstHost != null && dstHost.MessageFormat == MessageFormat.MIGS && transaction.IsWebRequest && merchantChannel.IsAuthCaptureMPGS && merchantChannel.Enforce3DSecure
                && TxnTypeId == (int)TransactionTypeEnum.Sale)
            {
                throw new PBLBusinessException(MiGSConstants.MerchantNotAllowedFor3DS);
            }
        }

        protected override void ValidateRequest(T requestParameter)
        {
            // Any exception from field validation is recorded in ListExceptionDetails and turned
            // into an invalid request, so validation errors do not propagate to the caller of
            // ValidateRequest.
            try
            {
                isRequestValid = ValidateRequiredFields(requestParameter, currCommunicationLog);
            }
            catch (Exception exception)
            {
                ListExceptionDetails.Add(new ExceptionDetails(exception));
                isRequestValid = false;
            }
        }
    }
}
