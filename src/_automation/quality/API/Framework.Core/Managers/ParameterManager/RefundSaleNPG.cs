/*
 * Sends a refund or a void of an earlier card transaction to the NPG host through NPGCommunicator
 * and records the result. ValidateRequest checks the request, loads the merchant, terminal and
 * merchant channel into fields, and decides between a void and a refund by whether the original's
 * AMS record is still unsettled. Execute relies on those fields, so ValidateRequest must run first
 * on the same instance. Execute builds the ISO message, reserves shadow balance, and sends the
 * message. A decline or exception releases the reservation; an approval stores a new transaction,
 * flags the original as refunded, confirms the shadow balance and queues a Hangfire job for
 * notifications.
 */
using Common.Constants;
using Common.Constants.Resources;
using Common.DbPropertyLayer;
using Common.Exceptions;
using Common.Message.Framework.core;
using Common.Message.NPGMessages;
using Framework.Definitions;
using Framework.Manager;
using Framework.Manager.Services;
using Hangfire;
using Newtonsoft.Json;
using PBL.Adapters;
using PBL.DBHelper;
using PBL.HostsCommunicatorEngine;
using PBL.Security;
using PBL.Utilities;
using System;
using System.Globalization;
using System.Linq;
using static Framework.Manager.TransactionManager;

