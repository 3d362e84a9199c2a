/*
 * Processes an inbound payment notification for a merchant: it authenticates the sender, validates
 * the notification, records it as a transaction and starts follow-up work. CheckRequestAuth
 * resolves the merchant into requestMerchant and checks a hash keyed with the merchant's decrypted
 * UPG key. CallUPGHost later reads requestMerchant, requestTerminal and merchantChannel, so it
 * depends on that state already being filled. CallUPGHost answers refund and void types at once;
 * otherwise it validates by channel, builds and stores a Transaction, reserves and settles the
 * shadow balance, notifies users, confirms card orders and queues background jobs. ExternalRequest
 * and ExternalResponse are overwritten at several steps, so they hold whatever the last step
 * wrote.
 */
#region Namespaces

using Common.Constants;
using Common.DbPropertyLayer;
using Common.Exceptions;
using Common.Message.CubeMessages.PayLink;
using Common.Message.Framework.core;
using Common.Message.IntegrationMessages;
using Common.Message.IntegrationMessages.Invoice;
using Common.Message.IntegrationMessages.PayInterface;
using Framework.Manager;
using Hangfire;
using Newtonsoft.Json;
using PBL.DBHelper;
using PBL.HostsCommunicatorEngine;
using PBL.Security;
using PBL.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;

#endregion Namespaces

