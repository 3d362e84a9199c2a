/*
 * Handles the MPGS, merchant-notification, user push-notification and NPS refund steps of
 * executing a card transaction, working on per-transaction state kept on the class instance
 * (merchantChannel, TxnTypeId, originalTrxn, transactionMerchant, transactionTerminal,
 * braroNiaRefNo and the MPGS ids). CheckMerchantForMPGS rejects request and merchant combinations
 * the MPGS host must not receive. ComposeMPGSConfg sets MPGSOrderId and MPGSTrxnId, and
 * StoreMPGSTransaction persists a record only when both are set, so it must run after
 * ComposeMPGSConfg. CheckNotification filters by transaction type and sends merchant and
 * aggregator callbacks through SendNotification. AddNotificationAndPushNotificationForUser saves a
 * notification through SaveUserNotification before pushing it to users, and the NPS methods store
 * receipt details or run a refund.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Message.CubeMessages;
using PBL.HostsCommunicatorEngine;
using PBL.DBHelper;
using Common.Constants;
using PBL.Utilities;
using Common.Exceptions;
using Common.Message.IntegrationMessages;
using PBL.Security;
using Common.DbPropertyLayer;
using Framework.Manager;
using System.Web.UI;
using Common.Message.NPSMessages;
using Common.Message.MIGSMessages;


namespace Framework.Core
{
    public partial class ExecuteTransaction<T, R> : CubeOperationBase<T, R>
        where T : ExecuteTransactionReq, new()
        where R : ExecuteTransactionRes, new()
    {
        /// <summary>
        /// Only rejects transactions routed to an MPGS host; a null host or any other message
        /// format passes both checks.
        /// </summary>
        private void CheckMerchantForMPGS(ExecuteTransactionReq transaction, HostsCommunicator dstHost)
        {
            // Rejects a non-web request whose merchant is not set up for MPGS auth-capture when
            // the type is Purchase, AuthCapturePurchase or PurchaseForTipAdjustment.
            if (dstHost != null && dstHost.MessageFormat == MessageFormat.MPGS && !transaction.IsWebRequest && !merchantChannel.IsAuthCaptureMPGS && (TxnTypeId == (int)TransactionTypeLookup.Purchase || TxnTypeId == (int)TransactionTypeLookup.AuthCapturePurchase || TxnTypeId == (int)TransactionTypeLookup.PurchaseForTipAdjustment))
            {
                throw new PBLBusinessException(MPGSConstants.MerchantNotAllowedAuthCapture);
            }
            // The reverse case: a web request from an auth-capture merchant may not send a plain
            // Purchase. AuthCapturePurchase is not matched here.
            if (dstHost != null && dstHost.MessageFormat == MessageFormat.MPGS && transaction.IsWebRequest && merchantChannel.IsAuthCaptureMPGS && TxnTypeId == (int)TransactionTypeLookup.Purchase)
            {
                throw new PBLBusinessException(MPGSConstants.MerchantNotAllowedPurchase);
            }
        }
        /// <summary>
        /// Returns null when no MPGS account matches the merchant, bank and host. In that case
        /// MPGSOrderId and MPGSTrxnId keep their previous values.
        /// </summary>
        private MPGSConfigurations ComposeMPGSConfg(ExecuteTransactionReq transaction, int merchantRefId, long? bankId, int hostRefId)
        {
            MPGSConfigurations mpgsConfigurations = null;
            // A null bankId is looked up as 0.
            MPGSAccountVM mpgsAccountVM = MPGSAccountDBHelper.GetMPGSAccountByMerchantRefIdTxn(merchantRefId, bankId.GetValueOrDefault(), hostRefId);
            if (mpgsAccountVM != null)
            {
                // The stored account fields are decrypted here. OrderId falls back to a 32-digit
                // hex Guid with the current millisecond (0 to 999) appended, so millisecond 7 adds
                // a trailing "7". TranactionNo puts the millisecond in front. TrxnType is Purchase
                // for merchants without auth-capture. Otherwise it is Refund for message type 0200
                // with processing code 200200, and Authorization for anything else.
                mpgsConfigurations = new MPGSConfigurations
                {
                    MerchantName = mpgsAccountVM.MerchantName.DecryptData(),
                    URL = mpgsAccountVM.URL.DecryptData(),
                    MPGSUser = mpgsAccountVM.UserName.DecryptData(),
                    MPGSPass = mpgsAccountVM.Password.DecryptData(),
                    OrderId = string.IsNullOrWhiteSpace(transaction.vpc_OrderId) ? Guid.NewGuid().ToString("N") + DateTime.Now.Millisecond : transaction.vpc_OrderId,
                    TranactionNo = DateTime.Now.Millisecond + Guid.NewGuid().ToString("N"),
                    POSEntryMode = transaction.POSEntryMode,
                    IsWebRequest = transaction.IsWebRequest,
                    MerchantIsAuthCapture = merchantChannel.IsAuthCaptureMPGS,
                    MerchantIsAuthCaptureOneShot = merchantChannel.IsAuthCaptureOneShotMPGS,
                    TrxnType = merchantChannel.IsAuthCaptureMPGS == false ? MPGSConstants.TransactionType.Purchase : transaction.MessageTypeID == MessageTypeConstants.MT0200 && transaction.ProcessingCode == ProcessingCodeConstants.PC200200 ? MPGSConstants.TransactionType.Refund : MPGSConstants.TransactionType.Authorization,
                    TerminalId = transactionTerminal.TerminalId,
                    MerchantId = transactionMerchant.MerchantId,
                    IsSubMerchant = mpgsAccountVM.IsSubMerchant,
                    Is3ds2 = true
                };
                // Only an authorization carries the request's auth code to MPGS.
                if (mpgsConfigurations.TrxnType == MPGSConstants.TransactionType.Authorization)
                {
                    mpgsConfigurations.AuthCode = transaction.AuthCode;
                }
                // A refund must address the existing MPGS order, so the generated or supplied
                // vpc_OrderId is replaced by the request's MPGSOrderId.
                if (mpgsConfigurations.TrxnType == MPGSConstants.TransactionType.Refund)
                {
                    mpgsConfigurations.OrderId = transaction.MPGSOrderId;
                }

                // Void and both tip types override the type chosen above: Void stays Void and the
                // tip types become ManageOrder. They also reuse the order of the original
                // transaction, so originalTrxn must be set for these types.
                if (TxnTypeId == (int)TransactionTypeLookup.Void ||
                    TxnTypeId == (int)TransactionTypeLookup.TipAdjustment || TxnTypeId == (int)TransactionTypeLookup.VoidForTipAdjustment)
                {
                    mpgsConfigurations.TrxnType =
                        TxnTypeId == (int)TransactionTypeLookup.Void
                            ? MPGSConstants.TransactionType.Void
                            : MPGSConstants.TransactionType.ManageOrder;
                    // When no MPGS record exists for the original transaction, the OrderId chosen
                    // above is kept.
                    var originMPGSTrxn = MPGSTransactionDBHelper.GetMPGSTransactionByOriginalTrxn(originalTrxn.ID);
                    if (originMPGSTrxn != null)
                    {
                        mpgsConfigurations.OrderId = originMPGSTrxn.OrderId;
                    }
                }

                // Kept on the instance so StoreMPGSTransaction can later persist the same order
                // and transaction numbers that were sent to MPGS.
                this.MPGSOrderId = mpgsConfigurations.OrderId;
                this.MPGSTrxnId = mpgsConfigurations.TranactionNo;
            }
            return mpgsConfigurations;
        }
        /// <summary>
        /// Rewrites the request in place as a 0200 message with processing code 200100. Because
        /// TrxnType depends on these fields, the request can no longer be read as a refund (200200)
        /// afterwards.
        /// </summary>
        private void UpdateReqIfTxnAuthrizationForMPGS(ExecuteTransactionReq transaction)
        {
            transaction.MessageTypeID = MessageTypeConstants.MT0200;
            transaction.ProcessingCode = ProcessingCodeConstants.PC200100;
            // Only non-web requests from merchants with both auth-capture and one-shot enabled are
            // re-typed as AuthPurchase. This changes TxnTypeId, which later steps such as
            // EnableSendNotification read.
            if (!transaction.IsWebRequest && merchantChannel.IsAuthCaptureMPGS && merchantChannel.IsAuthCaptureOneShotMPGS)
            {
                TxnTypeId = (int)TransactionTypeLookup.AuthPurchase;
            }
        }
        /// <summary>
        /// Persists a record only when both MPGS ids were filled in, which ComposeMPGSConfg does
        /// only when an account was found.
        /// </summary>
        private void StoreMPGSTransaction(T requestParameter)
        {
            if (!string.IsNullOrWhiteSpace(MPGSOrderId) && !string.IsNullOrWhiteSpace(MPGSTrxnId))
            {
                // Recomputes the type with the same rule as the first TrxnType choice in
                // ComposeMPGSConfg. It reads the request's current message fields and does not
                // apply the Void or ManageOrder override.
                var txnType = merchantChannel.IsAuthCaptureMPGS == false ? MPGSConstants.TransactionType.Purchase : requestParameter.MessageTypeID == MessageTypeConstants.MT0200 && requestParameter.ProcessingCode == ProcessingCodeConstants.PC200200 ? MPGSConstants.TransactionType.Refund : MPGSConstants.TransactionType.Authorization;
                MPGSTransactionDBHelper.SaveMPGSTransaction(new MPGSTransaction
                {
                    CubeOriginalTxnId = braroNiaRefNo,
                    MPGSTxnId = Convert.ToString(MPGSTrxnId),
                    OrderId = Convert.ToString(MPGSOrderId),
                    TxnType = (int)txnType,
                    AuthCode = MPGSAuthCode
                });
            }
        }
        /// <summary>
        /// Returns NoNotification when neither a merchant URL nor an aggregator URL is configured.
        /// Otherwise each configured URL is called separately, only for types allowed by
        /// EnableSendNotification.
        /// </summary>
        private TxnNotificationStatus CheckNotification(T requestParameter, R responseParameter, long transactionId, DateTime? tranactionDate, int? TxnTypeId, string maskedCardNo, Merchant transactionMerchant, Terminal transactionTerminal, string notifyURL, string notifySecretKey, string aggNotifyURL, string aggNotifySecretKey)
        {
            // Both statuses start as NoNotification, so a skipped target does not affect the
            // combined result.
            int merchNotificationStatus = (int)TxnNotificationStatus.NoNotification;
            int aggNotificationStatus = (int)TxnNotificationStatus.NoNotification;

            // Check is notification is needed for this merchant
            bool shouldSendNotification = !string.IsNullOrWhiteSpace(notifyURL) || !string.IsNullOrWhiteSpace(aggNotifyURL);

            // Send Notification
            if (shouldSendNotification)
            {
                // The merchant callback goes to notifyURL with notifySecretKey.
                if (EnableSendNotification(TxnTypeId) && !string.IsNullOrWhiteSpace(notifyURL))
                {
                    // Overwritten by the result of SendNotification below.
                    merchNotificationStatus = (int)TxnNotificationStatus.Notified;
                    // The MPGS-style TransactionNo is used as the network reference when present,
                    // otherwise the retrieval reference number.
                    string retrivalRef = responseParameter.TransactionNo;
                    if (string.IsNullOrWhiteSpace(retrivalRef))
                    {
                        retrivalRef = responseParameter.RetrievalRefNr;
                    }
                    // Approval is decided only by equality with the MiGS success action code; any
                    // other code, including null, is reported as failed.
                    bool isApproved = responseParameter.ActionCode == MiGSConstants.SuccessActionCode ? true : false;

                    merchNotificationStatus = SendNotification(
                    requestParameter.CardAcceptorIDcode,
                    requestParameter.CardAcceptorTerminalID,
                    retrivalRef,
                    requestParameter.MerchantReference,
                    (TransactionTypeLookup)TxnTypeId.GetValueOrDefault(),
                    isApproved,
                    requestParameter.AmountTrxn,
                    requestParameter.CurrencyCodeTrxn,
                    maskedCardNo,
                    responseParameter.ActionCode,
                    responseParameter.Message,
                    requestParameter.CardHolderName,
                    transactionId,
                    tranactionDate,
                    requestParameter.email,
                    requestParameter.AdditionalCustomerData,
                    requestParameter.TipAmount,
                    requestParameter.OriginalTransactionId,
                    transactionMerchant,
                    transactionTerminal,
                    notifyURL, notifySecretKey, aggNotifyURL, aggNotifySecretKey);
                }

                // The aggregator is notified independently of the merchant result, so both can be
                // called for one transaction.
                if (EnableSendNotification(TxnTypeId) && !string.IsNullOrWhiteSpace(aggNotifyURL))
                {
                    aggNotificationStatus = (int)TxnNotificationStatus.Notified;
                    // SendNotification posts to its notifyURL argument and decrypts
                    // notifySecretKey, so the aggregator values are swapped into those two
                    // parameters.
                    notifyURL = aggNotifyURL;
                    notifySecretKey = aggNotifySecretKey;
                    string retrivalRef = responseParameter.TransactionNo;
                    if (string.IsNullOrWhiteSpace(retrivalRef))
                    {
                        retrivalRef = responseParameter.RetrievalRefNr;
                    }
                    bool isApproved = responseParameter.ActionCode == MiGSConstants.SuccessActionCode ? true : false;

                    aggNotificationStatus = SendNotification(
                    requestParameter.CardAcceptorIDcode,
                    requestParameter.CardAcceptorTerminalID,
                    retrivalRef,
                    requestParameter.MerchantReference,
                    (TransactionTypeLookup)TxnTypeId.GetValueOrDefault(),
                    isApproved,
                    requestParameter.AmountTrxn,
                    requestParameter.CurrencyCodeTrxn,
                    maskedCardNo,
                    responseParameter.ActionCode,
                    responseParameter.Message,
                    requestParameter.CardHolderName,
                    transactionId,
                    tranactionDate,
                    requestParameter.email,
                    requestParameter.AdditionalCustomerData,
                    requestParameter.TipAmount,
                    requestParameter.OriginalTransactionId,
                    transactionMerchant,
                    transactionTerminal,
                    notifyURL, notifySecretKey, aggNotifyURL, aggNotifySecretKey);
                }
                // Returns whichever of the two statuses has the higher underlying enum value, so
                // the combined result depends on how TxnNotificationStatus is numbered.
                return (TxnNotificationStatus)(merchNotificationStatus >= aggNotificationStatus ? merchNotificationStatus : aggNotificationStatus);
            }
            else
            {
                // No URL configured at all means nothing was attempted.
                return TxnNotificationStatus.NoNotification;
            }
        }
        /// <summary>
        /// A whitelist of transaction types that produce callbacks. A null id compares unequal to
        /// every entry and returns false.
        /// </summary>
        private bool EnableSendNotification(int? txnTypeId)
        {
            if (txnTypeId == (int)TransactionTypeLookup.Purchase
                || txnTypeId == (int)TransactionTypeLookup.AuthCapturePurchase
                || txnTypeId == (int)TransactionTypeLookup.Authorization
                || txnTypeId == (int)TransactionTypeLookup.Completion
                || txnTypeId == (int)TransactionTypeLookup.AuthCompletion
                || txnTypeId == (int)TransactionTypeLookup.Refund
                || txnTypeId == (int)TransactionTypeLookup.Void
                || txnTypeId == (int)TransactionTypeLookup.FastPurchase
                || txnTypeId == (int)TransactionTypeLookup.IncrementalAuth
                || txnTypeId == (int)TransactionTypeLookup.TipAdjustment
                || txnTypeId == (int)TransactionTypeLookup.AuthPurchase
                || txnTypeId == (int)TransactionTypeLookup.VoidForTipAdjustment
                || txnTypeId == (int)TransactionTypeLookup.BraroNiaVoucher
                || txnTypeId == (int)TransactionTypeLookup.BraroNiaVoucherAutoCancellation
                || txnTypeId == (int)TransactionTypeLookup.VoucherRefund
                || txnTypeId == (int)TransactionTypeLookup.PurchaseForTipAdjustment)
                return true;
            else return false;
        }

        /// <summary>
        /// Builds the callback payload and returns the status from
        /// SendNotificationToMerchant.Notifiy as an int, which CheckNotification compares and casts
        /// back.
        /// </summary>
        private int SendNotification(
            string merchId,
            string termId,
            string payReferenceNo,
            string billerRefNumber,
            TransactionTypeLookup txnType,
            bool isApproved,
            string amount,
            string currencyCode,
            string maskedCardNo,
            string actionCode,
            string message,
            string cardHolderName,
            long transactionId,
            DateTime? transactionDate,
            string email,
            AdditionalCustomerData additionalCustomerData,
            string tip,
            long? originalTxnId,
            Merchant transactionMerchant,
            Terminal transactionTerminal,
            string notifyURL, string notifySecretKey, string aggNotifyURL, string aggNotifySecretKey
            )
        {
            string merchantOrAggNotifyURL = notifyURL;
            string secretKey = string.Empty;
            // A configured key is stored RC4-encrypted and decrypted before use; without one the
            // shared terminal secret constant is used instead.
            if (!string.IsNullOrWhiteSpace(notifySecretKey))
            {
                secretKey = RC4DataEncryption.DecryptData(notifySecretKey);
            }
            else
            {
                secretKey = MwServerConstants.TerminalSecretKey;
            }

            // Times use the yyyyMMddHHmmss pattern. DateTimeLocalTrxn is the send time, and a null
            // transactionDate becomes DateTime.MinValue, giving "00010101000000". AdditionalFees
            // is formatted with "0", so a fee of 12.6 is sent as "13". OriginalTxnId is empty
            // rather than null when there is no original.
            NotifyPaymentReq notifyPaymentReq = new NotifyPaymentReq
            {
                MerchantId = merchId,
                TerminalId = termId,
                DateTimeLocalTrxn = DateTime.Now.ToString("yyyyMMddHHmmss"),

                AuthorizationDateTime = transactionDate.GetValueOrDefault().ToString("yyyyMMddHHmmss"),
                TxnType = txnType,
                Message = message,
                PaidThrough = TransactionChannel.CUBE.ToString(),
                SystemReference = transactionId.ToString(),
                NetworkReference = payReferenceNo,
                MerchantReference = billerRefNumber,
                Amount = amount,
                Tip = tip,
                Currency = currencyCode,
                PayerAccount = maskedCardNo,
                PayerName = cardHolderName,
                SID = transactionTerminal.SID,
                Token = transactionTerminal.Token,
                ActionCode = actionCode,
                Email = email,
                Status = isApproved ? "Success" : "Failed",
                AdditionalFees = additionalCustomerData != null ? additionalCustomerData.AdditionalFees.GetValueOrDefault().ToString("0") : null,
                CurrencyTwo = additionalCustomerData != null ? additionalCustomerData.CurrencyTwo : null,
                CurrencyTwoValue = additionalCustomerData != null ? additionalCustomerData.CurrencyTwoValue : null,
                CustomerMobile = additionalCustomerData != null ? additionalCustomerData.CustomerMobile : null,
                MerchantCustomerId = additionalCustomerData != null ? additionalCustomerData.MerchantCustomerId : null,
                MessageCustomer = additionalCustomerData != null ? additionalCustomerData.MessageCustomer : null,
                OriginalTxnId = originalTxnId.HasValue ? originalTxnId.Value.ToString() : string.Empty
            };

            // The merchant ref id and terminal node id are passed along with the payload, URL and
            // key.
            return SendNotificationToMerchant.Notifiy(notifyPaymentReq, merchantOrAggNotifyURL, secretKey, transactionMerchant.MerchantRefId, transactionTerminal.NodeId);
        }

        /// <summary>
        /// Records one in-app notification for the transaction, then pushes it to the first
        /// merchant user with a Firebase token and to the terminal's user, each in their own
        /// language.
        /// </summary>
        private void AddNotificationAndPushNotificationForUser(T requestParameter, string CardNo)
        {
            // Void or refund requests may arrive without a card number, so the original
            // transaction's card number is used instead.
            if (string.IsNullOrWhiteSpace(CardNo) && originalTrxn != null)
            {
                CardNo = originalTrxn.CardNo;
            }

            // Only the first merchant profile with a non-null FBToken is pushed; other merchant
            // users get the saved notification only.
            UserProfile users = UserProfileDBHelper.GetMerchantUserProfiles(transactionMerchant.MerchantRefId).Where(x => x.FBToken != null).FirstOrDefault();
            UserProfile terminalUser = UserProfileDBHelper.GetUserProfileByTerminalNodeId(transactionTerminal.NodeId);

            int decimalFraction = CurrencyManagement.GetDecimalFraction(Convert.ToInt32(requestParameter.CurrencyCodeTrxn));
            // Amount, fee and tip are summed in minor units; a null string converts to 0, so
            // amount "10000", fee "500" and no tip give 10500. The sum is then converted with the
            // currency's decimal fraction.
            decimal amount = Convert.ToDecimal(requestParameter.AmountTrxn) + Convert.ToDecimal(requestParameter.FeeAmount) + Convert.ToDecimal(requestParameter.TipAmount);
            decimal amountInNotification = AmountConverter.ConvertFromPiaster(amount, decimalFraction);

            string currencyDescribtion = CurrencyHelper.GetCurrency(Convert.ToInt64(requestParameter.CurrencyCodeTrxn).ToString(), RequestLanguage);

            // Saved before any push so that its database Id can go with each push message.
            var notification = SaveUserNotification(requestParameter, CardNo, amountInNotification, currencyDescribtion);

            if (users != null)
            {
                // Any language value other than null or "EN" counts as Arabic, so a user with no
                // language set gets English.
                bool isArabic = users.Lang != null && users.Lang != CUBELang.EN.ToString();
                PushNotificationManager.NotifyAsync(users.FBToken, MapTransactionTypeToChannel(Convert.ToInt32(requestParameter.MessageTypeID)), isArabic ? notification.MessageAr : notification.Message, notification.Id, isArabic ? CUBELang.AR : CUBELang.EN, Convert.ToString(braroNiaRefNo), null);
            }

            // Pushed separately from the merchant user, so the same person can receive two pushes
            // if they are both.
            if (terminalUser != null)
            {
                bool isArabic = terminalUser.Lang != null && terminalUser.Lang != CUBELang.EN.ToString();
                PushNotificationManager.NotifyAsync(terminalUser.FBToken, MapTransactionTypeToChannel(Convert.ToInt32(requestParameter.MessageTypeID)), isArabic ? notification.MessageAr : notification.Message, notification.Id, isArabic ? CUBELang.AR : CUBELang.EN, Convert.ToString(braroNiaRefNo), null);
            }
        }

        /// <summary>
        /// Builds the bilingual notification text and saves it. The returned object carries the new
        /// Id.
        /// </summary>
        private UserNotification SaveUserNotification(T requestParameter, string CardNo, decimal amountInNotification, string currencyDescribtion)
        {
            // Requires TxnTypeId to exist in the cached transaction type list; if it is missing,
            // FirstOrDefault yields null and reading IsRefund throws.
            var IsRefund = CacheManager.Instance.TransactionTypesList.Where(x => x.TransactionTypeId == TxnTypeId).FirstOrDefault().IsRefund;

            UserNotification notification = new UserNotification();

            notification.Date = GetDateTimeZone(null, transactionMerchant.BankId);
            notification.TransId = braroNiaRefNo;
            // Direction flips for refunds: money flows from the merchant to the card, so To and
            // From swap.
            notification.To = IsRefund ? CardNo : Convert.ToString(transactionMerchant.MerchantId);
            // The customer's display name falls back from cardholder name to mobile number to card
            // number.
            notification.ToName = IsRefund ? (!string.IsNullOrWhiteSpace(requestParameter.CardHolderName) ? requestParameter.CardHolderName : (!string.IsNullOrWhiteSpace(requestParameter.MobileNo) ? requestParameter.MobileNo : CardNo)) : transactionMerchant.MerchantName;
            notification.From = IsRefund ? Convert.ToString(transactionMerchant.MerchantId) : CardNo;
            notification.FromName = IsRefund ? transactionMerchant.MerchantName : (!string.IsNullOrWhiteSpace(requestParameter.CardHolderName) ? requestParameter.CardHolderName : (!string.IsNullOrWhiteSpace(requestParameter.MobileNo) ? requestParameter.MobileNo : CardNo));
            notification.MerchantRefId = transactionMerchant.MerchantRefId;

            // Starts as SendRefund or SendPurchase from the cached refund flag.
            // AuthCapturePurchase and the two tip types then get their own message templates.
            NotificationMessagesEnum NotificationTypeKey = CacheManager.Instance.TransactionTypesList.Where(x => x.TransactionTypeId == TxnTypeId).FirstOrDefault().IsRefund ? NotificationMessagesEnum.SendRefund : NotificationMessagesEnum.SendPurchase;
            if (TxnTypeId == (int)TransactionTypeLookup.AuthCapturePurchase)
            {
                NotificationTypeKey = NotificationMessagesEnum.SendAuthCapturePurchase;
            }
            else if (TxnTypeId == (int)TransactionTypeLookup.VoidForTipAdjustment
                || TxnTypeId == (int)TransactionTypeLookup.TipAdjustment)
            {
                NotificationTypeKey = NotificationMessagesEnum.SendTipAdjustment;
            }

            string currencyDescribtionAR = CurrencyHelper.GetCurrency(Convert.ToInt64(requestParameter.CurrencyCodeTrxn).ToString(), CUBELang.AR);
            // The currency code must be numeric for long.Parse, and must exist in the cached list,
            // because currency.Describtion is read without a null check.
            Currency currency = CacheManager.Instance.CurrencyList.FirstOrDefault(x => x.Id == long.Parse(requestParameter.CurrencyCodeTrxn));

            // Uses the instance decimalFraction, not a local value; with 2 the format is "N2", so
            // 1234.5 renders as "1,234.50".
            var NumFormat = "N" + decimalFraction.ToString();

            // The template receives the formatted amount as {0} and the customer's name as {1}.
            // For refunds that is ToName and otherwise FromName, which both resolve to the
            // customer side.
            notification.Message = string.Format(GetNotificationMessage(NotificationTypeKey, CUBELang.EN), FormatAmount(string.Format("{0:" + NumFormat + "}", amountInNotification), currency.Describtion), IsRefund ? notification.ToName : notification.FromName);
            notification.MessageAr = string.Format(GetNotificationMessage(NotificationTypeKey, CUBELang.AR), FormatAmountForArabic(string.Format("{0:" + NumFormat + "}", amountInNotification), currencyDescribtionAR), IsRefund ? notification.ToName : notification.FromName);

            // The notification is saved once, with both language texts already filled in.
            notification.Id = UserNotificationDBHelper.SaveNotification(notification);

            return notification;
        }

        /// <summary>
        /// Stores the NPS receipt data against the transaction, including the card number held
        /// encrypted on the instance.
        /// </summary>
        public void SaveNPSTransactionDetails(ExecuteTransactionReq posModel, ExecuteTransactionRes response, long transactionId, bool enforce3DSecure)
        {
            string token3DS = null;
            // A 3DS token is recorded only when 3-D Secure is enforced and a verification token
            // was supplied; otherwise Token3D stays null.
            if (enforce3DSecure && !string.IsNullOrWhiteSpace(posModel.vpc_VerToken))
            {
                token3DS = string.Format(NPSConstants.UcafMessage, posModel.vpc_VerToken);
            }

            NPSTransactionDetailsDBHelper.SaveNPSTransactionDetails(new NPSTransactionDetails
            {
                TransactionId = transactionId,
                EncryptedCardNo = encryptedCardNo,
                CaptureDate = response.CaptureDate,
                ExternalReceiptToken = response.ExternalReceiptToken,
                Token3D = token3DS
            });
        }

        /// <summary>
        /// Runs an NPS refund sale against originalTrxn and returns the receipt token. On success
        /// with a transaction, it also replaces currentTransaction.
        /// </summary>
        private string CallRefundSaleForNPS(ExecuteTransactionReq transaction, string receiptToken)
        {
            // AmountTrxn is in minor units and must parse as a decimal. It is converted with the
            // instance decimalFraction before being sent.
            RefundSaleNPSReq refundSaleNPSReq = new RefundSaleNPSReq
            {
                Amount = AmountConverter.ConvertFromPiaster(decimal.Parse(transaction.AmountTrxn), decimalFraction),
                CVV = transaction.cvv2,
                DateExpiration = transaction.DateExpiration,
                ICCardSystemRelatedData = transaction.ICCardSystemRelatedData,
                PinBlock = transaction.PinBlock,
                Track2Data = transaction.Track2Data,
                PAN = transaction.PAN,
                Transaction = originalTrxn,
                RefundTransactionDetails = new RefundTransactionDetails
                {
                    RefundReason = transaction.RefundReason,
                    RefundSource = (int)RefundSource.CUBE
                },
                CurrentCommunicationLog = currCommunicationLog
            };
            // AllowAnonymous is set because this is an internal call made inside the current
            // transaction flow.
            RefundSaleNPS refundSale = new RefundSaleNPS { AllowAnonymous = true };
            RefundSaleNPSRes refundSaleNPSRes = refundSale.ExecuteOperation(refundSaleNPSReq);
            // A null response is treated as a connection failure with the server.
            if (refundSaleNPSRes == null)
            {
                throw new PBLBusinessException(MwServerConstants.ServerConnectionError);
            }
            // Any result other than Successful is raised as a business error carrying the first
            // reported error.
            if (refundSaleNPSRes.Success != global::Framework.Definitions.SuccessEnum.Successful)
            {
                throw new PBLBusinessException(refundSaleNPSRes.Errors.FirstOrDefault());
            }
            else if (refundSaleNPSRes.Transaction != null)
            {
                // The returned transaction replaces currentTransaction, so later steps work on the
                // refund record rather than the one held before.
                receiptToken = refundSaleNPSRes.Transaction.ReceiptToken;
                currentTransaction = refundSaleNPSRes.Transaction;
            }
            // If the successful response has no transaction, the caller's receiptToken comes back
            // unchanged.
            return receiptToken;
        }
    }
}
