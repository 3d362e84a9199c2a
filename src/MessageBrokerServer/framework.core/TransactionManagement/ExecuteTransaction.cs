/*
 * Helper steps for executing a card transaction. They save side records (details, fees, DCC data,
 * refund details and settlement totals), link a void or refund to its original transaction, and
 * run shadow-balance limit, success and fail calls. They also enqueue SMS composition as a
 * Hangfire job, create and fetch card tokens through the tokenization service, and pick the host
 * for DCC or follow-up requests. The instance methods share the per-request fields of this partial
 * class: UpdateHostIdByOriginalTrxn fills originalTrxn, which the shadow-balance calls read.
 * ShadowBalanceFail passes on the isShadowUpdated flag stored by an earlier check or success call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;
using Hangfire;
using PBL.HostsCommunicatorEngine;
using Common.Message.CubeMessages;
using Common.Exceptions;
using PBL.DBHelper;
using Common.DbPropertyLayer;
using Common.Message.BalanceManagement;
using PBL.Utilities;
using Common.Constants;
using Framework.Definitions;
using PBL.ISOEngine;
using Framework.Manager;
using Common.Log;
using System.Web.Script.Serialization;
using System.Net;
using Common.Message.IntegrationMessages.Tokenization;
using PBL.Security;
using Common.Message.SupportedBankManagement;
using Common.Message.CardManagement;
using Common.Constants.Error;
using DarwinCommunicatorEngine;
using Common.Message.TransactionManagement;
using Common.Message;
using Common.Message.IntegrationMessages.MeezaOneCard;
using Framework.Interfaces;
using PBL.Adapters;
using Common.Message.PointManagement;
using PBL.Utilities.Transaction;
using Common.Message.UserManagement;
using Common.Message.MerchantConfigurationManagement;
using Common.Message.BankUserManagement;
using Common.Message.CardAcceptor;
using Common.Message.IntegrationMessages.Motake;
using Common.Message.InvoiceManagement;
using Common.Message.BusinessModels.Chart;
using Common.Message.BusinessModels.API.Stripe;
using Common.Message.MerchantItemManagement;
using Common.Message.BusinessModels.Members;
using Common.Message.CustomerFundingSourceManagement;
using Common.Log.PhoneRecharge;
using Common.Message.DeliveryOrders;
using Hangfire.Server;
using Transaction = Common.DbPropertyLayer.Transaction;
using TransactionData = Common.DbPropertyLayer.Transaction;
using TransactionManager = Framework.Manager.TransactionManager;

namespace Framework.Core
{
    public partial class ExecuteTransaction<T, R> : CubeOperationBase<T, R>
    where T : ExecuteTransactionReq, new ()
    where R : ExecuteTransactionRes, new ()
    {

        /// <summary>
        /// Writes one TransactionDetails row keyed by transaction.ID, so the transaction must
        /// already be saved and have its ID. Installment months, EComIp, device fingerprint and
        /// TxnSource are copied from the request as they are.
        /// </summary>
        public static void SaveTransactionDetails(ExecuteTransactionReq posModel, Transaction transaction, int? installmentMonths)
        {
            TransactionDetails transactionDetails = new TransactionDetails { TransactionId = transaction.ID, InstallmentMonths = installmentMonths,
                                                                             IPAddress = posModel.EComIp,DeviceFingerprint=posModel.DeviceFingerPrint,
                                                                             TxnSource= posModel.TxnSource,
                                                                            };

            TransactionDetailsDBHelper.Save(transactionDetails);
        }

        // Created the record here to move the DCC insert logic to the common location.
        // This is not a permanent solution. We will need to define a complex object in REQ for generic attributes
        // like what denotes DCC should be applied.
        private static long SaveDCCTransaction(ExecuteTransactionReq posModel)
        {
            // ForeignAmount is stored as text through ToString, while ExchangeRate and
            // ForeignCurrencyCode are copied unchanged. The long returned by the DB helper is
            // passed straight back to the caller.
            var dccTransaction = new DCCTransaction
            {
                ExchangeRate = posModel.ExchangeRate,
                ForeignAmount =posModel.ForeignAmount.ToString(),
                ForeignCurrency=posModel.ForeignCurrencyCode  
            };
            return DCCTransactionDBHelper.SaveDCCTransaction(dccTransaction);
        }

        private static void UpdateOriginalTransaction(ExecuteTransactionReq posModel, ExecuteTransactionRes response, Transaction transaction)
        {
            // FirstOrDefault yields null when no host matches. host is only read in the Darwin
            // branch, which is reached only when no positive OriginalTransactionId was sent.
            var host = MWServer.Instance.HostsFactory.HostsList.FirstOrDefault(x => x.HostID == posModel.HostID);
            TransactionData originalTransaction = null;

            // The original is looked up in a fixed order: an explicit OriginalTransactionId first.
            // For Darwin-format hosts it is then found by external receipt number plus terminal
            // ID. Otherwise TransactionNo is used as an RRN.
            if (posModel.OriginalTransactionId > 0)
            {
                originalTransaction = TransactionDBHelper.GetTransaction(posModel.OriginalTransactionId);
            }
            else if (host.MessageFormat == MessageFormat.Darwin)
            {
                originalTransaction = TransactionDBHelper.GetTransactionByExternalReceiptNumberAndTerminal(posModel.TransactionNo, Convert.ToDecimal(posModel.CardAcceptorTerminalID));
            }
            else if (!string.IsNullOrWhiteSpace(posModel.TransactionNo))
            {
                originalTransaction = TransactionDBHelper.GetTransactionByRRN(posModel.TransactionNo);
                // When the RRN lookup finds nothing, TransactionNo is read as an internal
                // transaction ID. Convert.ToInt64 throws on a non-numeric value.
                originalTransaction = originalTransaction ?? TransactionDBHelper.GetTransaction(Convert.ToInt64(posModel.TransactionNo)); //for TM void transaction
            }

            if (originalTransaction != null)
            {
                // The link to the original is set whenever an original is found, whatever the
                // response code. The transaction object is only changed here and is not saved by
                // this method.
                transaction.OriginalTxnId = originalTransaction.ID;

                // The original is touched on a successful refund, or on a void-auth request
                // whatever its action code. For example, a refund declined by the host leaves the
                // original as it was, but a declined VoidsaleAuth still reaches the save.
                if ((response.ActionCode == Common.Constants.MiGSConstants.SuccessActionCode
                    && posModel.ProcessingCode == Common.Constants.MiGSConstants.refundPC)
                    || posModel.ProcessingCode == MiGSConstants.VoidsaleAuth
                    )
                {
                    // The original is flagged as refunded unless the processing code equals
                    // saleCapture. It is saved in either case.
                    if (posModel.ProcessingCode != MiGSConstants.saleCapture)
                    {
                        originalTransaction.IsRefunded = true;
                    }

                    TransactionDBHelper.SaveTransaction(originalTransaction);
                }
            }
        }
        
        /// <summary>
        /// Fees and tips share one table, told apart by the TransactionFeeType cast to int. Each
        /// call adds a new row stamped with local server time, so calling twice records the amount
        /// twice.
        /// </summary>
        public static void SaveFeesORTips(Transaction transaction, decimal amount, TransactionFeeType feeType)
        {
            TransactionFee transactionFee = new TransactionFee
                                            {
                                                TransactionId = transaction.ID,
                                                Amount = amount,
                                                Date = DateTime.Now,
                                                FeeType = (int)feeType
                                            };

            TransactionFeeDBHelper.SaveTransactionFee(transactionFee);
        }
        
        /// <summary>
        /// OriginalTxnId is filled with the ID of the transaction passed in. Web requests carry
        /// their own refund source and creator user. Every other request is recorded with source
        /// POS and no creator.
        /// </summary>
        public static void SaveRefundTransactionDetails(ExecuteTransactionReq posModel, Transaction transaction)
        {
            RefundTransactionDetails refundTransactionDetails = new RefundTransactionDetails
                                                                {
                                                                    RefundReason = posModel.RefundReason,
                                                                    OriginalTxnId = transaction.ID
                                                                };

            if (posModel.IsWebRequest)
            {
                refundTransactionDetails.RefundSource = posModel.RefundSource;
                refundTransactionDetails.RefundUserCreatorId = posModel.RefundUserCreatorId;
            }
            else
            {
                refundTransactionDetails.RefundSource = (int)Common.Constants.TxnSource.POS;
            }

            RefundTransactionDetailsDBHelper.SaveRefundTransactionDetails(refundTransactionDetails);
        }

        /// <summary>
        /// Reads the batch totals from field B63 as fixed-width digits: 3 for sales count, 12 for
        /// sales total, 3 for refund count and 12 for refund total, 30 characters in all. For
        /// example, "005000000012345002000000002000" gives SalesCount 5, SaleTotals 12345,
        /// RefundCount 2 and RefundTotals 2000. Any error is logged and rethrown to the caller.
        /// </summary>
        public void StoreSettlementInDB(ExecuteTransactionReq transaction, Merchant merchant, Terminal terminal)
        {
            Settlement settlement = null;
            try
            {
                settlement = new Settlement();
                // BatchID, CardAcceptorIDcode and CardAcceptorTerminalID must be numeric,
                // otherwise Convert throws and the catch below logs and rethrows.
                settlement.BatchId = Convert.ToInt32(transaction.BatchID);
                settlement.MerchantId = Convert.ToDecimal(transaction.CardAcceptorIDcode);
                settlement.MerchantRefId = merchant.MerchantRefId;
                settlement.TerminalId = Convert.ToDecimal(transaction.CardAcceptorTerminalID);
                settlement.TerminalNodeId = terminal.NodeId;
                settlement.Date = DateTime.Now;

                // A B63 shorter than 30 characters makes Substring throw
                // ArgumentOutOfRangeException, which is logged and rethrown.
                settlement.SalesCount = Convert.ToInt32(transaction.B63.Substring(0, 3));
                // remove sales count
                transaction.B63 = transaction.B63.Remove(0, 3);

                settlement.SaleTotals = Convert.ToInt64(transaction.B63.Substring(0,12));
                // remove sales totals
                transaction.B63 = transaction.B63.Remove(0, 12);

                settlement.RefundCount = Convert.ToInt32(transaction.B63.Substring(0, 3));
                // remove refund count
                transaction.B63 = transaction.B63.Remove(0, 3);

                settlement.RefundTotals = Convert.ToInt64(transaction.B63.Substring(0, 12));
                // remove refund totals
                transaction.B63 = transaction.B63.Remove(0, 12);

                // The returned settlement ID is needed by the next call, so the settlement must be
                // saved before the transactions are linked to it.
                int settlementId = SettlementDBHelper.SaveSettlement(settlement);

                // An unknown HostID does not stop the settlement; hostRefId then stays 0 when it
                // is passed on.
                var host = MWServer.Instance.HostsFactory.HostsList.FirstOrDefault(x => x.HostID == transaction.HostID);
                int hostRefId = 0;
                if (host != null)
                    hostRefId = host.HostRefId;

                // Passes the terminal node, merchant, batch and host keys of this settlement
                // together with the new settlementId.
                SettlementDBHelper.UpdateSettlementTransactions(settlement.TerminalNodeId, settlement.MerchantRefId, settlement.BatchId, hostRefId, settlementId);
            }
            catch (Exception ex)
            {
                LogManager.LogException(ex);
                throw ex;
            }
        }


        /// <summary>
        /// Sends the current amounts, terminal, type, currency and the stored isShadowUpdated flag
        /// to the fail call. It stores the flag that comes back and does not throw when the call
        /// reports a problem.
        /// </summary>
        private void ShadowBalanceFail(ExecuteTransactionReq requestParameter, decimal merchantRefId)
        {
            ValidateShadowBalance ValidateShadowBalance = new ValidateShadowBalance();
            var ValidateShadowBalanceRes = ValidateShadowBalance.ShadowBalanceFail(new ValidateShadowBalanceReq
            {
                CurrentMerchant = transactionMerchant,
                TxnAmount = requestParameter.AmountTrxn,
                FeeAmount = requestParameter.FeeAmount,
                TipAmount = requestParameter.TipAmount,
                TerminalId = requestParameter.CardAcceptorTerminalID,
                TxnTypeId = TxnTypeId ?? default(int),
                IsShadowUpdated = isShadowUpdated,
                CurrencyId = Convert.ToInt32(requestParameter.CurrencyCodeTrxn)
            });
            isShadowUpdated = ValidateShadowBalanceRes.IsShadowUpdated;

        }

        /// <summary>
        /// Checks the merchant's shadow balance before the transaction goes on. OriginalTxnAmount
        /// is null when there is no original transaction, and 0 when the original has no Amount. An
        /// unsuccessful result throws PBLBusinessException with the returned message.
        /// </summary>
        private void ShadowBalanceCheckLimit(ExecuteTransactionReq requestParameter)
        {
            ValidateShadowBalance ValidateShadowBalance = new ValidateShadowBalance();
            var ValidateShadowBalanceRes = ValidateShadowBalance.ShadowBalanceCheckLimit(new ValidateShadowBalanceReq
                                           {
                                               CurrentMerchant = transactionMerchant,
                                               TxnAmount = requestParameter.AmountTrxn,
                                               FeeAmount = requestParameter.FeeAmount,
                                               TipAmount = requestParameter.TipAmount,
                                               MessageTypeID = requestParameter.MessageTypeID,
                                               TerminalId = requestParameter.CardAcceptorTerminalID,
                                               TxnTypeId = TxnTypeId ?? default(int),
                                               OriginalTxnAmount = originalTrxn == null ? null : (decimal?)(originalTrxn.Amount ?? 0),
                                               CurrencyId = Convert.ToInt32(requestParameter.CurrencyCodeTrxn),
                                           });
            // The flag is stored before Success is checked, so it is kept even when the exception
            // below is thrown and a later ShadowBalanceFail call receives it.
            isShadowUpdated = ValidateShadowBalanceRes.IsShadowUpdated;
            if (!ValidateShadowBalanceRes.Success)
                throw new PBLBusinessException(ValidateShadowBalanceRes.ErrorMessage); 
        }
        /// <summary>
        /// MOMO:
        /// if (AllowAnonymous && transactionMerchant.IsMoMoPay && transactionMerchant.MomoPayAccountId != null) and NotAllowedForPts is set
        ///    netamount = Math.Ceiling(netamount)
        /// </summary>
        /// <param name="requestParameter"></param>
        /// <param name="responseParameter"></param>
        /// <param name="braroNiaRefNo"></param>
        /// <param name="merchantRefId"></param>
        private void ShadowBalanceSuccess(T requestParameter, R responseParameter, long braroNiaRefNo, decimal merchantRefId)
        {
            ValidateShadowBalance ValidateShadowBalance = new ValidateShadowBalance();

            AMSService amsService = new AMSService();
            // The MDR value is looked up by the transaction's reference number and may be null. It
            // is passed both to the net settlement calculation and to the success request.
            decimal? mdrValue = amsService.GetMDRValue(braroNiaRefNo);

            // Apply Net Settlement calculations
            var txnAmount = Convert.ToDecimal(string.IsNullOrEmpty(requestParameter.AmountTrxn) ? "0" : requestParameter.AmountTrxn);
            // Empty amount strings count as zero, so a request with no tip or fee adds 0. A
            // non-numeric amount makes Convert.ToDecimal throw.
            var tipAmount = Convert.ToDecimal(string.IsNullOrEmpty(requestParameter.TipAmount) ? "0" : requestParameter.TipAmount);
            var feeAmount = Convert.ToDecimal(string.IsNullOrEmpty(requestParameter.FeeAmount) ? "0" : requestParameter.FeeAmount);

            // Acquirer fees depend on the base transaction amount only, without tip or fee, plus
            // merchant, bank, transaction type and currency.
            var acqFees = amsService.GetAcquirerFees(txnAmount, (int)merchantRefId, bankId, TxnTypeId ?? default(int), Convert.ToInt32(requestParameter.CurrencyCodeTrxn));
            // A missing TxnTypeId or bankId is passed as 0. The result is nullable and is sent to
            // the balance service as NetAmount.
            decimal? netAmount = TransactionManager.CalcNetSettlement(TxnTypeId ?? default(int), txnAmount, tipAmount, feeAmount, acqFees, mdrValue, bankId ?? default(long));

            // Rounding applies only to anonymous requests for MoMoPay merchants that have a
            // MoMoPay account ID.
            if(AllowAnonymous && transactionMerchant.IsMoMoPay && transactionMerchant.MomoPayAccountId!=null)
            {
                bool isNotAllowedForPT;
                // TryParse leaves the flag false when the bank parameter is missing or not a
                // boolean, so rounding is off by default.
                bool.TryParse(SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.NotAllowedForPts, transactionMerchant.BankId), out isNotAllowedForPT);
                if (isNotAllowedForPT)
                {
                    // Math.Ceiling rounds up to the next whole unit, for example 1234.25 becomes
                    // 1235. A null net amount becomes 0.
                    netAmount = Math.Ceiling(netAmount ?? 0);
                }
            }    

            // TxnAmount here comes from GetTransactionAmount over the response and request, not
            // from the raw AmountTrxn. OriginalTxnAmount is amount plus tip plus fee, unlike the
            // amount-only value in the limit check. It is 0 without an original, and null when the
            // original's Amount is null. A blank commission counts as zero, while a non-blank one
            // must parse as a decimal.
            var ValidateShadowBalanceRes = ValidateShadowBalance.ShadowBalanceSuccess(new ValidateShadowBalanceReq
            {
                CurrentMerchant = transactionMerchant,
                FeeAmount = requestParameter.FeeAmount,
                TxnAmount = GetTransactionAmount(responseParameter, requestParameter),
                TrxnId = braroNiaRefNo,
                TerminalId = requestParameter.CardAcceptorTerminalID,
                TxnTypeId = TxnTypeId ?? default(int),
                TipAmount = requestParameter.TipAmount,
                OriginalTxnAmount = originalTrxn == null ? 0 : originalTrxn.Amount + (originalTrxn.TipAmount ?? 0) + (originalTrxn.FeeAmount ?? 0),
                MDRValue = mdrValue,
                NetAmount = netAmount,
                Transaction=currentTransaction,
                CurrencyId= Convert.ToInt32(requestParameter.CurrencyCodeTrxn),
                MomoPayOrderTotalDeliveryAmount=requestParameter.MomoPayOrderTotalDeliveryAmount,
                MomoPayCommissionAmount=!string.IsNullOrWhiteSpace(requestParameter.MomoPayCommissionAmount) ? decimal.Parse(requestParameter.MomoPayCommissionAmount):decimal.Zero
            });
            isShadowUpdated = ValidateShadowBalanceRes.IsShadowUpdated;
        }

        /// <summary>
        /// Returns false only for message types MT0500, MT0800 and MT0320. Every other type,
        /// including a blank MessageTypeID, gets shadow-balance handling.
        /// </summary>
        private bool CheckTxnTypeForShadowBalance(ExecuteTransactionReq requestParameter)
        {
            if (!string.IsNullOrWhiteSpace(requestParameter.MessageTypeID) &&
                        (requestParameter.MessageTypeID == MessageTypeConstants.MT0500 ||
                        requestParameter.MessageTypeID == MessageTypeConstants.MT0800 ||
                        requestParameter.MessageTypeID == MessageTypeConstants.MT0320))
                return false;

            return true;
        }

        /// <summary>
        /// Send SMS to customer
        /// </summary>
        /// <param name="bankId"></param>
        /// <param name="smsContent">SMS content built by composing the fields in the transaction</param>
        /// <param name="receiptToken"></param>
        /// <param name="bankNotificationModel"> If request comes from batch job, we also need to check the bank_notification to add notification log in to the Queue </param>
        private void SendSMS(long? bankId, SMSModel smsContent, string receiptToken, Common.Message.BankNotificationManagement.BankNotificationModel bankNotificationModel=null)
        {
            // When no bank is found, BankName and BankId keep whatever values the model already
            // had.
            var bank = MWServer.Instance.BankFactory.GetBank(bankId);
            if (bank != null)
            {
                smsContent.BankName = bank.Name;
                smsContent.BankId = bankId;
            }
            smsContent.ReceiptToken = receiptToken;
            // Hangfire serializes the arguments and later runs ComposeSMS on a newly activated
            // instance. That is why decimalFraction is passed now as an argument instead of being
            // read from this instance's fields then.
            BackgroundJob.Enqueue(() => ComposeSMS(smsContent,bankNotificationModel, decimalFraction));
        }

        /// <summary>
        /// Process the SMSModel object and build the complete SMS text.
        /// </summary>
        /// <param name="smsContent"></param>
        /// <param name="decimalFraction"></param>
        /// <param name="bankNotificationModel"> If request comes from batch job, we also need to check the bank_notification to add notification log in to the Queue </param>
        public void ComposeSMS(SMSModel smsContent, Common.Message.BankNotificationManagement.BankNotificationModel bankNotificationModel, int decimalFraction)
        {
            try
            {
                // A blank template means no SMS is sent and no error is raised.
                string sms = smsContent.TransactionSMSTemplate;

                if (!string.IsNullOrWhiteSpace(sms))
                {
                    // A null PAN becomes empty so the Length check below cannot fail. Only the
                    // last four characters are kept, for example "5123456789012346" becomes
                    // "2346". Shorter values are left whole.
                    smsContent.PAN = string.IsNullOrWhiteSpace(smsContent.PAN) ? string.Empty : smsContent.PAN;

                    if (smsContent.PAN.Length > 4)
                    {
                        smsContent.PAN = smsContent.PAN.Substring(smsContent.PAN.Length - 4);
                    }

                    sms = sms.Replace(MiGSConstants.CRD, smsContent.PAN);

                    smsContent.Curr = string.IsNullOrWhiteSpace(smsContent.Curr) ? string.Empty : smsContent.Curr;
                    sms = sms.Replace(MiGSConstants.CUR, smsContent.Curr);

                    // The decimalFraction value sets the number of decimal places, for example 2
                    // gives format N2, so 1234.5 prints as "1,234.50" under an English culture.
                    // Convert.ToDecimal turns a null Amount into 0 and throws on non-numeric text.
                    string formatString = "N" + decimalFraction.ToString();
                    var decimalAmount = Convert.ToDecimal(smsContent.Amount);
                    // The formatted value is written back into smsContent.Amount as well as being
                    // used in the template.
                    smsContent.Amount = string.Format("{0:" + formatString + "}", AmountConverter.ConvertFromPiaster(decimalAmount, decimalFraction));

                    sms = sms.Replace(MiGSConstants.AMT, smsContent.Amount);

                    smsContent.MerchantName = string.IsNullOrWhiteSpace(smsContent.MerchantName) ? string.Empty : smsContent.MerchantName;
                    sms = sms.Replace(MiGSConstants.MN, smsContent.MerchantName);

                    smsContent.MerchantID = string.IsNullOrWhiteSpace(smsContent.MerchantID) ? string.Empty : smsContent.MerchantID;
                    sms = sms.Replace(MiGSConstants.MID, smsContent.MerchantID);

                    smsContent.ReferenceNumber = string.IsNullOrWhiteSpace(smsContent.ReferenceNumber) ? string.Empty : smsContent.ReferenceNumber;
                    sms = sms.Replace(MiGSConstants.RN, smsContent.ReferenceNumber);

                    smsContent.BankName = string.IsNullOrWhiteSpace(smsContent.BankName) ? string.Empty : smsContent.BankName;
                    sms = sms.Replace(MiGSConstants.BN, smsContent.BankName);

                    // Uses the server's local time at composition, not the transaction time.
                    // Hours, minutes, day and month are not zero-padded, so 09:05 prints as "9:5".
                    sms = sms.Replace(MiGSConstants.DT, DateTime.Now.ToString("H:m d-M-yyyy"));

                    string receiptLinkPlaceHolder = string.Empty;

                    // A receipt link is built only when the template has the RL placeholder and a
                    // receipt token exists. The short URL is used when the shortener returns one,
                    // otherwise the long URL.
                    if (sms.Contains(Common.Constants.MiGSConstants.RL) && !string.IsNullOrWhiteSpace(smsContent.ReceiptToken))
                    {
                        string braroNiaRoot = SysConfigurationManager.GetConfParameterValue(Common.Constants.ConfParameterConstants.BraroNiaRoot);

                        string receiptLongURL = string.Format(MwServerConstants.ReceiptLongURLFormat, braroNiaRoot, smsContent.ReceiptToken);

                        string shortURL = UrlShortenerManager.GetShortUrl(receiptLongURL);
                        if (!string.IsNullOrWhiteSpace(shortURL))
                        {
                            receiptLinkPlaceHolder = string.Format(MwServerConstants.ReceiptShortURLFormat, braroNiaRoot, shortURL);
                        }
                        else
                        {
                            receiptLinkPlaceHolder = receiptLongURL;
                        }
                    }

                    // RL is always replaced, with an empty string when no link was built, so the
                    // placeholder never reaches the customer.
                    sms = sms.Replace(MiGSConstants.RL, receiptLinkPlaceHolder);

                    // The same composed text is passed for both message arguments of SendSms.
                    PBLOperationBase<T, R>.SendSms(smsContent.toMobileNumber, sms, sms, smsContent.CommunicationLogId, smsContent.BankId, bankNotificationModel);
                }
            }
            catch (Exception ex)
            {
                // Rethrowing after logging lets Hangfire treat the job as failed instead of
                // completed.
                LogManager.LogException(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Stores the token of the card, along with the original BraroNia Reference No.
        /// </summary>
        /// <param name="requestParameter">Transaction request object</param>
        /// <param name="braroNiaRefNo">Original BraroNia Reference Number</param>
        private void SaveTokenInfo(T requestParameter, long braroNiaRefNo)
        {
            try
            {
                // Tokenization runs only when the TokenizationEnabled parameter is true; otherwise
                // nothing is stored.
                bool isTokenizationEnabled = SysConfigurationManager.GetConfParamBool(ConfParameterConstants.TokenizationEnabled);
                if (isTokenizationEnabled)
                {
                    CreatePaymentTokenReq tokenReq = new CreatePaymentTokenReq();
                    Dictionary<string, string> dictionaryData = new Dictionary<string, string>();
                    // The secure hash covers only the message type and local transaction time,
                    // composed by ComposeData and keyed with the tokenization secret. The same two
                    // values are also sent in the request.
                    dictionaryData.Add(MwServerConstants.MessageTypeID, requestParameter.MessageTypeID);
                    dictionaryData.Add(MwServerConstants.DateTimeLocalTrxn, requestParameter.DateTimeLocalTrxn);

                    var composedData = ComposeData(dictionaryData);
                    string secureHash = string.Empty;
                    try
                    {
                        secureHash = SecureHash.GenerateSecureHash(composedData, MwServerConstants.TokenizationSecretKey);
                    }
                    catch (Exception ex)
                    {
                        // The hash error is recorded and rethrown. The outer catch then records it
                        // again and swallows it, so a tokenization failure never fails the
                        // transaction.
                        ListExceptionDetails.Add(new Common.Log.ExceptionDetails(ex, null));
                        throw new PBLSystemException(MwServerConstants.SecureHashError);
                    }

                    tokenReq.CardHolderName = requestParameter.CardHolderName;
                    // The card number comes from the plainCardNo field of this instance, not from
                    // the request object.
                    tokenReq.CardNumber = plainCardNo;
                    tokenReq.CVV = requestParameter.cvv2;
                    tokenReq.ExpDate = requestParameter.DateExpiration;
                    tokenReq.SecureHash = secureHash;
                    tokenReq.PaymentMethod = (int)TokenPaymentMethodEnum.Card;
                    tokenReq.MessageTypeID = requestParameter.MessageTypeID;
                    tokenReq.DateTimeLocalTrxn = requestParameter.DateTimeLocalTrxn;
                    tokenReq.Track2Data = requestParameter.Track2Data;
                    tokenReq.ICCardSystemRelatedData = requestParameter.ICCardSystemRelatedData;
                    tokenReq.PinBlock = requestParameter.PinBlock;
                    CreatePaymentTokenRes tokenRes = TokenizationCommunicator.Instance.SendRequest<CreatePaymentTokenRes>(tokenReq, Common.Constants.TokenizationCommunicatorActions.CreateToken, RequestLanguage);
                    // A null or unsuccessful response throws, but that is also caught by the outer
                    // catch. The Success test on the next condition therefore always holds when it
                    // is reached.
                    if (tokenRes == null || tokenRes.Success != SuccessEnum.Success)
                        throw new PBLBusinessException(MwServerConstants.ServerConnectionError);

                    // A token is saved only when the service returns a non-blank TokenPostFix. It
                    // is keyed to braroNiaRefNo with local server time.
                    if (tokenRes.Success == SuccessEnum.Success && !string.IsNullOrWhiteSpace(tokenRes.TokenPostFix))
                    {
                        TransactionsTokenDBHelper.SaveTransactionsToken(new TransactionsToken
                        {
                            OriginalTrxnId = braroNiaRefNo,
                            Token = tokenRes.TokenPostFix,
                            CreateDate = DateTime.Now
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // Every error in tokenization ends here and is added to ListExceptionDetails
                // without being rethrown.
                ListExceptionDetails.Add(new Common.Log.ExceptionDetails(ex, null));
            }
        }

        private List<CardTokens> FetchTokenData(List<string> tokens)
        {
            GetPaymentTokenReq getPaymentTokenReq = new GetPaymentTokenReq();
            // A twelve-digit local timestamp is built once, so the hash and the request carry
            // exactly the same value.
            string dateTimeLocalTrxn = DateTime.Now.ToString("yyMMddHHmmss");
            Dictionary<string, string> dictionaryData = new Dictionary<string, string>();
            // Uses the fixed MiGSConstants.MTID as the message type, not the current request's
            // type.
            dictionaryData.Add(MwServerConstants.MessageTypeID, MiGSConstants.MTID);
            dictionaryData.Add(MwServerConstants.DateTimeLocalTrxn, dateTimeLocalTrxn);

            var composedData = ComposeData(dictionaryData);
            string secureHash = string.Empty;
            try
            {
                secureHash = SecureHash.GenerateSecureHash(composedData, MwServerConstants.TokenizationSecretKey);
            }
            catch (Exception)
            {
                // Unlike SaveTokenInfo, a hash failure here is not caught again and reaches the
                // caller as PBLSystemException.
                throw new PBLSystemException(MwServerConstants.RequestError);
            }

            getPaymentTokenReq.SecureHash = secureHash;
            getPaymentTokenReq.Tokens = tokens;
            getPaymentTokenReq.MessageTypeID = MiGSConstants.MTID;
            getPaymentTokenReq.DateTimeLocalTrxn = dateTimeLocalTrxn;
            var getPaymentTokenRes = TokenizationCommunicator.Instance.SendRequest<GetPaymentTokenRes>(getPaymentTokenReq, Common.Constants.TokenizationCommunicatorActions.GetToken, RequestLanguage);
            // A null response or missing list gives an empty list, so callers never receive null.
            if (getPaymentTokenRes != null && getPaymentTokenRes.PaymentTokenList != null)
            {
                return getPaymentTokenRes.PaymentTokenList;
            }
            else
                return new List<CardTokens>();
        }

        private static void UpdateHostIdFromDCCHostId(ExecuteTransactionReq transaction, long? bankId)
        {
            // The DCC host is configured per bank. When the parameter is empty, HostID stays
            // unchanged. A non-numeric value makes Convert.ToInt32 throw.
            var DCCHostId = SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.DCCHostId, bankId);
            if (!string.IsNullOrEmpty(DCCHostId))
            {
                transaction.HostID = Convert.ToInt32(DCCHostId);
            }
        }

        /// <summary>
        /// Find the originalTrxn using requestParameter.TransactionNo ,
        /// Use the BankConfiguration paramters to check HostId compliance
        /// </summary>
        /// <param name="transaction"></param>
        /// <param name="bankConfg"></param>
        private void UpdateHostIdByOriginalTrxn(T transaction, BankConfiguration bankConfg)
        {
            // Skipped for a blank TransactionNo, an auto-batch run or a missing bank
            // configuration. In those cases HostID and originalTrxn stay as they were.
            if (!string.IsNullOrWhiteSpace(transaction.TransactionNo) && !isAutoBatch && bankConfg != null)
            {
                //Validations for Sale completition request and Void sale transaction
                //For Void sale transaction case, if soriginal transaction is a sale with completition then get it
                if (transaction.ProcessingCode == ProcessingCodeConstants.PC200000 || transaction.ProcessingCode == ProcessingCodeConstants.PC020000
                    || transaction.ProcessingCode == ProcessingCodeConstants.PC220000 || transaction.ProcessingCode == ProcessingCodeConstants.PC200300)
                {
                    // Looks up by RRN first and then by external receipt number, both limited to
                    // the current terminal. The result is stored in originalTrxn, which the
                    // shadow-balance calls read later.
                    originalTrxn = TransactionDBHelper.GetTransactionByRRN(transaction.TransactionNo, transactionTerminal.TerminalId);
                    originalTrxn = originalTrxn ?? TransactionDBHelper.GetTransactionByExternalReceiptNumber(transaction.TransactionNo, null, transactionTerminal.TerminalId);


                    // An original with no HostRefId above 0, or no original at all, leaves HostID
                    // as sent.
                    if (originalTrxn != null && originalTrxn.HostRefId > 0)
                    {
                        // SingleOrDefault throws InvalidOperationException if more than one host
                        // shares the HostRefId. When no host matches, the request keeps its
                        // HostID.
                        var host = MWServer.Instance.HostsFactory.HostsList.SingleOrDefault(x => x.HostRefId == originalTrxn.HostRefId);
                        if (host != null)
                        {
                            // The follow-up request is moved to the original's host only if that
                            // host is allowed for the bank, channel and merchant. Otherwise
                            // PBLBusinessException is thrown.
                            var isHostSupportedForBank = ValidateHostWithBankConfg(host.HostID, transaction.IsWebRequest, bankConfg, transactionMerchant);

                            if (isHostSupportedForBank)
                                transaction.HostID = host.HostID;
                            else
                                throw new PBLBusinessException(MwServerConstants.HostNotEnabledBankError);
                        }
                    }
                }
            }
        }
    }

}