namespace Framework.Core
{
    /// <summary>
    /// Inherited members such as requestMerchant, requestTerminal, merchantChannel,
    /// ExternalRequest, ExternalResponse, RequestLanguage and CurrCommunicationLog carry state
    /// between the authentication step and the processing step below.
    /// </summary>
    public class TxnPushNotificationsService<T, R> : PayLinkOperationBase<T, R>
         where T : TxnPushNotificationsReq, new()
         where R : TxnPushNotificationsRes, new()
    {
        public override bool AllowCallUPG
        {
            get
            {
                // True only when the configured environment name matches the PROD enum name
                // exactly, using a case-sensitive string compare; every other environment gets
                // false.
                return Common.Constants.Resources.PBL_App_GlobalResources.EnvironmentName == EnvironmentName.PROD.ToString();
            }
        }

        /// <summary>
        /// Defaults to true but is reloaded from configuration at the start of every CallUPGHost
        /// run; ValidRequestQR and ValidRequestCard read it, so their results follow the
        /// configuration only after that reload.
        /// </summary>
        private bool isNotificationSecureHashEnabled = true;

        protected override void CallUPGHost(T requestParameter, R responseParameter)
        {
            isNotificationSecureHashEnabled = SysConfigurationManager.GetConfParamBool(ConfParameterConstants.NotificationSecureHashEnabled);
            // Looked up again here instead of using requestMerchant; this copy supplies NotifyURL,
            // NotifySecretKey and MerchantId, while requestMerchant feeds the transaction and
            // balance steps.
            Merchant merchant = UPGAccountDataDBHelper.GetMerchantByUPGMerchantId(requestParameter.MerchantId);
            // An unknown TxnType id yields null, which skips the shortcut below and makes the
            // validators treat the type as not a refund.
            var transactionType = CacheManager.Instance.TransactionTypesList.FirstOrDefault(x => x.TransactionTypeId == (int)requestParameter.TxnType);
            // Refunds and voids are acknowledged as approved without hash checks, storage or
            // notifications; this method persists nothing for them.
            if (transactionType != null && (transactionType.IsRefund || transactionType.TransactionTypeId == (int)Common.Constants.TransactionTypeEnum.Void))
            {
                responseParameter.Message = "Approved";
                responseParameter.Success = true;
                ExternalResponse = JsonConvert.SerializeObject(responseParameter);
            }
            else
            {
                // With no merchant reference, only the two PaidThrough values routed to the QR
                // order path may continue; any other channel returns here, leaving
                // responseParameter exactly as it arrived.
                if (string.IsNullOrWhiteSpace(requestParameter.MerchantReference)
                    && requestParameter.PaidThrough != "Tahweel"
                    && requestParameter.PaidThrough != "mVisa")
                {
                    return;
                }
                bool isValid = false;
                QROrder qROrder = null;
                OrderDetailsInqExternalRes orderDetails = null;
                if (!string.IsNullOrWhiteSpace(requestParameter.PaidThrough)
                      && (requestParameter.PaidThrough == "Tahweel"
                            || requestParameter.PaidThrough == "mVisa")
                   )

                {
                    if (!string.IsNullOrWhiteSpace(requestParameter.MerchantReference))
                    {
                        long orderQRId = 0;
                        // A reference that is not a number leaves orderQRId at 0, so for example
                        // "ABC" becomes a lookup of order 0.
                        long.TryParse(requestParameter.MerchantReference, out orderQRId);
                        qROrder = QROrderDBHelper.GetQROrder(orderQRId);
                    }

                    // When no QR order is found, isValid becomes true without calling
                    // ValidRequestQR; only a found order triggers the channel and hash check, and
                    // that order is later linked to the stored transaction.
                    isValid = qROrder == null || ValidRequestQR(requestParameter,qROrder,transactionType);
                }
                else if (!string.IsNullOrWhiteSpace(requestParameter.PaidThrough) 
                      && requestParameter.PaidThrough == "Card")
                {
                    //Validate signa0ture using  Merchang secure key 
                    //Get Terminal
                    //get all terminals for the merchant and send the first terminal
                    var posTerminals = TerminalDBHelper.GetAllTerminalsByMerchantAndTerminalTypeName(requestMerchant.MerchantRefId, TerminalTypes.MPOS);
                    // If the lookup returns null, requestTerminal keeps whatever value it already
                    // had; an empty list sets it to null through FirstOrDefault.
                    if (posTerminals != null)
                    {
                        // The MPOS terminal with the smallest NodeId becomes the transaction's
                        // terminal; for example NodeIds 42 and 17 pick 17.
                        requestTerminal = posTerminals.OrderBy(x => x.NodeId).FirstOrDefault();
                    }
                    long merchantReference = 0;
                    // An unparsable reference becomes order id 0 in the inquiry below.
                    long.TryParse(requestParameter.MerchantReference, out merchantReference);
                    long merchantId = 0;
                    long.TryParse(merchant.MerchantId.ToString(), out merchantId);
                    // GetOrderDetails throws when the invoice service gives no reply, reports
                    // failure or the order is in an unacceptable status; since this is outside the
                    // try block, nothing has been stored or reserved when that happens.
                    orderDetails = GetOrderDetails(merchantReference, merchantId);
                    // Validation runs after the order lookup, so an order inquiry is made even for
                    // a notification that then fails the hash check.
                    isValid = ValidRequestCard(requestParameter,transactionType);
                }
                if (isValid)
                {
                    // Built outside the try block: a parse failure in InitTransaction propagates
                    // before any balance is touched, so no rollback is needed.
                    var transaction = InitTransaction(requestParameter, requestMerchant, requestTerminal);
                    // Tracks whether a shadow balance reservation is outstanding; the catch block
                    // uses it to decide whether to undo the reservation.
                    bool updatedShadowBalanceLimit = false;
                    try
                    {
                        // Only approved response codes reserve shadow balance; declined
                        // notifications are still stored but never touch the balance.
                        if (transaction.ResponseCode == (int)TransactionResult.Approved)
                        {
                            updatedShadowBalanceLimit = ShadowBalanceCheckLimit(transaction, requestMerchant, requestTerminal);
                        }

                        // Replaces the order inquiry JSON that GetOrderDetails may have stored, so
                        // the request log ends up holding the notification itself.
                        ExternalRequest = JsonConvert.SerializeObject(requestParameter);
                        // Assigns transaction.ID, which ShadowBalanceSucess uses for the MDR
                        // lookup and the user notification records as TransId, so storing must
                        // come before both.
                        var resTransaction = StoreTransaction(requestParameter, transaction, requestMerchant, requestTerminal, merchantChannel, qROrder);
                        if (transaction.ResponseCode == (int)TransactionResult.Approved && updatedShadowBalanceLimit)
                        {
                            // Settles the reservation made by ShadowBalanceCheckLimit, passing a
                            // zero fee and the notification's tip string.
                            ShadowBalanceSucess(transaction, requestMerchant, 0, requestParameter.Tip);
                            // Cleared right after settlement so a later failure in the
                            // notification, order confirmation or job enqueue does not run
                            // UpdateShadowBalanceFail against a balance that was already settled.
                            updatedShadowBalanceLimit = false;
                            AddNotificationAndPushNotificationForUser(requestParameter, resTransaction);
                        }
                        // Order confirmation happens for card payments only, and only when
                        // GetOrderDetails returned an order.
                        if (requestParameter.PaidThrough == "Card" && orderDetails != null)
                        {
                            UpdateOrderStatus(orderDetails, resTransaction);
                        }
                        if (!string.IsNullOrWhiteSpace(merchant.NotifyURL))
                        {
                            // Hangfire serializes this call together with the DTO and runs Notify
                            // later on a worker, using an instance it creates itself, so every
                            // value Notify needs is copied into the DTO; the merchant secret key
                            // travels still encrypted and is decrypted in Notify.
                            BackgroundJob.Enqueue(() => Notify(new TxnPushNotificationDto()
                            {
                                MerchantId = transaction.MerchantId,
                                TerminalNodeId = transaction.TerminalNodeId,
                                TxnId = transaction.ID,
                                TerminalId = transaction.TerminalId.GetValueOrDefault(),
                                OriginalTxnId = transaction.OriginalTxnId,
                                MerchantRefId = merchant.MerchantRefId,
                                NotifySecretkey = merchant.NotifySecretKey,
                                NotifyURL = merchant.NotifyURL,
                                ActionCode = requestParameter.ActionCode,
                                AuthorizationDateTime = requestParameter.AuthorizationDateTime,
                                Currency = requestParameter.Currency,
                                DateTimeLocalTrxn = requestParameter.DateTimeLocalTrxn,
                                MerchantReference = requestParameter.MerchantReference,
                                Message = requestParameter.Message,
                                NetworkReference = requestParameter.NetworkReference,
                                PaidThrough = requestParameter.PaidThrough,
                                Amount = requestParameter.Amount,
                                PayerAccount = requestParameter.PayerAccount,
                                PayerName = requestParameter.PayerName,
                                Scheme = requestParameter.Scheme,
                                SID = requestParameter.SID,
                                Tip = requestParameter.Tip,
                                Token = requestParameter.Token,
                                TxnType = requestParameter.TxnType
                            }));

                        }
                        // The caller is told Approved whenever storage succeeded, even for a
                        // declined ActionCode; the merchant callback carries the real outcome in
                        // its Status field.
                        responseParameter.Message = "Approved";
                        responseParameter.Success = true;
                        ExternalResponse = JsonConvert.SerializeObject(responseParameter);
                        bool isUseSignalR = false;
                        // A missing or non-boolean configuration value leaves isUseSignalR false,
                        // so the status check job is not queued.
                        bool.TryParse(SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.IsUseSignalR), out isUseSignalR);
                        // Only QR notifications with a found order queue CheckTxnStatus; the
                        // QROrder is serialized into the job as it stands after StoreTransaction
                        // set its TransactionId.
                        if (isUseSignalR && qROrder != null)
                            BackgroundJob.Enqueue(() => CheckTxnStatus(qROrder));
                    }
                    catch (Exception e)
                    {
                        // The reservation is undone only if it was made and not yet settled, as
                        // tracked by updatedShadowBalanceLimit.
                        if (updatedShadowBalanceLimit)
                        {
                            UpdateShadowBalanceFail(transaction, requestMerchant);
                        }
                        var log = LogManager.LogException(e);
                        // The value returned by LogManager.LogException is appended after the
                        // CubeEx: prefix, and the exception is then rethrown with its original
                        // stack.
                        responseParameter.Message = "CubeEx:" + log;
                        throw;
                    }
                }
                else
                {
                    // Failed channel or hash validation answers with the InvalidRequest constant
                    // and Success false; nothing is stored.
                    responseParameter.Message = BusinessExceptionConstants.InvalidRequest;
                    responseParameter.Success = false;
                }
            }
        }