namespace Framework.Core
{
    /// <summary>
    /// Instance fields carry state from validation into execution and into the shadow-balance
    /// helpers. The new() constraint on T lets Execute build a fresh request object for the
    /// background job.
    /// </summary>
    public class RefundSaleNPG<T, R> : TransformOperationBase<T, R>
        where T : RefundSaleNPGReq, new()
        where R : RefundSaleNPGRes, new()
    {
        /// <summary>
        /// Set to true only in ValidateRequest, when an AMS record exists for the original and is
        /// not settled. It then switches the message type, processing code, amount source, STAN,
        /// RRN and txnTypeId in Execute.
        /// </summary>
        private bool canVoidTransaction = false;
        /// <summary>
        /// Filled through StoreTransaction's out parameter and null until then.
        /// ShadowBalanceSuccess reads its CurrencyId, so it must run after StoreTransaction.
        /// </summary>
        private Transaction currenTransaction = null;
        /// <summary>
        /// Built up in two steps: FillDataForNPG sets the terminal, merchant and acquirer fields,
        /// and Execute adds the card, amount and trace fields before the adapter converts it.
        /// </summary>
        private Common.Message.CubeMessages.ExecuteTransactionReq executeTransactionReq = new Common.Message.CubeMessages.ExecuteTransactionReq();
        private long trxnId = 0;
        /// <summary>
        /// Set in ValidateRequest from the original transaction's currency and reused in Execute
        /// and CheckShadowBalanceLimit whenever the requested amount is converted.
        /// </summary>
        private int decimalFraction;
        private Merchant merchant { get; set; }
        private Terminal terminal { get; set; }
        /// <summary>
        /// Replaced by the IsShadowUpdated flag from each shadow-balance call and passed back in
        /// ShadowBalanceFail, so the balance service knows whether the earlier check changed
        /// anything.
        /// </summary>
        private bool isShadowBalanceUpdate { get; set; }
        /// <summary>
        /// Fetched during validation; Execute rejects the request when its IsNPG flag is false.
        /// </summary>
        private FetchMerchantChannelRes merchantChannel { get; set; }
        /// <summary>
        /// The null check on Transaction comes first because every later check reads it. The
        /// merchant and terminal lookups happen here, so an unknown merchant, bank or terminal
        /// fails before anything is logged or sent.
        /// </summary>
        protected override void ValidateRequest(T requestParameter)
        {
            if (requestParameter.Transaction == null)
                throw new PBLSystemException(BusinessExceptionConstants.InvalidRequest);
            decimalFraction = CurrencyManagement.GetDecimalFraction((int?)requestParameter.Transaction.CurrencyId);
            // The requested amount, after AmountConverter conversion, may not exceed the
            // original's stored Amount. For example, an original of 1000 with a request converting
            // to 1200 is rejected, while 1000 or less passes this check.
            if (requestParameter.Transaction.Amount < AmountConverter.ConvertToPiaster(requestParameter.Amount, decimalFraction))
            {
                throw new PBLBusinessException(MwServerConstants.InvalidTransactionRefundAmount);
            }
            // The PAN must be non-blank and must pass CardValidation.checkLuhn.
            if (string.IsNullOrWhiteSpace(requestParameter.PAN) || !CardValidation.checkLuhn(requestParameter.PAN))
            {
                throw new PBLBusinessException(MwServerConstants.InvalidCardNumber);
            }

            bool isValidateExpirationDate1 = true;
            // Only the length is checked. Any four characters pass, so "12AB" is accepted, while
            // null, blank or a length of 3 or 5 is rejected.
            if (string.IsNullOrWhiteSpace(requestParameter.DateExpiration) || requestParameter.DateExpiration.Length != 4)
            {
                isValidateExpirationDate1 = false;
            }
            if (!isValidateExpirationDate1)
            {
                throw new PBLBusinessException(MwServerConstants.InvalidDateExpiration);
            }

            // A missing MerchantRefId becomes 0 through GetValueOrDefault and is looked up as 0. A
            // null result is rejected below.
            merchant = MerchantDBHelper.GetMerchant((long)requestParameter.Transaction.MerchantRefId.GetValueOrDefault(), false);
            if (merchant == null)
            {
                throw new PBLSystemException(MwServerConstants.InvalidRequest);
            }
            var fetchMerchantChannel = new FetchMerchantChannel();
            // This channel result serves only for the IsNPG check in Execute; Execute fetches the
            // channel again for the adapter.
            merchantChannel = fetchMerchantChannel.ExecuteOperation(new FetchMerchantChannelReq()
            {
                Merchant = merchant
            });
            BankConfiguration bankConfiguration = CacheManager.Instance.GetBankConfiguration(merchant.BankId.GetValueOrDefault());
            // The bank configuration must exist and have both IsEcommerce_NPG and IsEcommerce set;
            // otherwise the request is treated as invalid.
            if (bankConfiguration == null || !bankConfiguration.IsEcommerce_NPG || !bankConfiguration.IsEcommerce)
                throw new PBLSystemException(MwServerConstants.InvalidRequest);
            terminal = TerminalDBHelper.GetTerminal(requestParameter.Transaction.TerminalNodeId.GetValueOrDefault());
            if (terminal == null)
            {
                throw new PBLSystemException(MwServerConstants.InvalidRequest);
            }
            // Only an AMS record that exists and has IsSettled false turns the request into a
            // void. A missing record or a settled one leaves it a refund.
            AMSTransactions aMSTransactions = AMSTransactionsDBHelper.GetAMSTransactionByTxnId(requestParameter.Transaction.ID);
            if (aMSTransactions != null && aMSTransactions.IsSettled == false)
                canVoidTransaction = true;
            // A void must cover the full original amount. For example, an original of 1000 with a
            // request converting to 500 is rejected here, so a partial amount is only accepted
            // once the original has settled.
            if (canVoidTransaction && (requestParameter.Transaction.Amount != AmountConverter.ConvertToPiaster(requestParameter.Amount, decimalFraction)))
            {
                throw new PBLBusinessException(MwServerConstants.InvalidTransactionVoidAmount);
            }
        }
        /// <summary>
        /// Three gates, checked in order, each with its own error: the listener flag in system
        /// configuration, then the logoff state, then the connected and logged-in state of the
        /// shared NPGCommunicator instance.
        /// </summary>
        private void CheckNPGCommunicator()
        {
            bool isListnerEnabled = SysConfigurationManager.GetConfParamBool(ConfParameterConstants.NPGListnerEnabled);
            if (!isListnerEnabled)
            {
                throw new PBLBusinessException("NPG host isn\'t configured at the system");
            }
            if (NPGCommunicator.Instance.IsLogoff)
            {
                throw new PBLBusinessException(MwServerConstants.IssuerInoperative);
            }
            if (!NPGCommunicator.Instance.Isconnected || !NPGCommunicator.Instance.IsLoggedIn)
            {
                throw new PBLBusinessException(MwServerConstants.NPGNotConnect);
            }
        }
        /// <summary>
        /// Runs after ValidateRequest and uses the merchant, terminal, channel, decimalFraction and
        /// canVoidTransaction it left in the fields.
        /// </summary>
        protected override void Execute(T requestParameter, R responseParameter)
        {
            if (!this.merchantChannel.IsNPG)
            {
                throw new PBLBusinessException("The Merchant isn\'t enabled for NPG");
            }
            long communicationLogsId = 0L;
            string Request = requestParameter.ToString();
            // The plain request text is logged before the host checks, so requests that fail those
            // checks still leave a log row.
            communicationLogsId = SaveCommunicationLogs(communicationLogsId, new int?(9), new int?(33), Request, string.Empty, string.Empty, string.Empty);
            var executeTransactionRes = new Common.Message.CubeMessages.ExecuteTransactionRes();
            // Holds 3 for a void and 2 otherwise. The same value goes to all three shadow-balance
            // calls and to the notification job.
            int txnTypeId = canVoidTransaction ? 3 : 2;
            this.CheckNPGCommunicator();
            NPGMessagesAdapter nPGMessageAdapter = new NPGMessagesAdapter()
            {
                TransactionTerminal = this.terminal
            };
            this.FillDataForNPG();
            // A void uses MT1420 and PC020000 and reuses the original's amount, STAN, RRN and
            // date. A refund uses MT1200 and PC200000, the converted requested amount, a fresh
            // STAN, and no RRN or original date.
            this.executeTransactionReq.MessageTypeID = canVoidTransaction ? MessageTypeConstants.MT1420 : MessageTypeConstants.MT1200;
            this.executeTransactionReq.PAN = requestParameter.PAN;
            this.executeTransactionReq.ProcessingCode = canVoidTransaction ? ProcessingCodeConstants.PC020000 : ProcessingCodeConstants.PC200000;
            // Both branches format with "0", which drops any decimals. Validation has already
            // forced the two amounts to be equal for a void.
            this.executeTransactionReq.AmountTrxn = canVoidTransaction ? requestParameter.Transaction.Amount.Value.ToString("0") : AmountConverter.ConvertToPiaster(requestParameter.Amount, decimalFraction).ToString("0");
            Random rnd = new Random(DateTime.Now.Millisecond);
            // For a refund, the STAN is a random number from 0 to 999999 padded to six digits; for
            // example, 4217 becomes "004217". The generator is seeded with the current
            // millisecond.
            this.executeTransactionReq.SystemTraceNr = canVoidTransaction ? requestParameter.Transaction.STAN : rnd.Next(0, 1000000).ToString("D6");
            this.executeTransactionReq.RetrievalRefNr = canVoidTransaction ? requestParameter.Transaction.RRN.ToString() : null;
            this.executeTransactionReq.OrgTranDate = canVoidTransaction ? requestParameter.Transaction.Date : null;
            this.executeTransactionReq.DateExpiration = requestParameter.DateExpiration;
            this.executeTransactionReq.CurrencyCodeTrxn = requestParameter.Transaction.CurrencyId.ToString();
            var channelController = new FetchMerchantChannel();
            // The adapter gets its own freshly fetched channel rather than the one kept in the
            // field.
            nPGMessageAdapter.MerchantChannel = channelController.ExecuteOperation(new FetchMerchantChannelReq() { Merchant = this.merchant });
            // The cast assumes the adapter returns an IsoMessageReq for the ISONPGRAW format.
            var networkRequest = (Common.Message.IntegrationMessages.IsoMessageReq)nPGMessageAdapter.ConvertToExternalRequest(this.executeTransactionReq, MessageFormat.ISONPGRAW);
            // Only the RC5-encrypted form of the ISO message is written to the communication log.
            string encryptedIsoMessageRequest = RC5DataEncryption.EncryptData(networkRequest.ToString());
            // The id returned here is used later to attach the encrypted response, and it is
            // passed into StoreTransaction to log the response JSON.
            communicationLogsId = LogManager.LogCommunicationMessage(null, null, encryptedIsoMessageRequest, null, 0, this.terminal.NodeId, this.merchant.MerchantRefId, null, null, 0, null, requestParameter.CurrentCommunicationLog);
            // Runs after logging but before sending, and outside the try block. A failed limit
            // check therefore throws without calling ShadowBalanceFail.
            CheckShadowBalanceLimit(requestParameter, txnTypeId);
            Common.Message.IntegrationMessages.ExternalResponseBase externalResponse = null;
            try
            {
                // Every exception from this point in the try, including the declines thrown below,
                // reaches the catch that releases the shadow balance.
                externalResponse = NPGCommunicator.Instance.SendMessage(networkRequest as Common.Message.IntegrationMessages.ExternalRequestBase);
                if (externalResponse != null)
                {
                    string encryptedIsoMessageResponse = RC5DataEncryption.EncryptData(externalResponse.ToString());
                    LogManager.LogCommunicationMessageAsync(null, null, null, encryptedIsoMessageResponse, 0, null, null, null, null, 0, null, communicationLogsId);
                    nPGMessageAdapter.ConvertFromExternalResponse(externalResponse, executeTransactionRes);
                    // Any action code other than "00" counts as a decline, even when a response
                    // arrived.
                    if (executeTransactionRes.ActionCode != "00")
                    {
                        string errorMessage = "declined by NPG";
                        // The cached response text is appended when one exists. If none exists,
                        // the code itself is appended; for example, code "51" becomes "declined by
                        // NPG, Code: 51".
                        string errorMessage1 = CacheManager.Instance.GetTransactionResponse(executeTransactionRes.ActionCode, true);
                        if (!string.IsNullOrWhiteSpace(errorMessage1))
                        {
                            errorMessage = string.Format("{0}, {1}", errorMessage, errorMessage1);
                        }
                        else
                        {
                            errorMessage = string.Format("{0}, Code: {1}", errorMessage, executeTransactionRes.ActionCode);
                        }
                        throw new PBLBusinessException(errorMessage);
                    }
                }
                else
                {
                    // A null response from SendMessage is reported as the issuer not responding.
                    throw new PBLBusinessException(MwServerConstants.IssuerNotResponding);
                }
            }
            catch (Exception)
            {
                // Releases the shadow-balance reservation, then rethrows with "throw;" so the
                // caller sees the original exception and stack.
                ShadowBalanceFail(requestParameter, txnTypeId);
                throw;
            }
            string encryptedCardNumber = RC5DataEncryption.EncryptData(requestParameter.PAN);
            // Reached only on an approved response. It returns the new transaction id and sets
            // currenTransaction.
            trxnId = StoreTransaction(executeTransactionRes, requestParameter.Transaction, communicationLogsId, encryptedCardNumber, requestParameter.RefundTransactionDetails, out currenTransaction);
            // Must follow StoreTransaction because it needs both the new transaction id and
            // currenTransaction.
            ShadowBalanceSuccess(requestParameter, trxnId, txnTypeId);
            responseParameter.Transaction = currenTransaction;
            responseParameter.ExternalTxnId = trxnId.ToString();
            responseParameter.Success = SuccessEnum.Success;
            // Hangfire serializes job arguments, so a new T carrying only Amount and Transaction
            // is queued. The context argument is given as null here; Hangfire supplies the
            // PerformContext when the job runs.
            T notificationRequest = new T { Amount = requestParameter.Amount, Transaction = requestParameter.Transaction };
            BackgroundJob.Enqueue(() => NotificationHandling(notificationRequest, trxnId, txnTypeId, decimalFraction, merchant, terminal, currenTransaction, null));
        }
        /// <summary>
        /// Runs as a Hangfire job and takes every value it needs as an argument. It saves an in-app
        /// notification, sends a push to the merchant user, posts to the merchant and aggregator
        /// notify URLs, and sends a bank notification. Any exception is logged and rethrown so
        /// Hangfire records the failure.
        /// </summary>
        public void NotificationHandling(T requestParameter, long trxnId, int txnTypeId, int decimalFraction, Merchant merchant, Terminal terminal, Transaction currenTransaction, Hangfire.Server.PerformContext context)
        {
            try
            {
                var newNotification = new UserNotification
                {
                    Date = DateTime.Now,
                    TransId = trxnId,
                    From = Convert.ToString(merchant.MerchantId),
                    FromName = merchant.MerchantName,
                    MerchantRefId = merchant.MerchantRefId,
                };
                Common.DbPropertyLayer.UserProfile toUser = null;
                Common.DbPropertyLayer.UserProfile toTerminalUser = null;
                // Picks the first merchant user profile that has an FBToken, or null when there is
                // none. The terminal profile is looked up the same way but only assigned.
                toUser = PBL.DBHelper.UserProfileDBHelper.GetMerchantUserProfiles(merchant.MerchantRefId).FirstOrDefault(x => x.FBToken != null);
                toTerminalUser = PBL.DBHelper.UserProfileDBHelper.GetTerminalUserProfiles(terminal.NodeId).FirstOrDefault(x => x.FBToken != null);
                decimal AmountPost = 0;
                AmountPost = Convert.ToDecimal(requestParameter.Amount);
                // If no currency in the cache matches, currency is null and the message lines
                // below throw into the catch.
                var currency = (from s in CacheManager.Instance.CurrencyList where s.Id == Convert.ToInt64(requestParameter.Transaction.CurrencyId) select s).FirstOrDefault();
                // Builds a numeric format such as "N2". For example, an amount of 1234.5 then
                // renders as "1,234.50" under a culture that groups with commas, and FormatAmount
                // prefixes the currency description.
                var NDecimalFraction = "N" + decimalFraction;
                // The resource template takes the formatted amount as {0} and the cardholder name
                // as {1}. The English and Arabic texts differ only in the template and the
                // currency description used.
                newNotification.Message = string.Format(GetNotificationMessage(NotificationMessagesEnum.RefundTransaction, CUBELang.English), FormatAmount(string.Format("{0:" + NDecimalFraction + "}", AmountPost), currency.Describtion), requestParameter.Transaction.CardHolderName);
                newNotification.MessageAr = string.Format(GetNotificationMessage(NotificationMessagesEnum.RefundTransaction, CUBELang.Arabic), FormatAmount(string.Format("{0:" + NDecimalFraction + "}", AmountPost), currency.DescriptionAr), requestParameter.Transaction.CardHolderName);
                newNotification.To = requestParameter.Transaction.CardNo;
                newNotification.ToName = requestParameter.Transaction.CardHolderName;
                // The notification is saved before the push so that its id can be sent with the
                // push.
                long notificationId = PBL.DBHelper.UserNotificationDBHelper.SaveNotification(newNotification);

                if (toUser != null)
                {
                    int notifyTransactionChannel = CacheManager.Instance.TransactionTypesList.Where(x => x.TransactionTypeId == txnTypeId).FirstOrDefault().TransactionChannel;
                    // A profile with a non-null Lang other than "English" receives the Arabic text
                    // and language. A null Lang falls back to English.
                    PushNotificationManager.NotifyAsync(toUser.FBToken, notifyTransactionChannel, (toUser.Lang != null && toUser.Lang != CUBELang.English.ToString()) ? newNotification.MessageAr : newNotification.Message, notificationId, (toUser.Lang != null && toUser.Lang != CUBELang.English.ToString()) ? CUBELang.Arabic : CUBELang.English, Convert.ToString(trxnId), null, "");
                }

                // Both statuses start as NotApplicable, so a blank URL leaves its status unchanged
                // in the comparison below.
                int notifyUrlStatus = (int)ReportedStatus.NotApplicable;
                int notifyAggUrlStatus = (int)ReportedStatus.NotApplicable;
                var fetchMerchantChannels = new FetchMerchantChannel();
                var merchantChannels = fetchMerchantChannels.ExecuteOperation(new FetchMerchantChannelReq() { Merchant = merchant });
                // Reported is updated and the transaction is saved again only when at least one
                // notify URL is configured.
                bool bTobeNotified = !string.IsNullOrWhiteSpace(merchantChannels.NotifyURL) || !string.IsNullOrWhiteSpace(merchantChannels.AggNotifyURL);
                if (bTobeNotified)
                {
                    if (!string.IsNullOrWhiteSpace(merchantChannels.NotifyURL))
                    {
                        notifyUrlStatus = (int)ReportedStatus.Success;
                        string notifySecretKey = string.Empty;
                        // A stored key is decrypted with RC4. Without one, the shared
                        // TerminalSecretKey constant is used instead.
                        if (!string.IsNullOrWhiteSpace(merchantChannels.NotifySecretKey))
                        {
                            notifySecretKey = RC4DataEncryption.DecryptData(merchantChannels.NotifySecretKey);
                        }
                        else
                        {
                            notifySecretKey = MwServerConstants.TerminalSecretKey;
                        }
                        // The payload is built from the stored transaction rather than from the
                        // request, so the amount and currency are the ones saved by
                        // StoreTransaction.
                        var notifyResponce = new Common.Message.IntegrationMessages.NotifyPaymentReq()
                        {
                            MerchantId = Math.Floor(merchant.MerchantId).ToString(),
                            TerminalId = Math.Floor(terminal.TerminalId).ToString(),
                            DateTimeLocalTrxn = DateTime.Now.ToString("yyyyMMddHHmmss"),
                            AuthorizationDateTime = currenTransaction.Date.GetValueOrDefault().ToString("yyyyMMddHHmmss"),
                            TxnType = (TransactionTypeLookup)currenTransaction.TxnTypeId,
                            Message = "Approved",
                            PaidThrough = TransactionChannel.Ecommerce.ToString(),
                            SystemReference = currenTransaction.ID.ToString(),
                            NetworkReference = currenTransaction.ExternalReceiptNo.ToString(),
                            Amount = currenTransaction.Amount.ToString(),
                            Tip = currenTransaction.TipAmount.ToString(),
                            AdditionalFees = currenTransaction.FeeAmount.ToString(),
                            Currency = currenTransaction.CurrencyId.ToString(),
                            PayerAccount = Convert.ToString(merchant.MerchantId),
                            PayerName = merchant.MerchantName,
                            ActionCode = MiGSConstants.SuccessActionCode,
                            SID = terminal.SID,
                            Token = terminal.Token,
                            Status = "Success",
                            OriginalTxnId = currenTransaction.OriginalTxnId == null ? string.Empty : currenTransaction.OriginalTxnId.Value.ToString()
                        };
                        // Notifiy's return value replaces the Success preset on the line above.
                        notifyUrlStatus = SendNotificationToMerchant.Notifiy(notifyResponce, merchantChannels.NotifyURL, notifySecretKey, merchant.MerchantRefId, terminal.NodeId, false);
                    }
                    if (!string.IsNullOrWhiteSpace(merchantChannels.AggNotifyURL))
                    {
                        notifyAggUrlStatus = (int)ReportedStatus.Success;
                        // The aggregator URL and key are copied into the NotifyURL and
                        // NotifySecretKey fields of the fetched channel object, so the key
                        // handling and the send mirror the merchant path.
                        merchantChannels.NotifyURL = merchantChannels.AggNotifyURL;
                        merchantChannels.NotifySecretKey = merchantChannels.AggNotifySecretKey;
                        string notifySecretKey = string.Empty;
                        if (!string.IsNullOrWhiteSpace(merchantChannels.NotifySecretKey))
                        {
                            notifySecretKey = RC4DataEncryption.DecryptData(merchantChannels.NotifySecretKey);
                        }
                        else
                        {
                            notifySecretKey = MwServerConstants.TerminalSecretKey;
                        }
                        var notifyResponce = new Common.Message.IntegrationMessages.NotifyPaymentReq()
                        {
                            MerchantId = Math.Floor(merchant.MerchantId).ToString(),
                            TerminalId = Math.Floor(terminal.TerminalId).ToString(),

                            DateTimeLocalTrxn = DateTime.Now.ToString("yyyyMMddHHmmss"),
                            AuthorizationDateTime = currenTransaction.Date.GetValueOrDefault().ToString("yyyyMMddHHmmss"),
                            TxnType = (TransactionTypeLookup)currenTransaction.TxnTypeId,
                            Message = "Approved",
                            PaidThrough = TransactionChannel.Ecommerce.ToString(),
                            SystemReference = currenTransaction.ID.ToString(),
                            NetworkReference = currenTransaction.ExternalReceiptNo.ToString(),
                            Amount = currenTransaction.Amount.ToString(),
                            Tip = currenTransaction.TipAmount.ToString(),
                            AdditionalFees = currenTransaction.FeeAmount.ToString(),
                            Currency = currenTransaction.CurrencyId.ToString(),
                            PayerAccount = Convert.ToString(merchant.MerchantId),
                            PayerName = merchant.MerchantName,
                            ActionCode = MiGSConstants.SuccessActionCode,
                            SID = terminal.SID,
                            Token = terminal.Token,
                            Status = "Success",
                            OriginalTxnId = currenTransaction.OriginalTxnId == null ? string.Empty : currenTransaction.OriginalTxnId.Value.ToString()
                        };
                        notifyAggUrlStatus = SendNotificationToMerchant.Notifiy(notifyResponce, merchantChannels.NotifyURL, notifySecretKey, merchant.MerchantRefId, terminal.NodeId, false);
                    }
                    // Reported takes the larger of the two numeric status values.
                    currenTransaction.Reported = (notifyUrlStatus >= notifyAggUrlStatus) ? notifyUrlStatus : notifyAggUrlStatus;
                    TransactionDBHelper.SaveTransaction(currenTransaction);
                }
                // Runs whether or not any notify URL is configured, using the stored transaction's
                // amount and external receipt number.
                SendTransactionBankNotification(merchant, terminal, (currenTransaction != null ? currenTransaction.Amount.GetValueOrDefault().ToString() : null), currenTransaction.ExternalReceiptNo, BankNotificationManagementConstants.Refund);
            }
            catch (Exception ex)
            {
                // The transaction is marked as failed to report only when the job's RetryCount
                // parameter is exactly 10. In every case the exception is logged and rethrown.
                if (context.GetJobParameter<int>("RetryCount") == 10)
                {
                    TransactionDBHelper.UpdateTransactionReportedState(trxnId, (int)ReportedStatus.Failed);
                }
                LogManager.LogException(ex, 0, null);
                throw ex;
            }
        }

        /// <summary>
        /// Recomputes the decimal fraction from the request's currency and passes the current
        /// isShadowBalanceUpdate flag, so the release reflects whether the limit check updated the
        /// balance. It then stores the returned flag.
        /// </summary>
        private void ShadowBalanceFail(T requestParameter, int txnTypeId)
        {
            int decimalFraction = CurrencyManagement.GetDecimalFraction((int?)requestParameter.Transaction.CurrencyId);
            var validateUnSettledAmount = new ValidateShadowBalance();
            Common.Message.BalanceManagement.ValidateShadowBalanceRes resShadowBalanceformUnsettledAmount = validateUnSettledAmount.ShadowBalanceFail(new Common.Message.BalanceManagement.ValidateShadowBalanceReq
            {
                CurrentMerchant = merchant,
                TxnAmount = AmountConverter.ConvertToPiaster(requestParameter.Amount, decimalFraction).ToString(),
                TerminalId = Convert.ToString(terminal.TerminalId),
                TxnTypeId = txnTypeId,
                CurrencyId = (int?)requestParameter.Transaction.CurrencyId,
                IsShadowUpdated = this.isShadowBalanceUpdate
            });
            this.isShadowBalanceUpdate = resShadowBalanceformUnsettledAmount.IsShadowUpdated;
        }
        /// <summary>
        /// Confirms the shadow balance for the stored transaction. The net amount comes from
        /// CalcNetSettlement, using the acquirer fees and the MDR value that AMSService returns for
        /// this merchant, bank and new transaction id.
        /// </summary>
        private void ShadowBalanceSuccess(T requestParameter, long trxnId, int txnTypeId)
        {
            var validateUnSettledAmount = new ValidateShadowBalance();
            AMSService aMSService = new AMSService();
            // The decimal fraction here comes from the stored transaction's currency, which
            // StoreTransaction parsed from the host response, not from the request.
            int decimalFraction = CurrencyManagement.GetDecimalFraction((int?)currenTransaction.CurrencyId);
            decimal? MDRValue = aMSService.GetMDRValue(trxnId);
            decimal TxnAmount = AmountConverter.ConvertToPiaster(requestParameter.Amount, decimalFraction);
            var resShadowBalanceformUnsettledAmount = validateUnSettledAmount.ShadowBalanceSuccess(new Common.Message.BalanceManagement.ValidateShadowBalanceReq
            {
                TxnAmount = AmountConverter.ConvertToPiaster(requestParameter.Amount, decimalFraction).ToString(),
                CurrentMerchant = merchant,
                TrxnId = trxnId,
                TerminalId = Convert.ToString(terminal.TerminalId),
                TxnTypeId = txnTypeId,
                NetAmount = CalcNetSettlement(txnTypeId, AmountConverter.ConvertToPiaster(requestParameter.Amount, decimalFraction), null, null, aMSService.GetAcquirerFees(AmountConverter.ConvertToPiaster(requestParameter.Amount, decimalFraction), merchant.MerchantRefId, merchant.BankId.GetValueOrDefault(), txnTypeId, (int?)requestParameter.Transaction.CurrencyId), MDRValue, merchant.BankId.GetValueOrDefault()),
                MDRValue = MDRValue,
                Transaction = currenTransaction,
                CurrencyId = (int?)currenTransaction.CurrencyId
            }, false);
            this.isShadowBalanceUpdate = resShadowBalanceformUnsettledAmount.IsShadowUpdated;
        }
        /// <summary>
        /// Called before the message is sent. The IsShadowUpdated flag is stored before Success is
        /// tested, so the field is current even when this method throws.
        /// </summary>
        private void CheckShadowBalanceLimit(T requestParameter, int txnTypeId)
        {
            ValidateShadowBalance validateShadowBalance = new ValidateShadowBalance();
            Common.Message.BalanceManagement.ValidateShadowBalanceRes validateShadowBalanceRes = validateShadowBalance.ShadowBalanceCheckLimit(new Common.Message.BalanceManagement.ValidateShadowBalanceReq()
            {
                CurrentMerchant = merchant,
                TxnAmount = AmountConverter.ConvertToPiaster(requestParameter.Amount, decimalFraction).ToString(),
                TerminalId = Convert.ToString(terminal.TerminalId),
                TxnTypeId = txnTypeId,
                CurrencyId = (int?)requestParameter.Transaction.CurrencyId
            }, false, false);
            this.isShadowBalanceUpdate = validateShadowBalanceRes.IsShadowUpdated;
            if (!validateShadowBalanceRes.Success)
            {
                throw new PBLBusinessException(validateShadowBalanceRes.ErrorMessage);
            }
        }
        /// <summary>
        /// Creates the new transaction row from the approved response and links it to the original.
        /// A response of MT1430 is stored as Void; any other response is stored as Refund. It then
        /// flags the original as refunded and logs the response JSON against the communication log.
        /// </summary>
        private long StoreTransaction(Common.Message.CubeMessages.ExecuteTransactionRes response, Transaction originalTransaction, long communicationLogId, string encryptedCardNo, RefundTransactionDetails refundTransactionDetails, out Transaction currentTransaction)
        {
            long transactionId = 0;
            // The receipt token is a new GUID in "N" format, which is 32 hex digits without
            // hyphens.
            string receiptNo = Guid.NewGuid().ToString("N");
            Transaction transaction = new Transaction();
            int txnTypeId;
            if (response.MessageTypeID == MessageTypeConstants.MT1430)
            {
                txnTypeId = (int)Common.Constants.TransactionTypeEnum.Void;
            }
            else
            {
                txnTypeId = (int)Common.Constants.TransactionTypeEnum.Refund;
            }
            transaction.Date = DateTime.Now;
            transaction.Amount = Convert.ToDecimal(response.AmountTrxn);
            transaction.MerchantId = merchant.MerchantId;
            transaction.MerchantRefId = merchant.MerchantRefId;
            transaction.TerminalId = terminal.TerminalId;
            transaction.TerminalNodeId = terminal.NodeId;
            // The currency is parsed from the response's CurrencyCode; a non-numeric or missing
            // code makes Int16.Parse throw.
            transaction.CurrencyId = Int16.Parse(response.CurrencyCode);
            // Only approved responses reach this method, so the response code is stored as 0.
            transaction.ResponseCode = 0;
            transaction.TxnTypeId = txnTypeId;
            transaction.CardNo = originalTransaction.CardNo;
            transaction.CardHolderName = originalTransaction.CardHolderName;
            transaction.MerchantName = response.MerchantName;
            transaction.ExternalReceiptNo = response.RetrievalRefNr;
            transaction.HostRefId = originalTransaction.HostRefId;
            transaction.AcquirerId = originalTransaction.AcquirerId;
            transaction.STAN = response.SystemTraceNr;
            transaction.ReceiptToken = receiptNo;
            transaction.PosConditionCode = response.POSCondCode;
            transaction.IsOfflinePinValid = response.isOfflinePinValid;
            transaction.OriginalTxnId = originalTransaction.ID;
            transaction.AggregatorId = merchant.AggregatorId;
            // The branch id is taken from the first terminal-merchant link for the node, if any
            // exists.
            var terminalMerchantDetails = TerminalMerchantDBHelper.GetTerminalMerchantByNodeId(terminal.NodeId).FirstOrDefault();
            if (terminalMerchantDetails != null)
                transaction.MerchantBranchId = terminalMerchantDetails.MerchantBranchId;
            // SaveTransaction returns the new id, which becomes both the row's ID and this
            // method's return value.
            transaction.ID = TransactionDBHelper.SaveTransaction(transaction);
            transactionId = transaction.ID;
            currentTransaction = transaction;

            // The original is flagged and saved for both voids and refunds.
            originalTransaction.IsRefunded = true;
            TransactionDBHelper.SaveTransaction(originalTransaction);

            if (refundTransactionDetails != null)
            {
                // The details row is linked to the new transaction's id and saved later by a
                // Hangfire job, not inline.
                refundTransactionDetails.OriginalTxnId = transactionId;
                BackgroundJob.Enqueue(() => RefundTransactionDetailsDBHelper.SaveRefundTransactionDetails(refundTransactionDetails));
            }

            // Attaches the serialized response and the new transaction id to the communication log
            // created in Execute.
            LogManager.LogCommunicationMessage(null, JsonConvert.SerializeObject(response), null, null, transaction.ID, null, null, null, null, 0, null, communicationLogId);
            return transactionId;
        }
        /// <summary>
        /// Puts the currency text first; for example, ("1,234.50", "X") gives "X 1,234.50".
        /// </summary>
        protected string FormatAmount(string amount, string currencyCode)
        {
            string formmatedAmount = string.Format("{0} {1}", currencyCode, amount);
            return formmatedAmount;
        }
        /// <summary>
        /// Looks up the resource named after the enum value in the culture that GetCulture returns
        /// for the language. A missing or blank resource yields an empty string, so the
        /// notification text built from it is empty.
        /// </summary>
        protected string GetNotificationMessage(NotificationMessagesEnum messageKey, CUBELang lang)
        {
            System.Globalization.CultureInfo culture = GetCulture(lang);
            object value = NotificationMessages.ResourceManager.GetObject(messageKey.ToString(), culture);
            if (value != null && !string.IsNullOrWhiteSpace(value.ToString()))
            {
                return value.ToString();
            }
            return string.Empty;
        }
        private void FillDataForNPG()
        {
            // The terminal's AcquirerTerminalId is used when it is non-blank; otherwise the
            // numeric TerminalId is used, formatted without decimals.
            this.executeTransactionReq.AcquirerTerminalId = !string.IsNullOrWhiteSpace(this.terminal.AcquirerTerminalId) ? this.terminal.AcquirerTerminalId : terminal.TerminalId.ToString("0");
            this.executeTransactionReq.CardAcceptorBusinessCode = merchant.CategoryCodeId.HasValue ? merchant.CategoryCodeId.GetValueOrDefault().ToString() : null;
            string merchantCity = string.Empty;
            string merchantCountry = string.Empty;
            // The city comes from the cached state list and the country from the cached country's
            // Iso code. Either stays empty when its id is missing or not found.
            if (merchant.StateId.HasValue)
            {
                State state = (from s in CacheManager.Instance.StateList where s.Id == merchant.StateId.GetValueOrDefault() select s).FirstOrDefault();
                if (state != null)
                {
                    merchantCity = state.Name;
                }
            }
            if (merchant.CountryId.HasValue)
            {
                Country country = (from s in CacheManager.Instance.CountryList where s.Id == merchant.CountryId.GetValueOrDefault() select s).FirstOrDefault();
                if (country != null)
                {
                    merchantCountry = country.Iso;
                }
            }
            // The merchant location is laid out as name, city, three blanks, then country, each
            // passed through PadRightExact with widths 22, 13, 3 and 2.
            string merchantLocation = merchant.MerchantName.PadRightExact(22, ' ') + merchantCity.PadRightExact(13, ' ') + string.Empty.PadRightExact(3, ' ') + merchantCountry.PadRightExact(2, ' ');
            this.executeTransactionReq.MerchantName = merchantLocation;
            this.executeTransactionReq.AcquiringInstID = merchant.AcquirerId;
            this.executeTransactionReq.BankId = merchant.BankId.GetValueOrDefault().ToString();
            // NPGAcquirerCode is set only when the bank configuration is found in the cache.
            BankConfiguration bankConfiguration = CacheManager.Instance.GetBankConfiguration(merchant.BankId.GetValueOrDefault());
            if (bankConfiguration != null)
            {
                this.executeTransactionReq.NPGAcquirerCode = bankConfiguration.NPGECommerceAcquirerCode;
            }
        }
    }
}