        /// <summary>
        /// Runs as a Hangfire background job queued by CallUPGHost and reads only the DTO, not
        /// instance fields, so it works on a freshly created instance.
        /// </summary>
        public void Notify(TxnPushNotificationDto txnPushNotificationDto)
        {
            // Without a callback URL the job ends without doing anything.
            if (!string.IsNullOrWhiteSpace(txnPushNotificationDto.NotifyURL))
            {
                // The stored key is decrypted with RC4DataEncryption before use; a merchant
                // without its own key falls back to the shared terminal secret constant.
                if (!string.IsNullOrWhiteSpace(txnPushNotificationDto.NotifySecretkey))
                {
                    txnPushNotificationDto.NotifySecretkey = RC4DataEncryption.DecryptData(txnPushNotificationDto.NotifySecretkey);
                }
                else
                {
                    txnPushNotificationDto.NotifySecretkey = MwServerConstants.TerminalSecretKey;
                }
                // Ids are formatted with "0", giving plain integers such as 1234, and a null
                // MerchantId becomes "0". PaidThrough is always the VirtualPOS name, whatever
                // channel was used. Status is Success only when ActionCode parses to the Approved
                // code; a null ActionCode gives Failed and a non-numeric one throws. A null
                // OriginalTxnId becomes an empty string.
                var notifyPaymentReq = new NotifyPaymentReq()
                {
                    MerchantId = txnPushNotificationDto.MerchantId.GetValueOrDefault().ToString("0"),
                    TerminalId = txnPushNotificationDto.TerminalId.ToString("0"),
                    DateTimeLocalTrxn = txnPushNotificationDto.DateTimeLocalTrxn,
                    AuthorizationDateTime = txnPushNotificationDto.AuthorizationDateTime,
                    TxnType = txnPushNotificationDto.TxnType,
                    Message = txnPushNotificationDto.Message,
                    PaidThrough = TransactionChannel.VirtualPOS.ToString(),
                    SystemReference = txnPushNotificationDto.TxnId.ToString(),
                    NetworkReference = txnPushNotificationDto.NetworkReference,
                    MerchantReference = txnPushNotificationDto.MerchantReference,
                    Amount = txnPushNotificationDto.Amount,
                    Tip = txnPushNotificationDto.Tip,
                    Currency = txnPushNotificationDto.Currency,
                    PayerAccount = txnPushNotificationDto.PayerAccount,
                    PayerName = txnPushNotificationDto.PayerName,
                    ActionCode = txnPushNotificationDto.ActionCode,
                    SID = txnPushNotificationDto.SID?.ToString(),
                    Token = txnPushNotificationDto.Token,
                    Status = txnPushNotificationDto.ActionCode != null && int.Parse(txnPushNotificationDto.ActionCode) == (int)TransactionResult.Approved ? "Success" : "Failed",
                    OriginalTxnId = txnPushNotificationDto.OriginalTxnId == null ? string.Empty : txnPushNotificationDto.OriginalTxnId.Value.ToString()
                };
                SendNotificationToMerchant.Notifiy(notifyPaymentReq, txnPushNotificationDto.NotifyURL,
                                                           txnPushNotificationDto.NotifySecretkey,
                                                           txnPushNotificationDto.MerchantRefId,
                                                           txnPushNotificationDto.TerminalNodeId, false);
            }
        }

        /// <summary>
        /// Background job queued for found QR orders: it sends the order's OrderId to the pay
        /// interface's CUBEGetCommunicationLog service and discards the reply; failures are logged
        /// and rethrown so the job itself fails.
        /// </summary>
        public void CheckTxnStatus(QROrder qrOrder)
        {
            try
            {
                CheckStatusReq checkStatusReq = new CheckStatusReq() { OrderKey = qrOrder.OrderId };
                PayInterfaceCommunicator.Instance.SendRequest<CheckStatusRes>(checkStatusReq, PayInterfaceCommunicatorServices.CUBEGetCommunicationLog, RequestLanguage, true);
            }
            catch (Exception ex)
            {
                LogManager.LogException(ex);
                throw ex;
            }
        }

        private bool ValidRequestQR(T requestParameter, QROrder qROrder,TransactionTypes txnType)
        {
            // Matches the QR PaidThrough values case-insensitively, or any refund type;
            // PaidThrough must be non-null, which the caller ensures by checking it first.
            bool isTahweel = ((requestParameter.PaidThrough.ToLower() == "Tahweel".ToLower() || requestParameter.PaidThrough.ToLower() == "mVisa".ToLower()) || (txnType != null && txnType.IsRefund))
                || false;
            // Exact, case-sensitive comparison against an HMAC keyed with the merchant channel's
            // UPGAccessKey, a different key from the one CheckRequestAuth uses.
            bool validSecHash = requestParameter.SecureHash == NotificationHMAC(requestParameter, merchantChannel.UPGAccessKey);

            // Passes when the channel matches and hashing is either disabled or the hash is equal;
            // for example a QR notification with a wrong hash passes only while
            // NotificationSecureHashEnabled is false.
            if (isTahweel && (!isNotificationSecureHashEnabled || (isNotificationSecureHashEnabled && validSecHash)))
            {
                return true;
            }
            return false;
        }

        private bool ValidRequestCard(T requestParameter, TransactionTypes txnType)
        {
            // Same rule as ValidRequestQR but for the Card value; a refund type also satisfies the
            // channel part.
            bool isShareTo = (requestParameter.PaidThrough.ToLower() == "Card".ToLower() || (txnType != null && txnType.IsRefund));
            bool validSecHash = requestParameter.SecureHash == NotificationHMAC(requestParameter, merchantChannel.UPGAccessKey);

            if (isShareTo && (!isNotificationSecureHashEnabled || (isNotificationSecureHashEnabled && validSecHash)))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Hashes exactly five fields: local transaction time, merchant id, terminal id, amount and
        /// currency, so any other field can change without affecting the result.
        /// </summary>
        private static string NotificationHMAC(T request, string secretKey)
        {
            Dictionary<string, string> requestParameters = new Dictionary<string, string>();

            requestParameters.Add(MwServerConstants.DateTimeLocalTrxn, request.DateTimeLocalTrxn);
            requestParameters.Add(MwServerConstants.MerchantId, request.MerchantId);
            requestParameters.Add(MwServerConstants.TerminalId, request.TerminalId);
            requestParameters.Add(MwServerConstants.Amount, request.Amount.ToString());
            requestParameters.Add(MwServerConstants.Currency, request.Currency);

            // Keys are sorted inside ComposeData, so the insertion order above does not matter.
            string data = ComposeData(requestParameters);
            string secureHashtBuilder = string.Empty;

            secureHashtBuilder = SecureHash.GenerateSecureHash(data, secretKey);

            return secureHashtBuilder;
        }

        /// <summary>
        /// Builds the canonical key=value string joined by ampersands with keys in sorted order; a
        /// null dictionary gives an empty string. Values are inserted as they are, without
        /// escaping.
        /// </summary>
        private static string ComposeData(Dictionary<string, string> requestParameters)
        {
            if (requestParameters == null)
                return string.Empty;
            var sbldata = string.Empty;
            // Sorting uses the default string comparer on the keys; the sorted copy replaces only
            // the local reference, so the caller's dictionary is unchanged.
            requestParameters = requestParameters.OrderBy(pair => pair.Key).ToDictionary(pair => pair.Key, pair => pair.Value);
            foreach (var x in requestParameters)
            {
                // Example: {B=2, A=1} becomes "A=1&B=2&" in the loop and "A=1&B=2" after the trim
                // on return.
                sbldata += string.Format("{0}={1}&", x.Key, x.Value);

            }
            // remove last &
            return sbldata.Trim('&');
        }

        /// <summary>
        /// Settles a shadow balance reservation for a stored transaction. The net amount comes from
        /// CalcNetSettlement using amount, tip, fee, the acquirer fees for this merchant, bank,
        /// type and currency, and the MDR looked up by transaction.ID, so the transaction must
        /// already be saved.
        /// </summary>
        public void ShadowBalanceSucess(Transaction transaction, Merchant currMerchant, int feeAmount, string tipAmount)
        {
            ValidateShadowBalance ThreadValidateShadowBalance = new ValidateShadowBalance();
            AMSService amsService = new AMSService();
            decimal? MDR = amsService.GetMDRValue(transaction.ID);
            ThreadValidateShadowBalance.ShadowBalanceSuccess(new Common.Message.BalanceManagement.ValidateShadowBalanceReq()
            {
                CurrentMerchant = currMerchant,
                TxnAmount = transaction.Amount.GetValueOrDefault().ToString(),
                TrxnId = transaction.ID,
                TerminalId = Convert.ToString(transaction.TerminalId),
                TxnTypeId = transaction.TxnTypeId,
                TipAmount = tipAmount,
                NetAmount = TransactionManager.CalcNetSettlement(
                                transaction.TxnTypeId, Convert.ToDecimal(transaction.Amount), Convert.ToDecimal(transaction.TipAmount)
                                , Convert.ToDecimal(transaction.FeeAmount), amsService.GetAcquirerFees(Convert.ToDecimal(transaction.Amount), currMerchant.MerchantRefId, currMerchant.BankId, transaction.TxnTypeId, transaction.CurrencyId)
                                , MDR, currMerchant.BankId.GetValueOrDefault()),

                MDRValue = MDR,
                Transaction = transaction,
                CurrencyId = transaction.CurrencyId != null ? (int?)transaction.CurrencyId : null,
            }, true);
        }
        /// <summary>
        /// Asks the shadow balance service to check the transaction amount for the given terminal
        /// and returns whether the balance was actually updated; CallUPGHost uses that result to
        /// choose later settlement or rollback. terminal must not be null because its TerminalId is
        /// read.
        /// </summary>
        public bool ShadowBalanceCheckLimit(Transaction transaction, Merchant currMerchant, Terminal terminal, bool excludeBalanceLimit = true, bool withoutBalanceUpdate = false)
        {
            ValidateShadowBalance ThreadValidateShadowBalance = new ValidateShadowBalance();

            var resValidateShadowBalance = ThreadValidateShadowBalance.ShadowBalanceCheckLimit(new Common.Message.BalanceManagement.ValidateShadowBalanceReq()
            {
                CurrentMerchant = currMerchant,
                TxnAmount = transaction.Amount.ToString(),
                TerminalId = Convert.ToString(terminal.TerminalId),
                TxnTypeId = transaction.TxnTypeId

            }, excludeBalanceLimit, withoutBalanceUpdate);

            return resValidateShadowBalance.IsShadowUpdated;
        }
        /// <summary>
        /// Reverses an outstanding reservation using the same net settlement calculation as
        /// ShadowBalanceSucess, without the tip string, and passes the merchant ref id converted to
        /// decimal.
        /// </summary>
        private void UpdateShadowBalanceFail(Transaction transaction, Merchant currMerchant)
        {
            ValidateShadowBalance ThreadValidateShadowBalance = new ValidateShadowBalance();
            AMSService amsService = new AMSService();
            decimal? MDR = amsService.GetMDRValue(transaction.ID);
            ThreadValidateShadowBalance.UpdateShadowBalanceFail(new Common.Message.BalanceManagement.ValidateShadowBalanceReq()
            {
                CurrentMerchant = currMerchant,
                TxnAmount = transaction.Amount.GetValueOrDefault().ToString(),
                TrxnId = transaction.ID,
                TerminalId = Convert.ToString(transaction.TerminalId),
                TxnTypeId = transaction.TxnTypeId,
                NetAmount = TransactionManager.CalcNetSettlement(
                                transaction.TxnTypeId, Convert.ToDecimal(transaction.Amount), Convert.ToDecimal(transaction.TipAmount)
                                , Convert.ToDecimal(transaction.FeeAmount), amsService.GetAcquirerFees(Convert.ToDecimal(transaction.Amount), currMerchant.MerchantRefId, currMerchant.BankId, transaction.TxnTypeId, transaction.CurrencyId)
                                , MDR, currMerchant.BankId.GetValueOrDefault()),
                MDRValue = MDR,
                Transaction = transaction,
                CurrencyId = transaction.CurrencyId != null ? (int?)transaction.CurrencyId : null,
            }, Convert.ToDecimal(currMerchant.MerchantRefId));
        }

        /// <summary>
        /// Maps the notification onto a new Transaction without saving it. Amount, Tip and Currency
        /// are parsed strictly, so a null or non-numeric Tip throws here even though
        /// StoreTransaction parses it leniently; failures are logged and rethrown.
        /// </summary>
        public Transaction InitTransaction(T requestParameter, Merchant merchant, Terminal terminal)
        {
            var transaction = new Transaction();
            try
            {
                // The transaction date comes from GetDateTimeZone for the merchant's bank, not
                // from the notification's own timestamps.
                transaction.Date = GetDateTimeZone(null, merchant.BankId);
                // Amounts are stored as sent; SaveUserNotification later converts them for display
                // with ConvertFromPiaster.
                transaction.Amount = decimal.Parse(requestParameter.Amount);
                transaction.TipAmount = decimal.Parse(requestParameter.Tip);
                transaction.MerchantId = merchant.MerchantId;
                transaction.MerchantRefId = merchant.MerchantRefId;
                transaction.TerminalId = terminal.TerminalId;
                transaction.TerminalNodeId = terminal.NodeId;
                transaction.CurrencyId = short.Parse(requestParameter.Currency);
                // A missing ActionCode leaves ResponseCode null, which never equals Approved, so
                // such notifications skip the shadow balance steps.
                transaction.ResponseCode = (requestParameter.ActionCode == null)? (int?)null : int.Parse(requestParameter.ActionCode);
                transaction.TxnTypeId = (int)requestParameter.TxnType;
                transaction.MerchantRefId = merchant.MerchantRefId;
                transaction.ExternalReceiptNo = requestParameter.NetworkReference;
                transaction.CardHolderName = requestParameter.PayerName;
                transaction.TahweelSchemeName = requestParameter.Scheme;
                transaction.AggregatorId = merchant.AggregatorId;
                transaction.ExtraInformation = requestParameter.SystemReference;
                transaction.CardHolderName = requestParameter.PayerName;
                transaction.CardNo = requestParameter.PayerAccount;
                transaction.URN = requestParameter.MerchantReference;
                // Among hosts using the CUBE message format, the one with the lowest HostRefId is
                // chosen, and only card payments record it.
                var hostCofig = MWServer.Instance.HostsFactory.HostsList.Where(x => x.MessageFormat == MessageFormat.CUBE).OrderBy(x => x.HostRefId).FirstOrDefault();
                if (requestParameter.PaidThrough == "Card" && hostCofig != null)
                {
                    transaction.HostRefId = hostCofig.HostRefId;
                }
                // Only the first terminal-merchant link for the terminal's node supplies the
                // branch; with none, MerchantBranchId stays unset.
                var terminalMerchant = TerminalMerchantDBHelper.GetTerminalMerchantByNodeId(terminal.NodeId).FirstOrDefault();
                if (terminalMerchant != null)
                    transaction.MerchantBranchId = terminalMerchant.MerchantBranchId;
            }
            catch (Exception exc)
            {
                LogManager.LogException(exc);
                throw;
            }
            return transaction;
        }

        /// <summary>
        /// Persists the transaction, back-links a found QR order and records the tip as a separate
        /// fee row.
        /// </summary>
        private Transaction StoreTransaction(T requestParameter, Transaction transaction, Merchant merchant, Terminal terminal, FetchMerchantChannelRes merchantChannel, QROrder qROrder)
        {
            // OrderId is set before saving so the stored row carries the order link; the order can
            // receive TransactionId only after the save returns the new id.
            if (qROrder != null)
                transaction.OrderId = Convert.ToString(qROrder.Id);

            transaction.ID = TransactionDBHelper.SaveTransaction(transaction);
            if (qROrder != null)
            {
                transaction.OrderId = Convert.ToString(qROrder.Id);
                qROrder.TransactionId = transaction.ID;
                QROrderDBHelper.SaveQROrder(qROrder);
            }
            decimal txnTip = 0;
          
            // Any tip that parses creates a fee row, including zero: a Tip of "0" stores a fee of
            // 0, while a blank or unparsable tip stores none.
            if (!string.IsNullOrWhiteSpace(requestParameter.Tip) && decimal.TryParse(requestParameter.Tip, out txnTip))
            {
                // The fee row is dated with the server's local clock, unlike the transaction,
                // which uses GetDateTimeZone.
                var tip = new Common.DbPropertyLayer.TransactionFee
                {
                    TransactionId = transaction.ID,
                    Amount = txnTip,
                    Date = DateTime.Now,
                    FeeType = (int)TransactionFeeType.Tip,  
                };
                TransactionFeeDBHelper.SaveTransactionFee(tip);
            }
            return transaction;
        }

        /// <summary>
        /// Authenticates the notification before processing: it marks terminal-level auth, loads
        /// the merchant and its UPG account, and rejects the request when either is missing or the
        /// account has no secure key.
        /// </summary>
        public override void CheckRequestAuth(T request)
        {
            RequestAuthType = AuthType.Terminal;
            string token = null;
            UPGAccountData upgAccountData = null;
            Merchant merchant = UPGAccountDataDBHelper.GetMerchantByUPGMerchantId(request.MerchantId);
            if (merchant != null)
            {
                upgAccountData = UPGAccountDataDBHelper.GetUPGAccountData(merchant.UPGAccountId);
            }
            // Assigned before the null check, so requestMerchant may be null when the exception
            // below is thrown; CallUPGHost relies on this assignment for its merchant.
            requestMerchant = merchant;
            if (merchant == null || upgAccountData == null || string.IsNullOrWhiteSpace(upgAccountData.SecureKeyForUPG))
            {
                throw new PBLNotAuthorizedException(MwServerConstants.Unauthorized);
            }

            // The decrypted value becomes the HMAC key for the notification hash check.
            token = RC4DataEncryption.DecryptData(upgAccountData.SecureKeyForUPG);
            // Hash checking has two levels: SecureHashEnabled makes a non-empty SecureHash
            // mandatory, and only with NotificationSecureHashEnabled as well is its value
            // verified. With the first flag off, no hash is required here at all.
            if (SysConfigurationManager.GetConfParamBool(ConfParameterConstants.SecureHashEnabled))
            {
                if (string.IsNullOrWhiteSpace(request.SecureHash))
                    throw new PBLNotAuthorizedException(MwServerConstants.SecureHashEmpty);
                if (SysConfigurationManager.GetConfParamBool(ConfParameterConstants.NotificationSecureHashEnabled))
                    ValidateRequestSecureHashNotification(request, token, CurrCommunicationLog);
            }
        }

        /// <summary>
        /// Verifies SecureHash over GetSecureHashData's fields plus the same five fields
        /// NotificationHMAC uses, keyed by the decrypted UPG key. The comparison ignores case,
        /// unlike the exact compare in the validators.
        /// </summary>
        private void ValidateRequestSecureHashNotification(T request, string token, long communicationLogId)
        {
            // A null result is replaced by an empty dictionary; the five Add calls below throw if
            // GetSecureHashData already supplied any of these keys.
            Dictionary<string, string> requestParameters = GetSecureHashData(request) ?? new Dictionary<string, string>();
            requestParameters.Add(MwServerConstants.TerminalId, request.TerminalId);
            requestParameters.Add(MwServerConstants.MerchantId, request.MerchantId);
            requestParameters.Add(MwServerConstants.DateTimeLocalTrxn, request.DateTimeLocalTrxn);
            requestParameters.Add(MwServerConstants.Amount, request.Amount);
            requestParameters.Add(MwServerConstants.Currency, request.Currency);
            string data = ComposeData(requestParameters);
            string secureHashtBuilder;
            try
            {
                secureHashtBuilder = SecureHash.GenerateSecureHash(data, token);
            }
            catch (Exception ex)
            {
                // Hash generation errors are logged against the current communication log and
                // surfaced as a system error rather than an authorization failure.
                LogManager.LogException(ex, communicationLogId);
                throw new PBLSystemException(MwServerConstants.SecureHashError);
            }

            if (!request.SecureHash.ToUpper().Equals(secureHashtBuilder.ToUpper()))
                throw new PBLNotAuthorizedException(MwServerConstants.Unauthorized);
        }

        /// <summary>
        /// Queries the invoice service for a card payment's order and accepts it only in Created,
        /// Confirm or Notified status; a null reply, an unsuccessful reply or any other status
        /// throws, which aborts CallUPGHost before a transaction is built.
        /// </summary>
        private OrderDetailsInqExternalRes GetOrderDetails(long orderId, long merchantId)
        {

            OrderDetailsInqExternalReq req = new OrderDetailsInqExternalReq() { OrderId = orderId, MerchantId = merchantId };
            // The inquiry and its reply are recorded in ExternalRequest and ExternalResponse;
            // CallUPGHost overwrites the request later.
            ExternalRequest = JsonConvert.SerializeObject(req);
            var orderDetails = InvoiceCloudCommunicator.Instance.SendRequest<OrderDetailsInqExternalRes>(req,
                                                                                            InvoiceCloudCommunicatorServices.OrderDetailsInqExternal, RequestLanguage, false);

            if (orderDetails == null)
            {
                throw new PBLSystemException(MwServerConstants.ServerConnectionError);
            }
            ExternalResponse = JsonConvert.SerializeObject(orderDetails);
            if (!orderDetails.Success)
            {
                // The remote message is passed through as the business error text.
                throw new PBLBusinessException(orderDetails.Message);
            }
            if (orderDetails.OrderStatus != (int)OrderStatus.Created
                 && orderDetails.OrderStatus != (int)OrderStatus.Confirm
                  && orderDetails.OrderStatus != (int)OrderStatus.Notified)
            {
                throw new PBLBusinessException(GetErrorMessage(ErrorMessagesEnum.CannotConfirmOrder));
            }
            return orderDetails;
        }

        /// <summary>
        /// Confirms the paid order with the invoice service and marks the transaction as reported
        /// when that succeeds; a failed or null reply is only recorded in ExternalResponse, not
        /// thrown.
        /// </summary>
        private void UpdateOrderStatus(OrderDetailsInqExternalRes order, Transaction transaction)
        {
            // ReceiptNo uses the RRN when present and otherwise the STAN; PaymentMethod joins the
            // card type and the stored CardNo with a hyphen.
            ConfirmPaymentOrderExternalReq confirmPaymentOrderExternalReq = new ConfirmPaymentOrderExternalReq()
            {
                OrderId = order.OrderKey,
                BraroNiaTxnSource = "Cube",
                PaymentRefNumber = transaction.ExternalReceiptNo,
                ReceiptNo = transaction.RRN != null ? transaction.RRN.ToString() : transaction.STAN,
                PaymentMethod = ExecuteTransaction<Common.Message.CubeMessages.ExecuteTransactionReq, Common.Message.CubeMessages.ExecuteTransactionRes>.GetCardType(transaction) + "-" + transaction.CardNo
            };
            // Temporarily holds the outgoing request; the reply replaces it at the end of the
            // method.
            ExternalResponse = JsonConvert.SerializeObject(confirmPaymentOrderExternalReq);

            // When enabled, the email of the first user profile for the channel's support-services
            // merchant ref id is attached; with no profiles the email stays unset.
            bool sendOrderNotificationToMerchant = SysConfigurationManager.GetConfParamBool(ConfParameterConstants.SendOrderNotificationToMerchant);
            if (sendOrderNotificationToMerchant)
            {
                List<UserProfile> merchantUsERProfiles = PBL.DBHelper.UserProfileDBHelper.GetMerchantUserProfiles(this.merchantChannel.MerchantRefIdForSupportServices);

                if (merchantUsERProfiles != null && merchantUsERProfiles.Any())
                {
                    confirmPaymentOrderExternalReq.MerchantEmail = merchantUsERProfiles.First().Email;
                }
            }

            var confirmPaymentOrderExternalRes = InvoiceCloudCommunicator.Instance.SendRequest<ConfirmPaymentOrderExternalRes>(
                confirmPaymentOrderExternalReq, InvoiceCloudCommunicatorServices.ConfirmPaymentOrder, RequestLanguage, false);

            // The null-conditional compare treats a null reply as failure.
            if (confirmPaymentOrderExternalRes?.Success == true)
            {
                // The transaction is re-read from the database and saved with Reported set to
                // Sent, rather than changing the in-memory object.
                var invTxn = TransactionDBHelper.GetTransaction(transaction.ID);
                if (invTxn != null)
                {
                    invTxn.Reported = (int)ReportedStates.Sent;
                    TransactionDBHelper.SaveTransaction(invTxn);
                }
            }
            ExternalResponse = JsonConvert.SerializeObject(confirmPaymentOrderExternalRes);

        }

        /// <summary>
        /// Saves an in-app notification for the transaction and, when a merchant user with a push
        /// token exists, pushes it to that user; the first such profile is the only recipient.
        /// </summary>
        private void AddNotificationAndPushNotificationForUser(T requestParameter, Transaction txn)
        {
            var decimalFraction = CurrencyManagement.GetDecimalFraction(Convert.ToInt32(requestParameter.Currency));
            var user = UserProfileDBHelper.GetMerchantUserProfiles(requestMerchant.MerchantRefId).FirstOrDefault(x => x.FBToken != null);
            decimal txnTip;
            decimal.TryParse(requestParameter.Tip, out txnTip);
            decimal amount = AmountConverter.ConvertFromPiaster(Convert.ToDecimal(requestParameter.Amount) + txnTip, decimalFraction);
            string currency = string.Empty;
            var Currency = CacheManager.Instance.CurrencyList.FirstOrDefault(s => s.Id == Convert.ToInt64(requestParameter.Currency));
            if (Currency != null)
            {
                currency = Currency.Describtion;
            }
            // Saved before checking for a user, so the notification record exists even when no
            // push is sent.
            var notification = SaveUserNotification(requestParameter, txn);

            if (user != null)
            {

                ExecuteTransaction pnObj = new ExecuteTransaction();

                // A null language or the En name selects English; any other value gets the Arabic
                // text and language.
                bool isEnglish = user.Lang == null || user.Lang == CUBELang.En.ToString();
                PushNotificationManager.NotifyAsync(user.FBToken, Convert.ToInt32(requestParameter.TxnType), isEnglish ? notification.Message : notification.MessageAr
                    , notification.Id, isEnglish ? CUBELang.En : CUBELang.Ar, Convert.ToString(requestParameter.SystemReference), merchantRef: string.Empty);
            }
        }

        /// <summary>
        /// Builds and saves a bilingual notification. It reads the cached transaction type and
        /// currency without null checks, so both TxnType and Currency must exist in the caches.
        /// </summary>
        private UserNotification SaveUserNotification(T requestParameter, Transaction txn)
        {
            // Refunds reverse the direction: the payer becomes the recipient and the merchant the
            // sender.
            bool isRefund = CacheManager.Instance.TransactionTypesList.FirstOrDefault(x => x.TransactionTypeId == (int)requestParameter.TxnType).IsRefund;
            UserNotification note = new UserNotification();
            note.Date = GetDateTimeZone(null, requestMerchant.BankId);
            note.TransId = txn.ID;
            note.To = isRefund ? requestParameter.PayerName : Convert.ToString(requestMerchant.MerchantId);
            note.ToName = isRefund ? requestParameter.PayerName : requestMerchant.MerchantName;
            note.From = isRefund ? Convert.ToString(requestMerchant.MerchantId) : requestParameter.PayerName;
            note.FromName = isRefund ? requestMerchant.MerchantName : requestParameter.PayerName;
            note.MerchantRefId = requestMerchant.MerchantRefId;
            var messageType = CacheManager.Instance.TransactionTypesList.FirstOrDefault(x => x.TransactionTypeId == (int)requestParameter.TxnType).IsRefund ? NotificationMessagesEnum.merchantRefund : NotificationMessagesEnum.merchantSale;
            // Cash-in and transfer types override the sale or refund message type chosen above.
            if (requestParameter.TxnType == TransactionTypeLookup.CashIn)
            {
                messageType = NotificationMessagesEnum.SubscriberCreditPayment;
            }
            else
            if (requestParameter.TxnType == TransactionTypeLookup.P2P || requestParameter.TxnType == TransactionTypeLookup.ExtBankTransfer)
            {
                messageType = NotificationMessagesEnum.SubscriberCreditTransfer;
            }


            string CurrencyAR = CurrencyHelper.GetCurrency(Convert.ToInt64(requestParameter.Currency).ToString(), CUBELang.Ar);
            var cur = CacheManager.Instance.CurrencyList.FirstOrDefault(x => x.Id == Int64.Parse(requestParameter.Currency));
            // Example: a currency with DecimalPlace 2 gives format N2, so a converted amount of
            // 1234.5 renders as 1,234.50 under a culture with comma grouping.
            string CurrencyFormat = "N" + cur.DecimalPlace.ToString();
            // The name placeholder is ToName for refunds and FromName otherwise, which in both
            // cases is the payer name. English uses the currency description, Arabic the Arabic
            // currency text.
            note.Message = String.Format(GetNotificationMessage(messageType, CUBELang.En), FormatAmount(String.Format("{0:" + CurrencyFormat + "}", AmountConverter.ConvertFromPiaster(txn.Amount, cur.DecimalPlace)), cur.Describtion), isRefund ? note.ToName : note.FromName);
            note.MessageAr = String.Format(GetNotificationMessage(messageType, CUBELang.Ar), FormatAmount(String.Format("{0:" + CurrencyFormat + "}", AmountConverter.ConvertFromPiaster(txn.Amount, cur.DecimalPlace)), CurrencyAR), isRefund ? note.ToName : note.FromName);

            // The saved id is kept on the returned object so the push can reference this
            // notification.
            note.Id = UserNotificationDBHelper.SaveNotification(note);
            return note;
        }
        /// <summary>
        /// Puts the currency text before the amount with one space; for example currency text C and
        /// amount 1,234.50 give "C 1,234.50".
        /// </summary>
        protected string FormatAmount(string amount, string currencyCode)
        {
            string TotalAmount = String.Format("{0} {1}", currencyCode, amount);
            return TotalAmount;
        }

    }
}
